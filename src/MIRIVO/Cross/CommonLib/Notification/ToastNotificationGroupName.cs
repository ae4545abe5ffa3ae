/*
 * Group set on promotion toasts, sent as the member's name.
 */
namespace MIRIVO.Cross.CommonLib.Notification
{
    public enum ToastNotificationGroupName
    {
        PromoteCameraShoulder
    }
}
