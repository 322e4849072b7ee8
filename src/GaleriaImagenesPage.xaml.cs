/*
 * Loads inventory images from the app database each time the page appears, shows them in the
 * gallery and narrows them by description as the search text changes. Choosing an image raises
 * OnImageSelected with it and closes the page, so a caller must subscribe before pushing it.
 */
using MauiApp6.Models;

namespace MauiApp6;

public partial class GaleriaImagenesPage : ContentPage
{
    public event Action<ImagenesInventario> OnImageSelected;

    /// <summary>
    /// Full unfiltered list. Each search filters from it, so clearing the box restores every image.
    /// </summary>
    private List<ImagenesInventario> _allImagenes = new();

    public GaleriaImagenesPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloaded on every appearance, which also drops any filter being shown.
        _allImagenes = await App.Database.GetImagenesInventarioAsync();
        CvGaleria.ItemsSource = _allImagenes;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Both sides are upper-cased, so "sprite" matches "Sprite". Null text becomes empty and
        // shows all images.
        string textoBusqueda = e.NewTextValue?.ToUpper() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(textoBusqueda))
        {
            CvGaleria.ItemsSource = _allImagenes;
            return;
        }

        // Búsqueda por la palabra que escribieron en la descripción (ej. "Sprite")
        var filtrados = _allImagenes
            .Where(img => img.Descripcion != null && img.Descripcion.ToUpper().Contains(textoBusqueda))
            .ToList();

        CvGaleria.ItemsSource = filtrados;
    }

    private async void OnImagenSelected(object sender, SelectionChangedEventArgs e)
    {
        var imagenSeleccionada = e.CurrentSelection.FirstOrDefault() as ImagenesInventario;
        if (imagenSeleccionada != null)
        {
            // Clearing the selection fires this handler again with an empty selection, which the
            // null check ignores. It also lets the same image be picked again.
            CvGaleria.SelectedItem = null;
            OnImageSelected?.Invoke(imagenSeleccionada); // Retorna el objeto a la página de productos
            await Navigation.PopAsync();
        }
    }
}
