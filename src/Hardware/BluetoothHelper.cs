using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace MauiApp6.Hardware
{
    /// <summary>The Bluetooth ticket printer: found among the paired devices by name, sent ESC/POS text.</summary>
    public static class BluetoothHelper
    {
        /// <summary>The printer saved in settings, when it is paired with the tablet.</summary>
        public static IDevice? ImpresoraConectada => BuscarImpresora(Preferences.Default.Get("ImpresoraGuardada", string.Empty));

        public static IDevice? BuscarImpresora(string nombre) =>
            string.IsNullOrEmpty(nombre) ? null : CrossBluetoothLE.Current.Adapter.BondedDevices.FirstOrDefault(d => d.Name == nombre);

        /// <summary>Initialises the printer, prints the text (Latin-1), feeds and cuts.</summary>
        public static async Task ImprimirTextoAsync(IDevice impresora, string texto)
        {
            var datos = new List<byte> { 0x1B, 0x40 };
            datos.AddRange(Encoding.Latin1.GetBytes(texto));
            datos.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x00 });

            if (impresora.State != DeviceState.Connected)
                await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(impresora);

            foreach (var servicio in await impresora.GetServicesAsync())
            {
                var escritura = (await servicio.GetCharacteristicsAsync()).FirstOrDefault(c => c.CanWrite);
                if (escritura == null) continue;
                // Small writes, as BLE printers take a limited packet size.
                foreach (var bloque in datos.Chunk(100))
                    await escritura.WriteAsync(bloque);
                return;
            }
            throw new InvalidOperationException($"La impresora \"{impresora.Name}\" no acepta datos.");
        }
    }
}
