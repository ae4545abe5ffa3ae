/*
 * Camera shutter door state; Open, being zero, is the default.
 */
namespace MIRIVO.Cross.SmartCamera
{
    public enum ShutterDoorStatus
    {
        Open,
        Close
    }
}
