/*
 * Finds a Bluetooth LE scale by name, connects to it, subscribes to one characteristic's
 * notifications and turns each text reading into a weight in kilograms raised through
 * PesoRecibido. ConectarAsync starts a scan. Its discovery handler connects to the first device
 * whose name contains the model text, then hands off to IniciarLecturaAsync, which picks service
 * and characteristic UUIDs by model and hooks ValueUpdated. The connected device and active
 * characteristic are shared state: set during connection, cleared by the connection-loss handler,
 * and the device reference also cleared by DesconectarAsync. Progress and errors are reported as
 * text through EstadoCambiado rather than thrown.
 */
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MauiApp6.Services
{
    public class BasculaBleService : IBasculaService
    {
        private readonly IAdapter _adapter;
        private IDevice? _dispositivoConectado;
        /// <summary>
        /// Holds the characteristic whose ValueUpdated handler produces weights; it is set only
        /// after the device is connected.
        /// </summary>
        private ICharacteristic? _caracteristicaActiva;

        // Propiedad calculada en tiempo real
        public bool EstaConectada => _dispositivoConectado != null && _dispositivoConectado.State == Plugin.BLE.Abstractions.DeviceState.Connected;

        public event EventHandler<decimal>? PesoRecibido;
        public event EventHandler<string>? EstadoCambiado;

        public BasculaBleService()
        {
            // The plugin's shared adapter is used, so the DeviceConnectionLost subscription below
            // lasts as long as this instance.
            _adapter = Plugin.BLE.CrossBluetoothLE.Current.Adapter;

            // Suscribirse al evento de pérdida de conexión del hardware
            _adapter.DeviceConnectionLost += OnDeviceConnectionLost;
        }

        private void OnDeviceConnectionLost(object? sender, DeviceErrorEventArgs e)
        {
            // Devices are compared by Id, so a connection loss on any other device is ignored and
            // leaves this state untouched.
            if (_dispositivoConectado != null && e.Device.Id == _dispositivoConectado.Id)
            {
                _dispositivoConectado = null;
                _caracteristicaActiva = null;

                EstadoCambiado?.Invoke(this, "Error: Báscula apagada o fuera de rango.");
                // A 0 weight is raised after the status message, so listeners showing the weight
                // reset it when the scale drops.
                PesoRecibido?.Invoke(this, 0m); // Enviar 0 para alertar a la UI
            }
        }

        public async Task ConectarAsync(string nombreModelo)
        {
            // EstaConectada also checks the device State, so a stored device that is no longer
            // connected does not block a new scan.
            if (EstaConectada)
            {
                EstadoCambiado?.Invoke(this, "Estado: Ya conectado a la báscula.");
                return;
            }

            EstadoCambiado?.Invoke(this, $"Estado: Buscando {nombreModelo}...");

            // Configuramos el escáner para buscar específicamente la báscula
            EventHandler<DeviceEventArgs>? onDeviceDiscovered = null;

            onDeviceDiscovered = async (s, a) =>
            {
                // Si el nombre del dispositivo coincide con tu modelo
                if (!string.IsNullOrEmpty(a.Device.Name) &&
                    a.Device.Name.Contains(nombreModelo, StringComparison.OrdinalIgnoreCase))
                {
                    // The handler removes itself before stopping the scan, so further matching
                    // advertisements cannot start a second connection.
                    _adapter.DeviceDiscovered -= onDeviceDiscovered; // Desuscribir para no repetir
                    await _adapter.StopScanningForDevicesAsync();

                    EstadoCambiado?.Invoke(this, $"Estado: Conectando a {a.Device.Name}...");

                    try
                    {
                        // Conectar al dispositivo
                        await _adapter.ConnectToDeviceAsync(a.Device);
                        // The field is assigned only after ConnectToDeviceAsync returns, so a
                        // failed connection leaves it null and EstaConectada false.
                        _dispositivoConectado = a.Device;

                        EstadoCambiado?.Invoke(this, "Estado: ¡Conectado! Leyendo peso...");

                        // Una vez conectado, iniciamos la lectura configurando la característica
                        await IniciarLecturaAsync(nombreModelo);
                    }
                    catch (Exception ex)
                    {
                        EstadoCambiado?.Invoke(this, $"Error de conexión: {ex.Message}");
                    }
                }
            };

            _adapter.DeviceDiscovered += onDeviceDiscovered;

            // Iniciar el escaneo
            try
            {
                // The discovery handler can run while this await is pending, and the connection
                // work in it may still be running when the scan call returns.
                await _adapter.StartScanningForDevicesAsync();
            }
            catch (Exception ex)
            {
                EstadoCambiado?.Invoke(this, $"Error de conexión: {ex.Message}");
            }
            // The scan has ended: a scale that was not found leaves no handler for the next call.
            _adapter.DeviceDiscovered -= onDeviceDiscovered;
        }

        private async Task IniciarLecturaAsync(string modelo)
        {
            try
            {
                Guid serviceUuid = Guid.Empty;
                Guid charUuid = Guid.Empty;

                // Upper-casing makes the model check case-insensitive, matching the
                // OrdinalIgnoreCase name check used while scanning.
                string modeloUpper = modelo.ToUpper();

                // DEFINIR UUIDS SEGÚN MODELO
                if (modeloUpper.Contains("KUNHONG"))
                {
                    serviceUuid = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
                    charUuid = Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb");
                }

                var service = await _dispositivoConectado!.GetServiceAsync(serviceUuid);
                _caracteristicaActiva = await service.GetCharacteristicAsync(charUuid);

                if (_caracteristicaActiva != null)
                {
                    _caracteristicaActiva.ValueUpdated += (s, args) =>
                    {
                        var bytes = args.Characteristic.Value;
                        string datosRaw = System.Text.Encoding.UTF8.GetString(bytes);

                        // Only the first number in the text is taken; for "0.20Kg" the match is
                        // "0.20", and for "-1.5kg" it is "-1.5".
                        var match = Regex.Match(datosRaw, @"[-+]?\d*\.?\d+");

                        // InvariantCulture makes the dot the decimal separator whatever the
                        // device's locale is.
                        if (match.Success && decimal.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valorExtraido))
                        {
                            decimal pesoKg;

                            // The unit check looks for "kg" anywhere in the lower-cased text:
                            // "0.20Kg" gives 0.20, while "200g" has no "kg" and gives 200 / 1000 =
                            // 0.200.
                            if (datosRaw.ToLower().Contains("kg"))
                            {
                                // Si la báscula dice "0.20Kg", el valor ya son kilos
                                pesoKg = valorExtraido;
                            }
                            else
                            {
                                // Si no trae la letra K, asumimos que son gramos y los convertimos (ej: 200 / 1000 = 0.200)
                                pesoKg = valorExtraido / 1000m;
                            }

                            // Notificamos a la UI con el peso ya convertido a KG
                            PesoRecibido?.Invoke(this, pesoKg);
                        }
                    };
                    // Notifications are started only after the handler is attached, so the first
                    // readings are not missed.
                    await _caracteristicaActiva.StartUpdatesAsync();
                }
            }
            catch (Exception ex)
            {
                // Lookup or subscription failures are reported as status text, and the device
                // stays connected.
                EstadoCambiado?.Invoke(this, $"Error al configurar notificaciones: {ex.Message}");
            }
        }

        public async Task DesconectarAsync()
        {
            if (_caracteristicaActiva != null)
            {
                // Errors are swallowed so that a failure to stop notifications does not prevent
                // the disconnect below.
                try { await _caracteristicaActiva.StopUpdatesAsync(); } catch { }
            }

            if (_dispositivoConectado != null)
            {
                try { await _adapter.DisconnectDeviceAsync(_dispositivoConectado); } catch { }
                _dispositivoConectado = null;
            }

            // The disconnected status is raised even when nothing was connected.
            EstadoCambiado?.Invoke(this, "Estado: Desconectado.");
        }
    }
}
