/*
 * Shows a scale's weight and connection status. Each time the page appears, it subscribes to the
 * service's status and weight events, checks Bluetooth permission, then connects to the saved
 * scale name. Both handlers update labels on the main thread, and the page unsubscribes when it
 * disappears.
 */
using Microsoft.Maui.Controls;
using MauiApp6.Services;
using System;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;

namespace MauiApp6
{
    public partial class PesoKunhong : ContentPage
    {
        private readonly IBasculaService _basculaService;
        private TaskCompletionSource<double> _tcs;

        public PesoKunhong(IBasculaService basculaService, TaskCompletionSource<double> tcs = null)
        {
            InitializeComponent();
            _basculaService = basculaService;
            _tcs = tcs;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Attached on every appearance, since OnDisappearing detaches them.
            _basculaService.EstadoCambiado += OnEstadoCambiado;
            _basculaService.PesoRecibido += OnPesoRecibido;
            // The handlers are attached before connecting, so status messages raised while
            // connecting reach the label.
            if (await CheckAndRequestBluetoothPermissions())
            {
                // If no scale is saved under this key, the default name is used.
                await _basculaService.ConectarAsync(Preferences.Default.Get("BasculaGuardada", "KUNHONG40-67E"));
            }
            else
            {
                StatusLabel.Text = "Error: Permisos de Bluetooth denegados.";
            }
        }

        private void OnPesoRecibido(object sender, decimal pesoKilos)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The weight is shown with three decimals; for example, 1.5 becomes "1.500".
                WeightLabel.Text = pesoKilos.ToString("0.000");
            });
        }

        private void OnEstadoCambiado(object sender, string mensaje)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                StatusLabel.Text = mensaje;
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _basculaService.EstadoCambiado -= OnEstadoCambiado;
            _basculaService.PesoRecibido -= OnPesoRecibido;
        }

        private async Task<bool> CheckAndRequestBluetoothPermissions()
        {
            // Only Android is checked, because the permission list is defined only for Android.
            if (DeviceInfo.Platform != DevicePlatform.Android) return true;

            var status = await Permissions.CheckStatusAsync<Bascula.BluetoothLEPermissions>();
            if (status != PermissionStatus.Granted)
            {
                // The prompt appears only when permission is not already granted.
                status = await Permissions.RequestAsync<Bascula.BluetoothLEPermissions>();
            }
            return status == PermissionStatus.Granted;
        }
    }
}
