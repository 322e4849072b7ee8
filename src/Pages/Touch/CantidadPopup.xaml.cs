/*
 * Builds a quantity-and-price dialog for one product. The four prices become the radio-button
 * labels. For a bulk product with a connected scale, each reading overwrites the quantity box
 * until the popup closes. Accepting and cancelling both go through Cerrar, which detaches the
 * scale handler before returning the result.
 */
using CommunityToolkit.Maui.Views;
using MauiApp6.Services;

namespace MauiApp6.Pages.Touch
{
    /// <summary>
    /// Asks how much of a product to sell and at which of its four prices. A bulk product is weighed:
    /// while the popup is open, the connected scale's readings fill the quantity.
    /// </summary>
    public partial class CantidadPopup : Popup
    {
        private readonly IBasculaService _bascula;
        private readonly decimal[] _precios;
        private readonly RadioButton[] _opciones;

        public CantidadPopup(IBasculaService bascula, string descripcion, bool esGranel, decimal precio1, decimal precio2, decimal precio3, decimal precio4)
        {
            InitializeComponent();
            _bascula = bascula;
            _precios = new[] { precio1, precio2, precio3, precio4 };
            _opciones = new[] { RbPrecio1, RbPrecio2, RbPrecio3, RbPrecio4 };
            LblDescripcion.Text = descripcion;
            for (int i = 0; i < _opciones.Length; i++)
                _opciones[i].Content = $"Precio {i + 1}: {_precios[i]:C2}";

            if (esGranel && _bascula.EstaConectada)
            {
                LblBascula.IsVisible = true;
                _bascula.PesoRecibido += OnPesoRecibido;
            }
        }

        /// <summary>
        /// The box is written on the main thread whatever thread raises the reading. A reading of
        /// 1.25 kg shows as 1.250, with the current culture's decimal separator.
        /// </summary>
        private void OnPesoRecibido(object? sender, decimal pesoKilos) =>
            MainThread.BeginInvokeOnMainThread(() => TxtCantidad.Text = pesoKilos.ToString("0.000"));

        private void Cerrar(CantidadPrecioResult? resultado)
        {
            _bascula.PesoRecibido -= OnPesoRecibido;
            Close(resultado);
        }

        private void OnAceptarClicked(object sender, EventArgs e)
        {
            // Text that does not parse leaves cantidad at 0, so an empty box returns a zero
            // quantity instead of an error.
            decimal.TryParse(TxtCantidad.Text, out decimal cantidad);
            // FindIndex gives -1 when no price is checked, and that becomes a price of 0.
            int elegido = Array.FindIndex(_opciones, o => o.IsChecked);
            Cerrar(new CantidadPrecioResult(cantidad, elegido >= 0 ? _precios[elegido] : 0));
        }

        private void OnCancelarClicked(object sender, EventArgs e) => Cerrar(null);
    }
}
