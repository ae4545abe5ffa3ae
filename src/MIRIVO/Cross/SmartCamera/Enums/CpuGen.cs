/*
 * CPU generations; TGL selects the plain shoulder-surfing notify, any other the enhanced one.
 */
namespace MIRIVO.Cross.SmartCamera.Enums
{
    public enum CpuGen
    {
        TGL,
        AlderLake
    }
}
