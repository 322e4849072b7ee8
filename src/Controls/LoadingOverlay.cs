/*
 * Lays a half-transparent black layer over its area, with a white box in the middle that holds an
 * icon, a spinning indicator and a message. The glyph, its colour and the message come from the
 * overlay's own bindable properties, so a caller sets them and then shows the overlay through
 * IsVisible.
 */
namespace MauiApp6.Controls
{
    /// <summary>Covers the page while work runs: a spinner, an icon and a message. Hidden until shown.</summary>
    public class LoadingOverlay : Grid
    {
        public static readonly BindableProperty MensajeProperty = BindableProperty.Create(nameof(Mensaje), typeof(string), typeof(LoadingOverlay), string.Empty);
        public static readonly BindableProperty IconoGlyphProperty = BindableProperty.Create(nameof(IconoGlyph), typeof(string), typeof(LoadingOverlay), string.Empty);
        /// <summary>
        /// Slate gray until a caller sets its own colour.
        /// </summary>
        public static readonly BindableProperty IconoColorProperty = BindableProperty.Create(nameof(IconoColor), typeof(Color), typeof(LoadingOverlay), Colors.SlateGray);

        public LoadingOverlay()
        {
            // Starts hidden, so a page shows no overlay until it sets IsVisible to true.
            IsVisible = false;
            // An alpha of 0x80 over black, so the page underneath still shows through at about
            // half strength.
            BackgroundColor = Color.FromArgb("#80000000");
            // Drawn in the MaterialIcons font, so IconoGlyph is read as a character of that font.
            var icono = new Label { FontFamily = "MaterialIcons", FontSize = 40, HorizontalOptions = LayoutOptions.Center };
            icono.SetBinding(Label.TextProperty, new Binding(nameof(IconoGlyph), source: this));
            icono.SetBinding(Label.TextColorProperty, new Binding(nameof(IconoColor), source: this));
            var mensaje = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
            mensaje.SetBinding(Label.TextProperty, new Binding(nameof(Mensaje), source: this));
            Children.Add(new Border
            {
                BackgroundColor = Colors.White,
                Padding = 30,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Content = new VerticalStackLayout { Spacing = 15, Children = { icono, new ActivityIndicator { IsRunning = true }, mensaje } }
            });
        }

        public string Mensaje
        {
            get => (string)GetValue(MensajeProperty);
            set => SetValue(MensajeProperty, value);
        }

        public string IconoGlyph
        {
            get => (string)GetValue(IconoGlyphProperty);
            set => SetValue(IconoGlyphProperty, value);
        }

        public Color IconoColor
        {
            get => (Color)GetValue(IconoColorProperty);
            set => SetValue(IconoColorProperty, value);
        }
    }
}
