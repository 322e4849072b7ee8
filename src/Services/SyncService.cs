/*
 * Talks to the server in JSON through one shared HttpClient with a 30-second timeout. Every
 * address is built by Url from the stored server setting. Company-scoped calls put the stored
 * IdEmpresa in the path, and linking or validating the device writes that id on success. Linking
 * and validation turn a 404 into a plain negative result and throw on other failure statuses, as
 * the uploads and the catalogue download do.
 */
using System.Net;
using System.Net.Http.Json;
using MauiApp6.Models;

namespace MauiApp6.Services
{
    /// <summary>
    /// Read from the server's JSON with the web defaults of System.Net.Http.Json, so property names
    /// match case-insensitively.
    /// </summary>
    public class ResultadoRegistro
    {
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    public class ResultadoVinculacion
    {
        public bool Exito { get; set; }

        public int IdEmpresa { get; set; }
    }

    public class CatalogoEmpresa
    {
        /// <summary>
        /// The lists start empty, so a reply that omits one of them still yields a usable list.
        /// </summary>
        public List<Lineas> Lineas { get; set; } = new();

        public List<Producto> Productos { get; set; } = new();

        public List<Clientes> Clientes { get; set; } = new();
    }

    /// <summary>
    /// The company's server: sign-up, device linking, catalogue download and upload of sales and
    /// payments. Every address starts with the server setting (Preferences "UrlServidor").
    /// </summary>
    public class SyncService
    {
        public const string UrlPredeterminada = "https://catalogo-api.example";

        /// <summary>
        /// The timeout applies to every request, and a call that exceeds it throws a
        /// TaskCanceledException.
        /// </summary>
        private static readonly HttpClient Cliente = new() { Timeout = TimeSpan.FromSeconds(30) };

        public static string Url(string ruta) => $"{Preferences.Default.Get("UrlServidor", UrlPredeterminada).TrimEnd('/')}/{ruta}";

        /// <summary>
        /// This is 0 until a link or validation succeeds, so company calls made before that go to
        /// api/empresas/0/…
        /// </summary>
        public static int IdEmpresa => Preferences.Default.Get("IdEmpresa", 0);

        /// <summary>A refusal (e.g. e-mail already registered) comes back with the server's message.</summary>
        public async Task<ResultadoRegistro> RegistrarEmpresaNuevaAsync(string nombreCliente, string nombreNegocio, string email,
            string claveEmpresa, string password, string dispositivo)
        {
            var respuesta = await Cliente.PostAsJsonAsync(Url("api/empresas"),
                new { nombreCliente, nombreNegocio, email, claveEmpresa, password, dispositivo });
            // The status code is not checked here. A refusal is read from the body, and a null
            // body gives Success false with an empty message.
            return await respuesta.Content.ReadFromJsonAsync<ResultadoRegistro>() ?? new ResultadoRegistro();
        }

        /// <summary>Links this device to the company with that key and keeps the company's id.</summary>
        public async Task<ResultadoVinculacion> VincularDispositivoAsync(string claveEmpresa, string idDispositivo, string alias)
        {
            var respuesta = await Cliente.PostAsJsonAsync(Url("api/dispositivos/vincular"), new { claveEmpresa, idDispositivo, alias });
            // A 404 comes back as Exito false; any other failure status throws from
            // EnsureSuccessStatusCode.
            if (respuesta.StatusCode == HttpStatusCode.NotFound) return new ResultadoVinculacion();
            respuesta.EnsureSuccessStatusCode();
            var resultado = await respuesta.Content.ReadFromJsonAsync<ResultadoVinculacion>() ?? new ResultadoVinculacion();
            if (resultado.Exito) Preferences.Default.Set("IdEmpresa", resultado.IdEmpresa);
            return resultado;
        }

        /// <summary>Whether the server has this device linked to a company.</summary>
        public async Task<bool> ValidarDispositivoAsync(string idDispositivo)
        {
            var respuesta = await Cliente.GetAsync(Url($"api/dispositivos/{idDispositivo}"));
            if (respuesta.StatusCode == HttpStatusCode.NotFound) return false;
            respuesta.EnsureSuccessStatusCode();
            var resultado = await respuesta.Content.ReadFromJsonAsync<ResultadoVinculacion>();
            // A null body counts as not linked, and the id is stored only when Exito is true.
            if (resultado?.Exito == true) Preferences.Default.Set("IdEmpresa", resultado.IdEmpresa);
            return resultado?.Exito == true;
        }

        /// <summary>
        /// GetFromJsonAsync throws on a failure status, and a null body gives an empty catalogue.
        /// </summary>
        public async Task<CatalogoEmpresa> DescargarCatalogoAsync() =>
            await Cliente.GetFromJsonAsync<CatalogoEmpresa>(Url($"api/empresas/{IdEmpresa}/catalogo")) ?? new CatalogoEmpresa();

        public async Task SubirVentasAsync(List<(Ventas Venta, List<VentasDetalle> Detalles)> ventas)
        {
            // Tuple element names exist only at compile time, so each pair is projected into an
            // object whose JSON properties are Venta and Detalles.
            var respuesta = await Cliente.PostAsJsonAsync(Url($"api/empresas/{IdEmpresa}/ventas"),
                ventas.Select(v => new { v.Venta, v.Detalles }));
            respuesta.EnsureSuccessStatusCode();
        }

        public async Task SubirAbonosAsync(List<Abonos> abonos)
        {
            var respuesta = await Cliente.PostAsJsonAsync(Url($"api/empresas/{IdEmpresa}/abonos"), abonos);
            respuesta.EnsureSuccessStatusCode();
        }

        /// <summary>Sends a record to the server without waiting on its answer's content.</summary>
        public static async Task EnviarAsync(string ruta, object datos)
        {
            var respuesta = await Cliente.PostAsJsonAsync(Url(ruta), datos);
            respuesta.EnsureSuccessStatusCode();
        }
    }
}
