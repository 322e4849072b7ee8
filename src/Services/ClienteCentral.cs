using MauiApp6.Models;
using MauiApp6.Pages.Configuracion;

namespace MauiApp6.Services
{
    /// <summary>Tells the company's server what the quick-sale screen scans: a product, or a code with no product.</summary>
    public class ClienteCentral
    {
        public Task EnviarProductoEscaneadoAsync(Producto producto) => EnviarEscaneoAsync(producto.CodigoBarras, producto.Nombre);

        public Task EnviarTicketSinCbAsync(string codigoBarras) => EnviarEscaneoAsync(codigoBarras, null);

        private static Task EnviarEscaneoAsync(string codigoBarras, string? nombre) =>
            SyncService.EnviarAsync("api/escaneos", new
            {
                SyncService.IdEmpresa,
                idDispositivo = ConfiguracionPage.ObtenerIdDispositivo(),
                codigoBarras,
                nombre,
                encontrado = nombre != null,
                fecha = DateTime.Now
            });
    }
}
