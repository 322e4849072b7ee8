// Simulated device: a Rhino scale on a CH340 USB serial port (vendor 6790). Asked with "P", it answers
// the weight on its plate in kilograms, ending in "kg".
using System.Globalization;
using System.Text;

namespace Android.Hardware.Usb
{
    public class BasculaRhino : UsbDevice
    {
        public BasculaRhino() : base(6790, "/dev/bus/usb/001/002")
        {
        }

        /// <summary>Kilograms on the plate.</summary>
        public decimal Peso { get; set; }

        public override void Recibir(byte[] datos)
        {
            if (Encoding.ASCII.GetString(datos).Contains('P'))
                Responder(Encoding.ASCII.GetBytes(Peso.ToString("0.000", CultureInfo.InvariantCulture) + "kg\r\n"));
        }
    }
}
