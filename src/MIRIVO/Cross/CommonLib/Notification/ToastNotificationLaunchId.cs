/*
 * Lists the ids toast notifications launch with; CameraShoulderSurfing is the only one.
 */
namespace MIRIVO.Cross.CommonLib.Notification
{
    public enum ToastNotificationLaunchId
    {
        CameraShoulderSurfing
    }
}
