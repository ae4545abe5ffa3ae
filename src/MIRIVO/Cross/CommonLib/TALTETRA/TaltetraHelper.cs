/*
 * Appends each event as one JSON line, ending in "\n", to TaltetraEvents.jsonl in the smart camera
 * storage folder.
 */
using System.IO;
using MIRIVO.Cross.CommonLib.AppData;
using Newtonsoft.Json;

namespace MIRIVO.Cross.CommonLib.TALTETRA
{
    public static class TaltetraHelper
    {
        /// <summary>
        /// Keeps appends from this process's threads one at a time, so two events' lines never
        /// interleave in the file.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Collected events, one JSON line each, for the telemetry service to upload.
        /// </summary>
        private static string EventsPath => Path.Combine(SmartCameraStorageDataHelper.StorageFolder, "TaltetraEvents.jsonl");

        public static void CollectEvent(TaltetraEvent data)
        {
            lock (_fileLock)
            {
                // Creates the folder if it is missing, so a first append does not fail; an
                // existing folder is left as it is.
                Directory.CreateDirectory(SmartCameraStorageDataHelper.StorageFolder);
                File.AppendAllText(EventsPath, JsonConvert.SerializeObject(data) + "\n");
            }
        }
    }
}
