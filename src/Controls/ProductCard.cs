/*
 * Draws a product tile from its binding context inside a white, blue-edged border: the picture
 * from ImgSource, the name from Descripcion cut to two lines with a trailing ellipsis, and Precio1
 * as currency. A tap only raises Tapped, with the card as the sender.
 */
namespace MauiApp6.Controls
{
    /// <summary>A product tile (picture, description, price) bound to a Producto; a tap raises Tapped.</summary>
    public class ProductCard : ContentView
    {
        public event EventHandler? Tapped;

        public ProductCard()
        {
            var imagen = new Image { HeightRequest = 60, Aspect = Aspect.AspectFit };
            imagen.SetBinding(Image.SourceProperty, "ImgSource");
            var descripcion = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation };
            descripcion.SetBinding(Label.TextProperty, "Descripcion");
            var precio = new Label { FontSize = 14, TextColor = Color.FromArgb("#10B981") };
            // C2 uses the current culture's currency symbol with two decimals, so 12.5 shows as
            // $12.50 in an en-US culture.
            precio.SetBinding(Label.TextProperty, new Binding("Precio1", stringFormat: "{0:C2}"));

            var toque = new TapGestureRecognizer();
            toque.Tapped += (s, e) => Tapped?.Invoke(this, EventArgs.Empty);
            GestureRecognizers.Add(toque);
            Content = new Border
            {
                Padding = 6,
                Stroke = Color.FromArgb("#2196F3"),
                BackgroundColor = Colors.White,
                Content = new VerticalStackLayout { Spacing = 2, Children = { imagen, descripcion, precio } }
            };
        }
    }
}
