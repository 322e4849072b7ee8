// Stand-in for UsbSerialForAndroid.Net: the CH340 (QinHeng) serial driver over the simulated USB bus.
using Android.Hardware.Usb;

namespace UsbSerialForAndroid.Net.Enums
{
    public enum StopBits { One, OnePointFive, Two }

    public enum Parity { None, Odd, Even, Mark, Space }
}

namespace UsbSerialForAndroid.Net.Drivers
{
    using UsbSerialForAndroid.Net.Enums;

    public class QinHengSerialDriver
    {
        private readonly UsbDevice _device;

        public QinHengSerialDriver(UsbDevice device) => _device = device;

        public bool Connected { get; private set; }

        public int BaudRate { get; private set; }

        /// <summary>
        /// Ignores dataBits, stopBits and parity and keeps only the baud rate, where the real
        /// driver sets them on the chip.
        /// </summary>
        public void Open(int baudRate, byte dataBits, StopBits stopBits, Parity parity)
        {
            if (!UsbManager.Instancia.DeviceList.Values.Contains(_device))
                throw new IOException("El dispositivo USB ya no está conectado.");
            BaudRate = baudRate;
            Connected = true;
        }

        public void Write(byte[] buffer)
        {
            if (!Connected) throw new IOException("Puerto cerrado.");
            _device.Recibir(buffer);
        }

        public byte[] Read()
        {
            if (!Connected) throw new IOException("Puerto cerrado.");
            return _device.Leer();
        }
    }
}
