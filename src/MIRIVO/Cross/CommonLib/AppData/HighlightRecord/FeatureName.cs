namespace MIRIVO.Cross.CommonLib.AppData.HighlightRecord
{
    /// <summary>
    /// The features that may be promoted.
    /// </summary>
    public enum FeatureName
    {
        IdShoulderSurfing
    }
}
