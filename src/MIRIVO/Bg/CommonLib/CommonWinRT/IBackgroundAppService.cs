namespace MIRIVO.Bg.CommonLib.CommonWinRT
{
    /// <summary>
    /// The lifecycle calls that the background host makes on each module it loads.
    /// </summary>
    public interface IBackgroundAppService
    {
        void Terminated();

        void UserLock();

        void UserUnlock();

        void UserLogon();

        void UserLogout();
    }
}
