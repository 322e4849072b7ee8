// Stand-in for the parts of the Android API that the app calls (Activity, Context, Intent, PendingIntent,
// BroadcastReceiver, ScreenOrientation, UsbManager, UsbDevice). There is no Android here: the USB bus is a
// list of simulated devices that the host or a test plugs in.
namespace Android.Content
{
    public class Context
    {
        public const string UsbService = "usb";

        private static readonly List<(Context Contexto, BroadcastReceiver Receptor, IntentFilter Filtro)> Receptores = new();

        public object? GetSystemService(string nombre) => nombre == UsbService ? Android.Hardware.Usb.UsbManager.Instancia : null;

        public Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, ReceiverFlags flags)
        {
            Receptores.Add((this, receiver!, filter!));
            return null;
        }

        /// <summary>What Android does with a broadcast: each receiver registered for its action gets it.</summary>
        internal static void Difundir(Intent intent)
        {
            foreach (var (contexto, receptor, _) in Receptores.Where(r => r.Filtro.HasAction(intent.Action)).ToList())
                receptor.OnReceive(contexto, intent);
        }
    }

    [Flags]
    public enum ReceiverFlags { NotExported = 4 }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context? context, Intent? intent);
    }

    public class IntentFilter
    {
        private readonly string _action;

        public IntentFilter(string action) => _action = action;

        public bool HasAction(string? action) => action == _action;
    }

    public class Intent
    {
        private readonly Dictionary<string, bool> _extras = new();

        public Intent(string action) => Action = action;

        public string Action { get; }

        public Intent PutExtra(string name, bool value)
        {
            _extras[name] = value;
            return this;
        }

        public bool GetBooleanExtra(string? name, bool defaultValue) => name != null && _extras.TryGetValue(name, out var valor) ? valor : defaultValue;
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
}

namespace Android.App
{
    public class Activity : Android.Content.Context
    {
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Unspecified;
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 67108864 }

    public class PendingIntent
    {
        private PendingIntent(Android.Content.Intent intent) => Intent = intent;

        public Android.Content.Intent Intent { get; }

        public static PendingIntent GetBroadcast(Android.Content.Context? context, int requestCode, Android.Content.Intent intent, PendingIntentFlags flags) => new(intent);
    }
}

namespace Android.Hardware.Usb
{
    /// <summary>
    /// A device on the simulated USB bus. Subclasses play the device: they get the bytes written to it
    /// and queue the bytes it answers with.
    /// </summary>
    public abstract class UsbDevice
    {
        private readonly Queue<byte> _salida = new();

        protected UsbDevice(int vendorId, string deviceName)
        {
            VendorId = vendorId;
            DeviceName = deviceName;
        }

        public int VendorId { get; }

        public string DeviceName { get; }

        /// <summary>Bytes the host wrote to the device.</summary>
        public abstract void Recibir(byte[] datos);

        /// <summary>Queues bytes for the host to read.</summary>
        protected void Responder(byte[] datos)
        {
            lock (_salida) foreach (var b in datos) _salida.Enqueue(b);
        }

        /// <summary>Takes whatever the device has sent so far (empty when nothing).</summary>
        public byte[] Leer()
        {
            lock (_salida)
            {
                var datos = _salida.ToArray();
                _salida.Clear();
                return datos;
            }
        }
    }

    public class UsbDeviceConnection
    {
        internal UsbDeviceConnection(UsbDevice device) => Device = device;

        public UsbDevice Device { get; }
    }

    /// <summary>
    /// The USB bus: devices plugged in, and the permissions the user granted. Asking for permission stands
    /// for the user accepting Android's dialog: it is granted and the pending intent is broadcast with
    /// the granted extra.
    /// </summary>
    public class UsbManager
    {
        public const string ExtraPermissionGranted = "permission";

        public static UsbManager Instancia { get; private set; } = new();

        private readonly Dictionary<string, UsbDevice> _dispositivos = new();
        private readonly HashSet<UsbDevice> _permitidos = new();

        public IDictionary<string, UsbDevice> DeviceList => new Dictionary<string, UsbDevice>(_dispositivos);

        public bool HasPermission(UsbDevice device) => _permitidos.Contains(device);

        public void RequestPermission(UsbDevice device, Android.App.PendingIntent pendingIntent)
        {
            _permitidos.Add(device);
            Android.Content.Context.Difundir(new Android.Content.Intent(pendingIntent.Intent.Action).PutExtra(ExtraPermissionGranted, true));
        }

        public UsbDeviceConnection? OpenDevice(UsbDevice device) =>
            _permitidos.Contains(device) && _dispositivos.ContainsValue(device) ? new UsbDeviceConnection(device) : null;

        /// <summary>Plugs a simulated device into the bus.</summary>
        public void Conectar(UsbDevice device) => _dispositivos[device.DeviceName] = device;

        /// <summary>A new, empty bus (a new tablet).</summary>
        public static void Reiniciar() => Instancia = new UsbManager();
    }
}
