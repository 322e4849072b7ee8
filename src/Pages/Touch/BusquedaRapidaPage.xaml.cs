using MauiApp6.Models;

namespace MauiApp6.Pages.Touch
{
    /// <summary>
    /// Lists products, filtered by name or code as the user types; each product picked is handed to the
    /// caller's action, and the page stays open for more until closed.
    /// </summary>
    public partial class BusquedaRapidaPage : ContentPage
    {
        private readonly List<Producto> _productos;
        private readonly Func<Producto, Task>? _alElegir;

        public BusquedaRapidaPage(List<Producto> productos, Func<Producto, Task>? alElegir)
        {
            InitializeComponent();
            _productos = productos;
            _alElegir = alElegir;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            CvProductos.ItemsSource = await BuscarAsync(SbBuscar.Text ?? string.Empty);
        }

        protected virtual Task<List<Producto>> BuscarAsync(string texto) =>
            Task.FromResult(_productos.Where(p => p.Descripcion.Contains(texto, StringComparison.OrdinalIgnoreCase)
                                               || p.Codigo.Contains(texto, StringComparison.OrdinalIgnoreCase)).ToList());

        protected virtual Task ElegirAsync(Producto producto) => _alElegir?.Invoke(producto) ?? Task.CompletedTask;

        private async void OnBuscarTextChanged(object sender, TextChangedEventArgs e) =>
            CvProductos.ItemsSource = await BuscarAsync(e.NewTextValue ?? string.Empty);

        private async void OnProductoSeleccionado(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.FirstOrDefault() is not Producto producto) return;
            // Cleared so the same product can be picked again.
            CvProductos.SelectedItem = null;
            await ElegirAsync(producto);
        }

        private async void OnCerrarClicked(object sender, EventArgs e) => await Navigation.PopModalAsync();
    }
}
