/*
 * How the background is hidden: blurred, or replaced by the picture at filePath.
 */
namespace MIRIVO.Cross.SmartCamera
{
    public enum BackgroundConcealmentMode
    {
        BackgroundBlur,
        BackgroundReplacement
    }
}
