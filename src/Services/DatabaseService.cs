/*
 * Wraps one SQLite file through a single async connection. The constructor creates every table
 * before any query runs; after that, each method is a thin insert, update or query on one table.
 * Locally created products and lines get negative ids derived from the current minimum.
 * GuardarCatalogoAsync merges the server catalogue in, matching products by IdInventario instead
 * of by primary key. Sync reads rows whose Sincronizado flag is false and writes them back through
 * UpdateAllAsync once they are sent.
 */
using System.Collections;
using MauiApp6.Data;
using MauiApp6.Models;
using SQLite;

namespace MauiApp6.Services
{
    /// <summary>The catalogue file (RenreRo.db3): products, lines, images, customers, sales and payments.</summary>
    public class DatabaseService
    {
        private readonly SQLiteAsyncConnection _db;

        public DatabaseService() : this(BaseDatos.Ruta(BaseDatos.Catalogo))
        {
        }

        public DatabaseService(string dbPath)
        {
            _db = new SQLiteAsyncConnection(dbPath);
            // Created at once: the sales screen opens its own read-only connection to these tables.
            _db.CreateTablesAsync(CreateFlags.None, typeof(Producto), typeof(Lineas), typeof(ImagenLinea), typeof(ImagenesInventario),
                typeof(Clientes), typeof(Ventas), typeof(VentasDetalle), typeof(Abonos), typeof(Venta)).Wait();
        }

        // --- Products ---
        public Task<List<Producto>> GetProductosAsync() => _db.Table<Producto>().OrderBy(p => p.Orden).ToListAsync();

        /// <summary>
        /// Resolves to null when no product has that IdInventario, and GuardarCatalogoAsync uses
        /// that to choose between insert and update.
        /// </summary>
        public Task<Producto> GetProductoByIdAsync(int idInventario) =>
            _db.Table<Producto>().Where(p => p.IdInventario == idInventario).FirstOrDefaultAsync();

        public Task<int> SaveProductoAsync(Producto producto) => _db.InsertAsync(producto);

        public Task<int> UpdateProductoAsync(Producto producto) => _db.UpdateAsync(producto);

        public async Task<int> GetNextNegativeProductoIdAsync() =>
            SiguienteNegativo(await _db.ExecuteScalarAsync<int>("SELECT IFNULL(MIN(IdInventario), 0) FROM Producto"));

        // --- Lines ---
        public Task<List<Lineas>> GetLineasAsync() => _db.Table<Lineas>().ToListAsync();

        public Task<int> SaveLineaAsync(Lineas linea) => _db.InsertOrReplaceAsync(linea);

        public async Task<int> GetNextNegativeLineaIdAsync() =>
            SiguienteNegativo(await _db.ExecuteScalarAsync<int>("SELECT IFNULL(MIN(IdLinea), 0) FROM Lineas"));

        /// <summary>
        /// Always one below both zero and the smallest id. An empty table (IFNULL gives 0) yields
        /// -1, a minimum of 5 yields -1, and a minimum of -3 yields -4.
        /// </summary>
        private static int SiguienteNegativo(int minimo) => Math.Min(minimo, 0) - 1;

        // --- Images ---
        public Task<List<ImagenesInventario>> GetImagenesInventarioAsync() => _db.Table<ImagenesInventario>().ToListAsync();

        public Task<int> SaveImagenInventarioAsync(ImagenesInventario imagen) => _db.InsertOrReplaceAsync(imagen);

        /// <summary>
        /// IFNULL makes an empty table return 0 instead of a null scalar.
        /// </summary>
        public Task<int> GetMaxIdImagenInventarioAsync() =>
            _db.ExecuteScalarAsync<int>("SELECT IFNULL(MAX(IdImagen), 0) FROM ImagenesInventario");

        public Task<List<ImagenLinea>> GetImagenesLineasAsync() => _db.Table<ImagenLinea>().ToListAsync();

        public Task<int> SaveImagenLineaAsync(ImagenLinea imagen) => _db.InsertOrReplaceAsync(imagen);

        public Task<int> BorrarImagenesLineasAsync() => _db.DeleteAllAsync<ImagenLinea>();

        // --- Customers, sales and payments ---
        public Task<List<Clientes>> GetClientesAsync() => _db.Table<Clientes>().ToListAsync();

        public Task<int> UpdateClienteAsync(Clientes cliente) => _db.UpdateAsync(cliente);

        /// <summary>Returns the new sale's id.</summary>
        public async Task<int> SaveVentasAsync(Ventas venta)
        {
            await _db.InsertAsync(venta);
            // The id is read off the object after the insert, which is where sqlite-net writes
            // back an auto-incremented key.
            return venta.Id;
        }

        public Task<int> UpdateVentasAsync(Ventas venta) => _db.UpdateAsync(venta);

        public Task<List<Ventas>> GetVentasPorFechaAsync(DateTime fecha)
        {
            // This is a half-open day range. For 14:30 on a date, desde is that midnight and hasta
            // is the next one, so a sale at exactly the next midnight belongs to the following
            // day.
            var desde = fecha.Date;
            var hasta = desde.AddDays(1);
            return _db.Table<Ventas>().Where(v => v.Fecha >= desde && v.Fecha < hasta).ToListAsync();
        }

        public Task<int> SaveDetalleAsync(VentasDetalle detalle) => _db.InsertAsync(detalle);

        public Task<List<VentasDetalle>> ObtenerDetallesPorVentasIdAsync(int ventasId) =>
            _db.Table<VentasDetalle>().Where(d => d.VentasId == ventasId).ToListAsync();

        public Task<int> SaveAbonoAsync(Abonos abono) => _db.InsertAsync(abono);

        // --- Sync ---
        public Task<List<Ventas>> GetVentasPendientesAsync() => _db.Table<Ventas>().Where(v => !v.Sincronizado).ToListAsync();

        public Task<List<Abonos>> GetAbonosPendientesAsync() => _db.Table<Abonos>().Where(a => !a.Sincronizado).ToListAsync();

        /// <summary>
        /// Takes a non-generic sequence so that either pending sales or pending payments can be
        /// passed.
        /// </summary>
        public Task<int> UpdateAllAsync(IEnumerable registros) => _db.UpdateAllAsync(registros);

        /// <summary>Stores the company's catalogue; a product already here (same IdInventario) is updated.</summary>
        public async Task GuardarCatalogoAsync(List<Lineas> lineas, List<Producto> productos, List<Clientes> clientes)
        {
            // Lines and customers are replaced whole by primary key, each in its own awaited
            // statement.
            foreach (var linea in lineas) await _db.InsertOrReplaceAsync(linea);
            foreach (var cliente in clientes) await _db.InsertOrReplaceAsync(cliente);
            foreach (var producto in productos)
            {
                // Products are matched on IdInventario, so a product downloaded again updates its
                // stored row instead of adding a second one.
                var existente = await GetProductoByIdAsync(producto.IdInventario);
                // Every downloaded product is marked as synchronised, whether it is inserted or
                // updated.
                producto.Sincronizado = true;
                if (existente == null) await _db.InsertAsync(producto);
                else
                {
                    // UpdateAsync finds its row by primary key, so the stored row's Id is copied
                    // in first.
                    producto.Id = existente.Id;
                    await _db.UpdateAsync(producto);
                }
            }
        }
    }
}
