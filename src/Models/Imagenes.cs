using SQLite;

namespace MauiApp6.Models
{
    /// <summary>An icon for product lines, downloaded from the server.</summary>
    public class ImagenLinea
    {
        [PrimaryKey]
        public int IdImagenLinea { get; set; }

        public string? Descripcion { get; set; }

        public byte[]? DatosImagen { get; set; }

        [Ignore]
        public ImageSource? ImgSource => ImagenDesdeBytes.Crear(DatosImagen);
    }

    /// <summary>A product picture, downloaded from the server.</summary>
    public class ImagenesInventario
    {
        [PrimaryKey]
        public int IdImagen { get; set; }

        public string? Descripcion { get; set; }

        public byte[]? DatosImagen { get; set; }

        [Ignore]
        public ImageSource? ImgSource => ImagenDesdeBytes.Crear(DatosImagen);
    }

    public static class ImagenDesdeBytes
    {
        /// <summary>A new stream per read, since the image source may read the picture more than once.</summary>
        public static ImageSource? Crear(byte[]? datos) =>
            datos == null || datos.Length == 0 ? null : ImageSource.FromStream(() => new MemoryStream(datos));
    }
}
