/*
 * Draws one product line as a blue card with its icon, name and a check mark, all read from the
 * inherited binding context, which must offer ImgSource, NombreLinea and IsSelected. When
 * IsSelected is true, a data trigger turns the card green and the check mark shows. A tap anywhere
 * on the view runs the card's own Command with its CommandParameter, through bindings to those two
 * properties.
 */
using System.Windows.Input;

namespace MauiApp6.Controls
{
    /// <summary>A product line in the sales screen's strip (icon and name), marked while selected; a tap runs Command.</summary>
    public class LineaCard : ContentView
    {
        /// <summary>
        /// Bound by the tap recognizer, so a command set or replaced after construction still
        /// reaches the tap.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(LineaCard));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(LineaCard));

        public LineaCard()
        {
            var imagen = new Image { WidthRequest = 60, Aspect = Aspect.AspectFit };
            imagen.SetBinding(Image.SourceProperty, "ImgSource");
            var nombre = new Label { TextColor = Colors.White, FontSize = 14, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
            nombre.SetBinding(Label.TextProperty, "NombreLinea");
            var marca = new Label { Text = "✔", TextColor = Colors.White, VerticalOptions = LayoutOptions.Center };
            marca.SetBinding(IsVisibleProperty, "IsSelected");

            var tarjeta = new Border
            {
                HeightRequest = 90,
                WidthRequest = 200,
                Padding = 6,
                StrokeThickness = 0,
                BackgroundColor = Color.FromArgb("#2196F3"),
                Content = new HorizontalStackLayout { Spacing = 8, Children = { imagen, nombre, marca } }
            };
            // The setter applies only while IsSelected equals true, so the card goes back to blue
            // when the line is deselected.
            tarjeta.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsSelected"),
                Value = true,
                Setters = { new Setter { Property = BackgroundColorProperty, Value = Color.FromArgb("#10B981") } }
            });

            // Both bindings use this view as source rather than the binding context, so the
            // command comes from the card's properties and not from the line item.
            var toque = new TapGestureRecognizer();
            toque.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(Command), source: this));
            toque.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding(nameof(CommandParameter), source: this));
            GestureRecognizers.Add(toque);
            Content = tarjeta;
        }

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }
    }
}
