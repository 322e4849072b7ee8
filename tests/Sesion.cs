using Microsoft.Maui.Storage;
using RenreRo.Host;
using RenreRo.Servidor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MauiApp6.Tests;

/// <summary>A fresh tablet (data folder, host) and a fresh replacement server, as a user starts them.</summary>
public sealed class Sesion : IDisposable
{
    public Sesion()
    {
        Servidor = Servidor.IniciarAsync().GetAwaiter().GetResult();
        Carpeta = Directory.CreateTempSubdirectory("renrero-").FullName;
        App = new Anfitrion(Carpeta);
        Preferences.Default.Set("UrlServidor", Servidor.Url);
    }

    public Servidor Servidor { get; }

    public string Carpeta { get; }

    public Anfitrion App { get; private set; }

    public string Pantalla => App.Pantalla();

    /// <summary>Points the app at an address where no server answers.</summary>
    public void SinServidor()
    {
        var puerto = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        puerto.Start();
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)puerto.LocalEndpoint).Port}";
        puerto.Stop();
        Preferences.Default.Set("UrlServidor", url);
    }

    /// <summary>Closes the app and starts it again on the same tablet.</summary>
    public void Reiniciar()
    {
        App.Dispose();
        App = new Anfitrion(Carpeta);
    }

    /// <summary>Links this tablet to the demo company and downloads its catalogue, through the screens.</summary>
    public void VincularYSincronizar()
    {
        App.Tocar("Configuración");
        App.Tocar("Vincular dispositivo");
        App.Escribir("EntClaveEmpresa", "DEMO1234");
        App.Tocar("Conectar Dispositivo");
        App.Responder("Comenzar");
        App.Tocar("Sincronización");
        App.Tocar("Validar");
        App.Responder("OK");
        App.Tocar("Sincronizar catálogos");
        App.Responder("OK");
        App.Atras();
    }

    /// <summary>From the home page: the line and product pictures, downloaded on the sync page's picture screen.</summary>
    public void DescargarImagenes()
    {
        App.Tocar("Sincronización");
        App.Tocar("Validar");
        App.Responder("OK");
        App.Tocar("Descargar imágenes");
        App.Tocar("Sinc. Líneas");
        App.Responder("OK");
        App.Tocar("Sinc. Inventario");
        App.Responder("OK");
        App.Atras();
        App.Atras();
    }

    public void Dispose()
    {
        App.Dispose();
        Servidor.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
