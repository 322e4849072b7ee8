using MauiApp6.ViewModels;

namespace MauiApp6
{
    /// <summary>The sales of a day, newest first, and the lines of the sale picked.</summary>
    public partial class HistorialVentasPage : ContentPage
    {
        private readonly HistorialVentasViewModel _viewModel = new();

        public HistorialVentasPage()
        {
            InitializeComponent();
            BindingContext = _viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await _viewModel.CargarHistorialAsync();
        }
    }
}
