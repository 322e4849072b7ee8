// Stand-in for Plugin.BLE's contracts, states and event arguments: the members the app calls.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connecting, Connected, Limited }

    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; init; } = null!;
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; init; } = string.Empty;
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) => Characteristic = characteristic;

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    using Plugin.BLE.Abstractions;
    using Plugin.BLE.Abstractions.EventArgs;

    public interface IBluetoothLE
    {
        BluetoothState State { get; }

        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;

        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        bool IsScanning { get; }

        int ScanTimeout { get; set; }

        IReadOnlyList<IDevice> BondedDevices { get; }

        Task StartScanningForDevicesAsync(Guid[]? serviceUuids = null, CancellationToken cancellationToken = default);

        Task StopScanningForDevicesAsync();

        Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default);

        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }

        string Name { get; }

        DeviceState State { get; }

        Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Guid Id { get; }

        IDevice Device { get; }

        Task<ICharacteristic?> GetCharacteristicAsync(Guid id);

        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Guid Id { get; }

        byte[] Value { get; }

        bool CanUpdate { get; }

        bool CanWrite { get; }

        Task StartUpdatesAsync(CancellationToken cancellationToken = default);

        Task StopUpdatesAsync(CancellationToken cancellationToken = default);

        Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
    }
}
