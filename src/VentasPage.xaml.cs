using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel; // Para Platform.CurrentActivity
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Dispatching;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using MauiApp6.Models;
using MauiApp6.Services;
using MauiApp6.ViewModels;
using MauiApp6.Pages.Touch;
using MauiApp6.Controls; // Necesario para usar MenuButton

namespace MauiApp6
{
    public partial class VentasPage : ContentPage
    {
        private VentasTouchViewModel _viewModel;
        private TaskCompletionSource<double> _tcs;
        private readonly IBasculaService _basculaService;
        private readonly ServicioImpresionTickets _servicioImpresion;
        private readonly ServicioImpresionTickets58mm _servicioImpresion58mm;
        private bool _hayCambiosSinGuardar = false;
        private ObservableCollection<VentasDetalle>[] _carritosMultiples;

        
        public ObservableCollection<VentasDetalle> CarritoLista { get; set; }
        
        // --- VARIABLES DE ESTADO ---
        private int _ventaActiva = 1;
        

        public VentasPage(IBasculaService basculaService, TaskCompletionSource<double> tcs = null)
        {
            InitializeComponent();
            
            bool lectorConectado = Preferences.Default.Get("LectorConectado", false);
            // The scanner entry accepts input only when a reader was marked as connected in
            // preferences.
            TxtScanner.IsEnabled = lectorConectado;
            // Three separate carts persist for the life of the page, so switching between sales
            // keeps each cart's lines.
            _carritosMultiples = new ObservableCollection<VentasDetalle>[]
            {
                new ObservableCollection<VentasDetalle>(),
                new ObservableCollection<VentasDetalle>(),
                new ObservableCollection<VentasDetalle>()
            };
            // Cart 1 is shown first, matching the initial value of _ventaActiva.
            CarritoLista = _carritosMultiples[0];
            // 1. --- PRIMERO: OBTENER TODOS LOS SERVICIOS ---
            var services = Application.Current.Handler.MauiContext.Services;
            _servicioImpresion = services.GetService<ServicioImpresionTickets>();
            _servicioImpresion58mm = services.GetService<ServicioImpresionTickets58mm>();
            _basculaService = basculaService;
            _viewModel = new VentasTouchViewModel(services.GetService<DatabaseService>());
            
            // 2. --- SEGUNDO: CONFIGURAR BINDINGCONTEXT ---
            this.BindingContext = _viewModel;
            CvLineas.ItemTemplate = CreateLineaTemplate();
            CvCarrito.ItemsSource = CarritoLista;
            _tcs = tcs;
        }

        protected override async void OnAppearing() 
        {
            base.OnAppearing();

            // 1. PONER EN HORIZONTAL (LANDSCAPE)
            if (Platform.CurrentActivity != null)
            {
                // The sales page is forced into landscape while it is visible.
                Platform.CurrentActivity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
            }

            // 2. CONECTAR BÁSCULA
            if (Preferences.Default.Get("BasculaConectada", false))
            {
                // The scale connects only when it was enabled in preferences and Bluetooth
                // permission is granted. Without permission the page still opens, just without the
                // scale.
                bool hasPermissions = await CheckAndRequestBluetoothPermissions();
        
                if (hasPermissions)
                {
                    // This default address is used when no scale address has been saved.
                    string address = Preferences.Default.Get("BasculaGuardada", "Mary3W"); 
                    await _basculaService.ConectarAsync(address);
                }
            }
        }

        private async Task<bool> CheckAndRequestBluetoothPermissions()
        {
    
            // Only Android needs the runtime Bluetooth permission here. Other platforms are
            // treated as granted.
            if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.Android)
                return true;

            var status = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Bascula.BluetoothLEPermissions>();

            // The user is prompted only when permission is not already granted.
            if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
            {
                status = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Bascula.BluetoothLEPermissions>();
            }

            return status == Microsoft.Maui.ApplicationModel.PermissionStatus.Granted;
        }


        protected override void OnDisappearing() 
        {
            base.OnDisappearing();

            // DEVOLVER A VERTICAL AL SALIR DE ESTA PÁGINA
            if (Platform.CurrentActivity != null)
            {
                // Leaving the page releases the orientation lock so other pages follow the device
                // again.
                Platform.CurrentActivity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified; 
            }
        }
        
        
        void OnCambiarVentaClicked(object sender, EventArgs e)
        {
            // Obtenemos el número de venta que mandaste en el XAML (CommandParameter)
            var btn = sender as Button;
            // CommandParameter holds the sale number 1, 2 or 3 as set in the XAML. It maps to
            // array index n - 1.
            int ventaDestino = int.Parse(btn.CommandParameter.ToString());

            // Si hace clic en el mismo que ya estaba seleccionado, no hacemos nada
            if (_ventaActiva == ventaDestino) return;

            // A) Cambiamos el estado actual
            _ventaActiva = ventaDestino;

            // B) CAMBIAMOS EL CARRITO VISIBLE
            // El array está basado en índice 0, así que restamos 1 al número de venta
            CarritoLista = _carritosMultiples[_ventaActiva - 1];
            // CarritoLista raises no change notification, so the list has to be pointed at the new
            // cart directly.
            CvCarrito.ItemsSource = CarritoLista;

            // C) Recalculamos el total mostrado en pantalla
            CalcularTotal();

            // D) CAMBIO VISUAL de botones y colores
            BtnVenta1.Opacity = (_ventaActiva == 1) ? 1.0 : 0.4;
            BtnVenta2.Opacity = (_ventaActiva == 2) ? 1.0 : 0.4;
            BtnVenta3.Opacity = (_ventaActiva == 3) ? 1.0 : 0.4;

            // Cambiamos el color del botón COBRAR 
            switch (_ventaActiva)
            {
                case 1:
                    BtnCobrar.PrimaryColor = Color.FromArgb("#10B981"); // Verde
                    BtnCobrar.CardBackgroundColor = Color.FromArgb("#F0FFF4");
                    LblTotal.TextColor = Color.FromArgb("#10B981");
                    BordeTotal.Background = (Brush)Color.FromArgb("#F0FFF4");
                    break;
                case 2:
                    BtnCobrar.PrimaryColor = Color.FromArgb("#F59E0B"); // Naranja
                    BtnCobrar.CardBackgroundColor = Color.FromArgb("#FFFBEB");
                    LblTotal.TextColor = Color.FromArgb("#F59E0B");
                    BordeTotal.Background = (Brush)Color.FromArgb("#FFFBEB");
                    break;
                case 3:
                    BtnCobrar.PrimaryColor = Color.FromArgb("#3B82F6"); // Azul
                    BtnCobrar.CardBackgroundColor = Color.FromArgb("#EFF6FF");
                    LblTotal.TextColor = Color.FromArgb("#3B82F6");
                    BordeTotal.Background = (Brush)Color.FromArgb("#EFF6FF");
                    break;
            }
        }

        private async void OnProductoTapped(object sender, EventArgs e)
        {
            // Obtenemos el producto directamente del contexto de la tarjeta
            var producto = (sender as ProductCard)?.BindingContext as Producto;
            // A tap on anything other than a ProductCard bound to a Producto passes null, which
            // ProcesarProductoSeleccionado ignores.
            await ProcesarProductoSeleccionado(producto);
        }

        private async Task ProcesarProductoSeleccionado(Producto producto)
        {
            if (producto == null) return;

            // Creamos el Popup inyectando los datos del producto
            var popup = new CantidadPopup(_basculaService, producto.Descripcion, producto.esGranel, 
                producto.Precio1, producto.Precio2, producto.Precio3, producto.Precio4);

            // Mostramos el Popup y esperamos el resultado
            var resultado = await this.ShowPopupAsync(popup) as CantidadPrecioResult;

            // Si nos devolvió datos y la cantidad es mayor a 0, lo mandamos al carrito
            if (resultado != null && resultado.Cantidad > 0)
            {
                AgregarAlCarrito(producto, resultado.Cantidad, resultado.Precio);
            }
        }

        private void AgregarAlCarrito(Producto producto, decimal cantidad, decimal precioUnitario)
        {
            // 1. Buscamos si ese producto ya está en la lista para no duplicarlo
            var itemExistente = CarritoLista.FirstOrDefault(d => d.ProductoId == producto.IdInventario);

            if (itemExistente != null)
            {
                // Si ya existe, solo le sumamos la cantidad nueva
                itemExistente.Cantidad += cantidad;
            }
            else
            {
                // Si no existe, creamos un detalle NUEVO
                var detalle = new VentasDetalle
                {
                    ProductoId = producto.IdInventario, 
                    Descripcion = producto.Descripcion,
                    Cantidad = cantidad,
                    Precio = precioUnitario, // Usamos la variable del Popup
                    Devolucion = 0,
                    Costo = producto.Costo,
                    EsGranel = producto.esGranel
                };

                CarritoLista.Add(detalle);
            }
            _hayCambiosSinGuardar = true;

            // Actualizamos visualmente el total a cobrar
            CalcularTotal();
            if (CarritoLista.Count > 0)
            {
                // The scroll is dispatched so it runs after the list has taken the new or updated
                // item.
                this.Dispatcher.Dispatch(() => 
                {
                    var ultimoProducto = CarritoLista.Last();
                    CvCarrito.ScrollTo(ultimoProducto, position: ScrollToPosition.End, animate: true);
                });
            }
        }

        private void CalcularTotal()
        {
            // The total is the sum of each line's ImporteTotal, formatted as currency in the
            // current culture.
            decimal total = CarritoLista.Sum(x => x.ImporteTotal);
            LblTotal.Text = total.ToString("C");
        }

        private void OnDecrementarClicked(object sender, EventArgs e)
        {
            var item = (sender as ImageButton)?.CommandParameter as VentasDetalle;
            if (item != null)
            {
                // Above 1 the quantity drops by one. At 1 or less the line is removed. For
                // example, 1.5 becomes 0.5, and 0.5 removes the line.
                if (item.Cantidad > 1) item.Cantidad -= 1;
                else CarritoLista.Remove(item);

                _hayCambiosSinGuardar = true;

                CalcularTotal();
            }
        }

        private void OnIncrementarClicked(object sender, EventArgs e)
        {
            var item = (sender as ImageButton)?.CommandParameter as VentasDetalle;
            if (item != null)
            {
                item.Cantidad += 1;
                _hayCambiosSinGuardar = true;
                CalcularTotal();
            }
        }

        private async void OnEliminarProductoInvoked(object sender, EventArgs e)
        {
            var itemAEliminar = (sender as SwipeItem)?.CommandParameter as VentasDetalle;

            if (itemAEliminar != null)
            {
                bool confirm = await DisplayAlert("Eliminar", $"¿Deseas quitar '{itemAEliminar.Descripcion}' del carrito?", "Sí, quitar", "Cancelar");
                if (confirm)
                {
                    CarritoLista.Remove(itemAEliminar);
                    _hayCambiosSinGuardar = true;
                    CalcularTotal();
                }
            }
        }

        private async void OnModificarProductoInvoked(object sender, EventArgs e)
        {
            var itemAModificar = (sender as SwipeItem)?.CommandParameter as VentasDetalle;

            if (itemAModificar != null)
            {
                // Buscamos el producto original en la base de datos para mostrar sus precios en la ventana
                var productoOriginal = await App.Database.GetProductoByIdAsync(itemAModificar.ProductoId);
                // If the product no longer exists in the database, the line cannot be edited and
                // is left as it is.
                if (productoOriginal == null) return;

                var popup = new CantidadPopup(_basculaService, productoOriginal.Descripcion, productoOriginal.esGranel, 
                    productoOriginal.Precio1, productoOriginal.Precio2, productoOriginal.Precio3, productoOriginal.Precio4);

                var resultado = await this.ShowPopupAsync(popup) as CantidadPrecioResult;

                // A cancelled popup or a quantity of 0 leaves the line unchanged. The price is
                // replaced only when the popup returns one greater than 0.
                if (resultado != null && resultado.Cantidad > 0)
                {
                    // Reemplazamos los valores del carrito
                    itemAModificar.Cantidad = resultado.Cantidad; 
                    
                    // Solo reemplazamos el precio si el popup devolvió uno válido mayor a 0 (por si se le olvidó seleccionar el radiobutton de los precios)
                    if (resultado.Precio > 0)
                    {
                        itemAModificar.Precio = resultado.Precio; 
                    }
                    
                    _hayCambiosSinGuardar = true; 

                    // TRUCO MAUI: Forzamos a refrescar la tarjeta en pantalla
                    int index = CarritoLista.IndexOf(itemAModificar);
                    // Writing the same item back into its slot raises a Replace change on the
                    // collection, which makes the card redraw with the new quantity and price.
                    if (index >= 0) CarritoLista[index] = itemAModificar; 

                    CalcularTotal(); 
                }
            }
        }

        private async void OnBuscarClick(object sender, EventArgs e)
        {
            // 1. Obtenemos los productos de la base de datos
            var productos = await App.Database.GetProductosAsync();
    
            // 2. Mandamos los productos Y la acción a la página de búsqueda
            var busquedaPage = new BusquedaRapidaPage(
                productos, 
                async (productoEncontrado) => 
                {
                    await ProcesarProductoSeleccionado(productoEncontrado);
                });
    
            // The search page is modal. Each product picked there goes through the same quantity
            // popup and is added to the cart that is active at that moment.
            await Navigation.PushModalAsync(busquedaPage);
        }
        
        // --- MÉTODO DE COBRO ADAPTADO PARA 3 VENTAS ---
        private async void OnVenta1Tapped(object sender, EventArgs e)
        {
            // An empty cart cannot be charged, so the payment popup never opens with a total of
            // zero.
            if (!CarritoLista.Any())
            {
                await DisplayAlert("Aviso", "No has capturado ninguna cantidad.", "OK");
                return;
            }

            decimal totalVenta = CarritoLista.Sum(p => p.ImporteTotal);

            // Abrimos la ventana de cobro
            var popup = new CobroPopup(totalVenta);
            
            // --- Recibimos los datos del TUPLE ---
            var resultado = await this.ShowPopupAsync(popup);
            
            // CobroPopup must return a (bool, decimal, decimal) tuple. A dismissed popup (null) or
            // any other result leaves cobroExitoso false, so nothing is saved or printed.
            bool cobroExitoso = false;
            decimal pagoCon = 0m;
            decimal cambio = 0m;

            // Verificamos si el resultado es nuestro Tuple
            if (resultado is (bool exito, decimal pago, decimal vuelto))
            {
                cobroExitoso = exito;   // true/false
                pagoCon = pago;         // Monto con el que paga
                cambio = vuelto;        // Cambio a devolver
            }

            // Si no cobró (canceló), no prosigue
            if (!cobroExitoso) 
                return;

            // --- GUARDAR VENTA ---
            var clientes = await App.Database.GetClientesAsync();
            // The sale is always assigned to the first customer the database returns. With no
            // customers at all, the charge stops before anything is written.
            var clienteSeleccionado = clientes.FirstOrDefault(); 

            if (clienteSeleccionado == null)
            {
                await DisplayAlert("Error", "No se encontró ningún cliente registrado.", "OK");
                return;
            }

            // The overlay covers the saving and printing steps. The finally block hides it again
            // whether they succeed or throw.
            CargaOverlay.IsVisible = true;
            try
            {
                // Saldo starts equal to Total and only drops to 0 for non-credit customers further
                // down. VentaNumero records which of the three carts (1–3) was charged.
                var nuevaVenta = new Ventas
                {
                    idCliente = clienteSeleccionado.IdCliente,
                    Fecha = DateTime.Now,
                    Total = totalVenta,
                    Saldo = totalVenta,
                    VentaNumero = _ventaActiva,
                    Status = "Saldada",
                    PagoCon = pagoCon, // <--- SE GUARDA AQUI
                    Cambio = cambio    // <--- SE GUARDA AQUI
                };

                // The id returned here links the abono and every detail row, so the sale header
                // must be saved before either of them.
                int ventasId = await App.Database.SaveVentasAsync(nuevaVenta);

                // 2. Ajustar saldo y abonos...
                if (!clienteSeleccionado.Credito)
                {
                    nuevaVenta.Saldo = 0;
                    await App.Database.UpdateVentasAsync(nuevaVenta);

                    int idEmpresa = Preferences.Get("IdEmpresa", 0);
                    var abonoAutomatico = new Abonos
                    {
                        idEmpresa = idEmpresa,
                        idVenta = ventasId,
                        idCliente = clienteSeleccionado.IdCliente,
                        Fecha = DateTime.Now,
                        Abono = nuevaVenta.Total,
                        Sincronizado = false
                    };
                    await App.Database.SaveAbonoAsync(abonoAutomatico);
                }

                // The sale's unpaid balance (0 once the abono paid it) is added to the customer
                // balance after the sale and any abono have been written.
                clienteSeleccionado.Saldo += nuevaVenta.Saldo;
                await App.Database.UpdateClienteAsync(clienteSeleccionado);

                // 3. Guardar Detalles (Sin ID fijo)
                foreach (var item in CarritoLista)
                {
                    // Each line is copied into a fresh VentasDetalle carrying the new VentasId,
                    // rather than saving the cart objects themselves.
                    var detalle = new VentasDetalle
                    {
                        VentasId = ventasId,
                        ProductoId = item.ProductoId,
                        Descripcion = item.Descripcion,
                        Cantidad = item.Cantidad,
                        Precio = item.Precio,
                        Costo = item.Costo,
                        Devolucion = item.Devolucion
                    };
                    await App.Database.SaveDetalleAsync(detalle);
                }

                // --- IMPRESIÓN DEL TICKET ---
                string impresoraNombre = Preferences.Default.Get("ImpresoraGuardada", string.Empty);
                
                // With no saved printer name, printing is skipped. The sale has already been
                // stored at this point, which is what the message tells the user.
                if (!string.IsNullOrEmpty(impresoraNombre))
                {
                    // 1. Sacamos el tamaño que el usuario tiene guardado en Preferences (por defecto 80mm)
                    string tamanoPapel = Preferences.Default.Get("TamanoPapel", "80mm");
                    
                    // The ticket gets its own copy of the lines because the cart is cleared right
                    // after printing.
                    var listaDetalles = CarritoLista.ToList();
                    
                    // 2. Evaluamos la variable para usar la impresora correspondiente
                    if (tamanoPapel == "58mm")
                    {
                        // Si es 58mm, usamos el servicio de impresión de 58mm
                        await _servicioImpresion58mm.ImprimirTicketAsync(impresoraNombre, nuevaVenta, clienteSeleccionado, listaDetalles);
                    }
                    else
                    {
                        // Si no, por defecto nos vamos con el de 80mm
                        await _servicioImpresion.ImprimirTicketAsync(impresoraNombre, nuevaVenta, clienteSeleccionado, listaDetalles);
                    }
                }
                else
                {
                    await DisplayAlert("Aviso", "No hay impresora configurada. La venta se guardó.", "OK");
                }
                // -----------------------------------------------------------------

                // 6. Limpiar
                CarritoLista.Clear();
                // Refresh the total only after the clear, so the label shows the empty cart.
                CalcularTotal();
                _hayCambiosSinGuardar = false;

                await Toast.Make($"Venta registrada correctamente", ToastDuration.Short, 14).Show();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
            finally
            {
                CargaOverlay.IsVisible = false;
            }
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            
        }

        private async void btnHistorial_Clicked(object sender, EventArgs e)
        {
            var btn = sender as Button;
            // The button stays disabled until the navigation call returns, so repeated taps cannot
            // push the history page twice.
            if (btn != null) btn.IsEnabled = false;
    
            await Navigation.PushAsync(new HistorialVentasPage()); 
    
            if (btn != null) btn.IsEnabled = true;
        }

        private static DataTemplate CreateLineaTemplate()
        {
            return new DataTemplate(() =>
            {
                var card = new LineaCard();
                // The card's BindingContext is its product line, so the command comes from the
                // enclosing page's view model through an ancestor binding.
                card.SetBinding(LineaCard.CommandProperty,
                    new Binding("BindingContext.FiltrarPorLineaCommand",
                        source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
                // "." passes the card's own product line as the filter argument.
                card.SetBinding(LineaCard.CommandParameterProperty, new Binding("."));
                return card;
            });
        }
    }
}
