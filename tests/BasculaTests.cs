/*
 * These tests drive the app's three scale paths against the simulated devices: a KUNHONG scale
 * found by its saved name, one picked by scanning and linking on the setup page, and a Rhino scale
 * over USB. Each test works the app only through taps, list choices and alert answers, then checks
 * the screen text, the stored preferences or the simulated device's state. Turning the radio off
 * within a test shows the error each page gives, and turning it back on lets the same page go on.
 */
using Android.Hardware.Usb;
using Microsoft.Maui.Storage;
using Plugin.BLE;
using Plugin.BLE.Abstractions;

namespace MauiApp6.Tests;

public class BasculaTests
{
    /// <summary>
    /// The saved name, not the first scale found, picks the device. The reading is shown in
    /// kilograms whatever unit the scale sends, and a lost connection clears the reading to zero.
    /// </summary>
    [Fact]
    public void PesoKunhongSeConectaALaGuardadaYMuestraKilosOGramosHastaPerderLaConexion()
    {
        var bascula = new BasculaKunhong("kunhong-02");
        using var s = new Sesion();
        // Two KUNHONG scales are in range, the default-named one first, so the Connected check
        // further down proves "BasculaGuardada" chose "kunhong-02" and not the first one found.
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(new BasculaKunhong());
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(bascula);
        Preferences.Default.Set("BasculaGuardada", bascula.Name);
        s.App.Tocar("Configuración");
        // With the radio off, the stub's scan throws "Bluetooth apagado." and the page shows that
        // message after "Error de conexión:".
        CrossBluetoothLE.Radio.State = BluetoothState.Off;
        s.App.Tocar("Probar báscula KUNHONG");
        Assert.Contains("Error de conexión: Bluetooth apagado.", s.Pantalla);
        s.App.Atras();
        CrossBluetoothLE.Radio.State = BluetoothState.On;
        s.App.Tocar("Probar báscula KUNHONG");
        Assert.Contains("Estado: ¡Conectado! Leyendo peso...", s.Pantalla);
        Assert.Equal(DeviceState.Connected, bascula.State);

        bascula.MostrarPeso("250g");
        s.App.Esperar(50);
        // Both readings come out in kilograms with three decimals: "250g" is divided by 1000 to
        // give 0.250, and "ST,+1.5Kg" gives 1.500 with the text before the number dropped.
        Assert.Contains("\n0.250\n", s.Pantalla);
        bascula.MostrarPeso("ST,+1.5Kg");
        s.App.Esperar(50);
        Assert.Contains("\n1.500\n", s.Pantalla);
        // Covering the page with a blank one and going back checks that readings still reach the
        // page after it reappears (0.5Kg shows as 0.500).
        s.App.Resultado(s.App.PaginaActual.Navigation.PushAsync(new ContentPage()));
        s.App.Atras();
        bascula.MostrarPeso("0.5Kg");
        s.App.Esperar(50);
        Assert.Contains("\n0.500\n", s.Pantalla);

        s.App.Atras();
        s.App.Tocar("Probar báscula KUNHONG");
        // The connection outlives the page: opening it again while the scale is still connected
        // reports that and does not connect a second time.
        Assert.Contains("Estado: Ya conectado a la báscula.", s.Pantalla);

        // Taking a connected scale out of range makes the stub raise DeviceConnectionLost. The
        // page then shows the out-of-range error and resets the reading to 0.000.
        CrossBluetoothLE.Radio.Adapter.SacarDeAlcance(bascula);
        s.App.Esperar(50);
        Assert.Contains("Error: Báscula apagada o fuera de rango.\n", s.Pantalla);
        Assert.Contains("\n0.000\n", s.Pantalla);
    }

    /// <summary>
    /// Scanning, linking and switching between two scales on the setup page.
    /// </summary>
    [Fact]
    public void ConfigurarBasculaEscaneaVinculaYPruebaEnVivo()
    {
        var bascula = new BasculaKunhong("KUNHONG40-67E");
        using var s = new Sesion();
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(bascula);
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(new BasculaKunhong("kunhong-02"));
        // The printer is in range too, so the list holding only two "- " lines and no "Impresora"
        // shows the scan keeps to scales.
        CrossBluetoothLE.Radio.Adapter.PonerEnAlcance(new ImpresoraTickets("Impresora POS-80"));
        s.App.Tocar("Configuración");
        s.App.Tocar("Configurar báscula");
        Assert.Contains("Báscula Vinculada Actualmente:\nNinguna", s.Pantalla);
        CrossBluetoothLE.Radio.State = BluetoothState.Off;
        s.App.Tocar("ESCANEAR DISPOSITIVOS");
        // An error found while scanning is shown as an alert, and it must be answered before the
        // page can be used again.
        Assert.Equal("Error: Bluetooth apagado.", s.App.Alertas.Last());
        s.App.Responder("OK");
        CrossBluetoothLE.Radio.State = BluetoothState.On;

        s.App.Tocar("BtnEscanear");
        Assert.Contains("(VOLVER A ESCANEAR)", s.Pantalla);
        Assert.Equal(2, s.Pantalla.Split('\n').Count(l => l.StartsWith("- ")));
        Assert.DoesNotContain("Impresora", s.Pantalla);

        s.App.Tocar("VINCULAR");
        // Linking stores the stub's Id for the device, which is made from its name, and stores the
        // name both as "BasculaNombre" and as "BasculaGuardada". It also starts the live test at
        // 0.000 kg.
        Assert.Equal((bascula.Id.ToString(), "KUNHONG40-67E", "KUNHONG40-67E"),
            (Preferences.Default.Get("BasculaId", ""), Preferences.Default.Get("BasculaNombre", ""), Preferences.Default.Get("BasculaGuardada", "")));
        Assert.Contains("Báscula Vinculada Actualmente:\nKUNHONG40-67E", s.Pantalla);
        Assert.Contains("Prueba en vivo\nEstado: ¡Conectado! Leyendo peso...\n0.000 kg", s.Pantalla);
        bascula.MostrarPeso("0.42Kg");
        s.App.Esperar(50);
        Assert.Contains("0.420 kg", s.Pantalla);

        // The second VINCULAR button links "kunhong-02". The first scale is disconnected, and the
        // live test starts again from 0.000 kg on the new one.
        s.App.Tocar("VINCULAR", 2);
        Assert.Equal(Plugin.BLE.Abstractions.DeviceState.Disconnected, bascula.State);
        Assert.Contains("Báscula Vinculada Actualmente:\nkunhong-02", s.Pantalla);
        Assert.Contains("Prueba en vivo\nEstado: ¡Conectado! Leyendo peso...\n0.000 kg", s.Pantalla);
    }

    /// <summary>
    /// With nothing plugged in, connecting gives an alert. Once a Rhino is attached, connecting
    /// holds USB permission and opens at 9600 baud, and the 'P' command reads the weight: 12.5
    /// shows as "12.500 kg".
    /// </summary>
    [Fact]
    public void BasculaUsbPidePermisoSeAbreYLeeElPeso()
    {
        using var s = new Sesion();
        s.App.Tocar("Configuración");
        s.App.Tocar("Báscula USB Rhino");
        s.App.Tocar("1. CONECTAR BÁSCULA");
        Assert.Equal("Aviso USB: No se encontró la báscula físicamente conectada.", s.App.Alertas.Last());
        s.App.Responder("OK");

        var rhino = new BasculaRhino { Peso = 12.5m };
        UsbManager.Instancia.Conectar(rhino);
        s.App.Tocar("1. CONECTAR BÁSCULA");
        Assert.True(UsbManager.Instancia.HasPermission(rhino));
        Assert.Equal("Éxito: Báscula Rhino conectada a 9600 baudios. ¡Lista para pesar!", s.App.Alertas.Last());
        s.App.Responder("OK");

        s.App.Tocar("2. LEER PESO (Comando 'P')");
        // The reading arrives after the tap, so the test waits for the text and not a fixed time.
        // The assertion fails if the text never appears.
        Assert.True(s.App.EsperarHasta(() => s.Pantalla.Contains("12.500 kg")));
    }
}
