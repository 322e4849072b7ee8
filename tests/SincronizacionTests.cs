/*
 * Exercises the configuration and sync screens against the Sesion test server: registering a
 * company, linking the device with a company key, and validating, downloading and uploading.
 * Assertions read the app's alerts and local database as well as the server's in-memory Datos, so
 * each step is checked on both sides. SinServidor and then restoring UrlServidor switch between an
 * unreachable address and the live server within one test. This shows that a connection failure
 * leaves pending data in place and that a retry then succeeds.
 */
using MauiApp6.Models;
using MauiApp6.Pages.Configuracion;
using Microsoft.Maui.Storage;

namespace MauiApp6.Tests;

public class SincronizacionTests
{
    [Fact]
    public void RegistroCreaLaEmpresaConSuClaveYContrasena()
    {
        using var s = new Sesion();
        s.App.Tocar("Configuración");
        s.App.Tocar("Registrar empresa");
        s.App.Escribir("EntNombreCliente", "Mariana");
        s.App.Escribir("EntNombreNegocio", "7 Sol");
        // With the email still empty, the completeness check fires before the email-format check.
        s.App.Tocar("Comenzar a Vender");
        Assert.Equal("Faltan datos: Por favor completa todos los campos para continuar.", s.App.Alertas.Last());
        s.App.Responder("Entendido");
        s.App.Escribir("EntEmail", "mariana@correo");
        s.App.Tocar("Comenzar a Vender");
        Assert.Equal("Correo inválido: Ingresa un correo electrónico válido.", s.App.Alertas.Last());
        s.App.Responder("OK");

        s.App.Escribir("EntEmail", "mariana@sol.mx");
        s.App.Tocar("Comenzar a Vender");
        // The server's generated key must be "SOL" plus five hex digits. The web password must be
        // six digits with no leading zero. The registering device is stored under the name "Caja
        // host".
        var empresa = s.Servidor.Datos.Empresas.Single(e => e.Email == "mariana@sol.mx");
        Assert.Matches("^SOL[0-9A-F]{5}$", empresa.Clave);
        Assert.Matches("^[1-9][0-9]{5}$", empresa.Password);
        Assert.Equal(("Mariana", "7 Sol", "Caja host"), (empresa.NombreCliente, empresa.NombreNegocio, empresa.Dispositivos.Keys.Single()));
        Assert.Equal($"¡Bienvenido, Mariana!: Tu cuenta ha sido creada.\n\nClave Empresa: {empresa.Clave}\nContraseña web: {empresa.Password}\n\nGuarda estos datos. ¡Es hora de vender!",
            s.App.Alertas.Last());
        s.App.Responder("¡Vamos!");

        // A second registration with the same email is refused with a duplicate warning.
        s.App.Tocar("Comenzar a Vender");
        Assert.Equal("Atención: El correo mariana@sol.mx ya está registrado.", s.App.Alertas.Last());
        s.App.Responder("OK");

        // When no server answers, a generic error appears and the registration form stays on
        // screen.
        s.SinServidor();
        s.App.Tocar("Comenzar a Vender");
        Assert.Equal("Error: No pudimos conectar con el servidor. Intenta de nuevo.", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Contains("(Comenzar a Vender)", s.Pantalla);
    }

    [Fact]
    public void VincularEnlazaElDispositivoConLaClaveYAbreElInicio()
    {
        using var s = new Sesion();
        s.App.Tocar("Configuración");
        s.App.Tocar("Vincular dispositivo");
        // The device-id field is pre-filled with ConfiguracionPage.ObtenerIdDispositivo().
        Assert.Contains($"[EntIdDispositivo: {ConfiguracionPage.ObtenerIdDispositivo()}]", s.Pantalla);
        // Three distinct refusals follow: an empty key, a seven-character key, and an
        // eight-character key the server does not know.
        s.App.Tocar("Conectar Dispositivo");
        Assert.Equal("Faltan datos: Por favor ingresa la Clave de Empresa.", s.App.Alertas.Last());
        s.App.Responder("Entendido");
        s.App.Escribir("EntClaveEmpresa", "demo123");
        s.App.Tocar("Conectar Dispositivo");
        Assert.Equal("Clave inválida: La Clave de Empresa debe tener exactamente 8 caracteres.", s.App.Alertas.Last());
        s.App.Responder("OK");
        s.App.Escribir("EntClaveEmpresa", "NADA0000");
        s.App.Tocar("Conectar Dispositivo");
        Assert.Equal("Error: La clave de empresa no existe o es incorrecta. Verifica e intenta de nuevo.", s.App.Alertas.Last());
        s.App.Responder("OK");

        s.SinServidor();
        // This entry has spaces and lower case, yet after the server is restored it links to
        // company 1 without being retyped, so the app trims it and ignores case before sending.
        s.App.Escribir("EntClaveEmpresa", " demo1234 ");
        s.App.Tocar("Conectar Dispositivo");
        Assert.Equal("Error de Conexión: No pudimos conectar con el servidor. Intenta de nuevo.", s.App.Alertas.Last());
        s.App.Responder("OK");

        Preferences.Default.Set("UrlServidor", s.Servidor.Url);
        s.App.Tocar("Conectar Dispositivo");
        s.App.Responder("Comenzar");
        Assert.StartsWith("=== Inicio ===", s.Pantalla);
        // Linking stores IdEmpresa 1 in preferences. The server records this device id under the
        // name "Nueva Caja".
        Assert.Equal(1, Preferences.Default.Get("IdEmpresa", 0));
        Assert.Equal("Nueva Caja", s.Servidor.Datos.Buscar(1)!.Dispositivos[ConfiguracionPage.ObtenerIdDispositivo()]);
    }

    [Fact]
    public void SincronizarValidaDescargaYSubeLoPendiente()
    {
        using var s = new Sesion();
        s.App.Tocar("Sincronización");
        s.App.Tocar("Validar");
        Assert.Equal("Sincronización: Este dispositivo no está vinculado a ninguna empresa. Vincúlalo en Configuración.", s.App.Alertas.Last());
        s.App.Responder("OK");
        // Before a linked device has been validated, the catalogue button is not usable, and
        // tapping it makes the host throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => s.App.Tocar("Sincronizar catálogos"));
        s.App.Atras();

        s.VincularYSincronizar();
        // The download reports 3 lines, 3 products and 1 client, and every downloaded product is
        // marked synchronized.
        Assert.Equal("Sincronización: Catálogo actualizado: 3 líneas, 3 productos y 1 clientes.", s.App.Alertas.Last());
        Assert.Equal(3, s.App.Resultado(App.Database.GetProductosAsync()).Count(p => p.Sincronizado));

        // Writes a sale, its detail row and a payment straight into the database. venta.Id is read
        // after SaveVentasAsync, so the save fills in the id used to link the other two rows.
        var venta = new Ventas { Fecha = DateTime.Now, Total = 18m, idCliente = 1 };
        s.App.Resultado(App.Database.SaveVentasAsync(venta));
        s.App.Resultado(App.Database.SaveDetalleAsync(new VentasDetalle { VentasId = venta.Id, ProductoId = 1, Descripcion = "Coca cola 600ml", Cantidad = 1, Precio = 18m }));
        s.App.Resultado(App.Database.SaveAbonoAsync(new Abonos { idEmpresa = 1, idVenta = venta.Id, Abono = 18m }));

        s.App.Tocar("Sincronización");
        s.App.Tocar("Validar");
        s.App.Responder("OK");
        s.App.Tocar("Subir ventas pendientes");
        Assert.Equal("Sincronización: Se subieron 1 ventas.", s.App.Alertas.Last());
        s.App.Responder("OK");
        var subida = s.Servidor.Datos.Buscar(1)!.Ventas.Single();
        Assert.Equal((18m, "Coca cola 600ml"), ((decimal)subida["venta"]!["total"]!, (string)subida["detalles"]![0]!["descripcion"]!));
        // A second upload finds nothing, so uploaded sales are no longer pending.
        s.App.Tocar("Subir ventas pendientes");
        Assert.Equal("Sincronización: No hay ventas pendientes de subir.", s.App.Alertas.Last());
        s.App.Responder("OK");

        // A failed payment upload leaves the payment pending. The retry at 349 uploads it and
        // empties the pending list.
        s.SinServidor();
        s.App.Tocar("Subir abonos");
        Assert.StartsWith("Error: No pudimos conectar con el servidor.", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Single(s.App.Resultado(App.Database.GetAbonosPendientesAsync()));

        Preferences.Default.Set("UrlServidor", s.Servidor.Url);
        s.App.Tocar("Subir abonos");
        Assert.Equal("Sincronización: Se subieron 1 abonos.", s.App.Alertas.Last());
        s.App.Responder("OK");
        Assert.Equal(18m, (decimal)s.Servidor.Datos.Buscar(1)!.Abonos.Single()["abono"]!);
        Assert.Empty(s.App.Resultado(App.Database.GetAbonosPendientesAsync()));

        s.App.Tocar("Descargar imágenes");
        Assert.StartsWith("=== Catálogo en Línea ===", s.Pantalla);
    }
}
