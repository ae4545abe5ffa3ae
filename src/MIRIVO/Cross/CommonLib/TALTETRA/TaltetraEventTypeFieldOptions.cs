/*
 * Event types a TaltetraEvent can carry; FunctionUsage is the only one.
 */
namespace MIRIVO.Cross.CommonLib.TALTETRA
{
    public enum TaltetraEventTypeFieldOptions
    {
        FunctionUsage
    }
}
