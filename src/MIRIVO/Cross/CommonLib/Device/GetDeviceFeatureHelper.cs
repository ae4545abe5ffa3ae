using Microsoft.Win32;

namespace MIRIVO.Cross.CommonLib.Device
{
    public static class GetDeviceFeatureHelper
    {
        private const string _biosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>
        /// The machine's SSID, as the BIOS key of the registry holds it; null when it has none.
        /// </summary>
        public static string Ssid => Registry.GetValue(_biosKey, "SystemSKU", null) as string;
    }
}
