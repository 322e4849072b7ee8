using System.Text;
using System.Threading.Channels;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace MauiApp6.Hardware
{
    /// <summary>
    /// Reads a barcode reader's stream on its SPP service: bytes arrive in notifications, a code ends at
    /// CR or LF. Each code is stored and then handed to CodigoLeido.
    /// </summary>
    public class DeviceStreamReader
    {
        private readonly IAdapter _adapter;
        private readonly IService _service;
        private readonly SqliteTransactionStore _store;
        private readonly Channel<string> _codigos = Channel.CreateUnbounded<string>();
        private readonly StringBuilder _pendiente = new();
        private CancellationToken _token;

        public DeviceStreamReader(IAdapter adapter, IService service, SqliteTransactionStore store)
        {
            _adapter = adapter;
            _service = service;
            _store = store;
        }

        public event Func<string, Task>? CodigoLeido;

        /// <summary>Connects to the reader and subscribes to its data; false when that fails.</summary>
        public async Task<bool> TryOpenAsync(CancellationToken token)
        {
            _token = token;
            try
            {
                if (_service.Device.State != DeviceState.Connected)
                    await _adapter.ConnectToDeviceAsync(_service.Device);

                var datos = (await _service.GetCharacteristicsAsync()).FirstOrDefault(c => c.CanUpdate);
                if (datos == null) return false;

                datos.ValueUpdated += OnDatosRecibidos;
                token.Register(() => datos.ValueUpdated -= OnDatosRecibidos);
                await datos.StartUpdatesAsync(token);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OnDatosRecibidos(object? sender, CharacteristicUpdatedEventArgs e)
        {
            lock (_pendiente)
            {
                foreach (var caracter in Encoding.ASCII.GetString(e.Characteristic.Value))
                {
                    if (caracter != '\r' && caracter != '\n')
                        _pendiente.Append(caracter);
                    else if (_pendiente.Length > 0)
                    {
                        _codigos.Writer.TryWrite(_pendiente.ToString());
                        _pendiente.Clear();
                    }
                }
            }
        }

        /// <summary>Hands on the codes until the token given to TryOpenAsync is cancelled.</summary>
        public async Task RunLoopAsync()
        {
            try
            {
                await foreach (var codigo in _codigos.Reader.ReadAllAsync(_token))
                {
                    await _store.GuardarLecturaAsync(codigo);
                    if (CodigoLeido != null) await CodigoLeido(codigo);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
