/*
 * Shoulder-surfing reminder choices: Notification, or AlwaysShowPrivacyPanel; Notification is the
 * default.
 */
namespace MIRIVO.Cross.SmartCamera
{
    public enum ShoulderSurfingReminderEffect
    {
        Notification,
        AlwaysShowPrivacyPanel
    }
}
