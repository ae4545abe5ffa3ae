namespace MIRIVO.Cross.SmartCamera
{
    /// <summary>
    /// One feature change, as the app sends it in JSON.
    /// </summary>
    public class CameraFeatureSettings
    {
        public CameraFeatures featureName { get; set; }

        public bool isOn { get; set; }

        public EffectStrength? effectStrength { get; set; }

        public BackgroundConcealmentSettings bgConcealSettings { get; set; }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int Time { get; set; }
    }
}
