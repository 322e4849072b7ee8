using MauiApp6.Models;
using SQLite;

namespace MauiApp6.Hardware
{
    /// <summary>Keeps every code a reader sends in the transactions file, before the sale screen handles it.</summary>
    public class SqliteTransactionStore
    {
        private readonly SQLiteAsyncConnection _db;

        public SqliteTransactionStore(SQLiteAsyncConnection db) => _db = db;

        public Task<int> GuardarLecturaAsync(string codigo) =>
            _db.InsertAsync(new Venta { CodigoBarras = codigo, FechaVenta = DateTime.Now });
    }
}
