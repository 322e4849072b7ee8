/*
 * Shows a searchable gallery of line images from the app database and passes the tapped image to
 * OnIconSelectedAction subscribers before popping the page. The full list is reloaded on every
 * appearance and kept in _allIcons, so each search filters the whole set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MauiApp6.Models;

namespace MauiApp6;

public partial class GaleriaLineasPage : ContentPage
{
    public event Action<ImagenLinea>? OnIconSelectedAction;

    private List<ImagenLinea> _allIcons = new();

    public GaleriaLineasPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        _allIcons = await App.Database.GetImagenesLineasAsync();
        CvGaleria.ItemsSource = _allIcons;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Upper-casing both the query and each Descripcion makes the match case-insensitive; a
        // null or blank query restores the full list.
        string textoBusqueda = e.NewTextValue?.ToUpper() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(textoBusqueda))
        {
            CvGaleria.ItemsSource = _allIcons;
            return;
        }

        var resultados = _allIcons
                         .Where(img => img.Descripcion != null && img.Descripcion.ToUpper().Contains(textoBusqueda))
                         .ToList();
        
        CvGaleria.ItemsSource = resultados;
    }

    private async void OnIconSelected(object sender, SelectionChangedEventArgs e)
    {
        var selectedIcon = e.CurrentSelection.FirstOrDefault() as ImagenLinea;

        if (selectedIcon != null)
        {
            // Clearing the selection raises SelectionChanged again with an empty selection, which
            // the null check ignores, and lets the same image be picked later.
            CvGaleria.SelectedItem = null;
            OnIconSelectedAction?.Invoke(selectedIcon);
            await Navigation.PopAsync();
        }
    }
}
