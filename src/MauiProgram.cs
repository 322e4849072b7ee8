/*
 * Builds the app, giving App the catalogue database path. The container registers the database,
 * the scale service and both ticket printers as singletons, and three pages as transient, so each
 * navigation gets a fresh page.
 */
using MauiApp6.Data;
using MauiApp6.Pages.Configuracion;
using MauiApp6.Services;

namespace MauiApp6
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            string dbPath = BaseDatos.Ruta(BaseDatos.Catalogo);
            builder.UseMauiApp(_ => new App(dbPath));

            builder.Services.AddSingleton(_ => App.Database);
            builder.Services.AddSingleton<IBasculaService, BasculaBleService>();
            builder.Services.AddSingleton<ServicioImpresionTickets>();
            builder.Services.AddSingleton<ServicioImpresionTickets58mm>();
            builder.Services.AddTransient<VentasPage>();
            builder.Services.AddTransient<PesoKunhong>();
            builder.Services.AddTransient<ConfigurarBasculaPage>();
            return builder.Build();
        }
    }
}
