/*
 * Keeps one day's sales, newest first, and the line items of one chosen sale for a view to bind
 * to. Setting the date reloads the list on the main thread, and choosing a sale shows the right
 * panel and fills its items, both read from App.Database.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input; // 👈 IMPORTANTE para RelayCommand
using MauiApp6.Models;
using System;                      // 👈 si usas DateTime
using System.Collections.ObjectModel;
using System.Linq;                 // 👈 si usas LINQ
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;

namespace MauiApp6.ViewModels
{
public partial class HistorialVentasViewModel : ObservableObject
{
    public ObservableCollection<Ventas> ListaVentas { get; set; } = new();
    public ObservableCollection<VentasDetalle> DetallesVentaSeleccionada { get; set; } = new();

    [ObservableProperty]
    private Ventas ventaSeleccionada;

    [ObservableProperty]
    private bool hayVentaSeleccionada;

    [ObservableProperty]
    private DateTime fechaConsulta = DateTime.Now;

    /// <summary>
    /// Runs after FechaConsulta changes to a new value; the initial DateTime.Now from the field
    /// initializer does not raise it, so the first load must call CargarHistorialAsync directly.
    /// </summary>
    partial void OnFechaConsultaChanged(DateTime value)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await CargarHistorialAsync();
        });
    }

    public async Task CargarHistorialAsync()
    {
        // Captured before the await so the later check can compare it.
        var fecha = FechaConsulta;
        var ventas = await App.Database.GetVentasPorFechaAsync(fecha);
        // A later date change started its own reload; this older answer is dropped.
        if (fecha != FechaConsulta) return;

        ListaVentas.Clear();
        foreach (var venta in ventas.OrderByDescending(x => x.Fecha))
            ListaVentas.Add(venta);

        // Only the panel flag resets; VentaSeleccionada and its details keep their old values.
        HayVentaSeleccionada = false; // Ocultar panel derecho
    }

    /// <summary>
    /// The toolkit exposes this as SeleccionarVentaCommand, taking the sale as parameter.
    /// </summary>
    [RelayCommand]
    public async Task SeleccionarVentaAsync(Ventas venta)
    {
        if (venta == null)
            return;

        // The panel shows before the query returns, so the previous sale's items stay visible
        // until then.
        VentaSeleccionada = venta;
        HayVentaSeleccionada = true;

        var detalles = await App.Database.ObtenerDetallesPorVentasIdAsync(venta.Id);
        // Another sale chosen meanwhile shows its own items.
        if (VentaSeleccionada != venta) return;

        DetallesVentaSeleccionada.Clear();
        foreach (var detalle in detalles)
            DetallesVentaSeleccionada.Add(detalle);
    }
}
}
