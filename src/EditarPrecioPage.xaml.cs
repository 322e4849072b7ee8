using MauiApp6.Models;
using System;
using System.Linq;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace MauiApp6;

public partial class EditarPrecioPage : ContentPage
{
    private Producto _producto;
    private int? _idImagenSeleccionada;

    public EditarPrecioPage(Producto producto)
    {
        InitializeComponent();
        _producto = producto;
        // Inicializamos con la imagen actual del producto
        _idImagenSeleccionada = producto.IdImagen;

        // Cargar datos existentes en los campos
        TxtCodigo.Text = _producto.Codigo;
        TxtDescripcion.Text = _producto.Descripcion;
        SwGranel.IsToggled = _producto.esGranel;
        TxtCosto.Text = _producto.Costo.ToString();
        TxtP1.Text = _producto.Precio1.ToString();
        TxtP2.Text = _producto.Precio2.ToString();
        TxtP3.Text = _producto.Precio3.ToString();
        TxtP4.Text = _producto.Precio4.ToString();
        TxtOrden.Text = _producto.Orden.ToString();

        if (_producto.ImgSource != null)
        {
            ImgProducto.Source = _producto.ImgSource;
            LblStatusImagen.Text = "Imagen actual";
            LblStatusImagen.TextColor = Color.FromArgb("#10B981"); // Color verde
        }
    }

    /// <summary>
    /// async void is required by the override; an exception from loading lines is not caught here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Primero cargamos las líneas, solo la primera vez: al volver de la galería se conserva la elegida
        if (PckLinea.ItemsSource == null)
            await CargarLineas();

        // Esperar un momento y seleccionar el precio 1
        await Task.Delay(100);
        if (TxtP1.Text != null)
        {
            TxtP1.Focus();
            TxtP1.CursorPosition = 0;
            TxtP1.SelectionLength = TxtP1.Text.Length;
        }
    }

    private async Task CargarLineas()
    {
        var lineas = await App.Database.GetLineasAsync();
        PckLinea.ItemsSource = lineas;

        if (lineas != null && lineas.Count > 0)
        {
            // Buscar el item de la línea actual del producto para seleccionarlo
            var itemSeleccionado = lineas.FirstOrDefault(l => l.IdLinea == _producto.IdLinea);
            // If the product's line is not in the list, the first line is selected instead, so
            // saving would move the product to that line.
            if (itemSeleccionado != null)
            {
                // Setting the selection fires OnPckLineaSelectedIndexChanged, which moves focus to
                // the cost entry.
                PckLinea.SelectedItem = itemSeleccionado;
            }
            else
            {
                // Si por alguna razón no coincide, seleccionamos el primero de la lista
                PckLinea.SelectedIndex = 0;
            }
        }
    }

    private async void OnSeleccionarGaleriaClicked(object sender, EventArgs e)
    {
        // Creamos la página de galería
        var galeria = new GaleriaImagenesPage();
        
        // Nos suscribimos al evento que dispara cuando elegimos una imagen
        galeria.OnImageSelected += (imagen) => 
        {
            if (imagen != null)
            {
                _idImagenSeleccionada = imagen.IdImagen;
                ImgProducto.Source = imagen.ImgSource;
                // The model is changed here, before saving, so the new picture stays on the
                // product object even if the user cancels afterwards; only IdImagen waits for
                // save.
                _producto.ImgSource = imagen.ImgSource; // Actualizamos el modelo local para el preview
                LblStatusImagen.Text = "Imagen seleccionada";
                LblStatusImagen.TextColor = Color.FromArgb("#10B981");
            }
        };

        // Navegamos a la galería
        await Navigation.PushAsync(galeria);
    }

    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    // --- NAVEGACIÓN CON TECLAS ---
    private void OnPckLineaSelectedIndexChanged(object? sender, EventArgs e)
    {
        TxtCosto.Focus();
    }

    private void OnTxtCodigoCompleted(object? sender, EventArgs e)
    {
        TxtDescripcion.Focus();
    }

    private void OnTxtDescripcionCompleted(object? sender, EventArgs e)
    {
        PckLinea.Focus();
    }

    private void OnTxtCostoCompleted(object? sender, EventArgs e)
    {
        TxtP1.Focus();
    }

    private void OnTxtP1Completed(object? sender, EventArgs e)
    {
        TxtP2.Focus();
    }

    private void OnTxtP2Completed(object? sender, EventArgs e)
    {
        TxtP3.Focus();
    }

    private void OnTxtP3Completed(object? sender, EventArgs e)
    {
        TxtP4.Focus();
    }

    private void OnTxtP4Completed(object? sender, EventArgs e)
    {
        TxtOrden.Focus();
    }

    private void OnEntryFocused(object? sender, FocusEventArgs e)
    {
        if (sender is Entry entry)
        {
            // Se difiere la selección para que el sistema termine de dibujarse y Android no auto-seleccione distinto
            Dispatcher.Dispatch(() => 
            {
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            });
        }
    }

    private async void OnGuardarClicked(object sender, EventArgs e)
    {
        // Validación básica
        if (string.IsNullOrWhiteSpace(TxtCodigo.Text) || string.IsNullOrWhiteSpace(TxtDescripcion.Text))
        {
            await DisplayAlert("Atención", "El código y la descripción son obligatorios.", "OK");
            return;
        }
        
        if (PckLinea.SelectedItem == null)
        {
            await DisplayAlert("Atención", "Debes seleccionar una categoría o línea.", "OK");
            return;
        }

        // Intentar convertir los textos de los entries de precio a números decimales
        bool p1Valid = decimal.TryParse(TxtP1.Text, out decimal p1);
        bool p2Valid = decimal.TryParse(TxtP2.Text, out decimal p2);
        bool p3Valid = decimal.TryParse(TxtP3.Text, out decimal p3);
        bool p4Valid = decimal.TryParse(TxtP4.Text, out decimal p4);
        bool costoValid = decimal.TryParse(TxtCosto.Text, out decimal costo);
        // A non-numeric or empty order is not rejected: TryParse leaves 0 and the product is saved
        // with order 0.
        int.TryParse(TxtOrden.Text, out int orden);

        // Nothing is written unless all four prices and the cost parse; the order field does not
        // take part in this check.
        if (p1Valid && p2Valid && p3Valid && p4Valid && costoValid)
        {
            // Obtener la línea seleccionada en el Picker
            var lineaSeleccionada = (Models.Lineas)PckLinea.SelectedItem;

            // Actualizar las propiedades del objeto local (que se editará)
            _producto.Codigo = TxtCodigo.Text.Trim();
            // Capitalises only the first character and lowercases the rest, so "REFRESCO Cola" is
            // saved as "Refresco cola"; the length check keeps an all-space text from indexing
            // position 0.
            _producto.Descripcion = TxtDescripcion.Text.Trim().Length > 0 
                ? char.ToUpper(TxtDescripcion.Text.Trim()[0]) + TxtDescripcion.Text.Trim().Substring(1).ToLower()
                : TxtDescripcion.Text.Trim();
            _producto.IdLinea = lineaSeleccionada.IdLinea;
            _producto.esGranel = SwGranel.IsToggled;
            _producto.Precio1 = p1;
            _producto.Precio2 = p2;
            _producto.Precio3 = p3;
            _producto.Precio4 = p4;
            _producto.Costo = costo;
            _producto.Orden = orden;
            _producto.IdImagen = _idImagenSeleccionada;

            // Marcar como NO sincronizado
            _producto.Sincronizado = false;

            // Actualizar la base de datos local
            await App.Database.UpdateProductoAsync(_producto);

            // Mostrar un Toast de confirmación usando CommunityToolkit.Maui
            var toast = Toast.Make("✅ Producto actualizado correctamente", ToastDuration.Short, 14);
            await toast.Show();

            // Cerrar la vista actual y regresar a la lista
            await Navigation.PopAsync();
        }
        else
        {
            await DisplayAlert("Error", "Por favor ingresa valores numéricos válidos en todos los campos de precio y costo.", "OK");
        }
    }
}
