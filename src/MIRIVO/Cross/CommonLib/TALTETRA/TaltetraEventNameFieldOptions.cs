/*
 * Names a TaltetraEvent can carry; Snooze is the only one.
 */
namespace MIRIVO.Cross.CommonLib.TALTETRA
{
    public enum TaltetraEventNameFieldOptions
    {
        Snooze
    }
}
