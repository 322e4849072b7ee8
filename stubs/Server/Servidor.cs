// Replacement for the company's server (it can't be had here): stores companies and their devices,
// serves each company's catalogue and the shared pictures, and keeps the sales, payments and scans
// the tablets upload. It starts from datos.json (a demo company and some pictures) and keeps the rest
// in memory while it runs.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace RenreRo.Servidor
{
    public class Empresa
    {
        public int Id { get; set; }
        public string Clave { get; set; } = string.Empty;
        public string NombreNegocio { get; set; } = string.Empty;
        public string NombreCliente { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>Device ids linked to the company, with their alias; the sign-up device by name.</summary>
        public Dictionary<string, string> Dispositivos { get; set; } = new();
        public JsonArray Lineas { get; set; } = new();
        public JsonArray Productos { get; set; } = new();
        public JsonArray Clientes { get; set; } = new();
        public List<JsonNode> Ventas { get; } = new();
        public List<JsonNode> Abonos { get; } = new();
    }

    public class DatosServidor
    {
        public List<Empresa> Empresas { get; set; } = new();
        public JsonArray ImagenesLineas { get; set; } = new();
        public JsonArray ImagenesInventario { get; set; } = new();
        public List<JsonNode> Escaneos { get; } = new();

        public Empresa? Buscar(int id) => Empresas.FirstOrDefault(e => e.Id == id);
    }

    public record Registro(string NombreCliente, string NombreNegocio, string Email, string ClaveEmpresa, string Password, string Dispositivo);

    public record Vinculacion(string ClaveEmpresa, string IdDispositivo, string Alias);

    public sealed class Servidor : IAsyncDisposable
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly WebApplication _app;

        private Servidor(WebApplication app, DatosServidor datos)
        {
            _app = app;
            Datos = datos;
        }

        public DatosServidor Datos { get; }

        public string Url => _app.Urls.First();

        /// <summary>Starts on the given address (port 0 takes a free one) with the data in datos.json.</summary>
        public static async Task<Servidor> IniciarAsync(string url = "http://127.0.0.1:0")
        {
            var archivo = Path.Combine(AppContext.BaseDirectory, "datos.json");
            var datos = JsonSerializer.Deserialize<DatosServidor>(File.ReadAllText(archivo), Json)!;

            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            Rutas(app, datos);
            await app.StartAsync();
            return new Servidor(app, datos);
        }

        private static void Rutas(WebApplication app, DatosServidor datos)
        {
            app.MapPost("/api/empresas", (Registro r) =>
            {
                lock (datos)
                {
                    if (datos.Empresas.Any(e => e.Email.Equals(r.Email, StringComparison.OrdinalIgnoreCase)))
                        return Results.Conflict(new { success = false, message = $"El correo {r.Email} ya está registrado." });
                    if (datos.Empresas.Any(e => e.Clave == r.ClaveEmpresa))
                        return Results.Conflict(new { success = false, message = "La clave de empresa ya existe. Intenta de nuevo." });
                    var empresa = new Empresa
                    {
                        Id = datos.Empresas.Select(e => e.Id).DefaultIfEmpty().Max() + 1,
                        Clave = r.ClaveEmpresa,
                        NombreNegocio = r.NombreNegocio,
                        NombreCliente = r.NombreCliente,
                        Email = r.Email,
                        Password = r.Password,
                        Dispositivos = { [r.Dispositivo] = r.Dispositivo }
                    };
                    datos.Empresas.Add(empresa);
                    return Results.Ok(new { success = true, message = "Empresa registrada.", idEmpresa = empresa.Id });
                }
            });

            app.MapPost("/api/dispositivos/vincular", (Vinculacion v) =>
            {
                lock (datos)
                {
                    var empresa = datos.Empresas.FirstOrDefault(e => e.Clave.Equals(v.ClaveEmpresa, StringComparison.OrdinalIgnoreCase));
                    if (empresa == null) return Results.NotFound(new { exito = false });
                    // A device belongs to one company: linking it again moves it.
                    datos.Empresas.ForEach(e => e.Dispositivos.Remove(v.IdDispositivo));
                    empresa.Dispositivos[v.IdDispositivo] = v.Alias;
                    return Results.Ok(new { exito = true, idEmpresa = empresa.Id });
                }
            });

            app.MapGet("/api/dispositivos/{id}", (string id) =>
            {
                lock (datos)
                {
                    var empresa = datos.Empresas.FirstOrDefault(e => e.Dispositivos.ContainsKey(id));
                    return empresa == null ? Results.NotFound(new { exito = false }) : Results.Ok(new { exito = true, idEmpresa = empresa.Id });
                }
            });

            app.MapGet("/api/empresas/{id:int}/catalogo", (int id) =>
            {
                lock (datos)
                {
                    var empresa = datos.Buscar(id);
                    return empresa == null ? Results.NotFound() : Results.Ok(new { empresa.Lineas, empresa.Productos, empresa.Clientes });
                }
            });

            app.MapPost("/api/empresas/{id:int}/ventas", (int id, JsonArray ventas) => Guardar(datos, id, e => e.Ventas, ventas));
            app.MapPost("/api/empresas/{id:int}/abonos", (int id, JsonArray abonos) => Guardar(datos, id, e => e.Abonos, abonos));

            app.MapPost("/api/escaneos", (JsonObject escaneo) =>
            {
                lock (datos) datos.Escaneos.Add(escaneo);
                return Results.Ok();
            });

            app.MapGet("/api/lineas/catalogo", () =>
            {
                lock (datos) return Results.Text(datos.ImagenesLineas.ToJsonString(), "application/json");
            });

            app.MapGet("/api/inventario/imagenes/{maxId:int}", (int maxId) =>
            {
                lock (datos)
                {
                    var nuevas = datos.ImagenesInventario.Where(i => (int)i!["idImagen"]! > maxId).Select(i => i!.DeepClone());
                    return Results.Text(new JsonArray(nuevas.ToArray()).ToJsonString(), "application/json");
                }
            });
        }

        private static IResult Guardar(DatosServidor datos, int id, Func<Empresa, List<JsonNode>> lista, JsonArray recibidos)
        {
            lock (datos)
            {
                var empresa = datos.Buscar(id);
                if (empresa == null) return Results.NotFound();
                lista(empresa).AddRange(recibidos.Select(r => r!.DeepClone()));
                return Results.Ok(new { recibidos = recibidos.Count });
            }
        }

        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }
}
