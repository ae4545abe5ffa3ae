using System.Threading.Tasks;
using MIRIVO.Cross.SmartCamera;

namespace MIRIVO.Bg.SmartCamera.Model
{
    /// <summary>
    /// A camera model: applies the app's feature changes and follows logon, lock and logout.
    /// </summary>
    public interface ICameraModel
    {
        Task SetCameraFeature(CameraFeatureSettings settings);

        Task LogonOrUnlockResume();

        Task LogoutOrLockOrSuspend();
    }
}
