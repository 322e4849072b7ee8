/*
 * Builds a new line (category) from a typed name and an icon chosen on a gallery page, then saves
 * it to SQLite. The gallery's callback stores the chosen image id in a field, and the save handler
 * requires that id before it asks the database for the next negative id, saves the record and
 * returns to the previous page.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MauiApp6.Models;

namespace MauiApp6
{
    public partial class NuevaLineaPage : ContentPage
    {
        /// <summary>
        /// Stays null until the gallery callback gets a non-null image, and save is refused while
        /// it is null.
        /// </summary>
        private int? _idImagenSeleccionada = null;

        public NuevaLineaPage()
        {
            InitializeComponent();
        }

        private async void OnAbrirGaleriaClicked(object sender, EventArgs e)
        {
            // Instanciamos la galería de selección
            var galeriaPage = new GaleriaLineasPage();

            // Escuchamos si el usuario eligió un icono
            galeriaPage.OnIconSelectedAction += (ImagenLinea imagen) =>
            {
                // A null selection is ignored, so any earlier icon, id and status text stay as
                // they were.
                if (imagen != null)
                {
                    _idImagenSeleccionada = imagen.IdImagenLinea;
                    ImgIcono.Source = imagen.ImgSource;
                    LblStatusIcono.Text = "Icono seleccionado";
                    LblStatusIcono.TextColor = Color.FromArgb("#10B981");
                }
            };

            // The handler is attached before the push, so it is already listening when the gallery
            // reports a choice.
            await Navigation.PushAsync(galeriaPage);
        }

        private async void OnCancelarClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void OnGuardarClicked(object sender, EventArgs e)
        {
            // 1. Validar que escribieron el nombre
            if (string.IsNullOrWhiteSpace(TxtNombre.Text))
            {
                await DisplayAlert("Atención", "El nombre de la categoría es obligatorio.", "OK");
                return;
            }

            // 2. Validar que tenga un icono
            if (_idImagenSeleccionada == null)
            {
                await DisplayAlert("Atención", "Por favor, selecciona un icono representativo.", "OK");
                return;
            }

            // 3. Lógica offline-first: IDs negativos correlativos
            int nextIdLinea = await App.Database.GetNextNegativeLineaIdAsync();

            // The name is trimmed, so "  Bebidas " is stored as "Bebidas"; whitespace-only names
            // were rejected above.
            var nuevaLinea = new Lineas
            {
                IdLinea = nextIdLinea,
                NombreLinea = TxtNombre.Text.Trim(),
                IdImagenLinea = _idImagenSeleccionada
            };

            // 4. Guardar en SQLite
            await App.Database.SaveLineaAsync(nuevaLinea);

            // Feedback y regreso
            await DisplayAlert("Éxito", "La nueva categoría se ha guardado correctamente.", "OK");
            // Navigation back happens only after the success alert is dismissed.
            await Navigation.PopAsync();
        }
    }
}
