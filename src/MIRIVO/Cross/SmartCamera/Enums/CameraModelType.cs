/*
 * Camera models; PlatformToCameraModelHelper maps each Platform to one, Unknown otherwise.
 */
namespace MIRIVO.Cross.SmartCamera.Enums
{
    public enum CameraModelType
    {
        Unknown,
        TigerLake,
        AlderLake,
        Alc2370,
        MTL
    }
}
