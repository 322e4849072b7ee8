/*
 * Covers the quick-sale screen: the grid of newest products, the keyboard and Bluetooth scanners,
 * several parallel tickets, charging and search. Each open ticket is kept as Producto rows in the
 * transactions database, with ConceptoTicket holding the ticket number, and Renglones reads the
 * active rows for one ticket. AbrirVentaRapida runs its setup callback after linking and before
 * opening the page, so simulated Bluetooth devices and their saved preferences are in place when
 * the page loads.
 */
using MauiApp6.Models;
using Microsoft.Maui.Storage;
using Plugin.BLE;

namespace MauiApp6.Tests;

public class VentaRapidaTests
{
    private static Sesion AbrirVentaRapida(Action<Sesion>? antes = null)
    {
        var s = new Sesion();
        s.VincularYSincronizar();
        antes?.Invoke(s);
        s.App.Tocar("Venta rápida");
        return s;
    }

    /// <summary>
    /// The inner Resultado waits for the transactions connection and the outer one waits for the
    /// query.
    /// </summary>
    private static List<Producto> Renglones(Sesion s, int venta) =>
        s.App.Resultado(s.App.Resultado(App.GetTransaccionesDbAsync()).Table<Producto>()
            .Where(p => p.ConceptoTicket == venta && p.activo).ToListAsync());

    /// <summary>
    /// Matches only a printed line exactly 32 characters wide that starts and ends with the given
    /// texts, such as a label and an amount padded apart.
    /// </summary>
    private static bool Impreso(ImpresoraTickets impresora, string inicio, string fin) =>
        impresora.Texto.Split('\n').Any(l => l.Length == 32 && l.StartsWith(inicio) && l.EndsWith(fin));

    [Fact]
    public void MuestraLosTreintaProductosMasNuevosYAvanza()
    {
        using var s = new Sesion();
        // Names are padded to two digits so that "Producto 02" cannot be found inside "Producto
        // 26".
        var productos = Enumerable.Range(1, 32).Select(i => new Producto { IdInventario = i, CodigoBarras = $"C{i}", Nombre = $"Producto {i:00}" }).ToList();
        s.App.Resultado(App.Database.GuardarCatalogoAsync(new List<Lineas>(), productos, new List<Clientes>()));
        s.App.Tocar("Venta rápida");
        // Products appear newest id first. The first view reaches 27, and 26 arrives later as the
        // grid advances. The grid holds at most thirty, 03 to 32, so 02 never shows.
        Assert.True(s.App.EsperarHasta(() => s.Pantalla.Contains("Producto 32")));
        Assert.Contains("Producto 27", s.Pantalla);
        Assert.DoesNotContain("Producto 26", s.Pantalla);

        Assert.True(s.App.EsperarHasta(() => s.Pantalla.Contains("Producto 26")));
        Assert.DoesNotContain("Producto 02", s.Pantalla);
    }

    [Fact]
    public void ElEscanerDeTecladoAgregaSoloEncendidoYAvisaCodigosDesconocidos()
    {
        using var s = AbrirVentaRapida();
        // With the scanner off, a full code with a line end is cleared from the field and nothing
        // is added.
        s.App.Escribir("TxtScanner", "7501055300075\n");
        Assert.Contains("[TxtScanner: ]", s.Pantalla);
        Assert.Empty(Renglones(s, 1));

        s.App.Tocar("Escáner");
        // With the scanner on, a code without a line end adds nothing. The "\r\n" ending triggers
        // the lookup and adds one unit at 18.00, shown with the ticket total and a count of 1.
        s.App.Escribir("TxtScanner", "7501055300075");
        Assert.Empty(Renglones(s, 1));
        s.App.Escribir("TxtScanner", "7501055300075\r\n");
        Assert.Contains("Coca cola 600ml\n  1 x $18.00", s.Pantalla);
        Assert.Contains("$18.00\n(1)", s.Pantalla);

        s.App.Escribir("TxtScanner", "999\n");
        Assert.Equal("No Registrado: Código no existe: 999", s.App.Alertas.Last());
    }

    [Fact]
    public void ElLectorBluetoothVendeRegistraElEscaneoYAvisaAlServidor()
    {
        var lector = new LectorCodigos("Lector BT-2D");
        using var s = AbrirVentaRapida(_ =>
        {
            // The reader is paired and in range, and its id and connected flag are saved, so the
            // page connects to it on opening.
            CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(lector, emparejado: true);
            Preferences.Default.Set("LectorId", lector.Id.ToString());
            Preferences.Default.Set("LectorConectado", true);
        });

        lector.Escanear("7501000111206");
        // Each scan is reported to the server in the background, so the test waits on the server's
        // count rather than the screen.
        Assert.True(s.App.EsperarHasta(() => s.Servidor.Datos.Escaneos.Count == 1));
        Assert.Contains("Agua natural 1l\n  1 x $12.00", s.Pantalla);

        // After leaving and reopening the page, the reader still sells and the same row grows to 2
        // units. Esperar gives the screen time to catch up after the server report.
        s.App.Atras();
        s.App.Tocar("Venta rápida");
        lector.Escanear("7501000111206");
        Assert.True(s.App.EsperarHasta(() => s.Servidor.Datos.Escaneos.Count == 2));
        s.App.Esperar(300);
        Assert.Contains("Agua natural 1l\n  2 x $12.00", s.Pantalla);
        var catalogo = s.App.Resultado(App.GetCatalogoDbAsync());
        // The scan is also logged locally in the catalogue database's Venta table.
        Assert.Equal("7501000111206", s.App.Resultado(catalogo.Table<Venta>().FirstAsync()).CodigoBarras);

        // An unknown code raises an alert and is still reported, with encontrado false. Every
        // report carries company id 1.
        lector.Escanear("555");
        Assert.True(s.App.EsperarHasta(() => s.App.HayAlertaPendiente));
        Assert.Equal("No encontrado: Producto con código 555 no existe", s.App.Alertas.Last());
        Assert.True(s.App.EsperarHasta(() => s.Servidor.Datos.Escaneos.Count == 3));
        var escaneos = s.Servidor.Datos.Escaneos.Select(e => ((string)e["codigoBarras"]!, (bool)e["encontrado"]!, (int)e["idEmpresa"]!));
        Assert.Equal(new[] { ("7501000111206", true, 1), ("7501000111206", true, 1), ("555", false, 1) }, escaneos);
    }

    [Fact]
    public void CadaVentaConservaSuTicketAlVolverAAbrir()
    {
        using var s = AbrirVentaRapida();
        // The number after "+" or "-" picks a product button. As the totals show, 3 is Coca cola
        // at 18.00, 2 is Agua at 12.00 and 1 is Frijol at 32.00, so 2 × 18 + 12 = 48.
        s.App.Tocar("+", 3);
        s.App.Tocar("+", 3);
        s.App.Tocar("+", 2);
        Assert.Contains("Coca cola 600ml\n  2 x $18.00", s.Pantalla);
        Assert.Contains("$48.00\n(1)", s.Pantalla);
        s.App.Tocar("-", 3);
        Assert.Contains("Coca cola 600ml\n  1 x $18.00", s.Pantalla);
        // Removing Agua leaves only the one Coca cola, 18.00. Tapping "2" switches to ticket 2,
        // where Frijol alone gives 32.00.
        s.App.Tocar("Borrar", 2);
        Assert.Contains("$18.00\n(1)", s.Pantalla);
        s.App.Tocar("2");
        s.App.Tocar("+", 1);
        Assert.Contains("$32.00\n(1)", s.Pantalla);

        s.App.Atras();
        s.App.Tocar("Venta rápida");
        // Reopening restores ticket 1 as active with its 18.00, and the removed Agua stays
        // removed.
        Assert.Contains("$18.00\n(1)", s.Pantalla);
        Assert.DoesNotContain("Agua natural 1l\n  1 x", s.Pantalla);
        s.App.Tocar("2");
        Assert.Contains("Frijol a granel\n  1 x $32.00", s.Pantalla);
        // Decrementing the last unit deletes the row, leaving ticket 2 empty.
        s.App.Tocar("-", 1);
        Assert.Empty(Renglones(s, 2));
    }

    [Fact]
    public void CobrarLimpiaElTicketRegresaALaVentaUnoEImprime()
    {
        var impresora = new ImpresoraTickets("Impresora POS-80");
        using var s = AbrirVentaRapida(_ =>
        {
            CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(impresora, emparejado: true);
            Preferences.Default.Set("ImpresoraGuardada", impresora.Name);
        });
        // Card payment on an empty ticket does nothing, not even an alert.
        var alertas = s.App.Alertas.Count;
        s.App.Tocar("Pago con tarjeta");
        Assert.Equal(alertas, s.App.Alertas.Count);

        // Ticket 1 gets Frijol, 32.00. Ticket 2 gets Coca cola plus Agua, 18 + 12 = 30.00.
        s.App.Tocar("+", 1);
        s.App.Tocar("2");
        s.App.Tocar("+", 3);
        s.App.Tocar("+", 2);
        // Charging ticket 2 by transfer empties it, switches back to ticket 1 and prints a TOTAL
        // line of 30.00.
        s.App.Tocar("Venta 2: Transferencia");
        Assert.Contains("$32.00\n(1)", s.Pantalla);
        Assert.Empty(Renglones(s, 2));
        Assert.True(s.App.EsperarHasta(() => Impreso(impresora, "TOTAL", "$30.00")));

        // Charging ticket 1 by card shows a success alert, empties the ticket and prints a line
        // with quantity, name and amount.
        s.App.Tocar("Pago con tarjeta");
        Assert.Equal("Éxito: Se realizo el cobro en PAGO CON TARJETA", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Empty(Renglones(s, 1));
        Assert.True(s.App.EsperarHasta(() => Impreso(impresora, "1 Frijol a granel", "$32.00")));
    }

    [Fact]
    public void LaBusquedaEncuentraPorNombreOCodigoYAgregaAlTicket()
    {
        using var s = AbrirVentaRapida();
        s.App.Tocar("Buscar");
        // The search matches part of a barcode, so this fragment lists Frijol alone. Picking Agua
        // returns to quick sale with one unit added.
        s.App.Escribir("SbBuscar", "2000000");
        Assert.Contains("- Frijol a granel", s.Pantalla);
        Assert.DoesNotContain("Agua", s.Pantalla);
        s.App.Escribir("SbBuscar", "agua");
        s.App.Elegir("CvProductos", "Agua");
        Assert.StartsWith("=== Venta rápida ===", s.Pantalla);
        Assert.Contains("Agua natural 1l\n  1 x $12.00", s.Pantalla);
    }
}
