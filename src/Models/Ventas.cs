using System.ComponentModel;
using SQLite;

namespace MauiApp6.Models
{
    /// <summary>A charged sale of the touch sales screen.</summary>
    public class Ventas
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int idCliente { get; set; }

        public DateTime Fecha { get; set; }

        public decimal Total { get; set; }

        public decimal Saldo { get; set; }

        /// <summary>Which of the three open sales (1 to 3) was charged.</summary>
        public int VentaNumero { get; set; }

        public string Status { get; set; } = string.Empty;

        public decimal PagoCon { get; set; }

        public decimal Cambio { get; set; }

        /// <summary>True once uploaded to the server.</summary>
        public bool Sincronizado { get; set; }
    }

    /// <summary>A line of a sale; in the cart it notifies changes of quantity and price.</summary>
    public class VentasDetalle : INotifyPropertyChanged
    {
        private decimal _cantidad;
        private decimal _precio;

        public event PropertyChangedEventHandler? PropertyChanged;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int VentasId { get; set; }

        /// <summary>The product's IdInventario.</summary>
        public int ProductoId { get; set; }

        public string Descripcion { get; set; } = string.Empty;

        public decimal Cantidad
        {
            get => _cantidad;
            set
            {
                _cantidad = value;
                Notificar(nameof(Cantidad));
            }
        }

        public decimal Precio
        {
            get => _precio;
            set
            {
                _precio = value;
                Notificar(nameof(Precio));
            }
        }

        public decimal Costo { get; set; }

        public decimal Devolucion { get; set; }

        public bool EsGranel { get; set; }

        [Ignore]
        public decimal ImporteTotal => Cantidad * Precio;

        private void Notificar(string propiedad)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propiedad));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImporteTotal)));
        }
    }

    public class Clientes
    {
        [PrimaryKey]
        public int IdCliente { get; set; }

        public bool Credito { get; set; }

        public decimal Saldo { get; set; }
    }

    /// <summary>A payment towards a sale.</summary>
    public class Abonos
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int idEmpresa { get; set; }

        public int idVenta { get; set; }

        public int idCliente { get; set; }

        public DateTime Fecha { get; set; }

        public decimal Abono { get; set; }

        public bool Sincronizado { get; set; }
    }

    /// <summary>A barcode scanned on the quick-sale screen; Total 0 marks it as not yet sent.</summary>
    public class Venta
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string CodigoBarras { get; set; } = string.Empty;

        public DateTime FechaVenta { get; set; }

        public decimal Total { get; set; }
    }
}
