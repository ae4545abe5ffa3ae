using System;
using System.Collections.Generic;

namespace MIRIVO.Cross.CommonLib
{
    public static class GetPlatformHelper
    {
        private static readonly Dictionary<string, Platform> _ssidPlatforms = new Dictionary<string, Platform>(StringComparer.OrdinalIgnoreCase)
        {
            { "380B", Platform.TigerLake },
            { "3A20", Platform.Frozone },
            { "3C2B", Platform.Houston },
            { "3D41", Platform.Mordor }
        };

        /// <summary>
        /// The platform of a machine's SSID; an SSID not in the table gives Unknown.
        /// </summary>
        public static Platform SsidToPlatform(string ssid)
        {
            return ssid != null && _ssidPlatforms.TryGetValue(ssid, out var platform) ? platform : Platform.Unknown;
        }
    }
}
