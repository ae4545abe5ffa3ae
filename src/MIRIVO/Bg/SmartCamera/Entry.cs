/*
 * Runs as a background app service that keeps a smart-camera model in step with session and
 * display state, and handles the shoulder-surfing snooze and turn-off actions sent from the sys
 * pipe. The constructor picks the camera model from the device platform, then hooks handlers onto
 * the app service connection, the sys pipe and display-state changes, and may schedule a promotion
 * toast. Every handler that touches the camera model, the stored camera data or _featureSuspend
 * first takes the static semaphore, so these calls run one at a time. _featureSuspend records
 * whether the model is currently resumed, so repeated resume or suspend events call the model only
 * on a real transition. A snooze turns enhanced notification off and starts a one-shot timer that
 * turns it back on after the stored number of minutes, but only if the feature is still on by
 * then.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonHelper.HighlightByNotification;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Bg.CommonLib.CommonWinRT;
using MIRIVO.Bg.CommonLib.DisplayStateHelper;
using MIRIVO.Bg.SmartCamera.Model;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.AppData.HighlightRecord;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonLib.TALTETRA;
using MIRIVO.Cross.CommonLib.Notification;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SmartCamera;
using MIRIVO.Cross.SmartCamera.Enums;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Threading;
using System.Timers;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;

namespace MIRIVO.Bg.SmartCamera
{
    public class Entry : BaseEntry, IBackgroundAppService
    {
        // Create a semaphore with an initial count of 1.
        private static readonly SemaphoreSlim _locker = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Chosen once in the constructor from the platform type and used by every session, display
        /// and snooze handler.
        /// </summary>
        private readonly ICameraModel _cameraModel;
        /// <summary>
        /// Assigned only when the promotion checks in the constructor all pass; otherwise it stays
        /// null.
        /// </summary>
        private readonly HighlightByNotificationHelper _highlightNotification;
        private readonly ResourceLoader resLoader = new ResourceLoader();

        /// <summary>
        /// One-shot snooze timer created by SetToastNotificationTimer and torn down by
        /// CancelSnoozeTimer; null means no snooze is pending.
        /// </summary>
        private System.Timers.Timer _snoozeTimer;

        /// <summary>
        /// Handler for the promotion timer: it cancels that timer first, then checks again whether
        /// the feature should still be promoted, so a change between scheduling and firing stops
        /// the toast.
        /// </summary>
        private void NotificationTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _highlightNotification.Cancel(NotificationTimerElapsed);

                if (!HighlightRecordHelper.ShouldTheFeatureBePromoted(FeatureName.IdShoulderSurfing))
                {
                    return;
                }

                BgLoggingHelper.Log("smart camera NotificationTimerElapsed trigger notification", LoggingLevel.Verbose);

                var promoteMsgString = resLoader.GetStringForUri(new Uri("ms-appx:///MirivoBackgroundTask/Resources/LaunchApp"));
                var activeImmediatelyString = resLoader.GetStringForUri(new Uri("ms-appx:///MirivoBackgroundTask/Resources/DontShowAgain"));
                var promotionImageFullName = resLoader.GetStringForUri(new Uri(HighlightByNotificationHelper.GetNotificationContextUrl(FeatureName.IdShoulderSurfing)));
                // The toast expires one hour after it is built and is placed in the
                // PromoteCameraShoulder group; its text and image name come from the app resource
                // strings loaded just above.
                ToastNotificationHelper.Create2ButtonToastNotification(ToastNotificationLaunchId.CameraShoulderSurfing, promotionImageFullName, promoteMsgString, activeImmediatelyString, ToastNotificationCommands.ActiveFeatureWhenUserClickDontShowAgain, ToastNotificationCommands.FeatureNotificationShownAndActionButtonClicked, ToastActivationType.Foreground, ToastActivationType.Background, DateTime.Now.AddHours(1), ToastNotificationGroupName.PromoteCameraShoulder);
            }
            catch (Exception exception)
            {
                BgLoggingHelper.Log(string.Format("{0}", exception), LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Starts true, so the model counts as suspended until a logon, unlock or active display
        /// resumes it; every handler flips the flag only after the model call returns, so if that
        /// call throws, the flag keeps its old value and the next event tries again.
        /// </summary>
        private bool _featureSuspend = true;

        /// <summary>
        /// Any exception in the steps below is logged and swallowed, and the steps after the
        /// failing one are skipped.
        /// </summary>
        public Entry(object initObj): base(initObj)
        {
            try
            {
                BgLoggingHelper.Log("MIRIVO.Bg.SmartCamera loading", LoggingLevel.Info);
                _connection.AddCloseConnectionHandler(ConnectionCloseHandler);
                _connection.AddRequestHandler(ReceivedRequestHandler);
                // Device SSID gives the platform, the platform gives the camera model type, and
                // the factory builds the model on the base class's connection and public key.
                var platform = GetPlatformHelper.SsidToPlatform(GetDeviceFeatureHelper.Ssid);
                var cameraModelType = PlatformToCameraModelHelper.GetCameraModelType(platform);
                _cameraModel = CameraModelFactory.Factory(cameraModelType, _connection, _publicKey);
                SysPipeClientBackgroundApp.OnConnected += SysPipeClientBackgroundApp_OnConnected;
                SysPipeClientBackgroundApp.OnCommandReceived += SysPipeClientBackgroundApp_OnCommandReceived;
                // All three checks must pass; because of short-circuiting, the promotion helpers
                // are not called on other platforms.
                if (IsPromotionPlatform() && HighlightRecordHelper.ShouldTheFeatureBePromoted(FeatureName.IdShoulderSurfing) && HighlightByNotificationHelper.AbleToPromoteByNotification(FeatureName.IdShoulderSurfing))
                {
                    BgLoggingHelper.Log("MIRIVO.Bg.SmartCamera.Entry set a HighlightByNotificationHelper", LoggingLevel.Debug);
                    _highlightNotification = new HighlightByNotificationHelper();
                    _highlightNotification.SetToastNotificationTimer(NotificationTimerElapsed);
                }

                var cameraData = SmartCameraStorageDataHelper.GetStorageInfo();
                // Read-modify-write of the stored camera data that sets AllowCustomTrigger to true
                // on every load.
                cameraData.AllowCustomTrigger = true;
                SmartCameraStorageDataHelper.SetStorageInfo(cameraData);
                // Initial runs before the subscription on the next line.
                DisplayStateHelper.Initial();
                DisplayStateHelper.DisplayStateChangedEvent += DisplayStateChangedEvent;
                BgLoggingHelper.Log("MIRIVO.Bg.SmartCamera loaded", LoggingLevel.Info);
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log(string.Format("{0}", e), LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Works out the platform again from the SSID on every call; true only for Frozone, Houston
        /// and Mordor.
        /// </summary>
        private bool IsPromotionPlatform()
        {
            var platform = GetPlatformHelper.SsidToPlatform(GetDeviceFeatureHelper.Ssid);
            return platform == Platform.Frozone || platform == Platform.Houston || platform == Platform.Mordor;
        }

        /// <summary>
        /// Active resumes the model if it is suspended and Idle suspends it if it is running; any
        /// other display state does nothing. Because this is async void, each branch catches its
        /// own exceptions.
        /// </summary>
        private async void DisplayStateChangedEvent(object sender, DisplayState e)
        {
            if (e == DisplayState.Active)
            {
                // asynchronously wait to enter the Semaphore. If no-one has been granted access to the Semaphore, code execution will proceed, otherwise this thread waits here until the semaphore is released 
                try
                {
                    await _locker.WaitAsync();
                    BgLoggingHelper.Log(string.Format("DisplayStateChangedEvent {0} start", e), LoggingLevel.Info);
                    // If UserUnlock or UserLogon has already resumed the model, this branch only
                    // logs "Bypass".
                    if (_featureSuspend)
                    {
                        await _cameraModel.LogonOrUnlockResume();
                        _featureSuspend = false;
                    }
                    else
                    {
                        BgLoggingHelper.Log("Bypass", LoggingLevel.Info);
                    }

                    BgLoggingHelper.Log(string.Format("DisplayStateChangedEvent {0} end", e), LoggingLevel.Info);
                }
                catch (Exception exception)
                {
                    BgLoggingHelper.Log(string.Format("{0}", exception), LoggingLevel.Error);
                }
                finally
                {
                    _locker.Release();
                }
            }
            else if (e == DisplayState.Idle)
            {
                // asynchronously wait to enter the Semaphore. If no-one has been granted access to the Semaphore, code execution will proceed, otherwise this thread waits here until the semaphore is released 
                try
                {
                    await _locker.WaitAsync();
                    BgLoggingHelper.Log(string.Format("DisplayStateChangedEvent {0} start", e), LoggingLevel.Info);
                    // Mirror of the Active branch: the model is suspended only if it is currently
                    // running.
                    if (!_featureSuspend)
                    {
                        await _cameraModel.LogoutOrLockOrSuspend();
                        _featureSuspend = true;
                    }
                    else
                    {
                        BgLoggingHelper.Log("Bypass", LoggingLevel.Info);
                    }

                    BgLoggingHelper.Log(string.Format("DisplayStateChangedEvent {0} end", e), LoggingLevel.Info);
                }
                catch (Exception exception)
                {
                    BgLoggingHelper.Log(string.Format("{0}", exception), LoggingLevel.Error);
                }
                finally
                {
                    _locker.Release();
                }
            }

        }

        /// <summary>
        /// Acts only on ShoulderSurfingNotificationAction whose ContentType is bool, which guards
        /// the cast of Content further down; other commands are only logged.
        /// </summary>
        private async void SysPipeClientBackgroundApp_OnCommandReceived(object sender, CommandEventArgs e)
        {
            BgLoggingHelper.Log($"MIRIVO.Bg.SmartCamera receives command'{e.Command}' from sys, ContentType'{e.ContentType}', Content'{e.Content}'", LoggingLevel.Info);
            if (e.Command == Command.ShoulderSurfingNotificationAction && e.ContentType == typeof(bool))
            {
                // asynchronously wait to enter the Semaphore. If no-one has been granted access to the Semaphore, code execution will proceed, otherwise this thread waits here until the semaphore is released 
                try
                {
                    await _locker.WaitAsync();
                    var cameraData = SmartCameraStorageDataHelper.GetStorageInfo();
                    // With the AlwaysShowPrivacyPanel reminder effect, the privacy-panel helper
                    // runs before enhanced notification is turned off.
                    if (cameraData.ShoulderSurfingReminderEffect ==
                    MIRIVO.Cross.SmartCamera.ShoulderSurfingReminderEffect.AlwaysShowPrivacyPanel)
                    {
                        ShoulderSurfingFeatureHelper.PrivacyPanelWorksWhenSSOut();
                    }

                    // Both outcomes turn enhanced event notification off first: true means snooze,
                    // so the timer turns it back on later, and false means turn the feature off.
                    await _cameraModel.SetCameraFeature(new CameraFeatureSettings
                    {
                        featureName = CameraFeatures.ShoulderSurfingEnhancedEventNotify,
                        isOn = false
                    });
                    if ((bool)e.Content)
                    {
                        // Cancelling first disposes any pending timer, so the next call builds a
                        // fresh one with the full interval; without it, the call would only add
                        // another handler to the running timer and would not restart its
                        // countdown.
                        CancelSnoozeTimer(SnoozeTimerElapsed);
                        SetToastNotificationTimer(SnoozeTimerElapsed);
                        BgLoggingHelper.Log("collect event IdShoulderSurfing, snooze start", LoggingLevel.Info);
                        // Telemetry for the snooze choice: category CameraPrivacy, type
                        // FunctionUsage, name Snooze, with the values "1" and "snooze".
                        TaltetraHelper.CollectEvent(DataClassBuilder.BuildData(
                            TaltetraEventCategoryFieldOptions.CameraPrivacy,
                            TaltetraEventTypeFieldOptions.FunctionUsage,
                            TaltetraEventNameFieldOptions.Snooze,
                            "1",
                            "snooze"));
                        BgLoggingHelper.Log("collect event IdShoulderSurfing ended", LoggingLevel.Info);
                    }
                    else
                    {
                        // Snooze is off ,set isShoulderSurfingOn to false , Cancel snooze and the notification
                        cameraData.IsShoulderSurfingOn = false;
                        // The flag is saved as false while the lock is still held, so a snooze
                        // timer that fires now waits in SnoozeTimerElapsed, then reads false and
                        // leaves the feature off.
                        SmartCameraStorageDataHelper.SetStorageInfo(cameraData);
                        CancelSnoozeTimer(SnoozeTimerElapsed);
                        // Tells the app side over the app service connection that the feature is
                        // off; the command and its content "False" are encrypted with _publicKey.
                        await _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.ShoudlerSurfingOff", false.ToString(), _publicKey));
                        BgLoggingHelper.Log("collect event IdShoulderSurfing, turn_off start", LoggingLevel.Info);
                        TaltetraHelper.CollectEvent(DataClassBuilder.BuildData(
                            TaltetraEventCategoryFieldOptions.CameraPrivacy,
                            TaltetraEventTypeFieldOptions.FunctionUsage,
                            TaltetraEventNameFieldOptions.Snooze,
                            "1",
                            "turn_off"));
                        BgLoggingHelper.Log("collect event IdShoulderSurfing ended", LoggingLevel.Info);
                    }
                }
                catch (Exception exc)
                {
                    BgLoggingHelper.Log(string.Format("{0}", exc), LoggingLevel.Error);
                }
                finally
                {
                    _locker.Release();
                }
            }
        }

        /// <summary>
        /// Each time the pipe connects, sends the current UI culture name, for example "en-US", to
        /// the sys side; a failure is logged by its message only.
        /// </summary>
        private void SysPipeClientBackgroundApp_OnConnected(object sender, EventArgs e)
        {
            try
            {
                BgLoggingHelper.Log("SysPipeClientBackgroundApp_OnConnected()", LoggingLevel.Info);
                var currentCulture = CultureInfo.CurrentUICulture.Name;
                BgLoggingHelper.Log("SetCulture to sys as " + currentCulture, LoggingLevel.Info);
                SysPipeClientBackgroundApp.SendToServer(Command.SetCulture, currentCulture);
            }
            catch (Exception e1)
            {
                BgLoggingHelper.Log("MIRIVO.Bg.SmartCamera.SysPipeClientBackgroundApp_OnConnected error " + e1.Message, LoggingLevel.Error);
            }
        }

        /// <summary>
        /// The interval is the stored snooze time in minutes times 60000, e.g. 5 minutes gives
        /// 300000 ms; AutoReset false makes the timer fire once. If a timer already exists, this
        /// only adds the handler: the stored time is not applied to it and its countdown is not
        /// restarted. The Timer constructor throws ArgumentException for an interval of zero or
        /// less.
        /// </summary>
        public void SetToastNotificationTimer(ElapsedEventHandler delegateFunc)
        {
            var cameraData = SmartCameraStorageDataHelper.GetStorageInfo();
            var intervalTime = cameraData.ShoulderSurfingSnoozeTime * 60 * 1000;  // minutes turns into milliseconds
            if (_snoozeTimer == null)
            {
                _snoozeTimer = new System.Timers.Timer(intervalTime);
                _snoozeTimer.Elapsed += delegateFunc;
                _snoozeTimer.AutoReset = false;
                _snoozeTimer.Enabled = true;
            }
            else
            {
                _snoozeTimer.Elapsed += delegateFunc;
            }
        }
        /// <summary>
        /// Runs on a timer thread and takes the shared lock, then rereads the stored flag, so the
        /// feature comes back only if the user has not turned it off during the snooze. The timer
        /// object is not disposed here; it stays until the next CancelSnoozeTimer.
        /// </summary>
        private async void SnoozeTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                await _locker.WaitAsync();
                var isShoulderSurfingOn = SmartCameraStorageDataHelper.GetStorageInfo().IsShoulderSurfingOn;
                if (isShoulderSurfingOn)
                {
                    await _cameraModel.SetCameraFeature(new CameraFeatureSettings
                    {
                        featureName = CameraFeatures.ShoulderSurfingEnhancedEventNotify,
                        isOn = isShoulderSurfingOn
                    });
                }
            }
            catch (Exception exception)
            {
                BgLoggingHelper.Log(string.Format("{0}", exception), LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }
        /// <summary>
        /// Stops, unhooks, disposes and clears the timer; when no timer exists it does nothing.
        /// Setting the field to null is what lets the next SetToastNotificationTimer build a new
        /// timer.
        /// </summary>
        public void CancelSnoozeTimer(ElapsedEventHandler delegateFunc)
        {
            if (_snoozeTimer != null)
            {
                _snoozeTimer.Stop();
                _snoozeTimer.Elapsed -= delegateFunc;
                _snoozeTimer.Dispose();
                _snoozeTimer = null;
            }
        }
        /// <summary>
        /// Decrypts the request with _privateKey into a key/value pair, where the key is the
        /// command name and the value its content. Only SetCameraFeatureRequest acts: its JSON
        /// content becomes a CameraFeatureSettings passed to the model. The test command and
        /// unknown commands are ignored, and no response is sent back.
        /// </summary>
        public async void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            try
            {
                // asynchronously wait to enter the Semaphore. If no-one has been granted access to the Semaphore, code execution will proceed, otherwise this thread waits here until the semaphore is released 
                await _locker.WaitAsync();
                var decryptedString = CryptographyHelper.DecryptCommand(args.Request.Message, _privateKey);
                var command = decryptedString.Key;
                var content = decryptedString.Value;
                switch (command)
                {
                    case "CameraFeature.SetCameraFeatureRequest":
                        BgLoggingHelper.Log("SetCameraFeature Start", LoggingLevel.Info);
                        CameraFeatureSettings cameraUpdate = JsonConvert.DeserializeObject<CameraFeatureSettings>(content);
                        await _cameraModel.SetCameraFeature(cameraUpdate);
                        BgLoggingHelper.Log("SetCameraFeature End", LoggingLevel.Info);
                        break;
                    case "CameraFeature.ShoulderSurfingEventReceivedTest":
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log("ReceivedRequestHandler error " + e.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }

        /// <summary>
        /// Only records the status in the base-class field; nothing is released here.
        /// </summary>
        public void ConnectionCloseHandler(AppServiceConnectionStatus status)
        {
            _connectionStatus = status;
        }

        /// <summary>
        /// Suspends the model on termination if it is running, with the same lock, flag check and
        /// model call as UserLock and UserLogout.
        /// </summary>
        public override async void Terminated()
        {
            try
            {
                await _locker.WaitAsync();
                if (!_featureSuspend)
                {
                    await _cameraModel.LogoutOrLockOrSuspend();
                    _featureSuspend = true;
                }
            }
            catch(Exception e)
            {
                BgLoggingHelper.Log("ConnectionCloseHandler exception " + e.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }

        /// <summary>
        /// Lock suspends a running model; an already suspended one is left alone.
        /// </summary>
        public override async void UserLock()
        {
            try
            {
                await _locker.WaitAsync();
                if (!_featureSuspend)
                {
                    await _cameraModel.LogoutOrLockOrSuspend();
                    _featureSuspend = true;
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log("UserLock exception " + e.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }

        /// <summary>
        /// Unlock resumes a suspended model, the same path as an Active display state.
        /// </summary>
        public override async void UserUnlock()
        {
            try
            {
                await _locker.WaitAsync();
                if (_featureSuspend)
                {
                    await _cameraModel.LogonOrUnlockResume();
                    _featureSuspend = false;
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log("UserUnlock exception " + e.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }

        /// <summary>
        /// Logon resumes the model in the same way as unlock; if an unlock or active display has
        /// already resumed it, nothing happens.
        /// </summary>
        public override async void UserLogon()
        {
            try
            {
                await _locker.WaitAsync();
                if (_featureSuspend)
                {
                    await _cameraModel.LogonOrUnlockResume();
                    _featureSuspend = false;
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log("UserLogon exception " + e.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }

        /// <summary>
        /// Logout suspends a running model, the same as lock and an Idle display state.
        /// </summary>
        public override async void UserLogout()
        {
            try
            {
                await _locker.WaitAsync();
                if (!_featureSuspend)
                {
                    await _cameraModel.LogoutOrLockOrSuspend();
                    _featureSuspend = true;
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log("UserLogout exception " + e.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }
    }
}
