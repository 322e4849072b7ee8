using MauiApp6.Data;
using MauiApp6.Models;
using MauiApp6.Services;
using SQLite;
using System.Net.NetworkInformation;

namespace MauiApp6
{
    public partial class App : Application
    {
        private readonly string _dbPath;

        /// <summary>The catalogue file, shared by every screen.</summary>
        public static DatabaseService Database { get; private set; } = null!;

        public static ClienteCentral ClienteCentral { get; } = new();

        public App(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;
            Database = new DatabaseService(_dbPath);
            // Forces the light theme, so the device's dark mode setting does not change the app's
            // colors.
            Current.UserAppTheme = AppTheme.Light;
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new AppShell());
        }

        /// <summary>A page or service registered in MauiProgram, for the pages that open others.</summary>
        internal static T Servicio<T>() where T : notnull => Current!.Handler!.MauiContext!.Services.GetRequiredService<T>();

        /// <summary>The quick-sale screen's view of the catalogue, where it also records its scans.</summary>
        public static Task<SQLiteAsyncConnection> GetCatalogoDbAsync() =>
            BaseDatos.AbrirAsync(BaseDatos.Catalogo, typeof(Producto), typeof(Venta));

        /// <summary>The quick-sale screen's open tickets, and the codes its reader sent.</summary>
        public static Task<SQLiteAsyncConnection> GetTransaccionesDbAsync() =>
            BaseDatos.AbrirAsync(BaseDatos.Transacciones, typeof(Producto), typeof(Venta));
    }
}
