/*
 * The home page: each tap handler pushes one screen onto the navigation stack. VentasPage comes
 * from the app's service container, so its registered dependencies are injected, while the other
 * screens are created with new. Editing a product first goes through a modal search; the product
 * picked there gets its picture attached before its edit page opens.
 */
using MauiApp6.Pages.Configuracion;
using MauiApp6.Pages.Touch;

namespace MauiApp6
{
    /// <summary>The home page: every screen of the app is reached from here.</summary>
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }

        private async void OnVentasTapped(object sender, EventArgs e) => await Navigation.PushAsync(App.Servicio<VentasPage>());

        private async void OnVentaRapidaTapped(object sender, EventArgs e) => await Navigation.PushAsync(new VentaRapidaPage());

        private async void OnNuevoProductoTapped(object sender, EventArgs e) => await Navigation.PushAsync(new NuevoProductoPage());

        /// <summary>The product is picked in the same search page the sales screen uses, then edited.</summary>
        private async void OnEditarProductoTapped(object sender, EventArgs e)
        {
            // The search page is given the whole catalogue as a list.
            var productos = await App.Database.GetProductosAsync();
            await Navigation.PushModalAsync(new BusquedaRapidaPage(productos, async producto =>
            {
                // The search is closed first, so the edit page is pushed onto the main stack
                // rather than onto the modal.
                await Navigation.PopModalAsync();
                // The picture is looked up by IdImagen among the inventory images and is null when
                // no image matches.
                producto.ImgSource = (await App.Database.GetImagenesInventarioAsync()).FirstOrDefault(i => i.IdImagen == producto.IdImagen)?.ImgSource;
                await Navigation.PushAsync(new EditarPrecioPage(producto));
            }));
        }

        private async void OnNuevaLineaTapped(object sender, EventArgs e) => await Navigation.PushAsync(new NuevaLineaPage());

        private async void OnHistorialTapped(object sender, EventArgs e) => await Navigation.PushAsync(new HistorialVentasPage());

        private async void OnSincronizacionTapped(object sender, EventArgs e) => await Navigation.PushAsync(new SincronizacionPage());

        private async void OnConfiguracionTapped(object sender, EventArgs e) => await Navigation.PushAsync(new ConfiguracionPage());
    }
}
