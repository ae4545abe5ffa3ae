namespace MIRIVO.Cross.SmartCamera
{
    /// <summary>
    /// The number of each level is the level the IPU takes.
    /// </summary>
    public enum EffectStrength
    {
        Low = 1,
        Medium = 2,
        High = 3
    }
}
