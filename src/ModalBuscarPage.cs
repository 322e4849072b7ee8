using MauiApp6.Models;
using MauiApp6.Pages.Touch;

namespace MauiApp6
{
    /// <summary>
    /// The quick-sale screen's search: its catalogue query by name or barcode; the product picked goes
    /// to the active ticket as a sale made on the screen, and the search closes.
    /// </summary>
    public class ModalBuscarPage : BusquedaRapidaPage
    {
        public ModalBuscarPage() : base(new List<Producto>(), null)
        {
        }

        /// <summary>The quick-sale page under this modal, in the window's navigation.</summary>
        private VentaRapidaPage? Venta => Application.Current?.Windows[0].Page?.Navigation.NavigationStack.OfType<VentaRapidaPage>().LastOrDefault();

        protected override Task<List<Producto>> BuscarAsync(string texto) =>
            Venta?.ObtenerProductosCatalogo(texto) ?? Task.FromResult(new List<Producto>());

        protected override async Task ElegirAsync(Producto producto)
        {
            if (Venta != null) await Venta.ProcesarVentaDefinitiva(producto.CodigoBarras, "Pantalla");
            await Navigation.PopModalAsync();
        }
    }
}
