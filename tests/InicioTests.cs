/*
 * These tests check that every page opens from the start page or from Configuración with its own
 * title. They also check that settings chosen in Configuración and the device id stay the same
 * after s.Reiniciar. The last step uses the saved barcode reader to add a scanned product to a
 * quick sale.
 */
using MauiApp6.Models;
using MauiApp6.Pages.Configuracion;
using Microsoft.Maui.Storage;
using Plugin.BLE;

namespace MauiApp6.Tests;

public class InicioTests
{
    /// <summary>
    /// Each button is tapped, the header line "=== title ===" is checked, and the test goes back.
    /// After each check the app is on the start page again (or on Configuración in the second loop)
    /// before the next button is tapped.
    /// </summary>
    [Fact]
    public void LaAppAbreEnInicioYDesdeAhiSeLlegaACadaPagina()
    {
        using var s = new Sesion();
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(new BasculaKunhong());
        Assert.StartsWith("=== Inicio ===", s.Pantalla);

        var paginas = new (string Boton, string Titulo)[]
        {
            ("Ventas", "VentasPage"), ("Venta rápida", "Venta rápida"), ("Nuevo producto", "Alta de Producto"),
            ("Editar producto", "Buscar producto"), ("Nueva categoría", "Registrar Nueva Categoría"),
            ("Historial de ventas", "Historial de ventas"), ("Sincronización", "SincronizacionPage"), ("Configuración", "Configuración"),
        };
        foreach (var (boton, titulo) in paginas)
        {
            s.App.Tocar(boton);
            Assert.StartsWith($"=== {titulo} ===", s.Pantalla);
            s.App.Atras();
        }

        s.App.Tocar("Configuración");
        foreach (var (boton, titulo) in new[] { ("Configurar báscula", "ConfigurarBasculaPage"), ("Probar báscula KUNHONG", "Probar Báscula KUNHONG"),
                     ("Báscula USB Rhino", "PruebaBasculaPage"), ("Vincular dispositivo", "VincularPage"), ("Registrar empresa", "RegistroPage") })
        {
            s.App.Tocar(boton);
            Assert.StartsWith($"=== {titulo} ===", s.Pantalla);
            s.App.Atras();
        }
    }

    [Fact]
    public void ConfiguracionGuardaLosAjustesYElIdDelDispositivoSeConserva()
    {
        using var s = new Sesion();
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(new ImpresoraTickets("Impresora POS-80"), emparejado: true);
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(new LectorCodigos("Lector BT-2D"), emparejado: true);
        s.App.Tocar("Configuración");
        // The id that ConfiguracionPage gives must be the one shown on screen, and the same id
        // must show after the restart further down.
        var id = ConfiguracionPage.ObtenerIdDispositivo();
        Assert.Contains(id, s.Pantalla);

        s.App.Elegir("PckImpresora", "Impresora POS-80");
        s.App.Elegir("PckPapel", "58mm");
        s.App.Elegir("PckLector", "Lector BT-2D");
        // A single tap stores true for each switch, so both are off when the page opens.
        s.App.Tocar("SwLector");
        s.App.Tocar("SwBascula");
        Assert.Equal(("Impresora POS-80", "58mm", true, true),
            (Preferences.Default.Get("ImpresoraGuardada", ""), Preferences.Default.Get("TamanoPapel", ""),
             Preferences.Default.Get("LectorConectado", false), Preferences.Default.Get("BasculaConectada", false)));

        // After s.Reiniciar the reader is put in range again and a one-product catalogue is saved.
        // The page must then show the paper size, the switch and the reader as they were chosen
        // before.
        s.Reiniciar();
        var lector = new LectorCodigos("Lector BT-2D");
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(lector, emparejado: true);
        s.App.Resultado(App.Database.GuardarCatalogoAsync(new List<Lineas>(),
            new List<Producto> { new Producto { IdInventario = 1, CodigoBarras = "C1", Nombre = "Producto 01", Precio1 = 5m } }, new List<Clientes>()));
        s.App.Tocar("Configuración");
        Assert.Contains(id, s.Pantalla);
        Assert.Contains("[PckPapel: 58mm]", s.Pantalla);
        Assert.Contains("[SwBascula: sí]", s.Pantalla);
        Assert.Contains("[PckLector: Lector BT-2D]", s.Pantalla);

        s.App.Atras();
        s.App.Tocar("Venta rápida");
        lector.Escanear("C1");
        // The stub sends "C1" followed by CR. The product with barcode C1 is added as one unit at
        // its Precio1, and the sale shows "1 x $5.00".
        Assert.True(s.App.EsperarHasta(() => s.Pantalla.Contains("Producto 01\n  1 x $5.00")));
    }
}
