// Simulated Bluetooth LE devices for the stand-in radio: the device, its services and characteristics,
// and the three devices the shop uses (KUNHONG scale, ticket printer, barcode reader).
using System.Text;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public class DispositivoSimulado : IDevice
    {
        private readonly List<ServicioSimulado> _servicios = new();

        public DispositivoSimulado(string nombre)
        {
            Name = nombre;
        }

        /// <summary>Made from the name, as a real device's comes from its fixed address: the same on every start.</summary>
        public Guid Id => new(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(Name)));

        public string Name { get; }

        public DeviceState State { get; internal set; }

        public bool Anuncia(Guid servicio) => _servicios.Any(s => s.Id == servicio);

        protected CaracteristicaSimulada AgregarServicio(Guid servicio, Guid caracteristica, Action<byte[]>? alEscribir = null)
        {
            var nuevo = new ServicioSimulado(servicio, this);
            var resultado = new CaracteristicaSimulada(caracteristica, this, alEscribir);
            nuevo.Caracteristicas.Add(resultado);
            _servicios.Add(nuevo);
            return resultado;
        }

        internal void Desconectar()
        {
            State = DeviceState.Disconnected;
            foreach (var caracteristica in _servicios.SelectMany(s => s.Caracteristicas))
                caracteristica.Notificando = false;
        }

        public Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default) =>
            Task.FromResult<IService?>(_servicios.FirstOrDefault(s => s.Id == id));

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<IService>>(_servicios.ToList());

        public override string ToString() => Name;
    }

    public class ServicioSimulado : IService
    {
        internal ServicioSimulado(Guid id, IDevice device)
        {
            Id = id;
            Device = device;
        }

        internal List<CaracteristicaSimulada> Caracteristicas { get; } = new();

        public Guid Id { get; }

        public IDevice Device { get; }

        public Task<ICharacteristic?> GetCharacteristicAsync(Guid id) =>
            Task.FromResult<ICharacteristic?>(Caracteristicas.FirstOrDefault(c => c.Id == id));

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() =>
            Task.FromResult<IReadOnlyList<ICharacteristic>>(Caracteristicas.ToList());
    }

    /// <summary>
    /// Notifies the app while it is connected and subscribed; writes reach the device only while connected.
    /// </summary>
    public class CaracteristicaSimulada : ICharacteristic
    {
        private readonly DispositivoSimulado _dispositivo;
        private readonly Action<byte[]>? _alEscribir;

        internal CaracteristicaSimulada(Guid id, DispositivoSimulado dispositivo, Action<byte[]>? alEscribir)
        {
            Id = id;
            _dispositivo = dispositivo;
            _alEscribir = alEscribir;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;

        public Guid Id { get; }

        public byte[] Value { get; private set; } = Array.Empty<byte>();

        public bool CanUpdate => _alEscribir == null;

        public bool CanWrite => _alEscribir != null;

        internal bool Notificando { get; set; }

        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            if (_dispositivo.State != DeviceState.Connected) throw new InvalidOperationException("Dispositivo desconectado.");
            Notificando = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
        {
            Notificando = false;
            return Task.CompletedTask;
        }

        public Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (_dispositivo.State != DeviceState.Connected) throw new InvalidOperationException("Dispositivo desconectado.");
            _alEscribir?.Invoke(data);
            return Task.FromResult(0);
        }

        /// <summary>The device sends a value; it reaches the app only if the app is listening.</summary>
        internal void Notificar(byte[] valor)
        {
            if (!Notificando || _dispositivo.State != DeviceState.Connected) return;
            Value = valor;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }
    }

    /// <summary>KUNHONG scale: notifies the reading on its display ("0.25Kg", "250g") on ffe0 / ffe1.</summary>
    public class BasculaKunhong : DispositivoSimulado
    {
        private readonly CaracteristicaSimulada _peso;

        public BasculaKunhong(string nombre = "KUNHONG40-67E") : base(nombre)
        {
            _peso = AgregarServicio(Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb"), Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb"));
        }

        public void MostrarPeso(string lectura) => _peso.Notificar(Encoding.UTF8.GetBytes(lectura));
    }

    /// <summary>Bluetooth ticket printer: keeps every byte it is sent.</summary>
    public class ImpresoraTickets : DispositivoSimulado
    {
        private readonly List<byte> _recibido = new();

        public ImpresoraTickets(string nombre) : base(nombre)
        {
            AgregarServicio(Guid.Parse("000018f0-0000-1000-8000-00805f9b34fb"), Guid.Parse("00002af1-0000-1000-8000-00805f9b34fb"),
                datos => { lock (_recibido) _recibido.AddRange(datos); });
        }

        public byte[] Recibido
        {
            get { lock (_recibido) return _recibido.ToArray(); }
        }

        /// <summary>What came out on paper: the Latin-1 text, without the ESC/POS commands (initialise, cut).</summary>
        public string Texto => Encoding.Latin1.GetString(Recibido).Replace("\u001B@", "").Replace("\u001DV\0", "");
    }

    /// <summary>Barcode reader on a serial-over-BLE service: sends each code it reads, ended by CR.</summary>
    public class LectorCodigos : DispositivoSimulado
    {
        public static readonly Guid Servicio = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");

        private readonly CaracteristicaSimulada _datos;

        public LectorCodigos(string nombre) : base(nombre)
        {
            _datos = AgregarServicio(Servicio, Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616"));
        }

        public void Escanear(string codigo) => _datos.Notificar(Encoding.ASCII.GetBytes(codigo + "\r"));
    }
}
