/*
 * Finds an attached USB device by vendor ID, gets Android's user permission for it, opens it as a
 * 9600-baud, 8-data-bit, one-stop-bit, no-parity serial port and queries it for a weight.
 * IniciarConexion must run first: it chooses the device and either opens it at once or asks for
 * permission, and the permission broadcast resumes the flow. SolicitarPeso needs the port set up
 * by AbrirConexion. It writes a query, collects the reply on a background task and reports the
 * parsed number through OnPesoRecibido. Failures are reported through OnError instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using UsbSerialForAndroid.Net.Drivers;

namespace MauiApp6.Platforms.Android
{
    public class UsbScaleService
    {
        private readonly UsbManager _usbManager;
        private UsbDevice _device;
        private QinHengSerialDriver _port;
        private const string ActionUsbPermission = "com.renrero.USB_PERMISSION";
        /// <summary>
        /// Static so that the permission broadcast, which arrives outside this object, can reach an
        /// instance. Each constructor call overwrites it with the newest instance.
        /// </summary>
        public static UsbScaleService Instance { get; private set; }

        /// <summary>
        /// OnPesoRecibido and the read errors sent to OnError are raised from inside Task.Run, so
        /// handlers may run off the UI thread.
        /// </summary>
        public event EventHandler<double> OnPesoRecibido;
        public event EventHandler<string> OnError;
        public event EventHandler<bool> OnConexionCambiada;

        public UsbScaleService()
        {
            _usbManager = (UsbManager)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.GetSystemService(Context.UsbService);
            // The receiver is registered once: it opens whichever instance is the latest.
            if (Instance == null)
                Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.RegisterReceiver(new UsbPermissionReceiver(), new IntentFilter(ActionUsbPermission), ReceiverFlags.NotExported);
            Instance = this;
        }

        public void IniciarConexion()
        {
            var deviceList = _usbManager.DeviceList;
            // Takes the first attached device with this vendor ID and ignores any others.
            // AbrirConexion later opens whatever is stored in _device.
            _device = deviceList.Values.FirstOrDefault(d => d.VendorId == 6790);

            if (_device == null)
            {
                OnError?.Invoke(this, "No se encontró la báscula físicamente conectada.");
                return;
            }

            // Without permission the request is asked for and the method returns; UsbPermissionReceiver
            // calls AbrirConexion once the user grants it.
            if (!_usbManager.HasPermission(_device))
            {
                var intent = new Intent(ActionUsbPermission);
                // The broadcast carries ActionUsbPermission, which is the action the receiver
                // registered in the constructor filters on.
                var pendingIntent = PendingIntent.GetBroadcast(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, 0, intent, PendingIntentFlags.Immutable);
                _usbManager.RequestPermission(_device, pendingIntent);
                return;
            }

            AbrirConexion();
        }

        public void AbrirConexion()
        {
            try
            {
                // The connection returned here is only checked for null and is not kept. The
                // driver below is built from _device itself.
                var connection = _usbManager.OpenDevice(_device);
                if (connection == null)
                {
                    OnError?.Invoke(this, "Android denegó la apertura física del puerto.");
                    return;
                }

                _port = new QinHengSerialDriver(_device);
                _port.Open(9600, 8, UsbSerialForAndroid.Net.Enums.StopBits.One, UsbSerialForAndroid.Net.Enums.Parity.None);
                
                OnConexionCambiada?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, "Error de librería: " + ex.Message);
            }
        }

        public void SolicitarPeso()
        {
            // Returns with no event when no port is open, so a request made before AbrirConexion
            // succeeds is silently ignored.
            if (_port == null || !_port.Connected) return;

            // The method returns immediately, and the result arrives only through events.
            Task.Run(async () =>
            {
                try
                {
                    // 1. VACIADO DE BUFFER
                    // Limpiamos cualquier peso viejo que haya quedado en la memoria del puerto
                    try { _port.Read(); } catch { }

                    byte[] query = System.Text.Encoding.ASCII.GetBytes("P");
                    _port.Write(query);

                    var bytesRecolectados = new List<byte>();

                    // 2. ESPERA ACTIVA
                    // Intentamos leer hasta 20 veces (durante 1 segundo) buscando la "g" final
                    for (int i = 0; i < 20; i++)
                    {
                        byte[] buffer = _port.Read();
                        
                        if (buffer != null && buffer.Length > 0)
                        {
                            foreach (var b in buffer)
                            {
                                // Zero and 0xFF bytes are dropped before the end-of-message check,
                                // so they never reach the parsed text.
                                if (b != 0 && b != 0xFF)
                                {
                                    bytesRecolectados.Add(b);
                                }
                            }

                            // Si detectamos el final del mensaje, dejamos de pedir más datos
                            if (bytesRecolectados.Contains((byte)'g')) 
                            {
                                break;
                            }
                        }
                        
                        // Esperamos 50ms antes del próximo intento para no saturar el USB
                        await Task.Delay(50);
                    }

                    // If no usable byte arrives in the whole window, nothing is raised, not even
                    // OnError.
                    if (bytesRecolectados.Count == 0) return;

                    // 3. LIMPIEZA DE CARACTERES
                    var sbNumero = new System.Text.StringBuilder();
                    foreach (var b in bytesRecolectados)
                    {
                        // Keeps only ASCII digits, '.' and a minus sign, so units, spaces and status
                        // letters are discarded; a reply like "  -12.50 g" becomes "-12.50".
                        if ((b >= '0' && b <= '9') || b == '.' || b == '-')
                        {
                            sbNumero.Append((char)b);
                        }
                    }

                    string pesoLimpio = sbNumero.ToString();
                    string decimalSeparatorEquipo = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

                    // The '.' is swapped for the phone culture's decimal separator before parsing.
                    // For example, "-12.50" becomes "-12,50" where the separator is a comma, and
                    // it still parses to -12.5. Text that does not parse, such as "1.2.3", raises
                    // no event.
                    if (double.TryParse(pesoLimpio.Replace(".", decimalSeparatorEquipo), out double peso))
                    {
                        OnPesoRecibido?.Invoke(this, peso);
                    }
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(this, "Error de lectura: " + ex.Message);
                }
            });
        }
    }
}
