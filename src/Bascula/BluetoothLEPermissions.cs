using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;

namespace MauiApp6.Bascula
{
    public class BluetoothLEPermissions : Permissions.BasePlatformPermission
    {
#if ANDROID
        /// <summary>
        /// Both entries are runtime permissions, so the user is asked for them while the app runs
        /// rather than only at install. Scanning and connecting are granted separately, so both are
        /// listed.
        /// </summary>
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                return new List<(string androidPermission, bool isRuntime)>
                {
                    ("android.permission.BLUETOOTH_SCAN", true),
                    ("android.permission.BLUETOOTH_CONNECT", true)
                }.ToArray();
            }
        }
#endif
    }
}
