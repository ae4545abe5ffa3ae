/*
 * A camera model built on the Alder Lake model that routes feature requests to the camera SDK, the
 * power-saving and presence helpers, the IPU helper and the background helper. GetInstance creates
 * one shared instance and subscribes a shutter-door handler and a notebook-shape handler once.
 * RecoverAllSettings, also reached through LogonOrUnlockResume, pushes the stored settings back to
 * the hardware in a fixed order. SetCameraFeature applies single changes by feature name. Failures
 * in the recovery sequence and in the shape handler are logged rather than thrown, and an
 * HsaClientException also triggers the connection-broken handler.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SmartCamera;
using MIRIVO.Cross.SmartCamera.Enums;
using MIRIVO.Cross.SystemControl.Edna;
using Ixvevo.Bridge.Client.Exceptions;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public class SmartCamera23C2Model : AlderLakeCameraModel, ICameraModel
    {
        #region singleton

        private static SmartCamera23C2Model _instance;

        /// <summary>
        /// The event handlers are attached only when the instance is first created, so repeated
        /// calls never subscribe them twice. The check runs under the method's lock, so concurrent
        /// first calls create one instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static SmartCamera23C2Model GetInstance()
        {
            if (_instance == null)
            {
                _instance = new SmartCamera23C2Model();
                ShutterDoorObserver.ShutterDoorEveneHandler += ShutterDoorEventHandler;
                NotebookShapeObserver.ShapeChangedEventHandler += NotebookShapeChangedEventHandler;
            }

            return _instance;
        }

        #endregion

        /// <summary>
        /// Forwards the new shape over the app-service connection as an encrypted
        /// CameraFeature.NoteBookShapeChangedRequest carrying the shape as JSON. With no connection
        /// set, the change is only logged. The send is not awaited, and the empty Completed handler
        /// ignores the result status.
        /// </summary>
        private static void NotebookShapeChangedEventHandler(object sender, NotebookShape e)
        {
            try
            {
                BgLoggingHelper.Log(string.Format("NotebookShapeChangedEventHandler => {0}", e), LoggingLevel.Info);

                if (_connection != null)
                {
                    var operation = _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.NoteBookShapeChangedRequest", Newtonsoft.Json.JsonConvert.SerializeObject(e), _publicKey));
                    operation.Completed += (op, status) => { };
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("NotebookShapeChangedEventHandler exception " + ex.Message, LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Any exception that escapes recovery is logged at Info level and not rethrown.
        /// </summary>
        public async Task LogonOrUnlockResume()
        {
            try
            {
                await RecoverAllSettings();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Info);
            }
        }

        /// <summary>
        /// The stored info is saved again with AllowCustomTrigger set to true before anything else,
        /// even when the rest is skipped. Hardware is only touched when
        /// ReviewM1SupposedToBeStartedOrStopped returns true. In that case M1 and human presence
        /// are set to false first, and the stored SDK settings follow in order.
        /// </summary>
        public async Task RecoverAllSettings()
        {
            BgLoggingHelper.Log("RecoverAllCameraSettings start", LoggingLevel.Info);

            try
            {
                var info = SmartCameraStorageDataHelper.GetStorageInfo();

                info.AllowCustomTrigger = true;
                SmartCameraStorageDataHelper.SetStorageInfo(info);
                
                if (SmartCameraPowerSavingHelper.ReviewM1SupposedToBeStartedOrStopped())
                {
                    await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(false);

                    var shutterDoorStatus = await ShutterDoorObserver.GetStatus();

                    // With the shutter status Close, the Try variant is used for human presence.
                    // Any other status goes through the plain setter.
                    if (shutterDoorStatus == ShutterDoorStatus.Close)
                        await SmartCameraPowerSavingHelper.TrySetHumanPresence(false);
                    else
                        await SmartCameraPowerSavingHelper.SetHumanPresence(false);

                    // Wake-on-approach has its own try, so a failure there still lets the later
                    // settings run.
                    try
                    {
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetWoaOnOff(info.IsWakeOnApproachOn);
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log(string.Format("recover icst got exception {0}", ex), LoggingLevel.Error);
                    }

                    try
                    {
                        // Daylight-saving failures are caught here so the screen settings below
                        // still run.
                        try
                        {
                            // Removing the handler before adding it keeps exactly one subscription
                            // however many times recovery runs.
                            Microsoft.Win32.SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
                            Microsoft.Win32.SystemEvents.TimeChanged += SystemEvents_TimeChanged;
                            bool isDaylightSaving = DateTime.Now.IsDaylightSavingTime();
                            await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetDaylightSaving(isDaylightSaving);
                            BgLoggingHelper.Log(string.Format("RecoverAllSettings set daylight saving as {0}", isDaylightSaving), LoggingLevel.Info);
                        }
                        catch (HsaClientException hsaException)
                        {
                            BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", hsaException.HResult, hsaException), LoggingLevel.Error);
                            SmartCamHSAConnectionBrokenHandler();
                        }
                        catch (Exception ex)
                        {
                            BgLoggingHelper.Log(string.Format("SystemEvents_TimeChanged got exception {0}", ex), LoggingLevel.Warning);
                        }

                        // An exception from any of these four calls skips the gesture and
                        // shoulder-surfing steps and goes to the outer catches.
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenDistance(info.ScreenDistanceMm);
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenDistanceFullNotify(info.IsScreenDistanceReminderOn);
                        // Reminders are sent as on only when recording is on too. For example,
                        // recording off and reminder on sends false, false.
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenTimeNotify(info.IsScreenTimeRecordOn, (info.IsScreenTimeRecordOn && info.IsScreenTimeReminderOn));
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenTimeClock(info.ScreenTimeClock);

                        // Wait blocks until the task ends, so an exception arrives wrapped in
                        // AggregateException and reaches the general catch, not the
                        // HsaClientException one. In SetCameraFeature the GestureMute case waits 2
                        // seconds and then starts SetGestureFeature without waiting for it. Wait
                        // therefore covers the delay but not the gesture call itself.
                        Task.Run(async () =>
                        {
                            // Throws KeyNotFoundException if the stored dictionary has no
                            // GestureMute entry. That skips the shoulder-surfing step too.
                            await SetCameraFeature(new CameraFeatureSettings { featureName = CameraFeatures.GestureMute, isOn = info.GestureEnablingStatus[CameraFeatures.GestureMute] });
                        }).Wait();

                        Task.Run(async () =>
                        {
                            await ShoulderSurfingFeatureHelper.SetShoulderSurfingEventNotify(info.IsShoulderSurfingOn, CpuGen.AlderLake);
                        }).Wait();
                    }
                    catch (HsaClientException hsaException)
                    {
                        BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", hsaException.HResult, hsaException), LoggingLevel.Error);
                        SmartCamHSAConnectionBrokenHandler();
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log(string.Format("recover altek got exception {0}", ex), LoggingLevel.Error);
                    }
                }

                BgLoggingHelper.Log("RecoverAllCameraSettings end", LoggingLevel.Info);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("RecoverAllSettings: {0}", ex), LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Applies one change by feature name. Names not listed here fall through and do nothing.
        /// </summary>
        public async Task SetCameraFeature(CameraFeatureSettings settings)
        {
            switch (settings.featureName)
            {
                case CameraFeatures.AdaptiveDimming:
                case CameraFeatures.WalkAwayLock:
                    SetIcstFeature(settings);
                    break;
                
                case CameraFeatures.WakeOnApproach:
                    // Wake-on-approach sets both the ICST feature and the SDK switch. The SDK call
                    // is skipped if SetIcstFeature throws.
                    try
                    {
                        SetIcstFeature(settings);
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetWoaOnOff(settings.isOn);
                    }
                    catch (HsaClientException hsaException)
                    {
                        BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", hsaException.HResult, hsaException), LoggingLevel.Error);
                        SmartCamHSAConnectionBrokenHandler();
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log(string.Format("SetWoaOnOff got exception {0}", ex), LoggingLevel.Error);
                    }
                    break;
                
                case CameraFeatures.ShoulderSurfingEnhancedEventNotify:
                    await ShoulderSurfingFeatureHelper.SetShoulderSurfingEventNotify(settings.isOn, CpuGen.AlderLake);
                    break;

                case CameraFeatures.PresenceSensorApi:
                    await SmartCameraPowerSavingHelper.TrySetHumanPresence(settings.isOn);
                    break;

                case CameraFeatures.PresenceSensorTurnOnOff:
                    await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(settings.isOn);
                    break;

                case CameraFeatures.AirGesturePauseResume:
                case CameraFeatures.AirGestureNextPrevious:
                case CameraFeatures.GestureMute:
                case CameraFeatures.AirGestureAutoFrame:
                    // After a 2-second wait, SetGestureFeature is started on the thread pool. This
                    // method returns without waiting for it, so its result or failure is not seen
                    // here.
                    await Task.Delay(2000);
                    Task.Run(async () => await SetGestureFeature(settings.featureName, settings.isOn));
                    break;

                case CameraFeatures.BackgroundReplacement:
                    // A BackgroundReplacement request with no conceal settings, or with a mode other
                    // than blur or replacement, does nothing.
                    if (settings.bgConcealSettings != null)
                    {
                        switch (settings.bgConcealSettings.bgConcealMode)
                        {
                            case BackgroundConcealmentMode.BackgroundBlur:
                                // The name is changed to BackgroundBlur before the IPU call, since
                                // blur goes to IpuHelper as a feature of its own.
                                settings.featureName = CameraFeatures.BackgroundBlur;
                                IpuHelper.SetIpuFeature(settings);
                                break;
                            case BackgroundConcealmentMode.BackgroundReplacement:
                                BackgroundReplaceHelper.SetBackgroundReplacement(settings);
                                break;
                        }
                    }
                    break;

                case CameraFeatures.ExternalMonitorSupportAdaptiveDimming:
                case CameraFeatures.ExternalMonitorSupportWalkAwayLock:
                case CameraFeatures.ExternalMonitorSupportWakeOnApproach:
                case CameraFeatures.WALTimeToDim:
                case CameraFeatures.ADLTimeToDim:
                case CameraFeatures.WALTimeToLock:
                    // These six names share the advanced ICST path, which is awaited, unlike the
                    // plain SetIcstFeature calls above.
                    await SetIcstFeatureAdvanced(settings);
                    break;
            }
        }
    }
}
