using SQLite;

namespace MauiApp6.Models
{
    /// <summary>
    /// A catalogue product. The quick-sale screen also stores its ticket lines as products in its
    /// transactions file (ConceptoTicket, Cantidad, PrecioUnitario, SubtotalGlobal). It names some of
    /// the same values differently; those names read and write the one stored value.
    /// </summary>
    public class Producto
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>Negative until the product is synced with the server.</summary>
        public int IdInventario { get; set; }

        public string CodigoBarras { get; set; } = string.Empty;

        [Ignore]
        public string Codigo
        {
            get => CodigoBarras;
            set => CodigoBarras = value;
        }

        public string Nombre { get; set; } = string.Empty;

        [Ignore]
        public string Descripcion
        {
            get => Nombre;
            set => Nombre = value;
        }

        public int IdLinea { get; set; }

        public bool esGranel { get; set; }

        public decimal Costo { get; set; }

        public decimal Precio1 { get; set; }

        [Ignore]
        public decimal PrecioVentaDolar
        {
            get => Precio1;
            set => Precio1 = value;
        }

        public decimal Precio2 { get; set; }

        public decimal Precio3 { get; set; }

        public decimal Precio4 { get; set; }

        public int Orden { get; set; }

        public int? IdImagen { get; set; }

        public bool Sincronizado { get; set; }

        public bool activo { get; set; } = true;

        public string? ImagenBase64 { get; set; }

        public DateTime FechaAlta { get; set; }

        // Ticket line (quick-sale transactions file).
        public int ConceptoTicket { get; set; }

        public int Cantidad { get; set; }

        public decimal PrecioUnitario { get; set; }

        public decimal SubtotalGlobal { get; set; }

        [Ignore]
        public ImageSource? ImgSource { get; set; }

        [Ignore]
        public string PrecioInfo => $"{Cantidad} x {PrecioUnitario:C2}";

        [Ignore]
        public string SubtotalDolarTexto => SubtotalGlobal.ToString("C2");
    }
}
