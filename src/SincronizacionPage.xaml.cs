/*
 * Sets up a page bound to its own new SincronizacionViewModel and, when tapped, pushes a
 * CatalogoOnLine page onto the navigation stack.
 */
using MauiApp6.Controls;
using MauiApp6.ViewModels;

namespace MauiApp6;

public partial class SincronizacionPage : ContentPage
{
    public SincronizacionPage()
    {
        InitializeComponent();
        // Each page instance gets a separate view model, so state isn't shared between instances.
        BindingContext = new SincronizacionViewModel();
    }

    private async void OnCatalogoOnLineTapped(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new CatalogoOnLine());
    }
}
