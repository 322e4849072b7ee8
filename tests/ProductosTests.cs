/*
 * Drives the product and category screens of a fresh Sesion by tapping, typing and picking, then
 * reads the local database through App.Database to check what was stored. Most tests first link
 * the device and download the catalogue and pictures with the Sesion helpers, so lines such as
 * Bebidas and Granel, product 2 and the picture choices already exist. The id test works on an
 * empty database instead. After each alert check, Responder dismisses the alert before the next
 * step. The last test points the UrlServidor preference at a bad path to show that a failed
 * download leaves stored data alone.
 */
using MauiApp6.Models;

namespace MauiApp6.Tests;

public class ProductosTests
{
    /// <summary>
    /// The category form checks the name first and the icon second, so two alerts come before the
    /// save. The name is typed with surrounding spaces and is stored trimmed.
    /// </summary>
    [Fact]
    public void NuevaCategoriaPideNombreEIconoYSeGuardaConElSiguienteIdNegativo()
    {
        using var s = new Sesion();
        s.VincularYSincronizar();
        s.DescargarImagenes();
        s.App.Tocar("Nueva categoría");

        s.App.Tocar("Guardar Categoría");
        Assert.Equal("Atención: El nombre de la categoría es obligatorio.", s.App.Alertas.Last());
        s.App.Responder("OK");
        s.App.Escribir("TxtNombre", "  Frutas y verduras ");
        s.App.Tocar("Guardar Categoría");
        Assert.Equal("Atención: Por favor, selecciona un icono representativo.", s.App.Alertas.Last());
        s.App.Responder("OK");

        // Typing "FRU" still keeps Frutas but hides Bebidas, so the gallery filter matches part of
        // the name without regard to case.
        s.App.Tocar("Abrir Galería");
        s.App.Escribir("SbhGaleria", "FRU");
        Assert.DoesNotContain("Bebidas", s.Pantalla);
        s.App.Elegir("CvGaleria", "Frutas");
        Assert.Contains("Icono seleccionado", s.Pantalla);
        s.App.Tocar("Guardar Categoría");
        Assert.Equal("Éxito: La nueva categoría se ha guardado correctamente.", s.App.Alertas.Last());
        s.App.Responder("OK");

        Assert.StartsWith("=== Inicio ===", s.Pantalla);
        // Downloaded lines have non-negative ids, so Single on a negative id proves exactly one
        // local line was created. With no other negative line present, that line gets -1.
        var linea = s.App.Resultado(App.Database.GetLineasAsync()).Single(l => l.IdLinea < 0);
        Assert.Equal((-1, "Frutas y verduras", (int?)3), (linea.IdLinea, linea.NombreLinea, linea.IdImagenLinea));
    }

    /// <summary>
    /// Worked case: an empty table gives -1. A stored 5 is ignored because it is positive. A stored
    /// -3 moves the next id to one below the smallest, -4. The product counter is separate, so a
    /// product with id 7 still leaves it at -1.
    /// </summary>
    [Fact]
    public void LosIdsNuevosSiguenAlMenorNegativo()
    {
        using var s = new Sesion();
        Assert.Equal(-1, s.App.Resultado(App.Database.GetNextNegativeLineaIdAsync()));
        s.App.Resultado(App.Database.SaveLineaAsync(new Lineas { IdLinea = 5 }));
        s.App.Resultado(App.Database.SaveLineaAsync(new Lineas { IdLinea = -3 }));
        Assert.Equal(-4, s.App.Resultado(App.Database.GetNextNegativeLineaIdAsync()));
        s.App.Resultado(App.Database.SaveProductoAsync(new Producto { IdInventario = 7 }));
        Assert.Equal(-1, s.App.Resultado(App.Database.GetNextNegativeProductoIdAsync()));
    }

    [Fact]
    public void NuevoProductoSeGuardaConSuLineaImagenYPrecios()
    {
        using var s = new Sesion();
        s.VincularYSincronizar();
        s.DescargarImagenes();
        s.App.Tocar("Nuevo producto");
        Assert.Contains("[PckLinea: Todos]", s.Pantalla);

        s.App.Tocar("Guardar Producto");
        Assert.Equal("Atención: El código y la descripción son obligatorios.", s.App.Alertas.Last());
        s.App.Responder("OK");

        s.App.Elegir("PckLinea", "Bebidas");
        s.App.Tocar("Seleccionar de Galería");
        s.App.Escribir("SbhGaleria", "sab");
        s.App.Elegir("CvGaleria", "Sabritas");
        Assert.Contains("[PckLinea: Bebidas]", s.Pantalla);
        s.App.Escribir("TxtCodigo", "750100");
        // " pAPAS Sabritas 45G " is stored as "Papas sabritas 45g": it is trimmed, the first
        // letter is upper-cased and the rest lower-cased.
        s.App.Escribir("TxtDescripcion", " pAPAS Sabritas 45G ");
        s.App.Escribir("TxtCosto", "10.5");
        s.App.Escribir("TxtP1", "15");
        // On the new-product form an unreadable price such as "no" does not block the save and is
        // stored as 0. The edit form at 101 refuses it instead.
        s.App.Escribir("TxtP2", "no");
        s.App.Tocar("Guardar Producto");
        Assert.Equal("Éxito: El producto se ha guardado correctamente.", s.App.Alertas.Last());
        s.App.Responder("OK");

        // The first locally created product takes id -1. It is saved as not synchronized and
        // active.
        var p = s.App.Resultado(App.Database.GetProductoByIdAsync(-1));
        Assert.Equal(("750100", "Papas sabritas 45g", 1, 10.5m, 15m, 0m, (int?)3, false, true),
            (p.Codigo, p.Descripcion, p.IdLinea, p.Costo, p.Precio1, p.Precio2, p.IdImagen, p.Sincronizado, p.activo));
    }

    [Fact]
    public void EditarProductoGuardaSoloConPreciosValidos()
    {
        using var s = new Sesion();
        s.VincularYSincronizar();
        s.DescargarImagenes();
        s.App.Tocar("Editar producto");
        // The "agua" search hides Coca cola. Picking Agua loads its line, its Precio1 of 12 and
        // its current picture into the form.
        s.App.Escribir("SbBuscar", "agua");
        Assert.DoesNotContain("Coca cola", s.Pantalla);
        s.App.Elegir("CvProductos", "Agua");
        Assert.Contains("[PckLinea: Bebidas]", s.Pantalla);
        Assert.Contains("[TxtP1: 12", s.Pantalla);
        Assert.Contains("Imagen actual", s.Pantalla);

        s.App.Elegir("PckLinea", "Granel");
        s.App.Tocar("Seleccionar de Galería");
        s.App.Elegir("CvGaleria", "Sabritas");
        Assert.Contains("[PckLinea: Granel]", s.Pantalla);

        // One non-numeric price blocks the whole save with an alert. The stored Precio3 stays at
        // 10.
        s.App.Escribir("TxtP3", "diez");
        s.App.Tocar("Guardar Cambios");
        Assert.Equal("Error: Por favor ingresa valores numéricos válidos en todos los campos de precio y costo.", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Equal(10m, s.App.Resultado(App.Database.GetProductoByIdAsync(2)).Precio3);

        s.App.Escribir("TxtP3", "9.5");
        s.App.Escribir("TxtDescripcion", "AGUA Natural 1L");
        s.App.Tocar("Guardar Cambios");
        // A successful edit is reported as a toast, not an alert, so no Responder is needed before
        // the home page shows.
        Assert.Equal("✅ Producto actualizado correctamente", s.App.Toasts.Single());
        Assert.StartsWith("=== Inicio ===", s.Pantalla);
        var p = s.App.Resultado(App.Database.GetProductoByIdAsync(2));
        // The description is normalised as on creation. The product is marked unsynchronized, and
        // the Granel line and Sabritas picture are stored as ids 2 and 3.
        Assert.Equal(("Agua natural 1l", 9.5m, false, 2, (int?)3), (p.Descripcion, p.Precio3, p.Sincronizado, p.IdLinea, p.IdImagen));
    }

    [Fact]
    public void CatalogoEnLineaReemplazaLineasYAgregaInventarioNuevo()
    {
        using var s = new Sesion();
        // Seeds a line picture with id 99 and a local inventory picture with id 1 before linking,
        // to show how each download treats existing rows.
        s.App.Resultado(App.Database.SaveImagenLineaAsync(new ImagenLinea { IdImagenLinea = 99, Descripcion = "Vieja" }));
        s.App.Resultado(App.Database.SaveImagenInventarioAsync(new ImagenesInventario { IdImagen = 1, Descripcion = "Local" }));
        s.VincularYSincronizar();
        s.App.Tocar("Sincronización");
        s.App.Tocar("Validar");
        s.App.Responder("OK");
        s.App.Tocar("Descargar imágenes");

        s.App.Tocar("Sinc. Líneas");
        Assert.Equal("Éxito: Catálogo descargado correctamente.", s.App.Alertas.Last());
        s.App.Responder("OK");
        // The line download replaces every line picture: 99 is gone and only the server's 1, 2 and
        // 3 remain.
        Assert.Equal(new[] { 1, 2, 3 }, s.App.Resultado(App.Database.GetImagenesLineasAsync()).Select(i => i.IdImagenLinea).Order());

        s.App.Tocar("Sinc. Inventario");
        Assert.Equal("Éxito: Se descargaron 2 imágenes nuevas de inventario.", s.App.Alertas.Last());
        s.App.Responder("OK");
        // The inventory download only adds rows. Local id 1 keeps its own description, and the two
        // new server pictures follow it.
        var inventario = s.App.Resultado(App.Database.GetImagenesInventarioAsync()).OrderBy(i => i.IdImagen).Select(i => i.Descripcion);
        Assert.Equal(new[] { "Local", "Agua", "Sabritas" }, inventario);

        s.App.Tocar("Sinc. Inventario");
        Assert.Equal("Información: No hay imágenes nuevas de inventario en el servidor.", s.App.Alertas.Last());
        s.App.Responder("OK");

        // Changing the preference directly redirects the next request. The HTTP status name
        // appears in the alert, and the three stored line pictures survive the failure.
        Microsoft.Maui.Storage.Preferences.Default.Set("UrlServidor", s.Servidor.Url + "/no-existe");
        s.App.Tocar("Sinc. Líneas");
        Assert.Equal("Error: Error en la descarga: NotFound", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Equal(3, s.App.Resultado(App.Database.GetImagenesLineasAsync()).Count);
    }
}
