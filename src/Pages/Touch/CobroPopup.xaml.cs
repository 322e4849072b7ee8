using CommunityToolkit.Maui.Views;

namespace MauiApp6.Pages.Touch
{
    /// <summary>
    /// Shows the total, takes what the customer pays with (empty means the exact amount) and shows the
    /// change. Returns (true, paid, change); cancelling returns nothing.
    /// </summary>
    public partial class CobroPopup : Popup
    {
        private readonly decimal _total;

        public CobroPopup(decimal total)
        {
            InitializeComponent();
            _total = total;
            LblTotal.Text = total.ToString("C2");
            LblCambio.Text = $"Cambio: {0m:C2}";
        }

        private decimal PagaCon => decimal.TryParse(TxtPagaCon.Text, out decimal pago) ? pago : _total;

        private void OnPagaConChanged(object sender, TextChangedEventArgs e) =>
            LblCambio.Text = PagaCon >= _total ? $"Cambio: {PagaCon - _total:C2}" : "Pago insuficiente";

        private void OnCobrarClicked(object sender, EventArgs e)
        {
            if (PagaCon < _total)
            {
                LblCambio.Text = "Pago insuficiente";
                return;
            }
            Close((true, PagaCon, PagaCon - _total));
        }

        private void OnCancelarClicked(object sender, EventArgs e) => Close(null);
    }
}
