using MauiApp6.Models;
using SQLite;
using System.Collections.ObjectModel;
using System.Diagnostics;
using MauiApp6.Hardware;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Microsoft.Maui.Dispatching; // Para Timer
using System.Linq; // ✅ NECESARIO PARA FIRSTORDEFAULT()

namespace MauiApp6;

[QueryProperty(nameof(VentaId), "VentaId")]
public partial class VentaRapidaPage : ContentPage
{
    // --- LÓGICA PARA LAS 3 VENTAS ---
    readonly Color ColorActivo = Color.FromArgb("#10B981"); // Verde
    readonly Color ColorMedio = Color.FromArgb("#f59e0b");  // Naranja
    readonly Color ColorInactivo = Color.FromArgb("#3b82f6"); // Azul
    // ------------------------------------

    private bool _activarLecturaIndividual = false;
    /// <summary>
    /// Valid values are 1 to 3. Any other value is styled like sale 3, by the else branch in
    /// ActualizarTotalesUI.
    /// </summary>
    private int _ventaActualId = 1; // 1 = Cliente1, 2 = Cliente2, 3 = Cliente3

    public ObservableCollection<Producto> Carrito { get; set; }
    private ObservableCollection<Producto> _catalogoProductos;

    // 🔥🔥 CONFIGURACIÓN ESTRICTA DE BASES DE DATOS 🔥🔥
    private SQLiteAsyncConnection _db;      // Catálogo
    private SQLiteAsyncConnection _dbLocal; // Transacciones

    // --- VARIABLES DEL LECTOR DE PANTALLA (Bluetooth 2) ---
    private SqliteTransactionStore? _sqliteStore;
    private DeviceStreamReader? _streamReader;
    private IAdapter _adapterPantalla;
    private IDevice _deviceRevisado;
    private CancellationTokenSource _cancelReaderPantalla;
    // --------------------------------------------------------

    // --- VARIABLES DEL LECTOR BASE (el guardado en configuración) ---
    private IAdapter _adapterBase;
    private CancellationTokenSource _catalogReaderCts;
    private IDevice? _deviceEncontradoBase;
    private SqliteTransactionStore? _dbStore;
    private DeviceStreamReader? _deviceReader;

    /// <summary>True while a charge runs, so a second tap does not charge twice.</summary>
    private bool IsLoading { get; set; }

    private double _avancePorTick = 0;
    /// <summary>
    /// There are 6 tiles per page, matching Span="6" in the product grid.
    /// </summary>
    private int _productosPorPagina = 6; // 20% de 30
    private CancellationTokenSource _cts = new CancellationTokenSource();

    /// <summary>
    /// This is set from navigation ("VentaId"). The total is refreshed only once the cart exists,
    /// since the setter may run before the constructor finishes.
    /// </summary>
    public int VentaId
    {
        set
        {
            // Opcional: Si quieres cambiar de venta desde URL
            _ventaActualId = value;

            // Verificación de seguridad por si el binding tarda
            if (Carrito != null)
                ActualizarTotalesUI();
        }
    }

    /// <summary>
    /// The wide gap between date and time is part of the format string.
    /// </summary>
    public string FechaActual => DateTime.Now.ToString("dd/MM/yyyy     HH:mm:ss");

    public VentaRapidaPage()
    {
        InitializeComponent();

        _catalogoProductos = new ObservableCollection<Producto>();
        Carrito = new ObservableCollection<Producto>();
        BindingContext = this;

        // Not awaited. Connection and load errors are caught inside and shown as an alert.
        _ = InicializarCarritoSeguro();

        StartRelojCarrusel();
    }

    // ✅ 1. CONEXIÓN ESTRICTA Y ASYNC A LAS BASES DE DATOS
    private async Task InicializarCarritoSeguro()
    {
        try
        {
            // ✅ INICIALIZAR LAS DOS CONEXIONES
            _db = await App.GetCatalogoDbAsync();        // Catálogo
            _dbLocal = await App.GetTransaccionesDbAsync(); // Transacciones

            await CargarProductosAsync();
            await RefrescarCarrito();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error conectando a Base de Datos Async: {ex.Message}");
            await DisplayAlert("Error Crítico", $"Fallo en BD: {ex.Message}", "OK");
        }
    }

    private async Task CargarProductosAsync()
    {
        try
        {
            // Cargar mosaico de botones rápidos
            var lista = await _db.Table<Producto>().OrderByDescending(p => p.Id).Take(30).ToListAsync();
            _catalogoProductos.Clear();
            foreach (var p in lista) _catalogoProductos.Add(p);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error al cargar productos: " + ex.Message);
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _timerCarrusel?.Start();
        // The reader saved in settings starts once the ticket files are open.
        if (Preferences.Default.Get("LectorConectado", false) && _deviceReader == null)
        {
            _dbLocal ??= await App.GetTransaccionesDbAsync();
            await IniciarServicioBase(Preferences.Default.Get("LectorId", string.Empty));
        }
    }

    /// <summary>The reader and the carousel stop while the screen is not shown; OnAppearing starts them again.</summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _timerCarrusel?.Stop();
        _catalogReaderCts?.Cancel();
        _deviceReader = null;
    }

#if ANDROID
    private static readonly Android.Media.ToneGenerator Pitido = new(Android.Media.Stream.Notification, 100);

    private static void PlayBeep() => Pitido.StartTone(Android.Media.Tone.PropBeep, 150);
#else
    private static void PlayBeep() => Console.Beep();
#endif

    /// <summary>Runs the work on the UI thread, where the ticket's collection lives.</summary>
    private Task DispatchItems(Func<Task> accion) => Dispatcher.DispatchAsync(accion);

    // =========================================================
    // 🕰️ LÓGICA DEL CARRUSEL
    // =========================================================
    private void StartRelojCarrusel()
    {
        var timer = _timerCarrusel = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(50);
        timer.Tick += (s, e) =>
        {
            // An empty catalog must return here, because the integer modulo on the next lines
            // would divide by zero.
            if (_catalogoProductos.Count == 0) return;

            // Advance per 50 ms tick. With 6 per page: 6 × 0.050 / 15 = 0.02 positions per tick,
            // or 0.4 per second, so a full page of 6 scrolls past in 15 seconds.
            _avancePorTick = (_productosPorPagina * 0.050) / 15.0;

            // Products that left the window are taken off, so only the current page is shown.
            var ventana = Enumerable.Range(0, _productosPorPagina).Select(i => _catalogoProductos[((int)_inicioCarrusel + i) % _catalogoProductos.Count]).ToList();
            foreach (var fuera in _productosVisibles.Except(ventana).ToList()) _productosVisibles.Remove(fuera);
            for (int i = 0; i < _productosPorPagina; i++)
            {
                // The int cast drops the fractional part of the start, so the visible window moves
                // one whole product at a time while _inicioCarrusel creeps forward. The modulo
                // wraps the window to the start of the catalog.
                int indexActual = ((int)_inicioCarrusel + i) % _catalogoProductos.Count;
                // Products already in _productosVisibles are not added again, so the same product
                // is never listed twice.
                if (!_productosVisibles.Contains(_catalogoProductos[indexActual]))
                    _productosVisibles.Add(_catalogoProductos[indexActual]);
            }

            // The modulo keeps the start within 0 to Count, so it cannot grow without bound.
            _inicioCarrusel = (_inicioCarrusel + _avancePorTick) % _catalogoProductos.Count;
        };
        timer.Start();
    }

    private IDispatcherTimer? _timerCarrusel;
    private double _inicioCarrusel = 0;
    private readonly ObservableCollection<Producto> _productosVisibles = new ObservableCollection<Producto>();
    public ObservableCollection<Producto> ProductosVisibles => _productosVisibles;

    // =========================================================
    // 🔌 LÓGICA DEL LECTOR DE PANTALLA (BLUETOOTH 2)
    // =========================================================

    public async Task IniciarLectorPantalla(string deviceIdGuardado)
    {
        _adapterPantalla = CrossBluetoothLE.Current.Adapter;
        _cancelReaderPantalla = new CancellationTokenSource();

        if (CrossBluetoothLE.Current.State != BluetoothState.On)
        {
            Debug.WriteLine("❌ Bluetooth apagado (Lector Pantalla)");
            return;
        }

        try
        {
            // A saved id that matches a bonded device connects straight away and skips scanning.
            var bondedDevice = _adapterPantalla.BondedDevices.FirstOrDefault(d => d.Id.ToString() == deviceIdGuardado);

            if (bondedDevice != null)
            {
                await IntentarAbrirSPP(bondedDevice);
                return;
            }

            _deviceRevisado = null;

            // The three scans run at once and share _deviceRevisado. Each wait loop ends when a
            // device is set, the adapter stops scanning, or the token is cancelled.
            await Task.WhenAll(
                EscanearLectorPantalla(new Guid("0000ffe0-0000-1000-8000-00805f9b34fb")),
                EscanearLectorPantalla(new Guid("49535343-fe7d-4ae5-8fa9-9fafd205e455")),
                EscanearLectorPantalla(new Guid("0000ae30-0000-1000-8000-00805f9b34fb"))
            );

            var device = _deviceRevisado;

            // 🔥 FALLBACK: conectar automáticamente a cualquier dispositivo SPP sin discovery
            if (device == null)
                device = _adapterPantalla.BondedDevices.FirstOrDefault();

            if (device != null)
            {
                Debug.WriteLine($"✅ Lector pantalla conectado: {device.Name}");
                await _adapterPantalla.StopScanningForDevicesAsync();
                await IntentarAbrirSPP(device);
            }
            else
            {
                Debug.WriteLine("❌ No se encontró lector pantalla");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error buscando lector de pantalla: {ex.Message}");
        }
    }

    private async Task IntentarAbrirSPP(IDevice device)
    {
        try
        {
            var streamService = await device.GetServiceAsync(SppUuids.Service);
            
            if (streamService == null)
            {
                var services = await device.GetServicesAsync();
                streamService = services.FirstOrDefault(s => s.Id == SppUuids.Service);
            }

            if (streamService != null)
            {
                // Readings from the device are stored through the transactions database, not the
                // catalog.
                _sqliteStore = new SqliteTransactionStore(_dbLocal); 
                _streamReader = new DeviceStreamReader(_adapterPantalla, streamService, _sqliteStore);

                bool opened = await _streamReader.TryOpenAsync(_cancelReaderPantalla.Token);
                if (opened)
                {
                    // The read loop is not awaited. It runs until its token is cancelled, and this
                    // method returns right after opening.
                    _ = _streamReader.RunLoopAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error abriendo SPP en pantalla de ventas: {ex.Message}");
        }
    }

    private async Task EscanearLectorPantalla(Guid serviceUuid)
    {
        try
        {
            await _adapterPantalla.StartScanningForDevicesAsync(new[] { serviceUuid });

            while (_adapterPantalla.IsScanning &&
                   _deviceRevisado == null &&
                   !(_cancelReaderPantalla?.IsCancellationRequested ?? true))
            {
                await Task.Delay(200);
            }
        }
        catch { }
    }
    
    // =========================================================
    // 🛒 CONTROLES DE VENTA (BOTONES 1, 2, 3)
    // =========================================================

    private async void OnCambiarVentaClicked(object sender, EventArgs e)
    {
        var btn = sender as Button;
        if (btn == null || !int.TryParse(btn.CommandParameter?.ToString(), out int id)) return;

        _ventaActualId = id;
        ActualizarTotalesUI();
        // The active sale is fully opaque and the others are dimmed to 0.4. ActualizarTotalesUI
        // sets the same values.
        BtnVenta1.Opacity = (id == 1) ? 1.0 : 0.4;
        BtnVenta2.Opacity = (id == 2) ? 1.0 : 0.4;
        BtnVenta3.Opacity = (id == 3) ? 1.0 : 0.4;
        await RefrescarCarrito();
    }

    private async Task RefrescarCarrito()
    {
        try
        {
            // ✅ USAMOS _dbLocal AQUÍ
            // The cart always comes from stored rows of the active sale (ConceptoTicket) that are
            // still marked activo. Nothing else in memory survives a refresh.
            var items = await _dbLocal.Table<Producto>().Where(p => p.ConceptoTicket == _ventaActualId && p.activo == true).ToListAsync();
            Carrito.Clear();
            foreach (var it in items) Carrito.Add(it);
            ActualizarTotalesUI();
        }
        catch (Exception ex) { await DisplayAlert("Error", ex.Message, "OK"); }
    }

    private async void OnAgregarProductoRapido(object sender, EventArgs e)
    {
        var btn = sender as Button;
        if (btn?.CommandParameter is Producto p) await AccionAgregar(p);
    }

    private async Task AccionAgregar(Producto p)
    {
        try
        {
            if (Carrito == null) Carrito = new ObservableCollection<Producto>();

            // A match needs both the barcode and the active sale, so the same product in sales 1
            // and 2 stays two separate rows.
            var productoEnCarrito = Carrito.FirstOrDefault(x => x.CodigoBarras == p.CodigoBarras && x.ConceptoTicket == _ventaActualId);

            if (productoEnCarrito != null)
            {
                // Lines without a unit price take the product's price. If that is still 0.001 or
                // less, the next line sets it to 0.01.
                if (productoEnCarrito.PrecioUnitario <= 0) productoEnCarrito.PrecioUnitario = productoEnCarrito.PrecioVentaDolar;
                if (productoEnCarrito.PrecioUnitario <= 0.001m) productoEnCarrito.PrecioUnitario = 0.01m;

                productoEnCarrito.Cantidad++;
                // The subtotal is recomputed from scratch, e.g. 2.50 × 3 = 7.50, so earlier
                // rounding does not build up.
                productoEnCarrito.SubtotalGlobal = productoEnCarrito.PrecioUnitario * productoEnCarrito.Cantidad;

                await _dbLocal.UpdateAsync(productoEnCarrito);
            }
            else
            {
                var nuevoItem = new Producto
                {
                    Id = 0,
                    CodigoBarras = p.CodigoBarras,
                    Nombre = p.Nombre,
                    ImagenBase64 = p.ImagenBase64,
                    PrecioVentaDolar = p.PrecioVentaDolar,

                    Cantidad = 1,
                    PrecioUnitario = p.PrecioVentaDolar,
                    SubtotalGlobal = p.PrecioVentaDolar,

                    ConceptoTicket = _ventaActualId,
                    activo = true,
                    FechaAlta = DateTime.Now
                };

                // New lines are never stored with a zero or negative price; 0.01 is the floor.
                if (nuevoItem.PrecioUnitario <= 0) nuevoItem.PrecioUnitario = 0.01m;
                if (nuevoItem.SubtotalGlobal <= 0) nuevoItem.SubtotalGlobal = 0.01m;

                // ✅ INSERTAMOS EN DB LOCAL
                await _dbLocal.InsertAsync(nuevoItem);
            }

            // Reloading after the write makes Carrito show the stored rows. This includes the Id
            // assigned on insert, which later updates and deletes rely on.
            await RefrescarCarrito();
            PlayBeep();
        }
        catch (Exception ex) { await DisplayAlert("Error", ex.Message, "OK"); }
    }

    private async void OnCobrarClicked(object sender, EventArgs e) => await ProcesarCobro(Carrito.ToList());

    // Recibe el "origen" (Pantalla o Lector)
    internal async Task ProcesarVentaDefinitiva(string codigoBarras, string origen)
    {
        try
        {
            await _db.InsertAsync(new Venta
            {
                CodigoBarras = codigoBarras,
                FechaVenta = DateTime.Now,
                Total = 0 // total=0 la marca como pendiente de subir a SQL Server
            });
        } catch { }

        // This lookup reads the catalog database (_db), as ProcesarVentaDirecta does.
        var producto = await _db.Table<Producto>()
            .Where(p => p.CodigoBarras == codigoBarras)
            .FirstOrDefaultAsync();

        if (producto != null)
        {
            await AccionAgregar(producto);
            Debug.WriteLine($"✅ Ticket procesado ({origen}): {producto.Nombre} | Pendiente sincronización servidor");
            // Notificar al servidor central si está conectado
            _ = App.ClienteCentral?.EnviarProductoEscaneadoAsync(producto);
        }
        else
        {
            _ = App.ClienteCentral?.EnviarTicketSinCbAsync(codigoBarras);
            await DisplayAlert("No encontrado", $"Producto con código {codigoBarras} no existe", "OK");
        }
    }

    private async void OnBorrarProductoRapido(object sender, EventArgs e)
    {
        if ((sender as Button)?.CommandParameter is Producto p) await AccionDescontar(p);
    }

    private async Task AccionDescontar(Producto p)
    {
        try
        {
            var itemEnCarrito = Carrito.FirstOrDefault(x => x.CodigoBarras == p.CodigoBarras && x.ConceptoTicket == _ventaActualId);

            if (itemEnCarrito != null)
            {
                // Above 1 the quantity drops by one and the subtotal is recomputed; at 1 the row
                // is deleted.
                if (itemEnCarrito.Cantidad > 1)
                {
                    itemEnCarrito.Cantidad--;
                    itemEnCarrito.SubtotalGlobal = itemEnCarrito.PrecioUnitario * itemEnCarrito.Cantidad;
                    await _dbLocal.UpdateAsync(itemEnCarrito);
                }
                else
                {
                    await _dbLocal.DeleteAsync(itemEnCarrito);
                }
                await RefrescarCarrito();
            }
        }
        catch (Exception ex) { await DisplayAlert("Error", ex.Message, "OK"); }
    }

    private async void OnBorrarProductoClicked(object sender, EventArgs e)
    {
        var parametro = (sender as ImageButton)?.CommandParameter ?? (sender as Button)?.CommandParameter;
        // The row leaves the ticket file, as AccionDescontar deletes it.
        if (parametro is Producto p) await _dbLocal.DeleteAsync(p);
        await RefrescarCarrito();
    }

    // =========================================================
    // 🔥 FUNCIÓN AUXILIAR: CALCULA Y ACTUALIZA VISUALMENTE LA LETRA GIGANTE
    // =========================================================
    private void ActualizarTotalesUI()
    {
        decimal totalCalculado = 0;

        // 1. Calculamos basado EXCLUSIVAMENTE en la lista del Carrito
        if (Carrito != null && Carrito.Count > 0)
        {
            // The total is the sum of SubtotalGlobal over the shown lines. An empty cart gives 0.
            totalCalculado = Carrito.Sum(x => x.SubtotalGlobal);
        }

        // 2. Asignamos a la variable de texto total
        // Como LblTotal ya está en MainThread, esto protege el binding interno
        LblTotal.Text = totalCalculado.ToString("C2");

        // 3. Actualizar botones visuales de ventas (1, 2, 3)
        BtnVenta1.Opacity = (_ventaActualId == 1) ? 1.0 : 0.4;
        BtnVenta2.Opacity = (_ventaActualId == 2) ? 1.0 : 0.4;
        BtnVenta3.Opacity = (_ventaActualId == 3) ? 1.0 : 0.4;

        // 4. Actualizar Borde y Fondo del TOTAL
        if (_ventaActualId == 1)
        {
            BordeTotal.Stroke = ColorActivo;
            BordeTotal.BackgroundColor = Color.FromArgb("#E8F5E9");
        }
        else if (_ventaActualId == 2)
        {
            BordeTotal.Stroke = ColorMedio;
            BordeTotal.BackgroundColor = Color.FromArgb("#FFF9C4");
        }
        else
        {
            BordeTotal.Stroke = ColorInactivo;
            BordeTotal.BackgroundColor = Color.FromArgb("#E3F2FD");
        }
    }

    // =========================================================
    // PROCESAR PAGO REFACTORIZADO PARA THREAD-SAFETY
    // =========================================================
    private async Task ProcesarCobro(List<Producto> itemsParaImprimir)
    {
        // An empty ticket returns without charging or printing.
        if (itemsParaImprimir == null || itemsParaImprimir.Count == 0) return;

        try
        {
            // 1. Capturar Datos (opcionales, para auditoría)
            string tituloCompleto = string.Join(", ", Carrito.Select(x => x.Nombre));
            decimal totalPagado = Carrito.Sum(x => x.SubtotalGlobal);
            int usuarioId = Preferences.Get("UsuarioId", 1);

            // 2. Cerrar el ticket: sus renglones dejan de estar activos en el archivo de transacciones
            foreach (var item in itemsParaImprimir)
            {
                item.activo = false;
                await _dbLocal.UpdateAsync(item);
            }

            // 🔥 LIMPIEZA VISUAL Y LÓGICA PARA TODAS LAS CAJAS
            Carrito.Clear();
            // After every charge the active sale goes back to sale 1.
            _ventaActualId = 1; // Regresar a la venta principal

            // ✅ esto asegura que LblTotal muestre $0.00 inmediatamente
            ActualizarTotalesUI();

            // Refrescar botones y totales en SQLite
            _ = RefrescarCarrito();

            // 3. Imprimir en segundo plano (Thread)
            _ = Task.Run(() =>
            {
                // The receipt prints only while a printer is connected, and runs off the UI thread
                // so the screen does not wait for it.
                if (BluetoothHelper.ImpresoraConectada != null)
                {
                    PrintHelper.Imprimir(itemsParaImprimir);
                }
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "No se pudo registrar el cobro: " + ex.Message, "OK");
        }
    }

    // =========================================================
    // LOGICA DEL ESCÁNER (INTERFAZ PHONE)
    // =========================================================
    private void OnToggleEscanerClicked(object sender, EventArgs e)
    {
        _activarLecturaIndividual = !_activarLecturaIndividual;
        if (_activarLecturaIndividual)
        {
            BtnRafaga.BackgroundColor = Color.FromArgb("#10B981");
            TxtScanner.Focus();
        }
        else
        {
            BtnRafaga.BackgroundColor = Colors.Transparent;
        }
    }

    // ✅ PROCESAR VENTA DIRECTA
    private async Task ProcesarVentaDirecta(string codigo)
    {
        // This is captured before the first await, because the continuation may resume elsewhere.
        // Alerts are shown only when the call began on the main thread; otherwise the code is just
        // logged.
        bool isMainThread = MainThread.IsMainThread;

        try
        {
            // ✅ BUSCAMOS EN EL CATÁLOGO (_db); AccionAgregar guarda en _dbLocal
            var producto = await _db.Table<Producto>().Where(p => p.CodigoBarras == codigo).FirstOrDefaultAsync();

            if (producto != null)
            {
                await DispatchItems(() => AccionAgregar(producto));
            }
            else if (isMainThread)
            {
                _ = DisplayAlert("No Registrado", $"Código no existe: {codigo}", "OK");
            }
            else
            {
                Console.WriteLine($"⚠️ Código no registrado: {codigo}");
            }
        }
        catch (Exception ex)
        {
            if (isMainThread)
                _ = DisplayAlert("Error Escaneo", ex.Message, "OK");
        }
    }

    // =========================================================
    // LOS DOS SENSORES FÍSICOS DEL TECLADO (PISTOLA)
    // =========================================================

    // 1. Sensor de Escritura (Cuando llega el dato):
    private void OnTxtScannerTextChanged(object sender, TextChangedEventArgs e)
    {
        // While scanning is off, any text reaching the field is thrown away.
        if (!_activarLecturaIndividual)
        {
            TxtScanner.Text = "";
            return;
        }
        // A scan is taken as complete only once a line break arrives. Partial text waits in the
        // field until then.
        if (!string.IsNullOrWhiteSpace(e.NewTextValue) && e.NewTextValue.EndsWith("\n"))
        {
            // Both \n and \r are removed, since scanners may end with either or both.
            string codigoLimpio = e.NewTextValue.Replace("\n", "").Replace("\r", "").Trim();
            _ = ProcesarVentaDirecta(codigoLimpio);
            TxtScanner.Text = "";
        }
    }

    // 2. Sensor de LED + Auto-Enfoque Inteligente:
    private async void OnTxtScannerUnfocused(object sender, FocusEventArgs e)
    {
        if (!_activarLecturaIndividual) return;
        // The short wait lets focus settle after a modal or another control takes it, before
        // deciding whether to take it back.
        await Task.Delay(100);
        try
        {
            var topPage = Application.Current?.MainPage.Navigation?.ModalStack.LastOrDefault();
            bool hayOtraVentana = topPage != null && !(topPage is ContentPage) && topPage.GetType() != typeof(ContentPage);
            bool estaPaginaOculta = Application.Current?.MainPage != this;

            // Focus comes back only while this page is the MainPage and no other window is on top,
            // so dialogs and other pages are not robbed of the keyboard.
            if (!this.IsFocused && !estaPaginaOculta && !hayOtraVentana)
            {
                TxtScanner.Focus();
            }
        }
        catch
        {
            if (!this.IsFocused) TxtScanner.Focus();
        }
    }

    // --- PROTECCIÓN DE CARGA ---
    private async void OnBuscarClick(object sender, EventArgs e)
    {
        // The overlay is shown before the modal is pushed. It stays 500 ms after the push, then
        // hides.
        CargaOverlay.IsVisible = true;

        await Dispatcher.DispatchAsync(async () =>
        {
            await Navigation.PushModalAsync(new ModalBuscarPage(), true);
            await Task.Delay(500);
            CargaOverlay.IsVisible = false;
        });
    }

    // ✅ MÉTODO PARA MOSTRAR 30 PRODUCTOS
    public async Task<List<Producto>> ObtenerProductosCatalogo(string query = "")
    {
        try
        {
            // The search term is passed as a parameter for both LIKE clauses and wrapped in % for
            // a contains match. An empty query returns the newest 30 active products.
            string sql = "SELECT * FROM Producto WHERE activo = 1";
            var parametros = new List<object>();

            if (!string.IsNullOrEmpty(query))
            {
                sql += " AND (Nombre LIKE ? OR codigoBarras LIKE ?)";
                parametros.Add($"%{query}%");
                parametros.Add($"%{query}%");
            }

            // Límite de 30 productos
            sql += " ORDER BY Id DESC LIMIT 30";

            return await _db.QueryAsync<Producto>(sql, parametros.ToArray());
        }
        catch
        {
            // Any query error gives an empty list, not an exception.
            return new List<Producto>();
        }
    }

    // =========================================================
    // 🔥 LÓGICA DE BOTONES ABC
    // =========================================================

    private async void OnVenta1Tapped(object sender, EventArgs e)
    {
        if (this.IsLoading) return;
        await HelperRealizarCobro("PAGO CON TARJETA");
    }
    // =========================================================
    // 🔥 MÉTODO AUXILIAR ÚNICO PARA COBRAR CON MENSAJE DINÁMICO
    // =========================================================
    private async Task HelperRealizarCobro(string metodoPago)
    {
        // IsLoading blocks a second charge while one is running, e.g. a double tap.
        if (this.IsLoading) return;
        // The snapshot is taken before ProcesarCobro clears the cart.
        var listaItems = Carrito.ToList();
        if (listaItems.Count == 0) return;
        this.IsLoading = true;
        try
        {
            await ProcesarCobro(listaItems);
            await DisplayAlert("Éxito", $"Se realizo el cobro en {metodoPago}", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "No se pudo procesar el cobro. " + ex.Message, "OK");
        }
        finally
        {
            // The flag is reset even if the charge fails, so the button never stays locked.
            this.IsLoading = false;
        }
    }

    // =========================================================
    // ✅ CONFIGURACIÓN DEL LECTOR DE ALTA VELOCIDAD
    // =========================================================
    public async Task IniciarServicioBase(string deviceIdGuardado)
    {
        _adapterBase = CrossBluetoothLE.Current.Adapter;
        _catalogReaderCts = new CancellationTokenSource();
        
        if (CrossBluetoothLE.Current.State != BluetoothState.On)
        {
            Debug.WriteLine("❌ Bluetooth apagado (Ventas)");
            return;
        }
        
        try
        {
            var bondedDevice = _adapterBase.BondedDevices.FirstOrDefault(d => d.Id.ToString() == deviceIdGuardado);
            
            if (bondedDevice != null)
            {
                await IntentarAbrirSPPBase(bondedDevice);
                return;
            }
            
            _deviceEncontradoBase = null;
            
            await Task.WhenAll(
                EscanearLectorCatalogo(new Guid("0000ffe0-0000-1000-8000-00805f9b34fb")), 
                EscanearLectorCatalogo(new Guid("49535343-fe7d-4ae5-8fa9-9fafd205e455")), 
                EscanearLectorCatalogo(new Guid("0000ae30-0000-1000-8000-00805f9b34fb"))
            );
            
            // FALLBACK: cualquier dispositivo SPP sin discovery
            if (_deviceEncontradoBase == null)
                _deviceEncontradoBase = _adapterBase.BondedDevices.FirstOrDefault();

            if (_deviceEncontradoBase != null)
            {
                Debug.WriteLine($"✅ Lector ventas conectado: {_deviceEncontradoBase.Name}");
                await _adapterBase.StopScanningForDevicesAsync();
                await IntentarAbrirSPPBase(_deviceEncontradoBase);
            }
            else
            {
                Console.WriteLine("ℹ️ No se encontró Lector en ventas");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error en VentasPage: {ex.Message}");
        }
    }

    private async void OnCobrar1(object sender, EventArgs e) => await LogicaCobroRapido(1, "EFECTIVO");
    private async void OnCobrar2(object sender, EventArgs e) => await LogicaCobroRapido(2, "TRANSFERENCIA");
    private async void OnCobrar3(object sender, EventArgs e) => await LogicaCobroRapido(3, "TARJETA");

    private async Task LogicaCobroRapido(int id, string metodo)
    {
        if (Carrito.Count == 0) return;
        // Only lines of the given sale are charged and removed. Lines of other sales stay on
        // screen.
        var itemsACobrar = Carrito.Where(p => p.ConceptoTicket == id).ToList();
        if (itemsACobrar.Count == 0) return;
        foreach (var item in itemsACobrar) Carrito.Remove(item);
        ActualizarTotalesUI();
        // ProcesarCobro still clears whatever is left in the cart and resets to sale 1.
        await ProcesarCobro(itemsACobrar);
    }

    // --- LECTOR CODIGO DE BARRAS ---
    private async Task IniciarServicioBaseSPP(string savedDeviceId)
    {
        _adapterBase = CrossBluetoothLE.Current.Adapter;
        _catalogReaderCts = new CancellationTokenSource();
        
        if (CrossBluetoothLE.Current.State != BluetoothState.On)
        {
            Debug.WriteLine("❌ Bluetooth apagado (Lector Catálogo)");
            return;
        }

        IDevice? device = null;

        // Método rápido: buscar en dispositivos emparejados
        try
        {
            // A saved id on a bonded device skips scanning; lookup errors fall through to the
            // scan.
            device = _adapterBase.BondedDevices.FirstOrDefault(d => d.Id.ToString() == savedDeviceId);
            
            if (device != null)
            {
                await IntentarAbrirSPPBase(device);
                return;
            }
        }
        catch { }

        // Método lento: escanear (con múltiples UUIDs para lectores BT2)
        _deviceRevisado = null;

        await Task.WhenAll(
            EscanearLectorCatalogo(new Guid("0000ffe0-0000-1000-8000-00805f9b34fb")),
            EscanearLectorCatalogo(new Guid("49535343-fe7d-4ae5-8fa9-9fafd205e455")),
            EscanearLectorCatalogo(new Guid("0000ae30-0000-1000-8000-00805f9b34fb"))
        );

        device = _deviceRevisado;

        // FALLBACK: cualquier dispositivo SPP sin discovery
        if (device == null)
            device = _adapterBase.BondedDevices.FirstOrDefault();

        if (device != null)
        {
            Debug.WriteLine($"✅ Lector base conectado: {device.Name}");
            await _adapterBase.StopScanningForDevicesAsync();
            await IntentarAbrirSPPBase(device);
        }
        else
        {
            Console.WriteLine("ℹ️ No se encontró lector Bluetooth 2 (ventas)");
        }
    }

    private async Task IntentarAbrirSPPBase(IDevice device)
    {
        try
        {
            var streamService = await device.GetServiceAsync(SppUuids.Service);
            if (streamService == null)
            {
                var services = await device.GetServicesAsync();
                streamService = services.FirstOrDefault(s => s.Id == SppUuids.Service);
            }

            if (streamService != null)
            {
                // Readings are stored through the transactions database.
                _dbStore = new SqliteTransactionStore(_dbLocal);
                _deviceReader = new DeviceStreamReader(_adapterBase, streamService, _dbStore);
                _deviceReader.CodigoLeido += codigo => ProcesarVentaDefinitiva(codigo, "Lector");

                bool opened = await _deviceReader.TryOpenAsync(_catalogReaderCts.Token);
                if (opened)
                {
                    // The loop is not awaited and runs until _catalogReaderCts is cancelled.
                    _ = _deviceReader.RunLoopAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Error SPP VentasPage: {ex.Message}");
        }
    }

    private async Task EscanearLectorCatalogo(Guid serviceUuid)
    {
        try
        {
            // 🔥 Usamos el UUID que acabamos de probar
            await _adapterBase.StartScanningForDevicesAsync(new[] { serviceUuid });

            // Espera eficiente (se sale si lo encuentra)
            while (_adapterBase.IsScanning &&
                   _deviceRevisado == null &&
                   !(_catalogReaderCts?.IsCancellationRequested ?? true))
            {
                await Task.Delay(200);
            }
        }
        catch { }
    }
}
