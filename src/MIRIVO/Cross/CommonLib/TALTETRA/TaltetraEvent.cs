/*
 * Holds one usage event. StringEnumConverter writes the three enum fields to JSON by name rather
 * than number, so renaming a member changes what is stored. Time is local time when
 * DataClassBuilder builds the event.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MIRIVO.Cross.CommonLib.TALTETRA
{
    /// <summary>
    /// One usage event, as it is collected.
    /// </summary>
    public class TaltetraEvent
    {
        public DateTime Time { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public TaltetraEventCategoryFieldOptions Category { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public TaltetraEventTypeFieldOptions Type { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public TaltetraEventNameFieldOptions Name { get; set; }

        public string Value { get; set; }

        public string Detail { get; set; }
    }
}
