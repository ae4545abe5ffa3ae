/*
 * Two display states: Active for display on and Idle for display off.
 */
namespace MIRIVO.Bg.CommonLib.DisplayStateHelper
{
    public enum DisplayState
    {
        Active,
        Idle
    }
}
