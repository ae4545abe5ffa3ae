// Stand-in for Windows' toast notifier (Windows.UI.Notifications): prints each toast shown.
using System;
using System.Xml;
using StandIns;

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }

        public DateTimeOffset? ExpirationTime { get; set; }

        public string Group { get; set; }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier()
        {
            return new ToastNotifier();
        }
    }

    public class ToastNotifier
    {
        /// <summary>
        /// Unlike Windows, this Show displays nothing; it only records a line with the group,
        /// expiry and XML.
        /// </summary>
        public void Show(ToastNotification notification)
        {
            StandIn.Record($"Toast shown, group {notification.Group}, expires {notification.ExpirationTime}: {notification.Content.OuterXml}");
        }
    }
}
