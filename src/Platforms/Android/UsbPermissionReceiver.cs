using Android.Content;
using Android.Hardware.Usb;

namespace MauiApp6.Platforms.Android
{
    /// <summary>Android's answer to UsbScaleService's permission request: once granted, the scale's port is opened.</summary>
    public class UsbPermissionReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context? context, Intent? intent)
        {
            if (intent?.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false) == true)
                UsbScaleService.Instance?.AbrirConexion();
        }
    }
}
