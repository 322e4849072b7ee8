using MauiApp6.Models;

namespace MauiApp6
{
    public partial class GaleriaImagenesPage : ContentPage
    {
        /// <summary>
        /// Raised once per selection, before this page pops, so the caller can read the choice
        /// while it is still on the stack.
        /// </summary>
        public event Action<ImagenesInventario> OnImageSelected;

        public GaleriaImagenesPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Reloads on every appearance, so the list reflects the current database contents.
            await CargarImagenes();
        }

        private async Task CargarImagenes()
        {
            var imagenes = await App.Database.GetImagenesAsync();
            CollectionViewGaleria.ItemsSource = imagenes;
        }

        // Discretreto arrobase actualizado cuando se cambia la seleccion en la galería
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection can be empty when it is cleared. Only the first selected item is used.
            if (e.CurrentSelection != null && e.CurrentSelection.Count > 0)
            {
                var imagenSeleccionada = (ImagenesInventario)e.CurrentSelection[0];

                if (OnImageSelected != null)
                {
                    OnImageSelected(imagenSeleccionada);
                }

                // Not awaited: the subscriber has already run synchronously, so the result is
                // delivered before the page closes.
                _ = Navigation.PopAsync();
            }
        }
    }
}
