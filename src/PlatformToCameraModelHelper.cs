/*
 * Maps a Platform to a CameraModelType through a fixed switch.
 */
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.SmartCamera.Enums;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public static class PlatformToCameraModelHelper
    {
        /// <summary>
        /// The camera model of a platform; a platform without a smart camera gives Unknown.
        /// </summary>
        public static CameraModelType GetCameraModelType(Platform platform)
        {
            // The enums use different names: Frozone gives AlderLake, Houston gives Alc2370 and
            // Mordor gives MTL. Unknown, and any value not listed, falls to default and gives
            // Unknown.
            switch (platform)
            {
                case Platform.Frozone:
                    return CameraModelType.AlderLake;
                case Platform.Houston:
                    return CameraModelType.Alc2370;
                case Platform.Mordor:
                    return CameraModelType.MTL;
                case Platform.TigerLake:
                    return CameraModelType.TigerLake;
                default:
                    return CameraModelType.Unknown;
            }
        }
    }
}
