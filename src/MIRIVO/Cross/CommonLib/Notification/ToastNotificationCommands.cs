namespace MIRIVO.Cross.CommonLib.Notification
{
    /// <summary>
    /// What a toast's button asks for when it is clicked.
    /// </summary>
    public enum ToastNotificationCommands
    {
        ActiveFeatureWhenUserClickDontShowAgain,
        FeatureNotificationShownAndActionButtonClicked
    }
}
