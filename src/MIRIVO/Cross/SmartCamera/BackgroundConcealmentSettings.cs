namespace MIRIVO.Cross.SmartCamera
{
    public class BackgroundConcealmentSettings
    {
        public BackgroundConcealmentMode bgConcealMode { get; set; }

        /// <summary>
        /// The picture that replaces the background.
        /// </summary>
        public string filePath { get; set; }
    }
}
