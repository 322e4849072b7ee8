// Part of the host: what Android gives MAUI Essentials on a device. Preferences are kept in a JSON file,
// files in the app's data folder, and the device reports itself as a tablet that is not Android.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace RenreRo.Host
{
    /// <summary>
    /// sharedName is ignored in every method, so all names share one store, unlike MAUI
    /// Preferences, which keep a separate store for each shared name.
    /// </summary>
    public sealed class PreferenciasHost : IPreferences
    {
        private readonly string _archivo;
        private readonly Dictionary<string, JsonElement> _valores;

        public PreferenciasHost(string carpeta)
        {
            _archivo = Path.Combine(carpeta, "preferencias.json");
            _valores = File.Exists(_archivo)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_archivo))!
                : new Dictionary<string, JsonElement>();
        }

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_valores) return _valores.ContainsKey(key);
        }

        public void Remove(string key, string? sharedName = null) => Cambiar(v => v.Remove(key));

        public void Clear(string? sharedName = null) => Cambiar(v => v.Clear());

        public void Set<T>(string key, T value, string? sharedName = null) => Cambiar(v => v[key] = JsonSerializer.SerializeToElement(value));

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_valores) return _valores.TryGetValue(key, out var valor) ? valor.Deserialize<T>()! : defaultValue;
        }

        private void Cambiar(Action<Dictionary<string, JsonElement>> cambio)
        {
            lock (_valores)
            {
                cambio(_valores);
                File.WriteAllText(_archivo, JsonSerializer.Serialize(_valores));
            }
        }
    }

    public sealed class ArchivosHost : IFileSystem
    {
        public ArchivosHost(string carpeta)
        {
            AppDataDirectory = carpeta;
            CacheDirectory = Directory.CreateDirectory(Path.Combine(carpeta, "cache")).FullName;
        }

        public string CacheDirectory { get; }

        public string AppDataDirectory { get; }

        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    public sealed class DispositivoHost : IDeviceInfo
    {
        public string Model => "Tableta";
        public string Manufacturer => "RenreRo";
        public string Name => "Caja host";
        public string VersionString => Version.ToString();
        /// <summary>
        /// Reports the .NET runtime version, where MAUI on a device reports the operating system's
        /// version.
        /// </summary>
        public Version Version => Environment.Version;
        public DevicePlatform Platform => DevicePlatform.Create("Host");
        public DeviceIdiom Idiom => DeviceIdiom.Tablet;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    public static class Esenciales
    {
        /// <summary>Hands the stand-ins to Essentials through its internal setters, as the Android build sets its own.</summary>
        public static void Instalar(string carpeta, BucleUi bucle)
        {
            Establecer(typeof(Preferences), "SetDefault", new PreferenciasHost(carpeta));
            Establecer(typeof(FileSystem), "SetCurrent", new ArchivosHost(carpeta));
            Establecer(typeof(DeviceInfo), "SetCurrent", new DispositivoHost());
            Establecer(typeof(MainThread), "SetCustomImplementation", new Func<bool>(() => bucle.EnHiloUi), new Action<Action>(a => bucle.Post(_ => a(), null)));
        }

        private static void Establecer(Type tipo, string metodo, params object[] argumentos) =>
            tipo.GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, argumentos);
    }
}
