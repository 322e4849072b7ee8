// The host (what Android and MAUI's platform layer do on a tablet): starts the app from
// MauiProgram.CreateMauiApp(), opens its window, draws the screen as text and takes the user's actions
// (type, tap, pick, answer an alert, go back). The start command and the tests drive the app through it.
using System.Globalization;
using System.Reflection;
using System.Text;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;
using MauiApp6;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace RenreRo.Host
{
    public sealed class Anfitrion : IDisposable
    {
        private readonly TextWriter _salida;
        private readonly MauiContext _contexto;
        private readonly List<(AlertArguments Alerta, string Texto)> _pendientes = new();
        private readonly List<Element> _enPantalla = new();

        public Anfitrion(string carpeta, TextWriter? salida = null)
        {
            _salida = salida ?? TextWriter.Null;
            Directory.CreateDirectory(carpeta);
            // The shop tablet's locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("es-MX");
            Bucle = new BucleUi();
            SynchronizationContext.SetSynchronizationContext(Bucle);
            DispatcherProvider.SetCurrent(new DespachadorUi(Bucle));
            Esenciales.Instalar(carpeta, Bucle);
            // A new tablet: nothing in Bluetooth range, nothing on USB.
            Plugin.BLE.CrossBluetoothLE.Reiniciar();
            Android.Hardware.Usb.UsbManager.Reiniciar();
            Toast.Mostrado += OnToast;

            var app = MauiProgram.CreateMauiApp();
            _contexto = new MauiContext(new ServiciosHost(app.Services, MostrarAlerta));
            App = (Application)app.Services.GetRequiredService<IApplication>();
            Adjuntar(App);
            App.DescendantAdded += (s, e) => Adjuntar(e.Element);
            Ventana = (Window)((IApplication)App).CreateWindow(null);
            Adjuntar(Ventana);
            ((IWindow)Ventana).Created();
            ((IWindow)Ventana).Activated();
            // Shell builds its first page when the platform shows it.
            if (Ventana.Page is Shell shell && shell.CurrentPage == null)
                ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            Paso();
        }

        public BucleUi Bucle { get; }

        public Application App { get; }

        public Window Ventana { get; }

        /// <summary>Every alert shown, as "Title: message".</summary>
        public List<string> Alertas { get; } = new();

        public List<string> Toasts { get; } = new();

        public bool HayAlertaPendiente => _pendientes.Count > 0;

        /// <summary>The page on top: a modal (or popup) if any, else the current page of the window's navigation.</summary>
        public Page PaginaActual => Actual(Ventana.Navigation.ModalStack.LastOrDefault() ?? Ventana.Page!);

        private static Page Actual(Page pagina) => pagina switch
        {
            Shell shell => shell.CurrentPage,
            NavigationPage navegacion => Actual(navegacion.CurrentPage),
            _ => pagina
        };

        private Popup? PopupAbierto => (Ventana.Navigation.ModalStack.LastOrDefault() as ContentPage)?.Content as Popup;

        private void Adjuntar(Element elemento)
        {
            if (elemento is Window ventana && ventana.Handler == null)
            {
                var manejador = new ManejadorNulo();
                manejador.SetMauiContext(_contexto);
                ventana.Handler = manejador;
                if (ventana.Page != null) Adjuntar(ventana.Page);
            }
            else if (elemento is Application aplicacion && aplicacion.Handler == null)
            {
                var manejador = new ManejadorNulo();
                manejador.SetMauiContext(_contexto);
                aplicacion.Handler = manejador;
            }
            else if (elemento is Page pagina && pagina.Handler == null && pagina.Window?.Handler != null)
            {
                var manejador = new ManejadorVistaNulo();
                manejador.SetMauiContext(_contexto);
                pagina.Handler = manejador;
            }
        }

        /// <summary>
        /// No dialog is shown: the alert is logged and queued in _pendientes, and its task stays
        /// pending until Responder answers it, where a device shows a dialog and completes the task
        /// on a tap.
        /// </summary>
        private Task<bool> MostrarAlerta(Page pagina, AlertArguments alerta)
        {
            var botones = string.Join("/", new[] { alerta.Accept, alerta.Cancel }.Where(b => b != null));
            var texto = $"{alerta.Title}: {alerta.Message}";
            Alertas.Add(texto);
            _pendientes.Add((alerta, texto));
            _salida.WriteLine($"[ALERTA] {texto}  [{botones}]");
            return alerta.Result.Task;
        }

        private void OnToast(string texto)
        {
            Toasts.Add(texto);
            _salida.WriteLine($"[TOAST] {texto}");
        }

        /// <summary>Lets the app finish what the last action started, then prints the screen.</summary>
        private void Paso()
        {
            // An async handler still running counts as settled once an alert or popup waits on the
            // user, since it cannot finish before Responder or Atras.
            Bucle.Bombear(() => HayAlertaPendiente || PopupAbierto != null);
            _salida.WriteLine(Pantalla());
        }

        // ---------------------------------------------------------
        // What the user does
        // ---------------------------------------------------------

        /// <summary>Types into an entry or search bar (by x:Name or placeholder); the text replaces what was there.</summary>
        public void Escribir(string nombre, string texto)
        {
            switch (Buscar(e => e is InputView && Nombre(e) == nombre || (e as InputView)?.Placeholder == nombre))
            {
                case InputView entrada:
                    entrada.Text = texto;
                    break;
            }
            Paso();
        }

        /// <summary>Taps a button, card, radio button, switch or swipe action by its text, x:Name or id (the n-th match).</summary>
        public void Tocar(string objetivo, int n = 1)
        {
            var elemento = Buscar(e => Coincide(e, objetivo), n);
            // A disabled target throws here, where a tap on a disabled control on a device does
            // nothing.
            if (elemento is VisualElement { IsEnabled: false })
                throw new InvalidOperationException($"'{objetivo}' está deshabilitado.");
            switch (elemento)
            {
                case Button boton:
                    boton.SendClicked();
                    break;
                case ImageButton boton:
                    ((IButtonController)boton).SendClicked();
                    break;
                case RadioButton radio:
                    radio.IsChecked = true;
                    break;
                case Switch interruptor:
                    interruptor.IsToggled = !interruptor.IsToggled;
                    break;
                case SwipeItem accion:
                    ((Microsoft.Maui.ISwipeItem)accion).OnInvoked();
                    break;
                default:
                    Tapear(elemento);
                    break;
            }
            Paso();
        }

        /// <summary>Picks an item: in a picker by its text, a date picker by date, a list by its text or #index.</summary>
        public void Elegir(string lista, string elemento)
        {
            var control = Buscar(e => (e is Picker || e is DatePicker || e is SelectableItemsView) && (Nombre(e) == lista || (e as Picker)?.Title == lista));
            switch (control)
            {
                case Picker picker:
                    // Text that is not among the items gives IndexOf -1, which clears the
                    // selection; a device only offers the listed items.
                    picker.SelectedIndex = picker.Items.IndexOf(elemento);
                    break;
                case DatePicker fecha:
                    fecha.Date = DateTime.ParseExact(elemento, "dd/MM/yyyy", null);
                    break;
                case SelectableItemsView vista:
                    var items = vista.ItemsSource.Cast<object>().ToList();
                    // "#2" picks the second item (1-based); other text picks the first item whose
                    // drawn text contains it, and First throws when none does.
                    vista.SelectedItem = elemento.StartsWith('#')
                        ? items[int.Parse(elemento[1..]) - 1]
                        : items.First(i => TextoDe(vista, i).Contains(elemento));
                    break;
            }
            Paso();
        }

        /// <summary>Answers the oldest alert by one of its buttons.</summary>
        public void Responder(string boton)
        {
            var (alerta, _) = _pendientes.First();
            _pendientes.RemoveAt(0);
            // Any button text other than Accept, even one the alert does not have, answers false.
            alerta.SetResult(boton == alerta.Accept);
            Paso();
        }

        /// <summary>The back button: closes a popup or modal, else goes back one page.</summary>
        public void Atras()
        {
            if (PopupAbierto is Popup popup) popup.Close();
            else if (Ventana.Navigation.ModalStack.Count > 0) _ = Ventana.Navigation.PopModalAsync();
            else _ = PaginaActual.Navigation.PopAsync();
            Paso();
        }

        /// <summary>Lets time pass (scans, scales, timers) while the app runs.</summary>
        public void Esperar(int ms)
        {
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            // Each pump is capped at the time left, so the wait ends near ms however busy the app
            // is.
            while (reloj.ElapsedMilliseconds < ms)
                Bucle.Bombear(() => true, calmaMs: 20, maximoMs: ms - (int)reloj.ElapsedMilliseconds);
            _salida.WriteLine(Pantalla());
        }

        /// <summary>Runs the app until the condition holds (for work the app does off the UI thread).</summary>
        public bool EsperarHasta(Func<bool> condicion, int maximoMs = 10000)
        {
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            while (!condicion() && reloj.ElapsedMilliseconds < maximoMs)
                Bucle.Bombear(() => true, calmaMs: 20, maximoMs: 50);
            return condicion();
        }

        /// <summary>Waits for app work started from outside the UI (a test's call) while the UI thread keeps running.</summary>
        public T Resultado<T>(Task<T> tarea)
        {
            Resultado((Task)tarea);
            return tarea.Result;
        }

        public void Resultado(Task tarea)
        {
            EsperarHasta(() => tarea.IsCompleted, 30000);
            tarea.GetAwaiter().GetResult();
        }

        // ---------------------------------------------------------
        // The screen as text
        // ---------------------------------------------------------

        public string Pantalla()
        {
            _enPantalla.Clear();
            var texto = new StringBuilder();
            var pagina = PaginaActual;
            var titulo = PopupAbierto?.GetType().Name ?? (string.IsNullOrEmpty(pagina.Title) ? pagina.GetType().Name : pagina.Title);
            texto.AppendLine($"=== {titulo} ===");
            Dibujar(pagina, texto);
            foreach (var (_, pendiente) in _pendientes)
                texto.AppendLine($"[ALERTA] {pendiente}");
            return texto.ToString();
        }

        private void Dibujar(Element elemento, StringBuilder texto)
        {
            if (elemento is VisualElement { IsVisible: false }) return;
            _enPantalla.Add(elemento);
            var linea = elemento switch
            {
                Label etiqueta when !string.IsNullOrWhiteSpace(etiqueta.Text) && etiqueta.FontFamily != "MaterialIcons" => etiqueta.Text,
                InputView entrada => $"[{Nombre(entrada) ?? entrada.Placeholder}: {entrada.Text}]",
                Button boton => $"({(boton.FontFamily == "MaterialIcons" ? Nombre(boton) : boton.Text)}){(boton.IsEnabled ? "" : " deshabilitado")}",
                ImageButton boton => $"({boton.AutomationId})",
                RadioButton radio => $"({(radio.IsChecked ? "x" : " ")}) {radio.Content}",
                Switch interruptor => $"[{Nombre(interruptor)}: {(interruptor.IsToggled ? "sí" : "no")}]",
                Picker picker => $"[{Nombre(picker) ?? picker.Title}: {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "")}] opciones: {string.Join(" | ", picker.Items)}",
                DatePicker fecha => $"[{Nombre(fecha)}: {fecha.Date:dd/MM/yyyy}]",
                ActivityIndicator { IsRunning: true } => "(cargando...)",
                View vista when !vista.IsEnabled && vista.GestureRecognizers.Count > 0 => "(deshabilitado)",
                _ => null
            };
            if (linea != null) texto.AppendLine(linea);

            if (elemento is ItemsView lista)
            {
                DibujarElementos(lista, texto);
                return;
            }
            if (elemento is SwipeView deslizable)
            {
                foreach (var accion in deslizable.LeftItems.Concat(deslizable.RightItems).OfType<SwipeItem>())
                {
                    _enPantalla.Add(accion);
                    texto.AppendLine($"<{accion.Text}>");
                }
            }
            foreach (var hijo in ((IVisualTreeElement)elemento).GetVisualChildren().OfType<Element>())
                Dibujar(hijo, texto);
        }

        /// <summary>A list's items drawn through its item template, each bound to its item.</summary>
        private void DibujarElementos(ItemsView lista, StringBuilder texto)
        {
            var items = lista.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (items.Count == 0 && lista.EmptyView is View vacia)
            {
                Dibujar(vacia, texto);
                return;
            }
            foreach (var item in items)
            {
                var renglon = new StringBuilder();
                if (Vista(lista, item) is View vista) Dibujar(vista, renglon);
                else renglon.AppendLine(item.ToString());
                var marca = lista is SelectableItemsView { SelectedItem: var elegido } && Equals(elegido, item) ? "* " : "- ";
                texto.Append(marca + renglon.ToString().TrimEnd().Replace("\n", "\n  ") + Environment.NewLine);
            }
        }

        private static View? Vista(ItemsView lista, object item)
        {
            var plantilla = lista.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, lista) : lista.ItemTemplate;
            if (plantilla?.CreateContent() is not View vista) return null;
            vista.BindingContext = item;
            vista.Parent = lista;
            return vista;
        }

        private string TextoDe(ItemsView lista, object item)
        {
            var texto = new StringBuilder();
            if (Vista(lista, item) is View vista) Dibujar(vista, texto);
            return texto.Length > 0 ? texto.ToString() : item.ToString() ?? string.Empty;
        }

        private Element Buscar(Func<Element, bool> criterio, int n = 1)
        {
            Pantalla();
            // n is 1-based, so n = 2 skips the first match; the screen is redrawn first so
            // _enPantalla holds only what is visible now, and no match throws with the screen
            // text.
            return _enPantalla.Where(criterio).Skip(n - 1).FirstOrDefault()
                ?? throw new InvalidOperationException($"No está en la pantalla.{Environment.NewLine}{Pantalla()}");
        }

        private static string? Nombre(Element elemento) =>
            !string.IsNullOrEmpty(elemento.StyleId) ? elemento.StyleId : (elemento as VisualElement)?.AutomationId;

        private static bool Coincide(Element elemento, string objetivo) =>
            Nombre(elemento) == objetivo || elemento switch
            {
                Button boton => boton.Text == objetivo,
                Label etiqueta => etiqueta.Text == objetivo,
                RadioButton radio => radio.Content?.ToString() == objetivo,
                SwipeItem accion => accion.Text == objetivo,
                _ => false
            };

        /// <summary>A tap on a view: its own tap gesture or the nearest one around it.</summary>
        private static void Tapear(Element elemento)
        {
            // Fires the first TapGestureRecognizer found from the element up through its parents
            // by calling its non-public SendTapped through reflection; a disabled view throws
            // instead of ignoring the tap.
            for (var actual = elemento; actual != null; actual = actual.Parent)
            {
                if (actual is not View vista) continue;
                var gesto = vista.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (gesto == null) continue;
                if (!vista.IsEnabled) throw new InvalidOperationException("Está deshabilitado.");
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(gesto, new object?[] { vista, null });
                return;
            }
            throw new InvalidOperationException("No se puede tocar.");
        }

        public void Dispose()
        {
            Toast.Mostrado -= OnToast;
            // Running dispatcher timers stop at their next tick instead of posting to the loop.
            Bucle.Detenido = true;
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }
}
