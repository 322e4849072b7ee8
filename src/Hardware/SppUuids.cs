namespace MauiApp6.Hardware
{
    /// <summary>The serial-over-BLE (transparent UART) service that barcode readers send their codes on.</summary>
    public static class SppUuids
    {
        public static readonly Guid Service = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");
    }
}
