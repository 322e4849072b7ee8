/*
 * Links this device to a company: the page shows the device ID, checks the typed company key,
 * sends key, ID and alias to SyncService, and on success makes MainPage, wrapped in a
 * NavigationPage, the app's main page. While the call runs, the button text is cleared, the
 * spinner is shown and both entries are disabled. The finally block restores them whether the call
 * succeeds, fails or throws.
 */
using MauiApp6.Services;

namespace MauiApp6.Pages.Configuracion
{
    public partial class VincularPage : ContentPage
    {
        /// <summary>
        /// Created in the constructor and used only by the link handler.
        /// </summary>
        private readonly SyncService _syncService;

        public VincularPage()
        {
            InitializeComponent();
            _syncService = new SyncService();

            // Cargamos el ID del dispositivo desde ConfiguracionPage
            EntIdDispositivo.Text = ConfiguracionPage.ObtenerIdDispositivo();
        }

        private async void OnVincularClicked(object sender, EventArgs e)
        {
            // 1. OBTENER Y LIMPIAR DATOS
            string claveEmpresa = EntClaveEmpresa.Text?.Trim().ToUpper();

            // VALIDACIÓN: Solo verificamos la CLAVE DE EMPRESA
            if (string.IsNullOrWhiteSpace(claveEmpresa))
            {
                await DisplayAlert("Faltan datos", "Por favor ingresa la Clave de Empresa.", "Entendido");
                return;
            }

            // The length is checked after trimming and uppercasing, so " abcd1234 " passes as
            // "ABCD1234".
            if (claveEmpresa.Length != 8)
            {
                await DisplayAlert("Clave inválida", "La Clave de Empresa debe tener exactamente 8 caracteres.", "OK");
                return;
            }

            // 2. ESTADO DE CARGA
            BtnVincular.Text = "";
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            // Bloqueamos la caja de texto para que no escriban mientras carga
            EntClaveEmpresa.IsEnabled = false;
            EntAliasDispositivo.IsEnabled = false;

            try
            {
                // The alias falls back to "Nueva Caja" only when it is empty or whitespace; any
                // other alias is sent untrimmed.
                string idDispositivo = EntIdDispositivo.Text;
                // Si no puso nombre, ponemos "Nueva Caja"
                string alias = string.IsNullOrWhiteSpace(EntAliasDispositivo.Text) ? "Nueva Caja" : EntAliasDispositivo.Text;

                // 3. LLAMADA AL SERVICIO REAL
                var resultado = await _syncService.VincularDispositivoAsync(claveEmpresa, idDispositivo, alias);

                // A false Exito is always reported as a wrong key, while exceptions go to the
                // catch block instead.
                if (resultado.Exito)
                {
                    // Replacing MainPage after the alert discards the current navigation stack, so
                    // this page cannot be returned to.
                    await DisplayAlert("¡Conexión Exitosa!", "Este dispositivo ha sido vinculado correctamente. Los catálogos están listos.", "Comenzar");

                    // 4. ENTRAR AL SISTEMA
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                }
                else
                {
                    await DisplayAlert("Error", "La clave de empresa no existe o es incorrecta. Verifica e intenta de nuevo.", "OK");
                }
            }
            catch (Exception ex)
            {
                // The user sees a generic message, and the exception text goes only to the
                // console.
                await DisplayAlert("Error de Conexión", "No pudimos conectar con el servidor. Intenta de nuevo.", "OK");
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // 5. RESTAURAR BOTÓN
                BtnVincular.Text = "Conectar Dispositivo";
                LoadingIndicator.IsVisible = false;
                LoadingIndicator.IsRunning = false;
                EntClaveEmpresa.IsEnabled = true;
                EntAliasDispositivo.IsEnabled = true;
            }
        }

        private async void OnCancelarClicked(object sender, EventArgs e)
        {
            // Regresamos a la página anterior
            await Navigation.PopAsync();
        }
    }
}
