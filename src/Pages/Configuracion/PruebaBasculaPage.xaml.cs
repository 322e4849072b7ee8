/*
 * Test page for a USB scale: it creates one scale service, shows each weight it reports in a
 * label, shows alerts on connection and on errors, and its buttons start the connection and
 * request a weight.
 */
using Microsoft.Maui.Controls;
using MauiApp6.Platforms.Android;
using Microsoft.Maui.ApplicationModel;
using System;

namespace MauiApp6.Pages.Configuracion
{
    public partial class PruebaBasculaPage : ContentPage
    {
        private UsbScaleService? _scaleService;

        public PruebaBasculaPage()
        {
            InitializeComponent();

            // The service is created once per page, and its handlers are attached here before any
            // button can call it.
            _scaleService = new UsbScaleService();

            // 1. Escuchar el peso recibido
            _scaleService.OnPesoRecibido += (s, peso) =>
            {
                // Updates to the label are posted to the main thread, since changing controls has
                // to happen there.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // F3 keeps three decimals, so a weight of 1.5 shows as "1.500 kg".
                    lblPeso.Text = $"{peso:F3} kg";
                });
            };

            // 2. Escuchar cuando se conecta/desconecta el cable
            _scaleService.OnConexionCambiada += (s, conectada) =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Only connection shows an alert; a disconnection (false) shows nothing.
                    if (conectada)
                    {
                        await DisplayAlert("Éxito", "Báscula Rhino conectada a 9600 baudios. ¡Lista para pesar!", "OK");
                    }
                });
            };

            // 3. Escuchar errores
            _scaleService.OnError += (s, mensajeError) =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Aviso USB", mensajeError, "OK");
                });
            };
        }

        private void OnConectarClicked(object sender, EventArgs e)
        {
            _scaleService?.IniciarConexion();
        }

        private void OnLeerPesoClicked(object sender, EventArgs e)
        {
            // Le manda la letra "P" a la báscula
            _scaleService?.SolicitarPeso();
        }
    }
}
