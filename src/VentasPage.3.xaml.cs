using MauiApp6.Services;
using System.Text.Json;
using Microsoft.Maui.Controls;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using MauiApp6.Models;
using MauiApp6.Controls;

namespace MauiApp6;

public partial class VentasPage : ContentPage
{
    public VentasPage()
    {
        InitializeComponent();
    }

    private static DataTemplate CreateLineaTemplate()
    {
        return new DataTemplate(() =>
        {
            var card = new LineaCard();
            // The card's BindingContext is its product line, so the command comes from the
            // enclosing page's view model through an ancestor binding.
            card.SetBinding(LineaCard.CommandProperty,
                new Binding("BindingContext.FiltrarPorLineaCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
            // "." passes the card's own product line as the filter argument.
            card.SetBinding(LineaCard.CommandParameterProperty, new Binding("."));
            return card;
        });
    }
}
