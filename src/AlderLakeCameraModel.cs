/*
 * Runs a single smart camera model that sets up the camera SDK in three stages and sends each
 * camera feature setting to the component that handles it: the ICST client, the IPU helper, the
 * shoulder surfing helper, the power-saving helper or the SDK gesture notify call. Settings are
 * read from and written back to one stored object through SmartCameraStorageDataHelper.
 * RecoverAllSettings restores them on logon or unlock. LogoutOrLockOrSuspend turns notifications
 * and the presence sensor off. Gesture events from the SDK are turned into simulated key presses
 * for the foreground app, and the gesture notify is registered again after each event. Any call
 * that finds the HSA connection broken closes the RPC link and publishes that to other modules.
 */
using MIRIVO.Bg.SmartCamera.Model.Vkey;
using MIRIVO.Bg.CommonLib;
using Intel.Cst.Client;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.SmartCamera.Model;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.SmartCamera;
using MIRIVO.Cross.SmartCamera.Enums;
using Microsoft.CSharp.RuntimeBinder;
using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Client;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.Enums;
using Ixvevo.Bridge.Client.Exceptions;

namespace MIRIVO.Bg.SmartCamera.Model
{
    /// <summary>
    /// Implements both the camera-model and gesture-model interfaces on top of CameraModelBase. The
    /// constructor is protected, so code outside the type hierarchy gets the object only through
    /// GetInstance.
    /// </summary>
    public class AlderLakeCameraModel : CameraModelBase, ICameraModel, IGestureModel
    {
        /// <summary>
        /// Converts stored durations from seconds to the milliseconds sent to ICST. For example, a
        /// stored WALDimTime of 30 is sent as a Time of 30000.
        /// </summary>
        protected const int _secToMs = 1000;
        private const string _applicationFrameHost = "ApplicationFrameHost.exe";
        private const string _partialPhotoTitle = "- Photos";
        /// <summary>
        /// Singleton slot that only GetInstance fills. It stays null until the first call.
        /// </summary>
        private static AlderLakeCameraModel _instance = null;
        /// <summary>
        /// Lets only one SystemEvents_TimeChanged run at a time, so daylight-saving updates from
        /// back-to-back time changes reach the SDK one after another.
        /// </summary>
        private static readonly SemaphoreSlim _timeChangedLocker = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Held around each shutter door reaction, so a Close and an Open arriving close together
        /// run their power-saving calls one after the other, not interleaved.
        /// </summary>
        protected static readonly SemaphoreSlim _locker = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Key shared by the process-name table and the key-sequence table used by the mute
        /// gesture. Declaration order decides the order in which the mute lookup tries apps.
        /// </summary>
        private enum CanMuteApps
        {
            Zoom = 0,
            Teams,
            GoogleMeeting,
            Skype
        }
        /// <summary>
        /// Milliseconds GestureEventHandler waits after a play/pause or mute action before it
        /// registers the gesture notify again.
        /// </summary>
        private const int _pauseResumeResetDelay = 1000;
        /// <summary>
        /// Milliseconds waited after a previous/next action before the gesture notify is registered
        /// again.
        /// </summary>
        private const int _previousNextResetDelay = 1000;
        /// <summary>
        /// Executable names that count as a photo viewer. Left and right gestures send arrow keys
        /// only while one of these is in the foreground.
        /// </summary>
        private static string[] _photoApps = { "PhotosApp.exe", "Microsoft.Photos.exe", "Photos.exe" };
        /// <summary>
        /// Passed to the ICST client when it is created. SetIcstFeature resets it before each
        /// Enable or Disable and waits on it afterwards.
        /// </summary>
        private readonly IcstClientListener _hupListener;
        /// <summary>
        /// Static lock that makes ICST Enable and Disable calls run one at a time. Each call
        /// includes the listener reset and wait, so a call can hold the lock for up to about two
        /// seconds.
        /// </summary>
        private static readonly object _icstActionLock = new object();
        /// <summary>
        /// ICST backend client. Feature on/off goes through Enable or Disable, and external-monitor
        /// support and timing go through SetOption.
        /// </summary>
        private readonly Intel.Cst.Client.ClientBackendLink _client;

        /// <summary>
        /// Backing field for _lazyInputSims. It stays null until a gesture first needs to send
        /// keys.
        /// </summary>
        private static InputSims _inputSims = null;
        /// <summary>
        /// Used only by SmartCamHSAConnectionBrokenHandler, to tell other modules that the smart
        /// camera HSA connection dropped.
        /// </summary>
        private static readonly CrossModulesObserver _crossModulesobserver = CrossModulesObserver.GetInstance();
        /// <summary>
        /// Maps each mute-capable app to its executable names. The mute gesture matches the
        /// foreground executable name against these with exact, case-sensitive string equality.
        /// </summary>
        private static Dictionary<CanMuteApps, string[]> _canMuteAppsSelector = new Dictionary<CanMuteApps, string[]>
        {
            {
                CanMuteApps.Zoom, new string[]
                {
                    "cpthost.exe",
                    "zoom.exe"
                }
            },
            {
                CanMuteApps.Teams, new string[] { "Teams.exe" }
            },
            {
                CanMuteApps.GoogleMeeting, new string[] { "TODO" }
            },
            {
                CanMuteApps.Skype, new string[]
                {
                    "Skype.exe",
                    "SkypeApp.exe",
                    "lync.exe"
                }
            }
        };
        /// <summary>
        /// Creates the key simulator the first time a gesture action needs it and returns the same
        /// object after that. The null check and the assignment are not locked.
        /// </summary>
        private static InputSims _lazyInputSims
        {
            get
            {
                if (_inputSims == null)
                {
                    _inputSims = new InputSims();
                }
                return _inputSims;
            }
        }

        /// <summary>
        /// Backing field for the mute key-sequence table. It is built on first use.
        /// </summary>
        private static Dictionary<CanMuteApps, InputBuilder> _muteExtendkeySelector = null;
        /// <summary>
        /// Builds each app's mute shortcut as key-down events followed by key-ups in reverse order.
        /// For Teams that is Ctrl down, Shift down, M down, then M up, Shift up, Ctrl up, so
        /// modifiers are held while the letter is pressed.
        /// </summary>
        private static Dictionary<CanMuteApps, InputBuilder> _lazyMuteExtendKeySelector
        {
            get
            {
                if (_muteExtendkeySelector == null)
                {
                    _muteExtendkeySelector = new Dictionary<CanMuteApps, InputBuilder>
                    {
                        {
                            CanMuteApps.Zoom, new InputBuilder()
                                .AddKeyDown(VirtualKeyCode.MENU)
                                .AddKeyDown(VirtualKeyCode.VK_A)
                                .AddKeyUp(VirtualKeyCode.VK_A)
                                .AddKeyUp(VirtualKeyCode.MENU)
                        },
                        {
                            CanMuteApps.Teams, new InputBuilder()
                                .AddKeyDown(VirtualKeyCode.CONTROL)
                                .AddKeyDown(VirtualKeyCode.SHIFT)
                                .AddKeyDown(VirtualKeyCode.VK_M)
                                .AddKeyUp(VirtualKeyCode.VK_M)
                                .AddKeyUp(VirtualKeyCode.SHIFT)
                                .AddKeyUp(VirtualKeyCode.CONTROL)
                        },
                        {
                            CanMuteApps.GoogleMeeting, new InputBuilder()
                                .AddKeyDown(VirtualKeyCode.CONTROL)
                                .AddKeyDown(VirtualKeyCode.SHIFT)
                                .AddKeyDown(VirtualKeyCode.VK_5)
                                .AddKeyUp(VirtualKeyCode.VK_5)
                                .AddKeyUp(VirtualKeyCode.SHIFT)
                                .AddKeyUp(VirtualKeyCode.CONTROL)
                        },
                        {
                            CanMuteApps.Skype, new InputBuilder()
                                .AddKeyDown(VirtualKeyCode.CONTROL)
                                .AddKeyDown(VirtualKeyCode.VK_M)
                                .AddKeyUp(VirtualKeyCode.VK_M)
                                .AddKeyUp(VirtualKeyCode.CONTROL)
                        }
                    };
                }
                return _muteExtendkeySelector;
            }
        }

        /// <summary>
        /// Handles the previous/next gesture. It reads the foreground window's executable name and
        /// sends an arrow key only when that name is in _photoApps. For any other foreground app
        /// the gesture does nothing.
        /// </summary>
        private static Action<ulong> _photoViewerGestureAction = id =>
        {
            string forgroundApp = WindowHelper.GetWindowExeName(WindowHelper.GetForegroundWindow());
            BgLoggingHelper.Log($"forgroundApp={forgroundApp}", LoggingLevel.Normal);
            if (_photoApps.Contains(forgroundApp))
            {
                // Gesture id 0x40 sends Right and 0x80 sends Left. The switch has no default, so
                // any other id is dropped silently.
                switch (id)
                {
                    case 0x40UL:
                        _lazyInputSims.SendExtendedKey(VirtualKeyCode.RIGHT);
                        BgLoggingHelper.Log($"send VirtualKeyCode.RIGHT", LoggingLevel.Normal);
                        break;
                    case 0x80UL:
                        _lazyInputSims.SendExtendedKey(VirtualKeyCode.LEFT);
                        BgLoggingHelper.Log($"send VirtualKeyCode.LEFT", LoggingLevel.Normal);
                        break;
                }
            }
        };

        /// <summary>
        /// Sends the media play/pause key whichever app is in the foreground. Exceptions are logged
        /// here, so GestureEventHandler still goes on to register the notify again.
        /// </summary>
        private static Action<ulong> _mediaPausePlayGestureAction = id =>
        {
            try
            {
                _lazyInputSims.SendExtendedKey(VirtualKeyCode.MEDIA_PLAY_PAUSE);
                BgLoggingHelper.Log($"SendExtendedKey: VirtualKeyCode.MEDIA_PLAY_PAUSE", LoggingLevel.Normal);
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"_mediaPausePlayGestureAction: {e}", LoggingLevel.Critical);
            }
        };

        /// <summary>
        /// Handles the mute gesture by looking up which mute-capable app owns the foreground window
        /// and sending that app's shortcut.
        /// </summary>
        private static Action<ulong> _muteGestureAction = id =>
        {
            string forgroundApp = WindowHelper.GetWindowExeName(WindowHelper.GetForegroundWindow());
            // Entries are tried in table order and the first app whose name list contains the
            // foreground executable wins. If no app matches, the loop ends and nothing is sent.
            foreach (KeyValuePair<CanMuteApps, string[]> canMuteApp in _canMuteAppsSelector)
            {
                if (canMuteApp.Value.Contains(forgroundApp))
                {
                    // Returns after the first matching app even when that app has no key sequence,
                    // so a later entry is never tried for the same executable.
                    if (_lazyMuteExtendKeySelector.ContainsKey(canMuteApp.Key))
                    {
                        _lazyInputSims.SendSimulatedInput(_lazyMuteExtendKeySelector[canMuteApp.Key].ToArray());
                    }
                    return;
                }
            }
        };

        /// <summary>
        /// Creates the ICST listener and client, then runs the three SDK setup stages and blocks
        /// until they finish. Because GetInstance is synchronized, other callers of GetInstance
        /// wait through this whole setup.
        /// </summary>
        protected AlderLakeCameraModel()
        {
            _hupListener = new IcstClientListener();
            _client = new ClientBackendLink(_hupListener);
            // -1 marks a stage that was never reached. Each stage runs only if the one before it
            // returned 0.
            int stage1State = -1;
            int stage2State = -1;
            int stage3State = -1;
            // Running the stages with Task.Run means their awaits continue on the thread pool, so
            // the blocking Wait below does not need the calling thread's synchronization context
            // to finish.
            Task<int> initialization = Task.Run(async () =>
            {
                try
                {
                    stage1State = await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.Initial();
                    BgLoggingHelper.Log($"init smart camera SDK stage1State: {stage1State}", LoggingLevel.Normal);
                    if (stage1State == 0)
                    {
                        stage2State = await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.InitGesture();
                    }
                    else
                    {
                        // Stops at the first failing stage and returns its code. For example,
                        // stage 1 returning 5 skips gesture and extended-distance setup and yields
                        // 5.
                        return stage1State;
                    }
                    BgLoggingHelper.Log($"init smart camera SDK stage2State: {stage2State}", LoggingLevel.Normal);
                    if (stage2State == 0)
                    {
                        stage3State = await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.InitialExtendedDistanceFeature();
                    }
                    else
                    {
                        return stage2State;
                    }
                    BgLoggingHelper.Log($"init smart camera SDK stage3State: {stage3State}", LoggingLevel.Normal);

                    return stage3State;
                }
                catch (HsaClientException hsaEx)
                {
                    BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                    SmartCamHSAConnectionBrokenHandler();
                    return -1;
                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log($"InitSmartCameraSDK: {e}", LoggingLevel.Error);
                    return -1;
                }
            });
            // Blocks the constructor until every stage has succeeded or one has stopped the
            // sequence. Exceptions are caught inside the task, so the Wait itself does not rethrow
            // them.
            initialization.Wait();
        }

        /// <summary>
        /// Handles SystemEvents.TimeChanged, which RecoverAllSettings subscribes. It pushes the
        /// current local daylight-saving state to the SDK. Because the method is async void, every
        /// exception is caught here, and the semaphore is always released in finally.
        /// </summary>
        protected async void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            await _timeChangedLocker.WaitAsync();
            try
            {
                bool isDaylightSaving = DateTime.Now.IsDaylightSavingTime();
                await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetDaylightSaving(isDaylightSaving);
                BgLoggingHelper.Log($"SystemEvents_TimeChanged set daylight saving as {isDaylightSaving}", LoggingLevel.Normal);
            }
            catch (HsaClientException hsaEx)
            {
                BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"SystemEvents_TimeChanged got exception {ex}", LoggingLevel.Warning);
            }
            finally
            {
                _timeChangedLocker.Release();
            }
        }

        /// <summary>
        /// Synchronized on a static method locks on the type. Concurrent first calls therefore
        /// create only one instance, and the shutter door handler is subscribed only once, together
        /// with that creation.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static AlderLakeCameraModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new AlderLakeCameraModel();
                ShutterDoorObserver.ShutterDoorEveneHandler += ShutterDoorEventHandler;
            }
            return _instance;
        }

        /// <summary>
        /// Reacts to shutter door changes: it switches presence sensing off through the
        /// power-saving helper and tells the connected app the new shutter state. Because the
        /// method is async void, exceptions are only logged.
        /// </summary>
        protected static async void ShutterDoorEventHandler(object sender, ShutterDoorStatus status)
        {
            try
            {
                BgLoggingHelper.Log($"ShutterDoorEventHandler, {status}", LoggingLevel.Normal);
                // The wait is inside the try, and the finally releases the semaphore.
                await _locker.WaitAsync();
                switch (status)
                {
                    // On Close it uses the Try variants, with M1 first and then human presence,
                    // and reports True to the app.
                    case ShutterDoorStatus.Close:
                        await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(false);
                        await SmartCameraPowerSavingHelper.TrySetHumanPresence(false);
                        if (_connection != null)
                        {
                            // The message is encrypted with _publicKey and sent without being
                            // awaited. The empty Completed handler means the send result is never
                            // checked. Nothing is sent while there is no connection.
                            _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.CameraShutterDoorChangedRequest", bool.TrueString, _publicKey)).Completed += (e, s) =>
                            {
                            };
                        }
                        break;
                    // On Open it uses the non-Try variants in the reverse order, human presence
                    // first and then M1, and reports False to the app.
                    case ShutterDoorStatus.Open:
                        await SmartCameraPowerSavingHelper.SetHumanPresence(false);
                        await SmartCameraPowerSavingHelper.SetM1StartOrStop(false);
                        if (_connection != null)
                        {
                            _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.CameraShutterDoorChangedRequest", bool.FalseString, _publicKey)).Completed += (e, s) =>
                            {
                            };
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"ShutterDoorEventHandler exception " + ex.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }

        /// <summary>
        /// Restores every stored setting after logon or unlock. Any exception that escapes
        /// RecoverAllSettings is logged and not rethrown.
        /// </summary>
        public async Task LogonOrUnlockResume()
        {
            try
            {
                await RecoverAllSettings();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Normal);
            }
        }

        /// <summary>
        /// Prepares the camera for lock, logout or suspend: saves accumulated screen time, blocks
        /// custom triggers, silences gestures, turns off shoulder surfing notify, and stops
        /// presence sensing.
        /// </summary>
        public async Task LogoutOrLockOrSuspend()
        {
            try
            {
                BgLoggingHelper.Log("LogoutOrLockOrSuspend  start", LoggingLevel.Normal);
                await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SaveAccumulatedTime();
                var storageInfo = SmartCameraStorageDataHelper.GetStorageInfo();
                // Custom triggers are blocked while the user is locked or logged out, and this is
                // persisted before the camera is shut down.
                storageInfo.AllowCustomTrigger = false;
                SmartCameraStorageDataHelper.SetStorageInfo(storageInfo);
                // A mask of 0 with no callback turns off all gesture notifications while locked,
                // without changing the stored gesture switches.
                var result = await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetGestureEnablingNotify(0, null);
                // Only the ConnectionBroken service error is acted on. Other failing statuses from
                // the gesture notify call are ignored, and the steps after this one still run.
                if (ErrorParser.ServiceApplicationErrorCode(result.Status) ==
                    (ulong)SmartCameraErrors.ConnectionBroken)
                {
                    BgLoggingHelper.Log($"SetShoulderSurfingEnhancedNotify: HSA error - " + SmartCameraErrors.ErrorMessages[ErrorParser.ServiceApplicationErrorCode(result.Status)], LoggingLevel.Error);
                    SmartCamHSAConnectionBrokenHandler();
                }

                // Shoulder surfing notify is switched off through the usual feature path. The
                // stored IsShoulderSurfingOn flag is left as it is, so RecoverAllSettings can
                // switch it back on.
                await SetCameraFeature(new CameraFeatureSettings
                {
                    featureName = CameraFeatures.ShoulderSurfingEnhancedEventNotify,
                    isOn = false
                });

                // Human presence stays on when wake-on-approach is enabled, so presence sensing is
                // still available while locked. M1 is switched off in either case.
                if (!storageInfo.IsWakeOnApproachOn)
                {
                    await SmartCameraPowerSavingHelper.SetHumanPresence(false);
                }
                await SmartCameraPowerSavingHelper.SetM1StartOrStop(false);
                BgLoggingHelper.Log("LogoutOrLockOrSuspend  end", LoggingLevel.Normal);
            }
            catch (HsaClientException hsaEx)
            {
                BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Normal);
            }
        }

        /// <summary>
        /// Turns the stored settings back into live device state after logon or unlock. Each group
        /// has its own try, so a failure in one group does not stop the groups after it.
        /// </summary>
        public async Task RecoverAllSettings()
        {
            BgLoggingHelper.Log("RecoverAllCameraSettings start", LoggingLevel.Normal);

            try
            {
                var storageInfo = SmartCameraStorageDataHelper.GetStorageInfo();
                // Counterpart of LogoutOrLockOrSuspend: custom triggers are allowed again and this
                // is saved before any device call.
                storageInfo.AllowCustomTrigger = true;
                SmartCameraStorageDataHelper.SetStorageInfo(storageInfo);

                #region all IPU & ADL parameters should be set before camera on
                // IPU features are applied first. If one call throws, the remaining IPU calls in
                // this block are skipped and the exception is logged.
                try
                {
                    await SetCameraFeature(new CameraFeatureSettings
                    {
                        featureName = CameraFeatures.AutoFrameAdjustment,
                        isOn = storageInfo.IsAutoFrameOn
                    });
                    
                    await SetCameraFeature(new CameraFeatureSettings
                    {
                        featureName = CameraFeatures.LightingCorrection,
                        isOn = storageInfo.IsLightingCorrectionOn
                    });

                    await SetCameraFeature(new CameraFeatureSettings
                    {
                        featureName = CameraFeatures.BeautyMode,
                        isOn = storageInfo.IsBeautyModeOn,
                        effectStrength = storageInfo.BeautyModeEffectForADL
                    });
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"recover IPU got exception {ex}", LoggingLevel.Error);
                }
                #endregion

                // Everything below, including ICST, daylight saving, screen distance, gestures and
                // shoulder surfing, is restored only when the power-saving helper reports this
                // check as true. Otherwise recovery ends after the IPU features.
                if (SmartCameraPowerSavingHelper.ReviewM1SupposedToBeStartedOrStopped())
                {
                    await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(false);

                    // The current shutter state chooses between the Try and non-Try human-presence
                    // calls. With the shutter closed, the Try variant is used, matching
                    // ShutterDoorEventHandler's Close path.
                    var shutterDoorStatus = await ShutterDoorObserver.GetStatus();
                    // With the shutter closed, the Try variant is used, matching
                    // ShutterDoorEventHandler's Close path.
                    if (shutterDoorStatus == ShutterDoorStatus.Close)
                    {
                        await SmartCameraPowerSavingHelper.TrySetHumanPresence(false);
                    }
                    else
                    {
                        await SmartCameraPowerSavingHelper.SetHumanPresence(false);
                    }

                    // These ICST settings share one try block, so the first exception skips every
                    // setting after it in this block.
                    try
                    {
                        // send GPIO to turn on/off N9
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.AdaptiveDimming,
                            isOn = storageInfo.IsAdaptiveDimmingOn
                        });

                        // call WAL
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.WalkAwayLock,
                            isOn = storageInfo.IsWalkAwayLockOn
                        });

                        // call WOA
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.WakeOnApproach,
                            isOn = storageInfo.IsWakeOnApproachOn
                        });

                        // Presence sensor always listens to WOA WAL ADL external monitor flag
                        // External moniter flag
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.ExternalMonitorSupportAdaptiveDimming,
                            isOn = storageInfo.AdaptiveDimmingExternalMonitorSupport
                        });

                        // WAL external moniter flag
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.ExternalMonitorSupportWalkAwayLock,
                            isOn = storageInfo.WALExternalMonitorSupport
                        });

                        // WOA external moniter flag
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.ExternalMonitorSupportWakeOnApproach,
                            isOn = storageInfo.WOAExternalMonitorSupport
                        });

                        // PreDimInterval
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.WALTimeToDim,
                            Time = storageInfo.WALDimTime * _secToMs
                        });

                        // DisngagedDimWaitTime
                        await SetCameraFeature(new CameraFeatureSettings
                        {
                            featureName = CameraFeatures.ADLTimeToDim,
                            Time = storageInfo.AdaptiveDimmingDimTime * _secToMs
                        });

                        //time to lock after WAL
                        await SetCameraFeature(new CameraFeatureSettings 
                        { 
                            featureName = CameraFeatures.WALTimeToLock,
                            Time = storageInfo.WALLockTime * _secToMs
                        });
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log($"recover icst got exception {ex}", LoggingLevel.Error);
                    }

                    #region recover all settings after sending GPIO to turn on N9, because N9 is not ready before
                    try
                    {
                        try
                        {
                            // Smart Camera SW doesn’t have time zone information. The Generic sensor driver sets the system time zone.
                            // So if set IPU daylight saving time before set presence sensor driver time zone,
                            // IPU GetStatus may return wrong value which is not aligned with presence sensor driver
                            // Hence there is a small possibility that IPU GetStatus return daylight saving
                            // while presence sensor driver status indicates time to daylight saving
                            SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
                            SystemEvents.TimeChanged += SystemEvents_TimeChanged;
                            bool isDaylightSaving = DateTime.Now.IsDaylightSavingTime();
                            // Sends the current daylight-saving state once here. Later changes
                            // arrive through SystemEvents_TimeChanged.
                            await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetDaylightSaving(isDaylightSaving);
                            BgLoggingHelper.Log($"RecoverAllSettings set daylight saving as {isDaylightSaving}", LoggingLevel.Normal);
                        }
                        catch (HsaClientException hsaEx)
                        {
                            BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                            SmartCamHSAConnectionBrokenHandler();
                        }
                        catch (Exception ex)
                        {
                            BgLoggingHelper.Log($"SystemEvents_TimeChanged got exception {ex}", LoggingLevel.Warning);
                        }

                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenDistance(storageInfo.ScreenDistanceMm);

                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenDistanceFullNotify(storageInfo.IsScreenDistanceReminderOn);

                        // The screen time reminder is sent as on only when screen time recording
                        // is also on. Recording off with the reminder on sends (false, false).
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenTimeNotify(storageInfo.IsScreenTimeRecordOn,
                            storageInfo.IsScreenTimeRecordOn && storageInfo.IsScreenTimeReminderOn);

                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetScreenTimeClock(storageInfo.ScreenTimeClock);

                        
                        // Blocks this thread until the call returns. For GestureMute,
                        // SetCameraFeature waits two seconds and then starts SetGestureFeature
                        // without awaiting it, so only the delay is covered by this Wait. The
                        // indexer throws if the stored dictionary has no GestureMute entry, and
                        // the catch below logs that.
                        Task.Run(async () =>
                        {
                            await SetCameraFeature(new CameraFeatureSettings
                            {
                                featureName = CameraFeatures.GestureMute,
                                isOn = storageInfo.GestureEnablingStatus[CameraFeatures.GestureMute]
                            });
                        }).Wait();

                        // Runs the shoulder surfing call on the thread pool and blocks until it
                        // completes. An exception from inside the task comes out of Wait wrapped
                        // in an AggregateException, so it is caught by the general catch.
                        Task.Run(async () =>
                        {
                            // Presence sensor always listens to shoulder surfing event notify flag
                            await ShoulderSurfingFeatureHelper.SetShoulderSurfingEventNotify(storageInfo.IsShoulderSurfingOn, CpuGen.AlderLake);
                        }).Wait();

                    }
                    catch (HsaClientException hsaEx)
                    {
                        BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                        SmartCamHSAConnectionBrokenHandler();
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log($"recover altek got exception {ex}", LoggingLevel.Error);
                    }
                    #endregion                
                }
                BgLoggingHelper.Log("RecoverAllCameraSettings end", LoggingLevel.Normal);
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"RecoverAllSettings: {e}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Routes one setting to the component that handles its feature. Feature names that no case
        /// lists are ignored without logging.
        /// </summary>
        public async Task SetCameraFeature(CameraFeatureSettings settings)
        {
            switch (settings.featureName)
            {
                // ADL and walk-away lock go through SetIcstFeature synchronously, so this
                // await-free branch can block for up to two seconds on the ICST listener.
                case CameraFeatures.AdaptiveDimming:
                case CameraFeatures.WalkAwayLock:
                    SetIcstFeature(settings);
                    break;
                // Wake-on-approach is set both in ICST and through the SDK. SetIcstFeature logs
                // its own exceptions, so SetWoaOnOff still runs after an ICST failure.
                case CameraFeatures.WakeOnApproach:
                    try
                    {
                        SetIcstFeature(settings);
                        await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetWoaOnOff(settings.isOn);
                    }
                    catch (HsaClientException hsaEx)
                    {
                        BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                        SmartCamHSAConnectionBrokenHandler();
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log($"SetWoaOnOff got exception {ex}", LoggingLevel.Error);
                    }
                    break;

                case CameraFeatures.BeautyMode:
                case CameraFeatures.AutoFrameAdjustment:
                case CameraFeatures.LightingCorrection:
                case CameraFeatures.FramingHDR:
                    IpuHelper.SetIpuFeature(settings);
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
                // Waits two seconds and then starts SetGestureFeature on the thread pool without
                // awaiting it. SetCameraFeature therefore returns before the stored switch and the
                // notify mask are updated.
                case CameraFeatures.AirGesturePauseResume:
                case CameraFeatures.AirGestureNextPrevious:
                case CameraFeatures.AirGestureAutoFrame:
                case CameraFeatures.GestureMute:
                    await Task.Delay(2000);
                    Task.Run(async () => { await SetGestureFeature(settings.featureName, settings.isOn); });
                    break;
                case CameraFeatures.BackgroundReplacement:
                    // When bgConcealSettings is null, nothing is applied.
                    if (null != settings.bgConcealSettings)
                    {
                        switch (settings.bgConcealSettings.bgConcealMode)
                        {
                            case BackgroundConcealmentMode.BackgroundBlur:
                                // Blur is sent to the IPU under the BackgroundBlur feature name.
                                // This changes featureName on the caller's own settings object.
                                settings.featureName = CameraFeatures.BackgroundBlur;
                                IpuHelper.SetIpuFeature(settings);
                                break;
                            case BackgroundConcealmentMode.BackgroundReplacement:
                                BackgroundReplaceHelper.SetBackgroundReplacement(settings);
                                break;
                        }
                    }
                    break;
                // External-monitor flags and the dim and lock timings all go through
                // SetIcstFeatureAdvanced.
                case CameraFeatures.ExternalMonitorSupportAdaptiveDimming:
                case CameraFeatures.ExternalMonitorSupportWalkAwayLock:
                case CameraFeatures.ExternalMonitorSupportWakeOnApproach:
                case CameraFeatures.WALTimeToDim:
                case CameraFeatures.ADLTimeToDim:
                case CameraFeatures.WALTimeToLock:
                    await SetIcstFeatureAdvanced(settings);
                    break;

                default: break;
            }
        }

        /// <summary>
        /// Turns one on/off setting into an ICST Enable or Disable call. Features missing from the
        /// local map, and every exception, end with nothing applied and at most a log entry, so
        /// callers never see a failure.
        /// </summary>
        protected void SetIcstFeature(CameraFeatureSettings settings)
        {
            try
            {
                var featureDict = new Dictionary<CameraFeatures, FeatureType> {
                    {CameraFeatures.AdaptiveDimming , FeatureType.Adl},
                    {CameraFeatures.WakeOnApproach , FeatureType.Woa},
                    {CameraFeatures.WalkAwayLock , FeatureType.Wpt},
                };
                // The delegate is chosen before the map lookup. For example, isOn false with
                // WalkAwayLock leads to _client.Disable(Wpt).
                Action<FeatureType> action = (settings.isOn) ? s => _client.Enable(s) : s => _client.Disable(s);
                if (featureDict.ContainsKey(settings.featureName))
                {
                    BgLoggingHelper.Log($"{settings.featureName},{settings.isOn}", LoggingLevel.Normal);
                    lock (_icstActionLock)
                    {
                        // Reset comes before the call and WaitLog comes after it, both under the
                        // lock. This way each wait belongs to one ICST action and not to an
                        // earlier one.
                        _hupListener.Reset();
                        try
                        {
                            action(featureDict[settings.featureName]);
                        }
                        finally
                        {
                            // Being in finally, the wait of up to 2000 ms happens even if Enable
                            // or Disable throws. The exception then reaches the outer catch and is
                            // logged.
                            _hupListener.WaitLog(2000);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Applies ICST options other than on/off: the EnableWithExtMonitor flag for the three
        /// presence features, or one of three timing intervals in milliseconds. Any other feature
        /// name is logged as an error.
        /// </summary>
        protected async Task SetIcstFeatureAdvanced(CameraFeatureSettings settings)
        {
            var featureDict = new Dictionary<CameraFeatures, FeatureType>
            {
                {CameraFeatures.ExternalMonitorSupportAdaptiveDimming, FeatureType.Adl},
                {CameraFeatures.ExternalMonitorSupportWalkAwayLock, FeatureType.Wpt},
                {CameraFeatures.ExternalMonitorSupportWakeOnApproach, FeatureType.Woa},
            };
            if (featureDict.ContainsKey(settings.featureName))
            {
                try
                {
                    BgLoggingHelper.Log($"set ICST {settings.featureName} ExternalMonitor and EnableWithExtMonitor {settings.isOn} start", LoggingLevel.Normal);
                    await _client.SetOption(featureDict[settings.featureName], FeatureProperty.EnableWithExtMonitor, settings.isOn);
                    BgLoggingHelper.Log($"set ICST {settings.featureName} ExternalMonitor and EnableWithExtMonitor {settings.isOn} end", LoggingLevel.Normal);
                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log($"set ICST {settings.featureName} ExternalMonitor and EnableWithExtMonitor {settings.isOn} exception {e.ToString()}", LoggingLevel.Warning);
                }
            }
            // PreDimInterval
            else if (settings.featureName == CameraFeatures.WALTimeToDim)
            {
                // A Time of 0 or less is skipped without a log entry.
                if (settings.Time > 0)
                {
                    try
                    {
                        BgLoggingHelper.Log($"set ICST WalTimeToDim PreDimInterval={settings.Time} start", LoggingLevel.Normal);
                        await _client.SetOption(FeatureType.Wpt, FeatureProperty.PreDimInterval, settings.Time);
                        BgLoggingHelper.Log($"set ICST WalTimeToDim PreDimInterval={settings.Time} end", LoggingLevel.Normal);
                    }
                    catch (Exception e)
                    {
                        BgLoggingHelper.Log($"set ICST WalTimeToDim PreDimInterval={settings.Time} exception {e.ToString()}", LoggingLevel.Normal);
                    }
                }
            }

            // DisngagedDimWaitTime & NotPresentDimWaitTime
            else if (settings.featureName == CameraFeatures.ADLTimeToDim)
            {
                if (settings.Time > 0)
                {
                    try
                    {
                        BgLoggingHelper.Log($"set ICST AdTimeToDim DisengagedDimWaitTime and NotPresentDimWaitTime={settings.Time} start", LoggingLevel.Normal);
                        // Both ADL wait times get the same value. For example, a stored
                        // AdaptiveDimmingDimTime of 60 sends 60000 to each of them.
                        await _client.SetOption(FeatureType.Adl, FeatureProperty.DisengagedDimWaitTime, settings.Time);
                        await _client.SetOption(FeatureType.Adl, FeatureProperty.NotPresentDimWaitTime, settings.Time);
                        BgLoggingHelper.Log($"set ICST AdTimeToDim DisengagedDimWaitTime and NotPresentDimWaitTime={settings.Time} end", LoggingLevel.Normal);
                    }
                    catch (Exception e)
                    {
                        BgLoggingHelper.Log($"set ICST AdTimeToDim DisengagedDimWaitTime and NotPresentDimWaitTime={settings.Time} exception {e.ToString()}", LoggingLevel.Normal);
                    }
                }
            }

            // LockAfterDimInterval
            else if (settings.featureName == CameraFeatures.WALTimeToLock)
            {
                // This branch has no try, so a failing SetOption throws to the caller, while the
                // other branches log their exceptions here.
                if (settings.Time > 0)
                {
                    BgLoggingHelper.Log($"set ICST WalTimeToLockAfterDim LockAfterDimInterval={settings.Time} start", LoggingLevel.Normal);
                    await _client.SetOption(FeatureType.Wpt, FeatureProperty.LockAfterDimInterval, settings.Time);
                    BgLoggingHelper.Log($"set ICST WalTimeToLockAfterDim LockAfterDimInterval={settings.Time} end", LoggingLevel.Normal);
                }
            }

            else
            {
                BgLoggingHelper.Log($"ICST incorrect parameter setting {settings.featureName}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Saves one gesture switch, then rebuilds the full enable mask from all four stored
        /// switches and registers it with the SDK. The switch is saved even if the registration
        /// fails afterwards.
        /// </summary>
        public async Task SetGestureFeature(CameraFeatures feature, bool onOff)
        {
            try
            {
                var storageInfo = SmartCameraStorageDataHelper.GetStorageInfo();
                // A feature that has no entry in the stored dictionary is only logged. All four
                // gesture keys must be present, or an indexer in the mask calculation throws and
                // the general catch logs it.
                if (storageInfo.GestureEnablingStatus.ContainsKey(feature))
                {
                    storageInfo.GestureEnablingStatus[feature] = onOff;
                    SmartCameraStorageDataHelper.SetStorageInfo(storageInfo);

                    // For example, pause/resume and mute on with the others off gives 0x11 | 0x200
                    // = 0x211.
                    ulong gestureEnableBitMask = CaculateGestureParm(
                        storageInfo.GestureEnablingStatus[CameraFeatures.AirGesturePauseResume],
                        storageInfo.GestureEnablingStatus[CameraFeatures.AirGestureNextPrevious],
                        storageInfo.GestureEnablingStatus[CameraFeatures.AirGestureAutoFrame],
                        storageInfo.GestureEnablingStatus[CameraFeatures.GestureMute]);

                    BgLoggingHelper.Log($"SetGestureEnablingNotify  {gestureEnableBitMask}", LoggingLevel.Normal);
                    // A nonzero mask registers GestureEventHandler as the callback. A zero mask
                    // registers no callback, which stops gesture notifications.
                    if (gestureEnableBitMask != 0)
                    {
                        var result = await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetGestureEnablingNotify(gestureEnableBitMask, GestureEventHandler);
                        if (ErrorParser.ServiceApplicationErrorCode(result.Status) == (ulong)SmartCameraErrors.ConnectionBroken)
                        {
                            BgLoggingHelper.Log($"SetGestureFeature: HSA error - " + SmartCameraErrors.ErrorMessages[ErrorParser.ServiceApplicationErrorCode(result.Status)], LoggingLevel.Error);
                            SmartCamHSAConnectionBrokenHandler();
                        }
                    }
                    else
                    {
                        var result = await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetGestureEnablingNotify(gestureEnableBitMask, null);
                        if (ErrorParser.ServiceApplicationErrorCode(result.Status) == (ulong)SmartCameraErrors.ConnectionBroken)
                        {
                            BgLoggingHelper.Log($"SetGestureFeature: HSA error - " + SmartCameraErrors.ErrorMessages[ErrorParser.ServiceApplicationErrorCode(result.Status)], LoggingLevel.Error);
                            SmartCamHSAConnectionBrokenHandler();
                        }
                    }
                }
                else
                {
                    BgLoggingHelper.Log($"SetGestureFeature no feature in dictionary  {feature}", LoggingLevel.Critical);
                }
            }
            catch (HsaClientException hsaEx)
            {
                BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"SetGestureFeature got exception: {ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// Callback for SDK gesture events. It parses the event id, runs the matching action, waits
        /// its reset delay, then registers the notify again using the current stored mask.
        /// </summary>
        private static async void GestureEventHandler(string parm)
        {
            UInt64 iParm = 0;

            // An id that does not parse skips the action, but the notify is still registered again
            // below.
            if (UInt64.TryParse(parm, out iParm))
            {
                try
                {
                    BgLoggingHelper.Log($"Gesture event: {iParm}", LoggingLevel.Normal);

                    switch (iParm)
                    {
                        // play/pause
                        case 0x01UL:
                        // 0x01 and 0x10 both mean play/pause. Together they make up the 0x11 bits
                        // that CaculateGestureParm enables for pause/resume.
                        case 0x10UL:
                            _mediaPausePlayGestureAction(iParm);
                            await Task.Delay(_pauseResumeResetDelay);
                            break;
                        // prev/next
                        case 0x40UL: 
                        // 0x40 and 0x80 are the previous/next ids, matching the 0xC0 bits enabled
                        // for next/previous.
                        case 0x80UL:
                            _photoViewerGestureAction(iParm);
                            await Task.Delay(_previousNextResetDelay);
                            break;
                        // 0x200 is the mute id. Auto frame's 0x100 bit has no case here, so such
                        // events fall through to default and are only logged.
                        case 0x200UL:
                            _muteGestureAction(iParm);
                            await Task.Delay(_pauseResumeResetDelay);
                            break;

                        default:
                            BgLoggingHelper.Log($"Gesture event  case unknown: {iParm}", LoggingLevel.Normal);
                            break;
                    }

                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log($"_gestureActionsSelector: {e}", LoggingLevel.Critical);
                }
            }

            // The mask is rebuilt from storage instead of reused, so switches changed while the
            // event was handled take effect now. The indexers throw before the try if a gesture
            // key is missing, and because this method is async void, that exception is not caught
            // here.
            var storageInfo = SmartCameraStorageDataHelper.GetStorageInfo();
            ulong gestureEnableBitMask = CaculateGestureParm(
                storageInfo.GestureEnablingStatus[CameraFeatures.AirGesturePauseResume],
                storageInfo.GestureEnablingStatus[CameraFeatures.AirGestureNextPrevious],
                storageInfo.GestureEnablingStatus[CameraFeatures.AirGestureAutoFrame],
                storageInfo.GestureEnablingStatus[CameraFeatures.GestureMute]);
            try
            {
                // GestureEventHandler is passed again as the callback, so this handler keeps
                // itself registered after every event.
                var result = await Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.SetGestureEnablingNotify(gestureEnableBitMask, GestureEventHandler);
                if (ErrorParser.ServiceApplicationErrorCode(result.Status) == (ulong)SmartCameraErrors.ConnectionBroken)
                {
                    BgLoggingHelper.Log($"SetShoulderSurfingEnhancedNotify: HSA error - " + SmartCameraErrors.ErrorMessages[ErrorParser.ServiceApplicationErrorCode(result.Status)], LoggingLevel.Error);
                    SmartCamHSAConnectionBrokenHandler();
                }
            }
            catch (HsaClientException hsaEx)
            {
                BgLoggingHelper.Log($"HResult: {hsaEx.HResult} - {hsaEx}", LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"GestureEventHandler got exception: {ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// ORs one fixed bit group per enabled gesture: pause/resume 0x11, next/previous 0xC0, auto
        /// frame 0x100 and mute 0x200. All on gives 0x3D1 and all off gives 0, which callers treat
        /// as notifications off.
        /// </summary>
        private static ulong CaculateGestureParm(
            bool pauseResumeEnabled, 
            bool nextPreviousEnabled, 
            bool autoFrameEnabled,
            bool gestureMuteEnabled)
        {
            var features = new ulong[]
            {
                pauseResumeEnabled ? 0x11UL: 0,
                nextPreviousEnabled ? 0xC0UL : 0,
                autoFrameEnabled ? 0x100UL : 0,
                gestureMuteEnabled ? 0x200UL : 0
            };
            ulong gestureEnableBitMask = 0;
            foreach (var item in features)
            {
                gestureEnableBitMask |= item;
            }

            return gestureEnableBitMask;
        }

        /// <summary>
        /// Closes the SDK RPC connection and publishes the broken-connection event so other modules
        /// can react. Every HSA failure path in this class ends here.
        /// </summary>
        protected static void SmartCamHSAConnectionBrokenHandler()
        {
            Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.SmartCameraHelper.CloseRPCConnection();
            _crossModulesobserver.Publish(CrossModulesObserver.CrossModulesObserverEvent.SmartCamHSAConnectionBroken);
        }

    }
}
