// Stand-in for Plugin.BLE's CrossBluetoothLE and its adapter: a simulated radio. The host or a test puts
// simulated devices in range (and pairs them); scans find them while the radio is on, connections reach
// them, and a device taken out of range while connected reports a lost connection.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current => Radio;

        /// <summary>The simulated radio behind Current.</summary>
        public static RadioSimulada Radio { get; private set; } = new();

        /// <summary>A new radio with nothing in range (a new tablet).</summary>
        public static void Reiniciar() => Radio = new RadioSimulada();
    }

    public class RadioSimulada : IBluetoothLE
    {
        public BluetoothState State { get; set; } = BluetoothState.On;

        public AdaptadorSimulado Adapter { get; } = new();

        IAdapter IBluetoothLE.Adapter => Adapter;
    }

    public class AdaptadorSimulado : IAdapter
    {
        private readonly List<DispositivoSimulado> _enAlcance = new();
        private readonly List<DispositivoSimulado> _emparejados = new();
        private CancellationTokenSource _parar = new();
        private int _escaneos;

        public event EventHandler<DeviceEventArgs>? DeviceDiscovered;

        public event EventHandler<DeviceErrorEventArgs>? DeviceConnectionLost;

        public bool IsScanning => _escaneos > 0;

        public int ScanTimeout { get; set; } = 10000;

        public IReadOnlyList<IDevice> BondedDevices
        {
            get { lock (_emparejados) return _emparejados.ToList(); }
        }

        /// <summary>Switches the device on near the tablet; a paired device is also listed as bonded.</summary>
        public void PonerEnAlcance(DispositivoSimulado dispositivo, bool emparejado = false)
        {
            lock (_enAlcance) _enAlcance.Add(dispositivo);
            if (emparejado) lock (_emparejados) _emparejados.Add(dispositivo);
        }

        /// <summary>Switches the device off or takes it away; a connection to it is lost.</summary>
        public void SacarDeAlcance(DispositivoSimulado dispositivo)
        {
            lock (_enAlcance) _enAlcance.Remove(dispositivo);
            if (dispositivo.State != DeviceState.Connected) return;
            dispositivo.Desconectar();
            DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = dispositivo, ErrorMessage = "Connection lost" });
        }

        public bool EnAlcance(IDevice dispositivo)
        {
            lock (_enAlcance) return _enAlcance.Contains(dispositivo);
        }

        public async Task StartScanningForDevicesAsync(Guid[]? serviceUuids = null, CancellationToken cancellationToken = default)
        {
            if (CrossBluetoothLE.Radio.State != BluetoothState.On)
                throw new InvalidOperationException("Bluetooth apagado.");
            var parar = CancellationTokenSource.CreateLinkedTokenSource(_parar.Token, cancellationToken);
            Interlocked.Increment(ref _escaneos);
            try
            {
                List<DispositivoSimulado> encontrados;
                lock (_enAlcance) encontrados = _enAlcance.Where(d => serviceUuids == null || serviceUuids.Any(d.Anuncia)).ToList();
                foreach (var dispositivo in encontrados)
                {
                    if (parar.IsCancellationRequested) break;
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = dispositivo });
                }
                // A scan lasts ScanTimeout unless it is stopped first.
                await Task.Delay(ScanTimeout, parar.Token).ContinueWith(_ => { });
            }
            finally
            {
                Interlocked.Decrement(ref _escaneos);
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            var anterior = Interlocked.Exchange(ref _parar, new CancellationTokenSource());
            anterior.Cancel();
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default)
        {
            if (!EnAlcance(device))
                throw new InvalidOperationException($"No se pudo conectar con {device.Name}: fuera de alcance.");
            ((DispositivoSimulado)device).State = DeviceState.Connected;
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((DispositivoSimulado)device).Desconectar();
            return Task.CompletedTask;
        }
    }
}
