/*
 * Covers the main sales page: line filters, the quantity popup, several open sales, the Bluetooth
 * scale, the charge popup, credit clients, missing clients and the day's history. Agregar goes
 * through the popup. It taps the product, types a quantity, finds the first trimmed screen line
 * containing the price label, drops its first four characters, taps the rest as a button and
 * accepts. Charging stores a sale, detail rows, a pending payment and the client balance. It
 * prints through a simulated printer whose text is split into lines to check widths per paper
 * size.
 */
using MauiApp6.Models;
using Microsoft.Maui.Storage;
using Plugin.BLE;

namespace MauiApp6.Tests;

public class VentasTests
{
    /// <summary>
    /// The printer is put in range and saved before linking, so it is configured when the sales
    /// page opens.
    /// </summary>
    private static Sesion AbrirVentas(ImpresoraTickets? impresora = null)
    {
        var s = new Sesion();
        if (impresora != null)
        {
            CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(impresora, emparejado: true);
            Preferences.Default.Set("ImpresoraGuardada", impresora.Name);
        }
        s.VincularYSincronizar();
        s.App.Tocar("Ventas");
        return s;
    }

    private static void Agregar(Sesion s, string producto, string cantidad, string precio = "Precio 1")
    {
        s.App.Tocar(producto);
        s.App.Escribir("TxtCantidad", cantidad);
        s.App.Tocar(s.Pantalla.Split('\n').Select(l => l.Trim()).First(l => l.Contains(precio))[4..]);
        s.App.Tocar("Aceptar");
    }

    [Fact]
    public void LasLineasFiltranLosProductos()
    {
        using var s = AbrirVentas();
        Assert.Contains("- Todos\n  ✔", s.Pantalla);
        Assert.Contains("Frijol a granel", s.Pantalla);

        s.App.Tocar("Bebidas");
        Assert.Contains("- Bebidas\n  ✔", s.Pantalla);
        Assert.DoesNotContain("- Todos\n  ✔", s.Pantalla);
        Assert.DoesNotContain("Frijol a granel", s.Pantalla);
        Assert.Contains("Agua natural 1l", s.Pantalla);
    }

    [Fact]
    public void ElPopupAgregaAlCarritoDeLaVentaActivaYCadaVentaConservaElSuyo()
    {
        using var s = AbrirVentas();
        s.App.Tocar("Coca cola 600ml");
        // The popup shows the product and its price options, here Precio 4 at 15.00. Cancelling
        // adds nothing, so the total stays 0.00.
        Assert.Contains("=== CantidadPopup ===\nCoca cola 600ml", s.Pantalla);
        Assert.Contains("Precio 4: $15.00", s.Pantalla);
        s.App.Tocar("Cancelar");
        Assert.Contains("$0.00", s.Pantalla);

        // Three units at Precio 2 total 51.00, so Precio 2 is 17.00 each.
        Agregar(s, "Coca cola 600ml", "3", "Precio 2");
        Assert.Contains("$51.00", s.Pantalla);

        // Sale 2 starts with an empty cart, so there is no Modificar button. Agua then shows its
        // 12.00 unit price and 12.00 line total.
        s.App.Tocar("2");
        Assert.DoesNotContain("<Modificar>", s.Pantalla);
        Agregar(s, "Agua natural 1l", "1");
        Assert.Contains("$12.00\n  $12.00", s.Pantalla);

        // Sale 1 kept its own row: 3 × 17.00 = 51.00. Incrementar makes it 4 × 17 = 68.00.
        s.App.Tocar("1");
        Assert.Contains("Coca cola 600ml\n  $17.00\n  $51.00", s.Pantalla);
        s.App.Tocar("Incrementar");
        Assert.Contains("$68.00", s.Pantalla);
        // Modificar reopens the popup. Accepting quantity 2 without picking a price re-prices the
        // row at 18.00, for 36.00.
        s.App.Tocar("Modificar");
        s.App.Escribir("TxtCantidad", "2");
        s.App.Tocar("Aceptar");
        Assert.Contains("Coca cola 600ml\n  $18.00\n  $36.00", s.Pantalla);

        // Cancelling the delete confirmation keeps the row. Two decrements from 2 then remove it.
        s.App.Tocar("Eliminar");
        s.App.Responder("Cancelar");
        Assert.Contains("$36.00", s.Pantalla);
        s.App.Tocar("Decrementar");
        s.App.Tocar("Decrementar");
        Assert.DoesNotContain("<Modificar>", s.Pantalla);
        // In sale 2, confirming the delete removes Agua and leaves the cart empty.
        s.App.Tocar("2");
        s.App.Tocar("Eliminar");
        s.App.Responder("Sí, quitar");
        Assert.DoesNotContain("<Modificar>", s.Pantalla);
    }

    [Fact]
    public void LaBusquedaFiltraYCadaProductoElegidoPasaPorElPopup()
    {
        using var s = AbrirVentas();
        s.App.Tocar("Buscar");
        // A barcode prefix hides Coca cola. After the popup is accepted, the search screen stays
        // open for more picks, and closing it shows 4 × 12 = 48.00.
        s.App.Escribir("SbBuscar", "7501000");
        Assert.DoesNotContain("Coca cola", s.Pantalla);
        s.App.Elegir("CvProductos", "Agua");
        s.App.Escribir("TxtCantidad", "4");
        s.App.Tocar("Aceptar");
        Assert.StartsWith("=== Buscar producto ===", s.Pantalla);
        s.App.Tocar("Cerrar");
        Assert.Contains("$48.00", s.Pantalla);
    }

    [Fact]
    public void UnProductoAGranelTomaSuCantidadDeLaBascula()
    {
        var bascula = new BasculaKunhong();
        using var s = new Sesion();
        // The scale is put in range and its connected flag and name are saved before linking, so
        // the sales page finds it.
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(bascula);
        Preferences.Default.Set("BasculaConectada", true);
        Preferences.Default.Set("BasculaGuardada", bascula.Name);
        s.VincularYSincronizar();
        s.App.Tocar("Ventas");

        s.App.Tocar("Frijol a granel");
        Assert.Contains("Cantidad tomada de la báscula (kg)", s.Pantalla);
        // A reading of "0.750Kg" fills the quantity with 0.750 after a short wait, and 0.75 × 32 =
        // 24.00.
        bascula.MostrarPeso("0.750Kg");
        s.App.Esperar(100);
        Assert.Contains("[TxtCantidad: 0.750]", s.Pantalla);
        s.App.Tocar("Aceptar");
        Assert.Contains("$24.00", s.Pantalla);
    }

    [Fact]
    public void CobrarGuardaLaVentaElAbonoLosRenglonesYElSaldoEImprimeElTicket()
    {
        var impresora = new ImpresoraTickets("Impresora POS-80");
        using var s = AbrirVentas(impresora);
        // An empty cart only warns. With 2 × 18 in the cart, the popup shows 36.00, and cancelling
        // it stores no sale for today.
        s.App.Tocar("Cobrar");
        Assert.Equal("Aviso: No has capturado ninguna cantidad.", s.App.Alertas.Last());
        s.App.Responder("OK");

        Agregar(s, "Coca cola 600ml", "2");
        s.App.Tocar("Cobrar");
        Assert.Contains("=== CobroPopup ===\nCobrar venta\n$36.00", s.Pantalla);
        s.App.Tocar("Cancelar");
        Assert.Empty(s.App.Resultado(App.Database.GetVentasPorFechaAsync(DateTime.Today)));

        s.App.Tocar("Cobrar");
        // 30 is below 36 and is flagged. 50 gives change of 50 − 36 = 14.00.
        s.App.Escribir("TxtPagaCon", "30");
        Assert.Contains("Pago insuficiente", s.Pantalla);
        s.App.Escribir("TxtPagaCon", "50");
        Assert.Contains("Cambio: $14.00", s.Pantalla);
        s.App.Tocar("Cobrar");

        Assert.Equal("Venta registrada correctamente", s.App.Toasts.Last());
        Assert.Contains("$0.00", s.Pantalla);
        var venta = s.App.Resultado(App.Database.GetVentasPorFechaAsync(DateTime.Today)).Single();
        // A cash sale leaves balance 0 and stores what was paid and the change. It is numbered 1.
        Assert.Equal((36m, 0m, 50m, 14m, 1), (venta.Total, venta.Saldo, venta.PagoCon, venta.Cambio, venta.VentaNumero));
        var detalle = s.App.Resultado(App.Database.ObtenerDetallesPorVentasIdAsync(venta.Id)).Single();
        // The detail row stores the product's cost of 12 next to the 18.00 price.
        Assert.Equal((1, 2m, 18m, 12m), (detalle.ProductoId, detalle.Cantidad, detalle.Precio, detalle.Costo));
        // The full 36.00 becomes a pending payment for company 1, and the client's balance stays
        // 0.
        var abono = s.App.Resultado(App.Database.GetAbonosPendientesAsync()).Single();
        Assert.Equal((1, venta.Id, 36m), (abono.idEmpresa, abono.idVenta, abono.Abono));
        Assert.Equal(0m, s.App.Resultado(App.Database.GetClientesAsync()).Single().Saldo);

        var ticket = impresora.Texto.Split('\n');
        // Default ticket lines are 48 wide, with the item line padded so its amount ends the line.
        Assert.Contains(ticket, l => l.Length == 48 && l.StartsWith("  2 x $18.00") && l.EndsWith("$36.00"));
        Assert.Contains(ticket, l => l.StartsWith("Cambio") && l.EndsWith("$14.00"));

        // After switching to 58mm, only the lines from "Venta #2" on are checked. The TOTAL line
        // is 32 wide, and no line is over 32 once a trailing "\r" is removed.
        Preferences.Default.Set("TamanoPapel", "58mm");
        Agregar(s, "Agua natural 1l", "1");
        s.App.Tocar("Cobrar");
        s.App.Tocar("Cobrar");
        var ticket58 = impresora.Texto.Split('\n').SkipWhile(l => !l.Contains("Venta #2")).ToList();
        Assert.Contains(ticket58, l => l.Length == 32 && l.StartsWith("TOTAL") && l.EndsWith("$12.00"));
        Assert.All(ticket58, l => Assert.True(l.TrimEnd('\r').Length <= 32, l));
    }

    [Fact]
    public void SinImpresoraAvisaYAClienteDeCreditoNoSeLeAbona()
    {
        // A credit client owes the whole 2 × 12 = 24.00, as the balance on both the sale and the
        // client, and no payment is queued.
        using var s = AbrirVentas();
        var cliente = s.App.Resultado(App.Database.GetClientesAsync()).Single();
        cliente.Credito = true;
        s.App.Resultado(App.Database.UpdateClienteAsync(cliente));

        Agregar(s, "Agua natural 1l", "2");
        s.App.Tocar("Cobrar");
        s.App.Tocar("Cobrar");
        // With no printer configured, the sale is still saved and an alert says so.
        Assert.Equal("Aviso: No hay impresora configurada. La venta se guardó.", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Equal(24m, s.App.Resultado(App.Database.GetVentasPorFechaAsync(DateTime.Today)).Single().Saldo);
        Assert.Empty(s.App.Resultado(App.Database.GetAbonosPendientesAsync()));
        Assert.Equal(24m, s.App.Resultado(App.Database.GetClientesAsync()).Single().Saldo);
    }

    [Fact]
    public void SinClientesNoSeCobra()
    {
        using var s = new Sesion();
        // The catalogue has no clients, so charging fails with an error and nothing is left
        // pending.
        s.App.Resultado(App.Database.GuardarCatalogoAsync(new List<Lineas> { new() { IdLinea = 0, NombreLinea = "Todos" } },
            new List<Producto> { new() { IdInventario = 9, Nombre = "Pan", Precio1 = 5 } }, new List<Clientes>()));
        s.App.Tocar("Ventas");
        Agregar(s, "Pan", "1");
        s.App.Tocar("Cobrar");
        s.App.Tocar("Cobrar");
        Assert.Equal("Error: No se encontró ningún cliente registrado.", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Empty(s.App.Resultado(App.Database.GetVentasPendientesAsync()));
    }

    [Fact]
    public void ElHistorialMuestraLasVentasDelDiaRecientesPrimeroYSusRenglones()
    {
        using var s = new Sesion();
        foreach (var (hora, total) in new[] { (9, 10m), (11, 20m) })
        {
            // SaveVentasAsync returns the new sale's id, which the detail row uses. Two sales
            // today at 9 and 11 get details, and a third from yesterday gets none.
            var id = s.App.Resultado(App.Database.SaveVentasAsync(new Ventas { Fecha = DateTime.Today.AddHours(hora), Total = total }));
            s.App.Resultado(App.Database.SaveDetalleAsync(new VentasDetalle { VentasId = id, Descripcion = $"Producto {hora}", Cantidad = 1, Precio = total }));
        }
        s.App.Resultado(App.Database.SaveVentasAsync(new Ventas { Fecha = DateTime.Today.AddDays(-1), Total = 99m }));

        s.App.Tocar("Historial de ventas");
        var pantalla = s.Pantalla;
        // The later sale, #2, is listed above #1, and yesterday's #3 is hidden.
        Assert.True(pantalla.IndexOf("Venta #2") < pantalla.IndexOf("Venta #1"));
        Assert.DoesNotContain("Venta #3", pantalla);

        s.App.Elegir("CvVentas", "Venta #1");
        Assert.Contains("Detalle de la venta #1\n- Producto 9", s.Pantalla);

        // Choosing yesterday in the date picker shows #3 and clears the open detail.
        s.App.Elegir("DpFecha", DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy"));
        Assert.Contains("Venta #3", s.Pantalla);
        Assert.DoesNotContain("Detalle de la venta", s.Pantalla);
    }
}
