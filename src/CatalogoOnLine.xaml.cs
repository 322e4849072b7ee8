/*
 * A MAUI page that lists catalog line images or inventory images from the local database in one
 * CollectionView and refreshes either set from the server. The constructor fills the view with
 * stored line images. The catalog button downloads the full line list, empties the local table,
 * saves each item and reloads. The inventory button asks only for images past the highest stored
 * id and adds them to what is stored. Both handlers show a loading indicator while they work and
 * report success, empty results or errors through alerts; the view shows whichever list was loaded
 * last.
 */
using MauiApp6.Models;
using MauiApp6.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace MauiApp6
{
    public partial class CatalogoOnLine : ContentPage
    {
        /// <summary>
        /// Created in the constructor and shared by every loader and handler on the page.
        /// </summary>
        private readonly DatabaseService _databaseService;

        public CatalogoOnLine()
        {
            InitializeComponent();
            _databaseService = new DatabaseService();
            // CargarDatos is async void, so the constructor does not wait for it; the list appears
            // when the query completes.
            CargarDatos(); // Carga imágenes de línea
        }

        private async void CargarDatos()
        {
            // Método por defecto: carga imágenes de catálogo (lineas) para evitar pantalla vacía al inicio
            var imagenes = await _databaseService.GetImagenesLineasAsync();
            CatalogoCollectionView.ItemsSource = imagenes;
        }

        // ---------------------------------------------------------
        // CATÁLOGO / LÍNEAS
        // ---------------------------------------------------------
        private async void OnDescargarClicked(object sender, EventArgs e)
        {
            try
            {
                loadingIndicator.IsRunning = true;
                loadingIndicator.IsVisible = true;

                using var client = new HttpClient();
                var url = SyncService.Url("api/lineas/catalogo");

                var response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var listado = JsonSerializer.Deserialize<List<ImagenLinea>>(json, options);

                    // A JSON body of null yields null here, but an empty array passes this check,
                    // so the table is cleared and success is reported with no images.
                    if (listado != null)
                    {
                        // Deleting first makes the download a full replacement; if a save later
                        // throws, rows saved before it remain and the catch shows the alert.
                        await _databaseService.BorrarImagenesLineasAsync();
                        
                        foreach (var img in listado)
                        {
                            await _databaseService.SaveImagenLineaAsync(img);
                        }

                        // Not awaited, so the success alert can appear before the list is
                        // refreshed.
                        CargarDatos();
                        await DisplayAlert("Éxito", "Catálogo descargado correctamente.", "OK");
                    }
                    else
                    {
                        await DisplayAlert("Información", "No se encontraron imágenes en el servidor.", "OK");
                    }
                }
                else
                {
                    await DisplayAlert("Error", $"Error en la descarga: {response.StatusCode}", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Error al procesar los datos: " + ex.Message, "OK");
            }
            finally
            {
                loadingIndicator.IsRunning = false;
                loadingIndicator.IsVisible = false;
            }
        }

        // ---------------------------------------------------------
        // INVENTARIO
        // ---------------------------------------------------------
        private async void CargarDatosInventario()
        {
            var imagenes = await _databaseService.GetImagenesInventarioAsync();
            CatalogoCollectionView.ItemsSource = imagenes;
        }

        private async void OnDescargarInventarioClicked(object sender, EventArgs e)
        {
            try
            {
                loadingIndicator.IsRunning = true;
                loadingIndicator.IsVisible = true;

                // The highest stored id goes into the path, e.g. api/INventario/Imagenes/120, and
                // nothing is deleted, so returned items are added to the existing rows.
                int maxId = await _databaseService.GetMaxIdImagenInventarioAsync();

                using var client = new HttpClient();
                var url = SyncService.Url($"api/INventario/Imagenes/{maxId}");

                var response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var listado = JsonSerializer.Deserialize<List<ImagenesInventario>>(json, options);

                    // Null and empty results both fall through to the else branch.
                    if (listado != null && listado.Count > 0)
                    {
                        foreach (var img in listado)
                        {
                            await _databaseService.SaveImagenInventarioAsync(img);
                        }
                        CargarDatosInventario();
                        await DisplayAlert("Éxito", $"Se descargaron {listado.Count} imágenes nuevas de inventario.", "OK");
                    }
                    else
                    {
                        // Reloading even when nothing is new switches the view from line images to
                        // the stored inventory.
                        CargarDatosInventario();
                        await DisplayAlert("Información", "No hay imágenes nuevas de inventario en el servidor.", "OK");
                    }
                }
                else
                {
                    // On a non-success status the view keeps whatever list it already showed.
                    await DisplayAlert("Error", $"Error en la descarga: {response.StatusCode}", "OK");
                }
            }
            catch (Exception ex)
            {
                // Network, JSON and database exceptions all end up in this one alert.
                await DisplayAlert("Error", "Error al procesar los datos: " + ex.Message, "OK");
            }
            finally
            {
                // Runs on every path, so the indicator never stays visible after an alert or
                // exception.
                loadingIndicator.IsRunning = false;
                loadingIndicator.IsVisible = false;
            }
        }
    }
}
