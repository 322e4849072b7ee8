using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace MauiApp6.Pages.Configuracion;

public partial class ConfigurarBasculaPage : ContentPage
{
    private readonly IAdapter _adapter;
    private readonly Services.IBasculaService _basculaService;

    public ObservableCollection<IDevice> DispositivosEncontrados { get; set; }

    public ConfigurarBasculaPage(Services.IBasculaService basculaService)
    {
        InitializeComponent();
        _basculaService = basculaService;
        _adapter = CrossBluetoothLE.Current.Adapter;
        DispositivosEncontrados = new ObservableCollection<IDevice>();
        CvDispositivos.ItemsSource = DispositivosEncontrados;

        // Suscribirse a los eventos del servicio para recibir lecturas de prueba
        _basculaService.EstadoCambiado += OnEstadoCambiado;
        _basculaService.PesoRecibido += OnPesoRecibido;

        CargarConfiguracionActual();
    }

    private void CargarConfiguracionActual()
    {
        // Shows "Ninguna" when nothing has been linked yet.
        var nombreGuardado = Preferences.Default.Get("BasculaNombre", "Ninguna");
        LblBasculaActual.Text = nombreGuardado;
    }

    // 🛡️ ESCANEO BLE DE BÁSCULAS DURANTE 5 SEGUNDOS
    private async void OnEscanearClicked(object sender, EventArgs e)
    {
        DispositivosEncontrados.Clear();
        BtnEscanear.Text = "BUSCANDO...";
        BtnEscanear.IsEnabled = false;
       
        
        LoadingControl.IconoGlyph = "\uEAF6"; 
        LoadingControl.IconoColor = Colors.Blue;
        LoadingControl.Mensaje = "Buscando básculas KUNHONG...";
        LoadingControl.IsVisible = true;

        // Detaching before attaching keeps one handler after repeated scans; otherwise every press
        // would add another subscription and each discovery would run once per earlier scan.
        _adapter.DeviceDiscovered -= OnDispositivoDescubierto;
        _adapter.DeviceDiscovered += OnDispositivoDescubierto;

        try
        {
            // The adapter's scan runs until stopped, so it is not awaited before the 5000 ms (5 s)
            // wait. The button stays disabled the whole time, so scans cannot overlap.
            var escaneo = _adapter.StartScanningForDevicesAsync();
            await Task.Delay(5000); 
            await _adapter.StopScanningForDevicesAsync();
            await escaneo;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
        
        BtnEscanear.Text = "VOLVER A ESCANEAR";
        BtnEscanear.IsEnabled = true;
        LoadingControl.IsVisible = false;
    }

    private void OnDispositivoDescubierto(object? s, DeviceEventArgs a)
    {
        var nombre = a.Device.Name;
        // Unnamed devices are skipped; the name must contain "KUNHONG" in any letter case.
        if (!string.IsNullOrEmpty(nombre) && nombre.Contains("KUNHONG", StringComparison.OrdinalIgnoreCase))
        {
            // Duplicate check by Id, since the same device is reported again during one scan. Check
            // and add both run on the main thread, so two close reports cannot both pass.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!DispositivosEncontrados.Any(d => d.Id == a.Device.Id))
                    DispositivosEncontrados.Add(a.Device);
            });
        }
    }

    private async void OnVincularClicked(object sender, EventArgs e)
    {
        var button = sender as Button;
        var dispositivoSeleccionado = button?.CommandParameter as IDevice;
        
        if (dispositivoSeleccionado != null)
        {
            // 1. Guardar el Id y Nombre seleccionado
            Preferences.Default.Set("BasculaId", dispositivoSeleccionado.Id.ToString());
            Preferences.Default.Set("BasculaNombre", dispositivoSeleccionado.Name);
            
            CargarConfiguracionActual();

            // 2. Mostrar sección de prueba en vivo y resetear el valor en pantalla
            SeccionPrueba.IsVisible = true;
            LblPesoPrueba.Text = "0.000 kg";

            // 3. Desconectar la conexión previa del servicio
            if (_basculaService.EstaConectada)
            {
                await _basculaService.DesconectarAsync();
            }

            // 4. Conectar en vivo dentro de esta misma pantalla para probar el peso
            Preferences.Default.Set("BasculaGuardada", dispositivoSeleccionado.Name);
            // The service connects by the device name, not by the Id stored above.
            await _basculaService.ConectarAsync(dispositivoSeleccionado.Name); 
        }
    }

    // ⚖️ CAPTURADOR DE ESTADO EN VIVO
    private void OnEstadoCambiado(object? sender, string mensaje)
    {
        // Service events may arrive off the UI thread; labels are only updated on the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LblEstadoPrueba.Text = mensaje;
        });
    }

    // ⚖️ CAPTURADOR DE PESO EN VIVO
    private void OnPesoRecibido(object? sender, decimal pesoKilos)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LblPesoPrueba.Text = $"{pesoKilos:0.000} kg";
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        
        // Limpieza de eventos al salir
        _adapter.DeviceDiscovered -= OnDispositivoDescubierto;
        _basculaService.EstadoCambiado -= OnEstadoCambiado;
        _basculaService.PesoRecibido -= OnPesoRecibido;
    }
}
