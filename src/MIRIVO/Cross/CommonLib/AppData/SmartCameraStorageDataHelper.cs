using System;
using System.IO;
using Newtonsoft.Json;

namespace MIRIVO.Cross.CommonLib.AppData
{
    /// <summary>
    /// Keeps the smart-camera settings as one JSON file in the user's local application data.
    /// </summary>
    public static class SmartCameraStorageDataHelper
    {
        private static readonly object _fileLock = new object();

        internal static string StorageFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIRIVO");

        private static string StoragePath => Path.Combine(StorageFolder, "SmartCamera.json");

        /// <summary>
        /// The stored settings, or the defaults when none are stored.
        /// </summary>
        public static SmartCameraStorageData GetStorageInfo()
        {
            lock (_fileLock)
            {
                return File.Exists(StoragePath)
                    ? JsonConvert.DeserializeObject<SmartCameraStorageData>(File.ReadAllText(StoragePath))
                    : new SmartCameraStorageData();
            }
        }

        public static void SetStorageInfo(SmartCameraStorageData data)
        {
            lock (_fileLock)
            {
                Directory.CreateDirectory(StorageFolder);
                File.WriteAllText(StoragePath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }
    }
}
