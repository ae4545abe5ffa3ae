/*
 * Builds a toast as LINQ to XML with a hero image and two action buttons. It loads the XML text
 * into an XmlDocument and shows it through a ToastNotifier with the given expiration time and
 * group.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using Windows.UI.Notifications;

namespace MIRIVO.Cross.CommonLib.Notification
{
    public static class ToastNotificationHelper
    {
        /// <summary>
        /// Shows a toast with a picture and two buttons, each with its command and activation.
        /// </summary>
        public static void Create2ButtonToastNotification(ToastNotificationLaunchId launchId, string image, string button1Text, string button2Text, ToastNotificationCommands button1Command, ToastNotificationCommands button2Command, ToastActivationType button1Activation, ToastActivationType button2Activation, DateTime expiration, ToastNotificationGroupName group)
        {
            // The launch attribute is launchId's string form. The binding holds only the image,
            // with no text element.
            var toast = new XElement("toast", new XAttribute("launch", launchId),
                new XElement("visual",
                    new XElement("binding", new XAttribute("template", "ToastGeneric"),
                        new XElement("image", new XAttribute("placement", "hero"), new XAttribute("src", image)))),
                new XElement("actions",
                    Action(button1Text, button1Command, button1Activation),
                    Action(button2Text, button2Command, button2Activation)));
            var content = new XmlDocument();
            content.LoadXml(toast.ToString());
            // The group is the enum's name, for example "PromoteCameraShoulder".
            ToastNotificationManager.CreateToastNotifier().Show(new ToastNotification(content)
            {
                ExpirationTime = expiration,
                Group = group.ToString()
            });
        }

        private static XElement Action(string text, ToastNotificationCommands command, ToastActivationType activation)
        {
            // arguments holds the command's enum name, for example
            // "FeatureNotificationShownAndActionButtonClicked". activationType is written in lower
            // case, giving "foreground" or "background".
            return new XElement("action",
                new XAttribute("content", text),
                new XAttribute("arguments", command),
                new XAttribute("activationType", activation.ToString().ToLowerInvariant()));
        }
    }
}
