// The start command: the app in the host, with the replacement server and the shop's simulated devices,
// driven by typed commands (see README.md).
using System.Globalization;
using Android.Hardware.Usb;
using Plugin.BLE;
using RenreRo.Host;
using RenreRo.Servidor;

var carpeta = Path.GetFullPath(args.FirstOrDefault() ?? "datos-renrero");
var servidor = Servidor.IniciarAsync().GetAwaiter().GetResult();
var anfitrion = new Anfitrion(carpeta, Console.Out);
Microsoft.Maui.Storage.Preferences.Default.Set("UrlServidor", servidor.Url);

var adaptador = CrossBluetoothLE.Radio.Adapter;
var bascula = new BasculaKunhong();
var impresora = new ImpresoraTickets("Impresora POS-80");
var lector = new LectorCodigos("Lector BT-2D");
var rhino = new BasculaRhino { Peso = 1.25m };
adaptador.PonerEnAlcance(bascula);
adaptador.PonerEnAlcance(impresora, emparejado: true);
adaptador.PonerEnAlcance(lector, emparejado: true);
UsbManager.Instancia.Conectar(rhino);
Console.WriteLine($"Servidor en {servidor.Url}. Escribe 'ayuda' para ver los comandos.");

string? linea;
while ((linea = Console.ReadLine()) != null)
{
    var partes = linea.Trim().Split(' ', 2);
    var resto = partes.Length > 1 ? partes[1].Replace("\\n", "\n") : string.Empty;
    var (primero, despues) = resto.Split(' ', 2) is var p && p.Length > 1 ? (p[0], p[1]) : (resto, string.Empty);
    try
    {
        switch (partes[0].ToLowerInvariant())
        {
            case "escribir": anfitrion.Escribir(primero, despues); break;
            case "tocar":
                var indice = resto.LastIndexOf('#');
                if (indice > 0 && int.TryParse(resto[(indice + 1)..], out var n)) anfitrion.Tocar(resto[..indice], n);
                else anfitrion.Tocar(resto);
                break;
            case "elegir": anfitrion.Elegir(primero, despues); break;
            case "responder": anfitrion.Responder(resto); break;
            case "atras": anfitrion.Atras(); break;
            case "esperar": anfitrion.Esperar(int.Parse(resto)); break;
            case "pantalla": Console.WriteLine(anfitrion.Pantalla()); break;
            case "bascula" when resto == "apagar": adaptador.SacarDeAlcance(bascula); anfitrion.Esperar(200); break;
            case "bascula" when resto == "encender": adaptador.PonerEnAlcance(bascula); break;
            case "bascula": bascula.MostrarPeso(resto); anfitrion.Esperar(200); break;
            case "rhino": rhino.Peso = decimal.Parse(resto, CultureInfo.InvariantCulture); break;
            case "lector": lector.Escanear(resto); anfitrion.Esperar(300); break;
            case "impresora": Console.WriteLine(impresora.Texto); break;
            case "salir": return;
            default:
                Console.WriteLine("""
                    Comandos:
                      escribir <x:Name> <texto>     (\n es un salto de línea)
                      tocar <texto o x:Name>[#n]     (el n-ésimo si hay varios)
                      elegir <lista o x:Name> <elemento o #n>
                      responder <botón de la alerta>
                      atras | esperar <ms> | pantalla | salir
                      bascula <lectura, p. ej. 0.25Kg o 250g> | bascula apagar | bascula encender
                      rhino <kg>  | lector <código>  | impresora
                    """);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("No se pudo: " + ex.Message);
    }
}
