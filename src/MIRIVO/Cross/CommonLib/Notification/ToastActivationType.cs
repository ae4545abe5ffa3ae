namespace MIRIVO.Cross.CommonLib.Notification
{
    /// <summary>
    /// Whether a button's click brings the app to the foreground or is handled in the background.
    /// </summary>
    public enum ToastActivationType
    {
        Foreground,
        Background
    }
}
