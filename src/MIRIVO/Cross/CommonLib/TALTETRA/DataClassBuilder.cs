/*
 * Builds a TaltetraEvent from the given category, type, name, value and detail, stamped with the
 * local time of the call, ready for TaltetraHelper.CollectEvent.
 */
using System;

namespace MIRIVO.Cross.CommonLib.TALTETRA
{
    public static class DataClassBuilder
    {
        public static TaltetraEvent BuildData(TaltetraEventCategoryFieldOptions category, TaltetraEventTypeFieldOptions type, TaltetraEventNameFieldOptions name, string value, string detail)
        {
            return new TaltetraEvent
            {
                Time = DateTime.Now,
                Category = category,
                Type = type,
                Name = name,
                Value = value,
                Detail = detail
            };
        }
    }
}
