/*
 * Each control reads its saved value from Preferences when the page is built, and each change
 * handler writes the new value back at once under the same key. The printer is stored by its
 * Bluetooth name, the reader by its device id, and the paper size and the reader and scale
 * switches by their plain values. The remaining buttons push the scale setup and test pages and
 * the linking and registration pages.
 */
using MauiApp6.Registro;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;

namespace MauiApp6.Pages.Configuracion
{
    /// <summary>
    /// This device's id, and the settings the screens read: the ticket printer and its paper, the barcode
    /// reader, and whether the scale is connected. Each choice is saved as it is made.
    /// </summary>
    public partial class ConfiguracionPage : ContentPage
    {
        public ConfiguracionPage()
        {
            InitializeComponent();
            LblIdDispositivo.Text = ObtenerIdDispositivo();

            // Only paired devices are offered; the same list feeds the printer picker as names and
            // the reader picker as devices.
            var emparejados = CrossBluetoothLE.Current.Adapter.BondedDevices.ToList();
            PckImpresora.ItemsSource = emparejados.Select(d => d.Name).ToList();
            PckImpresora.SelectedItem = Preferences.Default.Get("ImpresoraGuardada", string.Empty);
            // 80mm is the paper size used when none has been chosen yet.
            PckPapel.SelectedItem = Preferences.Default.Get("TamanoPapel", "80mm");
            PckLector.ItemsSource = emparejados;
            // Matched on the text of the device Guid, because that is how the reader is stored;
            // the result is null when that device is no longer paired.
            PckLector.SelectedItem = emparejados.FirstOrDefault(d => d.Id.ToString() == Preferences.Default.Get("LectorId", string.Empty));
            SwLector.IsToggled = Preferences.Default.Get("LectorConectado", false);
            SwBascula.IsToggled = Preferences.Default.Get("BasculaConectada", false);
        }

        /// <summary>Made the first time it is asked for, then kept.</summary>
        public static string ObtenerIdDispositivo()
        {
            var id = Preferences.Default.Get("IdDispositivo", string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                // Twelve uppercase hex characters, taken from the start of a Guid written without
                // dashes, for example 3F2A9C01B7D4.
                id = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
                Preferences.Default.Set("IdDispositivo", id);
            }
            return id;
        }

        private void OnImpresoraChanged(object sender, EventArgs e)
        {
            // The type test skips the write when nothing is selected, so the saved printer is
            // kept.
            if (PckImpresora.SelectedItem is string impresora) Preferences.Default.Set("ImpresoraGuardada", impresora);
        }

        private void OnPapelChanged(object sender, EventArgs e)
        {
            if (PckPapel.SelectedItem is string papel) Preferences.Default.Set("TamanoPapel", papel);
        }

        private void OnLectorChanged(object sender, EventArgs e)
        {
            // Stores the Guid as text, which is the same form the constructor compares against.
            if (PckLector.SelectedItem is IDevice lector) Preferences.Default.Set("LectorId", lector.Id.ToString());
        }

        private void OnLectorToggled(object sender, ToggledEventArgs e) => Preferences.Default.Set("LectorConectado", e.Value);

        private void OnBasculaToggled(object sender, ToggledEventArgs e) => Preferences.Default.Set("BasculaConectada", e.Value);

        private async void OnConfigurarBasculaTapped(object sender, EventArgs e) => await Navigation.PushAsync(App.Servicio<ConfigurarBasculaPage>());

        private async void OnPesoKunhongTapped(object sender, EventArgs e) => await Navigation.PushAsync(App.Servicio<PesoKunhong>());

        private async void OnBasculaUsbTapped(object sender, EventArgs e) => await Navigation.PushAsync(new PruebaBasculaPage());

        private async void OnVincularTapped(object sender, EventArgs e) => await Navigation.PushAsync(new VincularPage());

        private async void OnRegistroTapped(object sender, EventArgs e) => await Navigation.PushAsync(new RegistroPage());
    }
}
