using System.Threading.Tasks;
using MIRIVO.Cross.SmartCamera;

namespace MIRIVO.Bg.SmartCamera.Model
{
    /// <summary>
    /// A camera model with air gestures.
    /// </summary>
    public interface IGestureModel
    {
        Task SetGestureFeature(CameraFeatures feature, bool onOff);
    }
}
