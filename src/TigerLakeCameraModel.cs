/*
 * Drives the smart camera as a process-wide singleton. Creating it blocks until the camera SDK is
 * initialised and started, and a shutter-door handler is attached at the same moment.
 * SetCameraFeature sends each feature to one of three back ends: the ICSS client for dimming, wake
 * and lock, IpuHelper for image effects, or helper classes for shoulder surfing and power saving.
 * Session hooks re-apply stored settings on logon or unlock and switch features off on logout,
 * lock or suspend. An HsaClientException on these paths closes the RPC connection and publishes
 * IcssChanged.
 */
using ContextSensingClient;
using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SmartCamera;
using MIRIVO.Cross.SmartCamera.Enums;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public class TigerLakeCameraModel : CameraModelBase, ICameraModel
    {
        /// <summary>
        /// Shared with _client, which reports to it. SetIcssFeature resets it before each ICSS call
        /// and then waits on it.
        /// </summary>
        private readonly IcssClientListener _hupListener;
        private readonly ClientBackendLink _client;
        private readonly CrossModulesObserver _crossModulesobserver;

        private TigerLakeCameraModel()
        {
            _hupListener = new IcssClientListener();
            _client = new ClientBackendLink(_hupListener);
            _crossModulesobserver = CrossModulesObserver.GetInstance();

            // These stay -1 when a stage never ran or threw, so the log lines below show which
            // stage was reached.
            var stage1State = -1;
            var stage2State = -1;
            Task<int> initialization = Task.Run(async () =>
            {
                try
                {
                    stage1State = await SmartCameraHelper.Initial();

                    // Start runs only when Initial returns 0. If Initial returns 3, the task
                    // yields 3 and stage2State is logged as -1.
                    if (stage1State == 0)
                    {
                        stage2State = await SmartCameraHelper.Start();
                        return stage2State;
                    }

                    return stage1State;
                }
                catch (HsaClientException ex)
                {
                    BgLoggingHelper.Log($"HResult: {ex.HResult} - {ex}", LoggingLevel.Error);
                    SmartCamHSAConnectionBrokenHandler();
                    return -1;
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"InitSmartCameraSDK: {ex}", LoggingLevel.Error);
                    return -1;
                }
            });
            // Blocks the constructing thread, and so GetInstance, until start-up finishes. Every
            // exception is caught inside the lambda, so Wait returns normally with -1 on failure.
            initialization.Wait();
            BgLoggingHelper.Log($"init smart camera SDK stage1State: {stage1State}", LoggingLevel.Info);
            BgLoggingHelper.Log($"init smart camera SDK stage2State: {stage2State}", LoggingLevel.Info);
        }

        private static TigerLakeCameraModel _instance = null;

        /// <summary>
        /// The Synchronized attribute on a static method locks on the type, so concurrent first
        /// calls cannot build two instances or subscribe the handler twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static TigerLakeCameraModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new TigerLakeCameraModel();
                // Subscribed only in the same branch that creates the instance, so the static
                // handler is attached once per process.
                ShutterDoorObserver.ShutterDoorEveneHandler += ShutterDoorEventHandler;
            }
            return _instance;
        }

        /// <summary>
        /// The handler is async void, so the event raiser does not wait for the power-saving call
        /// or the message send to finish.
        /// </summary>
        protected static async void ShutterDoorEventHandler(object sender, ShutterDoorStatus status)
        {
            BgLoggingHelper.Log($"ShutterDoorEventHandler, {status}", LoggingLevel.Info);
            if (status == ShutterDoorStatus.Open)
            {
                // Opening the door uses the Try variant of the human-presence setter. Closing it
                // uses SetHumanPresence, shown below.
                await SmartCameraPowerSavingHelper.TrySetHumanPresence(false);
                if (_connection != null)
                {
                    // Tells the connected app the door state as an encrypted command, with "True"
                    // for open. Nothing is sent when no connection is set.
                    var operation = _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.CameraShutterDoorChangedRequest", bool.TrueString, _publicKey));
                    operation.Completed += (e, s) =>
                    {
                        {
                            return;
                        }
                    };
                }
            }
            else if (status == ShutterDoorStatus.Close)
            {
                await SmartCameraPowerSavingHelper.SetHumanPresence(false);
                if (_connection != null)
                {
                    var operation = _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.CameraShutterDoorChangedRequest", bool.FalseString, _publicKey));
                    operation.Completed += (e, s) =>
                    {
                        {
                            return;
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Static lock shared by every ICSS enable or disable, so one Reset/WaitLog cycle on the
        /// listener never overlaps another.
        /// </summary>
        private static readonly object _icssActionLock = new object();

        public async Task SetCameraFeature(CameraFeatureSettings settings)
        {
            // Feature names not listed here, such as BackgroundBlur, fall through the switch with
            // no action.
            switch (settings.featureName)
            {
                case CameraFeatures.AdaptiveDimming:
                case CameraFeatures.WakeOnApproach:
                case CameraFeatures.WalkAwayLock:
                    SetIcssFeature(settings);
                    break;
                case CameraFeatures.BeautyMode:
                case CameraFeatures.AutoFrameAdjustment:
                case CameraFeatures.LightingCorrection:
                    IpuHelper.SetIpuFeature(settings);
                    break;
                case CameraFeatures.ShoulderSurfingEnhancedEventNotify:
                    await ShoulderSurfingFeatureHelper.SetShoulderSurfingEventNotify(settings.isOn, CpuGen.TGL);
                    break;
                case CameraFeatures.SmartPowerSaving:
                    await SmartCameraPowerSavingHelper.TrySetHumanPresence(settings.isOn);
                    break;
                case CameraFeatures.SensorHubSettings:
                    await SmartCameraPowerSavingHelper.TrySetContextSensingServiceStatus(settings.isOn);
                    break;
            }
        }

        private void SetIcssFeature(CameraFeatureSettings settings)
        {
            try
            {
                // Built on each call. A feature name without an entry only skips the action and
                // does not throw.
                Dictionary<CameraFeatures, FeatureType> selector = new Dictionary<CameraFeatures, FeatureType>()
                {
                    {CameraFeatures.AdaptiveDimming, FeatureType.ADAPTIVE_DIMMING},
                    {CameraFeatures.WakeOnApproach, FeatureType.WAKE},
                    {CameraFeatures.WalkAwayLock, FeatureType.LOCK},
                };

                // The Enable or Disable choice is fixed before the lock is taken, so only the call
                // itself runs inside it.
                var action = settings.isOn ? new Action<FeatureType>(s => _client.Enable(s)) : new Action<FeatureType>(s => _client.Disable(s));

                if (selector.ContainsKey(settings.featureName))
                {
                    BgLoggingHelper.Log($"{settings.featureName},{settings.isOn}", LoggingLevel.Info);
                    lock (_icssActionLock)
                    {
                        _hupListener.Reset();
                        try
                        {
                            action.Invoke(selector[settings.featureName]);
                        }
                        finally
                        {
                            // The wait of up to 2000 runs in finally, so the lock is held through
                            // it even when Enable or Disable throws. That exception then reaches
                            // the outer catch and is logged.
                            _hupListener.WaitLog(2000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"SetIcssFeature got exception {ex}", LoggingLevel.Error);
            }
        }

        public async Task RecoverAllSettings()
        {
            BgLoggingHelper.Log("RecoverAllCameraSettings start", LoggingLevel.Info);
            try
            {
                var storageInfo = SmartCameraStorageDataHelper.GetStorageInfo();
                // Custom triggers are allowed again and saved before any feature is re-applied.
                // LogoutOrLockOrSuspend clears this flag.
                storageInfo.AllowCustomTrigger = true;
                SmartCameraStorageDataHelper.SetStorageInfo(storageInfo);
                // Human presence and context sensing are switched off first. The power-saving
                // features are not restored from storage here.
                await SmartCameraPowerSavingHelper.TrySetHumanPresence(false);
                await SmartCameraPowerSavingHelper.TrySetContextSensingServiceStatus(false);
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.AdaptiveDimming, isOn = storageInfo.IsAdaptiveDimmingOn });
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.WalkAwayLock, isOn = storageInfo.IsWalkAwayLockOn });
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.WakeOnApproach, isOn = storageInfo.IsWakeOnApproachOn });
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.AutoFrameAdjustment, isOn = storageInfo.IsAutoFrameOn });
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.LightingCorrection, isOn = storageInfo.IsLightingCorrectionOn });
                // Only beauty mode gets a strength restored from storage. The other IPU features
                // send a null strength, which becomes level 0.
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.BeautyMode, isOn = storageInfo.IsBeautyModeOn, effectStrength = (EffectStrength)storageInfo.BeautyModeEffectForTGL });
                await SmartCameraHelper.SetScreenDistanceNotify(storageInfo.IsScreenDistanceReminderOn);
                // The reminder is enabled only when recording is also on. Record false with
                // reminder true sends false, false.
                await SmartCameraHelper.SetScreenTimeNotify(storageInfo.IsScreenTimeRecordOn, storageInfo.IsScreenTimeRecordOn && storageInfo.IsScreenTimeReminderOn);
                await SmartCameraHelper.SetScreenTimeClock(storageInfo.ScreenTimeClock);
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.ShoulderSurfingEnhancedEventNotify, isOn = storageInfo.IsShoulderSurfingOn });
                BgLoggingHelper.Log("RecoverAllCameraSettings end", LoggingLevel.Info);
            }
            catch (HsaClientException ex)
            {
                BgLoggingHelper.Log($"HResult: {ex.HResult} - {ex}", LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"RecoverAllSettings: {ex}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Start runs before RecoverAllSettings, which handles its own exceptions. Here only an
        /// HsaClientException thrown by Start is caught, and anything else propagates to the
        /// caller.
        /// </summary>
        public async Task LogonOrUnlockResume()
        {
            try
            {
                await SmartCameraHelper.Start();
                await RecoverAllSettings();
            }
            catch (HsaClientException ex)
            {
                BgLoggingHelper.Log($"HResult: {ex.HResult} - {ex}", LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
        }

        public async Task LogoutOrLockOrSuspend()
        {
            try
            {
                var storageInfo = SmartCameraStorageDataHelper.GetStorageInfo();
                // The flag is cleared and saved before time is saved and the SDK stops. The
                // matching resume path sets it back to true.
                storageInfo.AllowCustomTrigger = false;
                SmartCameraStorageDataHelper.SetStorageInfo(storageInfo);
                await SmartCameraHelper.SaveAccumulatedTime();
                // Shoulder surfing is the only feature switched off explicitly before Stop.
                // Non-HSA exceptions from these calls propagate to the caller.
                await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.ShoulderSurfingEnhancedEventNotify, isOn = false });
                await SmartCameraHelper.Stop();
            }
            catch (HsaClientException ex)
            {
                BgLoggingHelper.Log($"HResult: {ex.HResult} - {ex}", LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
        }

        private void SmartCamHSAConnectionBrokenHandler()
        {
            // Closes the RPC link, then publishes IcssChanged so observers of CrossModulesObserver
            // can react to the broken connection.
            SmartCameraHelper.CloseRPCConnection();
            _crossModulesobserver.Publish(CrossModulesObserver.CrossModulesObserverEvent.IcssChanged);
        }
    }
}
