/*
 * Registers a new business: the button handler validates the three entries, locks the form and
 * shows a spinner, generates a company key and numeric password locally, sends them with a device
 * name through SyncService, and reports the outcome. The finally block restores the button text,
 * spinner and entries whether the call succeeds, fails or throws.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using MauiApp6.Services;
using Microsoft.Maui.Controls;

namespace MauiApp6.Registro
{
    public partial class RegistroPage : ContentPage
    {
        private readonly SyncService _syncService;

        public RegistroPage()
        {
            InitializeComponent();
            // One service instance is created per page and reused by every registration attempt.
            _syncService = new SyncService();
        }

        private async void OnRegistrarClicked(object sender, EventArgs e)
        {
            // 1. Validaciones básicas
            if (string.IsNullOrWhiteSpace(EntNombreCliente.Text) ||
                string.IsNullOrWhiteSpace(EntNombreNegocio.Text) ||
                string.IsNullOrWhiteSpace(EntEmail.Text))
            {
                await DisplayAlert("Faltan datos", "Por favor completa todos los campos para continuar.", "Entendido");
                return;
            }

            // The email check only requires an '@' and a '.' anywhere in the text, so a value like
            // "a.b@" passes.
            if (!EntEmail.Text.Contains("@") || !EntEmail.Text.Contains("."))
            {
                await DisplayAlert("Correo inválido", "Ingresa un correo electrónico válido.", "OK");
                return;
            }

            // 2. Carga dentro del botón
            BtnRegistrar.Text = "";
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            // Deshabilitar inputs para que no toquen nada mientras carga
            EntNombreCliente.IsEnabled = false;
            EntNombreNegocio.IsEnabled = false;
            EntEmail.IsEnabled = false;

            try
            {
                // --- LÓGICA DE GENERACIÓN ---
                string claveUnicaEmpresa = GenerarClaveEmpresa(EntNombreNegocio.Text);
                string passwordNumerico = GenerarPasswordNumerico();

                // The device name is sent only for the phone or tablet idiom; any other idiom
                // reports "Simulador", even on real desktop hardware.
                string dispositivo = Microsoft.Maui.Devices.DeviceInfo.Current.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Tablet ||
                                     Microsoft.Maui.Devices.DeviceInfo.Current.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone
                                     ? Microsoft.Maui.Devices.DeviceInfo.Current.Name
                                     : "Simulador";

                // --- LLAMADA A LA API ---
                var resultado = await _syncService.RegistrarEmpresaNuevaAsync(
                    EntNombreCliente.Text,
                    EntNombreNegocio.Text,
                    EntEmail.Text,
                    claveUnicaEmpresa,
                    passwordNumerico,
                    dispositivo
                );

                // --- RESPUESTA ---
                if (resultado.Success)
                {
                    // The generated key and password appear only in this alert; this page does not
                    // keep them after the handler ends.
                    await DisplayAlert("¡Bienvenido, " + EntNombreCliente.Text + "!",
                        $"Tu cuenta ha sido creada.\n\nClave Empresa: {claveUnicaEmpresa}\nContraseña web: {passwordNumerico}\n\nGuarda estos datos. ¡Es hora de vender!",
                        "¡Vamos!");
                }
                else
                {
                    await DisplayAlert("Atención", resultado.Message, "OK");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from key or password generation, is shown as a
                // connection failure, and its message goes to the console.
                await DisplayAlert("Error", "No pudimos conectar con el servidor. Intenta de nuevo.", "OK");
                System.Console.WriteLine(ex.Message);
            }
            finally
            {
                // Recuperar diseño normal del botón
                BtnRegistrar.Text = "Comenzar a Vender";
                LoadingIndicator.IsVisible = false;
                LoadingIndicator.IsRunning = false;

                EntNombreCliente.IsEnabled = true;
                EntNombreNegocio.IsEnabled = true;
                EntEmail.IsEnabled = true;
            }
        }

        private string GenerarClaveEmpresa(string nombreNegocio)
        {
            // Keeps only letters, uppercased, then takes the first three or pads with 'X': "La
            // Tienda 2" gives "LAT", "Yo" gives "YOX", and no letters gives "XXX".
            string letras = new string(nombreNegocio.Where(char.IsLetter).ToArray()).ToUpper();
            string parteNombre = letras.Length >= 3 ? letras.Substring(0, 3) : letras.PadRight(3, 'X');
            // Adds five uppercase hex characters from a new GUID, so keys are always eight
            // characters, such as "LAT3F9A2".
            string parteUnica = Guid.NewGuid().ToString("N").Substring(0, 5).ToUpper();
            return $"{parteNombre}{parteUnica}";
        }

        private string GenerarPasswordNumerico()
        {
            // The upper bound is exclusive, so the value lies in 100000–999998 and always has six
            // digits.
            int numero = RandomNumberGenerator.GetInt32(100000, 999999);
            return numero.ToString();
        }
    }
}
