using MauiApp6.Models;
namespace MauiApp6;

public partial class NuevoProductoPage : ContentPage
{
    /// <summary>
    /// Null means no image. It changes only when the gallery reports a selection, and it is copied
    /// as is into IdImagen on save.
    /// </summary>
    private int? _idImagenSeleccionada = null;

    public NuevoProductoPage()
    {
        InitializeComponent();
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Solo la primera vez: al volver de la galería se conserva la línea elegida.
        if (PckLinea.ItemsSource == null)
            await CargarLineas();
    }

    private async Task CargarLineas()
    {
        var lineas = await App.Database.GetLineasAsync();
        PckLinea.ItemsSource = lineas;

        if (lineas != null && lineas.Count > 0)
        {
            // Preselects the first line so the category check passes whenever any line exists.
            // This also raises SelectedIndexChanged, which moves focus to the cost field.
            PckLinea.SelectedIndex = 0;
        }
    }

    // Recibe los datos de la galeria de imagenes existentes
    // y los asigna al producto que se este creando, para
    // mostrar la imagen seleccionada en la vista
    private async void OnSeleccionarGaleriaClicked(object sender, EventArgs e)
    {
        var galeriaPage = new GaleriaImagenesPage();

        // Runs while the gallery page is still shown, just before it pops, so these controls are
        // updated before this page reappears.
        galeriaPage.OnImageSelected += (imagen) =>
        {
            if (imagen != null)
            {
                _idImagenSeleccionada = imagen.IdImagen;
                ImgProducto.Source = imagen.ImgSource;
                LblStatusImagen.Text = "Imagen seleccionada";
                LblStatusImagen.TextColor = Color.FromArgb("#10B981");
            }
        };

        await Navigation.PushAsync(galeriaPage);
    }
    // Manejador del botón Cancelar: simplemente regresa a la página anterior sin guardar nada.
    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private void OnPckLineaSelectedIndexChanged(object sender, EventArgs e)
    {
        // Keyboard flow goes code, description, line, cost, P1 to P4, then order.
        TxtCosto.Focus();
    }

    private void OnTxtCodigoCompleted(object sender, EventArgs e)
    {
        TxtDescripcion.Focus();
    }

    private void OnTxtDescripcionCompleted(object sender, EventArgs e)
    {
        PckLinea.Focus();
    }

    private void OnTxtCostoCompleted(object sender, EventArgs e)
    {
        TxtP1.Focus();
    }

    private void OnTxtP1Completed(object sender, EventArgs e)
    {
        TxtP2.Focus();
    }

    private void OnTxtP2Completed(object sender, EventArgs e)
    {
        TxtP3.Focus();
    }

    private void OnTxtP3Completed(object sender, EventArgs e)
    {
        TxtP4.Focus();
    }

    private void OnTxtP4Completed(object sender, EventArgs e)
    {
        TxtOrden.Focus();
    }

    private void OnEntryFocused(object sender, FocusEventArgs e)
    {
        if (sender is Entry entry)
        {
            // Deferred to a later dispatcher pass so the selection applies after focus handling.
            // Selecting all lets typing replace the default "0".
            this.Dispatcher.Dispatch(() =>
            {
                entry.CursorPosition = 0;
                // Null text selects nothing.
                entry.SelectionLength = entry.Text?.Length ?? 0;
            });
        }
    }


    // Manejador del botón Guardar.
    // Valida campos obligatorios, construye el objeto Producto y lo persiste en la base local.
    private async void OnGuardarClicked(object sender, EventArgs e)
    {

        // Validación básica: código y descripción son campos obligatorios.
        if (string.IsNullOrWhiteSpace(TxtCodigo.Text) ||
            string.IsNullOrWhiteSpace(TxtDescripcion.Text))
        {
            await DisplayAlert("Atención", "El código y la descripción son obligatorios.", "OK");
            return;
        }

        // Validamos que la línea / categoría haya sido seleccionada antes de guardar.
        if (PckLinea.SelectedItem == null)
        {
            await DisplayAlert("Atención", "Debes seleccionar una categoría o línea.", "OK");
            return;
        }

        // Obtenemos la LinID del elemento seleccionado en el Picker y la línea seleccionada.
        Lineas lineaSeleccionada = (Lineas)PckLinea.SelectedItem;

        // Convertimos los campos numéricos desde texto; si fallan se dejan en cero.
        decimal costo; decimal.TryParse(TxtCosto.Text, out costo);
        // Parsing follows the current culture. For example, under en-US "12,50" is read as 1250,
        // because the comma is a thousands separator.
        decimal p1; decimal.TryParse(TxtP1.Text, out p1);
        decimal p2; decimal.TryParse(TxtP2.Text, out p2);
        decimal p3; decimal.TryParse(TxtP3.Text, out p3);
        decimal p4; decimal.TryParse(TxtP4.Text, out p4);
        // Whole numbers only: "2.5" fails and Orden becomes 0.
        int orden; int.TryParse(TxtOrden.Text, out orden);

        //Obtenemos el siguiente ProID negativo para garantizar unicidad en la base local, mientras no se sincronice con la nube.
        int nuevoId = await App.Database.GetNextNegativeProductoIdAsync();

        // Construimos el objeto Producto con los valores del formulario.
        var producto = new Producto
        {
            IdInventario = nuevoId,
            Codigo = TxtCodigo.Text.Trim(),
            Descripcion = TxtDescripcion.Text.Trim().Length > 0
            ? char.ToUpper(TxtDescripcion.Text.Trim()[0]) + TxtDescripcion.Text.Trim().Substring(1).ToLower()
            : TxtDescripcion.Text.Trim(),
            IdLinea = lineaSeleccionada.IdLinea,
            Costo = costo,
            Precio1 = p1,
            Precio2 = p2,
            Precio3 = p3,
            Precio4 = p4,
            Orden = orden,
            esGranel = SwGranel.IsToggled,
            Sincronizado = false
        };

        // Asignamos la imagen si se seleccionó una desde la galería; dejamos null si no hay imagen asociada.
        producto.IdImagen = _idImagenSeleccionada;

        // Persistimos el producto en la base SQLite local.
        await App.Database.SaveProductoAsync(producto);

        // Informamos al usuario del éxito de la operación y regresamos a la lista.
        await DisplayAlert("Éxito", "El producto se ha guardado correctamente.", "OK");
        // Returns only after the alert is dismissed.
        await Navigation.PopAsync();
    }
}
