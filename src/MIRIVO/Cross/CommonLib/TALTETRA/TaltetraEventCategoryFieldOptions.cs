/*
 * Categories a TaltetraEvent can carry; CameraPrivacy is the only one.
 */
namespace MIRIVO.Cross.CommonLib.TALTETRA
{
    public enum TaltetraEventCategoryFieldOptions
    {
        CameraPrivacy
    }
}
