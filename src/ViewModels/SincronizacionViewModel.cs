/*
 * Backs the sync page with four commands, all run through Ejecutar. Ejecutar raises IsBusy and a
 * status message, awaits the work, then shows the result or the error in an alert. Validation sets
 * DispositivoAutorizado and btnCatalogo together. The uploads read pending rows from App.Database,
 * send them, then mark them synchronised locally.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MauiApp6.Models;
using MauiApp6.Pages.Configuracion;
using MauiApp6.Services;

namespace MauiApp6.ViewModels
{
    /// <summary>
    /// The sync page: validate this device with the server, then download the catalogue and upload
    /// pending sales and payments. Every outcome is told to the user.
    /// </summary>
    public partial class SincronizacionViewModel : ObservableObject
    {
        private readonly SyncService _syncService = new();

        /// <summary>
        /// The toolkit generates DispositivoAutorizado from this field, and each change also raises
        /// NotDispositivoAutorizado so that bindings to the inverse refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NotDispositivoAutorizado))]
        private bool dispositivoAutorizado;

        private bool _btnCatalogo;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private string mensajeEstado = string.Empty;

        public bool NotDispositivoAutorizado => !DispositivoAutorizado;

        /// <summary>The catalogue button, enabled with the others once the device is validated.</summary>
        public bool btnCatalogo
        {
            get => _btnCatalogo;
            // SetProperty raises PropertyChanged only when the value actually changes.
            set => SetProperty(ref _btnCatalogo, value);
        }

        /// <summary>
        /// Each of the four methods returns a Task, so each generated command is asynchronous.
        /// </summary>
        [RelayCommand]
        private Task Validar() => Ejecutar("Validando dispositivo...", async () =>
        {
            DispositivoAutorizado = await _syncService.ValidarDispositivoAsync(ConfiguracionPage.ObtenerIdDispositivo());
            btnCatalogo = DispositivoAutorizado;
            return DispositivoAutorizado
                ? "Dispositivo autorizado. Ya puedes sincronizar."
                : "Este dispositivo no está vinculado a ninguna empresa. Vincúlalo en Configuración.";
        });

        [RelayCommand]
        private Task Descargar() => Ejecutar("Descargando catálogos...", async () =>
        {
            // The download uses the IdEmpresa stored by a successful validation or link.
            var catalogo = await _syncService.DescargarCatalogoAsync();
            await App.Database.GuardarCatalogoAsync(catalogo.Lineas, catalogo.Productos, catalogo.Clientes);
            return $"Catálogo actualizado: {catalogo.Lineas.Count} líneas, {catalogo.Productos.Count} productos y {catalogo.Clientes.Count} clientes.";
        });

        [RelayCommand]
        private Task SubirVentas() => Ejecutar("Subiendo ventas...", async () =>
        {
            var ventas = await App.Database.GetVentasPendientesAsync();
            if (ventas.Count == 0) return "No hay ventas pendientes de subir.";

            var envio = new List<(Ventas, List<VentasDetalle>)>();
            foreach (var venta in ventas)
                envio.Add((venta, await App.Database.ObtenerDetallesPorVentasIdAsync(venta.Id)));
            await _syncService.SubirVentasAsync(envio);

            // The flags are set only after the upload returns without error. If the upload throws,
            // Ejecutar reports it and the sales stay pending for the next run.
            ventas.ForEach(v => v.Sincronizado = true);
            await App.Database.UpdateAllAsync(ventas);
            return $"Se subieron {ventas.Count} ventas.";
        });

        [RelayCommand]
        private Task SubirAbonos() => Ejecutar("Subiendo abonos...", async () =>
        {
            var abonos = await App.Database.GetAbonosPendientesAsync();
            if (abonos.Count == 0) return "No hay abonos pendientes de subir.";

            await _syncService.SubirAbonosAsync(abonos);
            // As with sales, payments are marked only after the upload succeeds.
            abonos.ForEach(a => a.Sincronizado = true);
            await App.Database.UpdateAllAsync(abonos);
            return $"Se subieron {abonos.Count} abonos.";
        });

        /// <summary>Shows the overlay with the message while the work runs, then tells how it went.</summary>
        private async Task Ejecutar(string mensaje, Func<Task<string>> trabajo)
        {
            IsBusy = true;
            MensajeEstado = mensaje;
            string titulo = "Sincronización", resultado;
            try
            {
                resultado = await trabajo();
            }
            catch (Exception ex)
            {
                titulo = "Error";
                // Any exception from the work, whether from the network or the database, becomes
                // this message, with ex.Message appended as it is.
                resultado = "No pudimos conectar con el servidor. " + ex.Message;
            }
            finally
            {
                // IsBusy drops before the alert, so the overlay is gone while the user reads the
                // result.
                IsBusy = false;
            }
            await Application.Current!.Windows[0].Page!.DisplayAlert(titulo, resultado, "OK");
        }
    }
}
