/*
 * Keeps one camera model that reapplies saved camera feature settings and sends each feature to
 * the IPU or to the background replacement helper. GetInstance creates the object once and
 * subscribes a static shutter-door handler. That handler tells the app service connection when the
 * door closes or opens, using the shared _connection and _publicKey fields. LogonOrUnlockResume
 * runs RecoverAllSettings, which reads storage once and applies five features in a fixed order
 * through SetCameraFeature.
 */
using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SmartCamera;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public class IpuOnlyCameraModel : CameraModelBase, ICameraModel
    {
        /// <summary>
        /// Holds the single instance; it is created only in GetInstance and never reset here.
        /// </summary>
        private static IpuOnlyCameraModel _instance = null;

        /// <summary>
        /// Constructor
        /// </summary>
        private IpuOnlyCameraModel()
        {
        }

        /// <summary>
        /// Get instance
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static IpuOnlyCameraModel GetInstance()
        {
            // The Synchronized attribute locks the whole method, so two first callers cannot both
            // create an instance. The handler is subscribed inside this branch so it is added only
            // once.
            if (_instance == null)
            {
                _instance = new IpuOnlyCameraModel();
                ShutterDoorObserver.ShutterDoorEveneHandler += ShutterDoorEventHandler;
            }
            return _instance;
        }

        /// <summary>
        /// Shutter door event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="status"></param>
        protected static async void ShutterDoorEventHandler(object sender, ShutterDoorStatus status)
        {
            BgLoggingHelper.Log(String.Format("ShutterDoorEventHandler, {0}", status), LoggingLevel.Normal);
            switch (status)
            {
                case ShutterDoorStatus.Close:
                    // With no connection, the door change is dropped and not queued for later.
                    if (_connection != null)
                    {
                        // A closed door sends TrueString. The send is not awaited, and the
                        // Completed callback does nothing, so the reply is ignored.
                        var response = _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.CameraShutterDoorChangedRequest", Boolean.TrueString, _publicKey));
                        response.Completed += (e, s) =>
                        {
                            return;
                        };
                    }
                    break;
                case ShutterDoorStatus.Open:
                    if (_connection != null)
                    {
                        // An open door sends FalseString, the reverse of the close case.
                        var response1 = _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.CameraShutterDoorChangedRequest", Boolean.FalseString, _publicKey));
                        response1.Completed += (e, s) =>
                        {
                            return;
                        };
                    }
                    break;
                // Any other door status is logged above and otherwise ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Logon or unlock resume camera status
        /// </summary>
        /// <returns></returns>
        public async Task LogonOrUnlockResume()
        {
            // Awaiting here means resume finishes only after every restore step has run or one has
            // thrown.
            await RecoverAllSettings();
        }

        /// <summary>
        /// Logout or lock or suspend camera status
        /// </summary>
        /// <returns></returns>
        public async Task LogoutOrLockOrSuspend()
        {
        }

        /// <summary>
        /// Recover all camera settings
        /// </summary>
        /// <returns></returns>
        public async Task RecoverAllSettings()
        {
            BgLoggingHelper.Log("RecoverAllCameraSettings start", LoggingLevel.Normal);
            try
            {
                // If reading storage throws, the catch below logs it and no feature is applied.
                var storageToRestore = SmartCameraStorageDataHelper.GetStorageInfo();
                // restore auto frame
                var autoFrameSettings = new CameraFeatureSettings
                {
                    featureName = CameraFeatures.AutoFrameAdjustment,
                    isOn = storageToRestore.IsAutoFrameOn
                };
                // Each step is awaited in turn, so an exception in one feature skips all the
                // features after it.
                await SetCameraFeature(autoFrameSettings);

                // restore lighting correction
                var lightingFixSettings = new CameraFeatureSettings
                {
                    featureName = CameraFeatures.LightingCorrection,
                    isOn = storageToRestore.IsLightingCorrectionOn
                };
                await SetCameraFeature(lightingFixSettings);

                // restore beauty mode
                var beautyModeSettings = new CameraFeatureSettings
                {
                    featureName = CameraFeatures.BeautyMode,
                    isOn = storageToRestore.IsBeautyModeOn,
                    effectStrength = storageToRestore.BeautyModeEffectForADL
                };
                // Only beauty mode also carries a strength value from storage.
                await SetCameraFeature(beautyModeSettings);

                // restore eye gaze
                var eyeGazeCorrectionSettings = new CameraFeatureSettings
                {
                    featureName = CameraFeatures.EyeGazeCorrection,
                    isOn = storageToRestore.IsEyeGazeCorrectionOn
                };
                await SetCameraFeature(eyeGazeCorrectionSettings);

                // restore background concealment
                var backgroundConcealSettings = new CameraFeatureSettings
                {
                    featureName = CameraFeatures.BackgroundReplacement,
                    isOn = storageToRestore.IsBackgroundBlurOrReplacementOn,
                    bgConcealSettings = new BackgroundConcealmentSettings
                    {
                        bgConcealMode = storageToRestore.bgConcealMode,
                        filePath = storageToRestore.SelectedBackgroundFilePath,
                    }
                };
                // The mode and file path go along so SetCameraFeature can choose blur or
                // replacement.
                await SetCameraFeature(backgroundConcealSettings);
                // restore end
                BgLoggingHelper.Log("RecoverAllCameraSettings end", LoggingLevel.Normal);
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so a caller of RecoverAllSettings sees a
                // normal finish.
                BgLoggingHelper.Log(string.Format("RecoverAllSettings: {0}", e), LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Set camera feature status
        /// </summary>
        /// <param name="settings">Camera feature settings</param>
        /// <returns></returns>
        public async Task SetCameraFeature(CameraFeatureSettings settings)
        {
            // The method has no await, so it runs to the end before returning. Features not named
            // below reach the default case and are ignored.
            switch (settings.featureName)
            {
                case CameraFeatures.BeautyMode:
                case CameraFeatures.AutoFrameAdjustment:
                case CameraFeatures.LightingCorrection:
                case CameraFeatures.EyeGazeCorrection:
                    // These four features share one IPU call that takes the whole settings object.
                    IpuHelper.SetIpuFeature(settings);
                    break;
                case CameraFeatures.BackgroundReplacement:
                    // With no concealment settings, nothing is done, even when isOn is true.
                    if (settings.bgConcealSettings != null)
                    {
                        switch (settings.bgConcealSettings.bgConcealMode)
                        {
                            case BackgroundConcealmentMode.BackgroundBlur:
                                // This changes the caller's object. For example, a
                                // BackgroundReplacement request in blur mode comes back named
                                // BackgroundBlur. Passing it in again would hit the default case
                                // and do nothing.
                                settings.featureName = CameraFeatures.BackgroundBlur;
                                IpuHelper.SetIpuFeature(settings);
                                break;
                            case BackgroundConcealmentMode.BackgroundReplacement:
                                // Replacement keeps the name BackgroundReplacement and goes to a
                                // separate helper instead of the IPU.
                                BackgroundReplaceHelper.SetBackgroundReplacement(settings);
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
