namespace MIRIVO.Bg.CommonLib.BackgroundSysPipe
{
    /// <summary>
    /// The commands that travel over the sys pipe between a module and the system service.
    /// </summary>
    public enum Command
    {
        SetCulture,
        ShoulderSurfingNotificationAction,
        PrivacyPanelWorksWhenSSOut
    }
}
