using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MIRIVO.Cross.CommonLib.AppData.HighlightRecord
{
    public static class HighlightRecordHelper
    {
        /// <summary>
        /// Beside the settings: for each feature, whether it was promoted or used already.
        /// </summary>
        private static string RecordPath => Path.Combine(SmartCameraStorageDataHelper.StorageFolder, "HighlightRecord.json");

        /// <summary>
        /// True until the record says that the feature was promoted or used.
        /// </summary>
        public static bool ShouldTheFeatureBePromoted(FeatureName id)
        {
            if (!File.Exists(RecordPath))
            {
                return true;
            }
            var record = JsonConvert.DeserializeObject<Dictionary<FeatureName, bool>>(File.ReadAllText(RecordPath));
            return !(record.TryGetValue(id, out var promotedOrUsed) && promotedOrUsed);
        }
    }
}
