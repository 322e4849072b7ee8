using SQLite;

namespace MauiApp6.Data
{
    /// <summary>
    /// The app's SQLite files in the app data folder: the catalogue, which every screen shares, and the
    /// quick-sale screen's open tickets.
    /// </summary>
    public static class BaseDatos
    {
        public const string Catalogo = "RenreRo.db3";

        public const string Transacciones = "Transacciones.db3";

        public static string Ruta(string archivo) => Path.Combine(FileSystem.AppDataDirectory, archivo);

        /// <summary>Opens the file, creating the tables it is missing.</summary>
        public static async Task<SQLiteAsyncConnection> AbrirAsync(string archivo, params Type[] tablas)
        {
            var conexion = new SQLiteAsyncConnection(Ruta(archivo));
            await conexion.CreateTablesAsync(CreateFlags.None, tablas);
            return conexion;
        }
    }
}
