/*
 * Checks each job of the module end to end. Every test calls Host.Load, which discards earlier
 * Entries and settings. The test then acts as the app, the system service, the display or a
 * sensor. It waits with Host.Eventually for what the job should produce: recorded calls, IPU or
 * user32 last calls, events-file lines or app messages. Tests that change shared static state
 * (environment variables, static handler lists, the HSA link) put it back in a finally block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Ixvevo.Bridge.Client;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.CommonLib.CommonWinRT;
using MIRIVO.Bg.SmartCamera.Model;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.SmartCamera;
using MIRIVO.Cross.SystemControl.Edna;
using Newtonsoft.Json;
using Windows.ApplicationModel.AppService;
using Windows.Devices.Sensors;
using Windows.Graphics.Display;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test for each job of the module, through Entry as the host loads it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_PicksTheCameraModelOfTheMachineAndArmsThePromotion()
        {
            Assert.IsType<TigerLakeCameraModel>(Host.Field<ICameraModel>(Host.Load(Host.TigerLake), "_cameraModel"));
            Assert.IsType<AlderLakeCameraModel>(Host.Field<ICameraModel>(Host.Load(Host.AlderLake), "_cameraModel"));
            Assert.IsType<IpuOnlyCameraModel>(Host.Field<ICameraModel>(Host.Load(Host.Mtl), "_cameraModel"));
            // An SSID none of the models knows leaves _cameraModel null rather than failing the
            // load.
            Assert.Null(Host.Field<ICameraModel>(Host.Load("0000"), "_cameraModel"));
            var entry = Host.Load(Host.Alc2370);
            Assert.IsType<SmartCamera23C2Model>(Host.Field<ICameraModel>(entry, "_cameraModel"));
            // Only the Alc2370 machine is checked for the promotion: a highlight notification
            // exists, and Load has stored AllowCustomTrigger as true.
            Assert.NotNull(Host.Field<object>(entry, "_highlightNotification"));
            Assert.True(SmartCameraStorageDataHelper.GetStorageInfo().AllowCustomTrigger);
        }

        [Fact]
        public void AppRequest_IsDecryptedAndAppliedByTheModel()
        {
            Host.Load(Host.Mtl);
            // The IPU feature is set once directly before the app's request is sent.
            IpuHelper.SetIpuFeature(new CameraFeatureSettings { featureName = CameraFeatures.BeautyMode });
            Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.BeautyMode, isOn = true, effectStrength = EffectStrength.High });
            // BeautyMode with isOn true and EffectStrength.High is expected to reach the library
            // as feature 6, on 1, level 3.
            Host.Eventually(() => Host.IpuLastCall() == "IpuLib TuneIpu feature 6, on 1, level 3");
        }

        [Fact]
        public void Resume_RestoresEveryStoredSetting()
        {
            // Walk-away lock on, adaptive dimming left off, screen-time reminder on and clock 42:
            // each should come back on logon.
            var entry = Host.Load(Host.TigerLake, new SmartCameraStorageData { IsWalkAwayLockOn = true, IsScreenTimeReminderOn = true, ScreenTimeClock = 42 });
            var mark = Host.Mark();
            ((IBackgroundAppService)entry).UserLogon();
            // The test waits for this call as the last restore call it checks, so the calls
            // asserted below must be recorded by then.
            Host.Eventually(() => Host.CallsSince(mark).Contains("SmartCameraHelper.SetShoulderSurfingNotify(False)"));
            var calls = Host.CallsSince(mark);
            Assert.Contains("ContextSensingClient.Enable(LOCK)", calls);
            Assert.Contains("ContextSensingClient.Disable(ADAPTIVE_DIMMING)", calls);
            // The screen-time notify call is still expected with False and False even though
            // IsScreenTimeReminderOn is true.
            Assert.Contains("SmartCameraHelper.SetScreenTimeNotify(False, False)", calls);
            Assert.Contains("SmartCameraHelper.SetScreenTimeClock(42)", calls);
        }

        [Fact]
        public void Suspend_SavesTheScreenTimeAndStopsGesturesShoulderSurfingPresenceAndM1()
        {
            var entry = Host.Load(Host.AlderLake, new SmartCameraStorageData { IsShoulderSurfingOn = true });
            Host.LogOn(entry);
            var mark = Host.Mark();
            // Locking after a logon suspends once. The assertion below fixes both the set and the
            // order of the five suspend calls.
            entry.UserLock();
            Host.Eventually(() => Host.IsSuspended(entry));
            Assert.Equal(new[]
            {
                "SmartCameraHelper.SaveAccumulatedTime()",
                "SmartCameraHelper.SetGestureEnablingNotify(0x0, no callback)",
                "SmartCameraHelper.SetShoulderSurfingEnhancedNotify(False)",
                "SmartCameraHelper.SetHumanPresenceOnOff(False)",
                "SmartCameraHelper.Stop()"
            }, Host.CallsSince(mark));
            // Suspending withdraws the custom trigger that loading granted.
            Assert.False(SmartCameraStorageDataHelper.GetStorageInfo().AllowCustomTrigger);
        }

        [Fact]
        public void Display_OnResumesAndOffSuspends()
        {
            var entry = Host.Load(Host.TigerLake);
            var mark = Host.Mark();
            // Display on resumes and display off suspends, each seen through the suspend flag. M1
            // is started and stopped exactly once across the pair.
            DisplayPower.SetStatus(DisplayStatus.On);
            Host.Eventually(() => !Host.IsSuspended(entry));
            DisplayPower.SetStatus(DisplayStatus.Off);
            Host.Eventually(() => Host.IsSuspended(entry));
            Assert.Equal(1, Host.Count(mark, "SmartCameraHelper.Start()"));
            Assert.Equal(1, Host.Count(mark, "SmartCameraHelper.Stop()"));
        }

        [Fact]
        public void ShoulderSurfingSnooze_TurnsDetectionOffUntilTheSnoozeTimerFires()
        {
            var entry = Host.Load(Host.AlderLake, new SmartCameraStorageData { IsShoulderSurfingOn = true });
            var mark = Host.Mark();
            Host.SendShoulderSurfingAction(true);
            // The snooze action is written to the events file as a JSON line whose Detail is
            // "snooze".
            Host.Eventually(() => File.Exists(Host.EventsPath) && File.ReadAllText(Host.EventsPath).Contains("\"Detail\":\"snooze\""));
            Assert.Contains("SmartCameraHelper.SetShoulderSurfingEnhancedNotify(False)", Host.CallsSince(mark));
            // Cutting the interval to 100 ms makes the snooze timer fire within the wait below.
            // Detection should then be turned back on.
            Host.Field<System.Timers.Timer>(entry, "_snoozeTimer").Interval = 100;
            Host.Eventually(() => Host.CallsSince(mark).Contains("SmartCameraHelper.SetShoulderSurfingEnhancedNotify(True)"));

            // While a gesture request holds the lock, the timer's call waits for it, and an action
            // that meets damaged settings leaves the lock with its holder.
            var first = Host.Field<System.Timers.Timer>(entry, "_snoozeTimer");
            Host.SendShoulderSurfingAction(true);
            // A second snooze gives a new timer object, so the wait compares references with the
            // earlier one.
            Host.Eventually(() => Host.Field<System.Timers.Timer>(entry, "_snoozeTimer") is System.Timers.Timer timer && timer != first);
            Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.GestureMute, isOn = true });
            // The gesture request must be seen holding the lock before the timer is shortened.
            // Otherwise the timer could run before the holder takes it.
            Host.Eventually(() => Host.EntryLock.CurrentCount == 0);
            var held = Host.Mark();
            Host.Field<System.Timers.Timer>(entry, "_snoozeTimer").Interval = 100;
            Host.Settle();
            // During the 500 ms settle the timer's work is blocked behind the gesture request.
            // Only after the lock is released does detection come back on.
            Assert.DoesNotContain("SmartCameraHelper.SetShoulderSurfingEnhancedNotify(True)", Host.CallsSince(held));
            Host.Eventually(() => Host.CallsSince(held).Contains("SmartCameraHelper.SetShoulderSurfingEnhancedNotify(True)"));
            Host.Eventually(() => Host.EntryLock.CurrentCount == 1);
            Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.GestureMute, isOn = false });
            Host.Eventually(() => Host.EntryLock.CurrentCount == 0);
            // A truncated JSON file makes the settings unreadable for the next action.
            File.WriteAllText(Path.Combine(Host.DataFolder, "MIRIVO", "SmartCamera.json"), "{\"IsShoulderSurfingOn\": tr");
            Host.SendShoulderSurfingAction(true);
            Host.Settle();
            // Still 0 after the action fails: the failing action has not released the lock the
            // gesture request holds. It is freed only when that request finishes.
            Assert.Equal(0, Host.EntryLock.CurrentCount);
            Host.Eventually(() => Host.EntryLock.CurrentCount == 1);
            Host.Settle();
        }

        [Fact]
        public void ShoulderSurfingTurnOff_StoresItOffTellsTheAppAndShowsThePrivacyPanel()
        {
            // AlwaysShowPrivacyPanel is what makes turning detection off also ask the system
            // service to show the privacy panel.
            Host.Load(Host.AlderLake, new SmartCameraStorageData { IsShoulderSurfingOn = true, ShoulderSurfingReminderEffect = ShoulderSurfingReminderEffect.AlwaysShowPrivacyPanel });
            var mark = Host.Mark();
            Host.SendShoulderSurfingAction(false);
            Host.Eventually(() => File.Exists(Host.EventsPath) && File.ReadAllText(Host.EventsPath).Contains("\"Detail\":\"turn_off\""));
            // The command name is compared as it stands, including its spelling; the content is
            // the new state, "False".
            Assert.True(Host.AppGot("CameraFeature.ShoudlerSurfingOff", "False"));
            // Turning off is stored as well, not only applied.
            Assert.False(SmartCameraStorageDataHelper.GetStorageInfo().IsShoulderSurfingOn);
            var calls = Host.CallsSince(mark);
            Assert.Contains("SmartCameraHelper.SetShoulderSurfingEnhancedNotify(False)", calls);
            Assert.Contains(calls, call => call.StartsWith("System service received {\"Command\":\"PrivacyPanelWorksWhenSSOut\""));
        }

        [Fact]
        public void SysPipe_SendsTheCultureOnEachConnect()
        {
            Host.Load(Host.Mtl);
            var mark = Host.Mark();
            // Dropping the pipe makes the module reconnect; each connect should send SetCulture
            // again.
            Host.SystemService.Disconnect();
            // Built exactly as the module serializes it: the ContentType is the string type's
            // assembly-qualified name, and the Content is the current UI culture name.
            var setCulture = $"System service received {{\"Command\":\"SetCulture\",\"ContentType\":\"{typeof(string).AssemblyQualifiedName}\",\"Content\":\"{CultureInfo.CurrentUICulture.Name}\"}}";
            Host.Eventually(() => Host.CallsSince(mark).Contains(setCulture));
        }

        [Fact]
        public void Promotion_ShowsTheToastWhenItsTimerFires()
        {
            // Shortens the promotion delay to 1 s; finally clears it so later Loads use the
            // default.
            Environment.SetEnvironmentVariable("MIRIVO_PROMOTION_DELAY_SECONDS", "1");
            try
            {
                // The mark is taken before Load because the promotion timer starts during Load.
                var mark = Host.Mark();
                Host.Load(Host.Mtl);
                // The toast must carry its group, both action buttons and the promotion image.
                Host.Eventually(() => Host.CallsSince(mark).Any(call => call.StartsWith("Toast shown, group PromoteCameraShoulder")
                    && call.Contains("content=\"Launch the app\"") && call.Contains("content=\"Don't show again\"") && call.Contains("src=\"ms-appx:///Assets/ShoulderSurfingPromotion.png\"")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIRIVO_PROMOTION_DELAY_SECONDS", null);
            }
        }

        [Fact]
        public void ShutterDoor_TurnsPresenceOffAndTellsTheApp()
        {
            Host.Load(Host.TigerLake);
            var handlers = typeof(ShutterDoorObserver).GetField("ShutterDoorEveneHandler", BindingFlags.NonPublic | BindingFlags.Static);
            var all = (Delegate)handlers.GetValue(null);
            // Keeps only TigerLakeCameraModel's handlers in the static list, so models from other
            // Loads in this process do not react to the door. finally puts the full list back and
            // reopens the door.
            handlers.SetValue(null, Delegate.Combine(all.GetInvocationList().Where(handler => handler.Method.DeclaringType == typeof(TigerLakeCameraModel)).ToArray()));
            try
            {
                var mark = Host.Mark();
                // Closing the shutter should tell the app "False" and turn presence off.
                SmartCameraHelper.SetShutterDoor(false);
                Host.Eventually(() => Host.AppGot("CameraFeature.CameraShutterDoorChangedRequest", "False"));
                Assert.Contains("SmartCameraHelper.SetHumanPresenceOnOff(False)", Host.CallsSince(mark));
            }
            finally
            {
                handlers.SetValue(null, all);
                SmartCameraHelper.SetShutterDoor(true);
            }
        }

        [Fact]
        public void Posture_IsSentToTheApp()
        {
            Host.Load(Host.Alc2370);
            // The posture name "tablet" should reach the app as the JSON of NotebookShape.Tablet.
            PostureSensor.Report("tablet");
            Host.Eventually(() => Host.AppGot("CameraFeature.NoteBookShapeChangedRequest", JsonConvert.SerializeObject(NotebookShape.Tablet)));
        }

        [Fact]
        public void AirGesture_PagesThePhotoViewerInFrontAndRegistersAgain()
        {
            Host.Load(Host.AlderLake);
            // The photo viewer's file name is put in front first, so the gesture has an app to
            // page.
            Host.PutAppInFront("Microsoft.Photos.exe");
            var mark = Host.Mark();
            Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.AirGestureNextPrevious, isOn = true });
            // Enabling next/previous registers mask 0xC0 with a callback.
            Host.Eventually(() => Host.CallsSince(mark).Contains("SmartCameraHelper.SetGestureEnablingNotify(0xC0, callback)"));
            // Firing bit 0x80 should send one extended key down and up to the app in front.
            SmartCameraHelper.FireGesture(0x80);
            Assert.Equal("user32 SendInput: 0x25 down (extended) 0x25 up (extended)", Host.User32LastCall());
            // After handling a gesture the module registers the same mask again, so the count
            // reaches 2.
            Host.Eventually(() => Host.Count(mark, "SmartCameraHelper.SetGestureEnablingNotify(0xC0, callback)") == 2);
            Assert.True(SmartCameraStorageDataHelper.GetStorageInfo().GestureEnablingStatus[CameraFeatures.AirGestureNextPrevious]);
        }

        [Fact]
        public void BackgroundReplacement_HandsTheIpuAFullHdNv12Picture()
        {
            Host.Load(Host.Mtl);
            var picture = Path.Combine(Host.DataFolder, "background.jpg");
            // Any source size works: a 640x480 JPEG is expected to be scaled to full HD.
            using (var bitmap = new Bitmap(640, 480))
            {
                bitmap.Save(picture, ImageFormat.Jpeg);
            }
            IpuHelper.SetIpuFeature(new CameraFeatureSettings { featureName = CameraFeatures.BeautyMode });
            var replacement = new BackgroundConcealmentSettings { bgConcealMode = BackgroundConcealmentMode.BackgroundReplacement, filePath = picture };
            Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.BackgroundReplacement, isOn = true, bgConcealSettings = replacement });
            // 3110400 bytes is full-HD NV12: 1920 × 1080 = 2073600 luma bytes, plus half as many
            // chroma bytes (1036800).
            Host.Eventually(() => Host.IpuLastCall().StartsWith("IpuLib SetIpuBackgroundReplacement on 1, 3110400 bytes"));
            Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.BackgroundReplacement, isOn = false, bgConcealSettings = replacement });
            Host.Eventually(() => Host.IpuLastCall() == "IpuLib SetIpuBackgroundReplacement on 0");
            var blur = new BackgroundConcealmentSettings { bgConcealMode = BackgroundConcealmentMode.BackgroundBlur };
            // Blur goes through TuneIpu as feature 1, level 0, not through the replacement call.
            Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.BackgroundReplacement, isOn = true, bgConcealSettings = blur });
            Host.Eventually(() => Host.IpuLastCall() == "IpuLib TuneIpu feature 1, on 1, level 0");
        }

        [Fact]
        public void HsaConnectionBroken_ClosesTheLinkAndTellsTheOtherModules()
        {
            Host.Load(Host.AlderLake);
            var published = false;
            // Flags only the broken-HSA event; other published events leave the flag unchanged.
            EventHandler<CrossModulesObserver.CrossModulesObserverEvent> observer = (sender, e) => published |= e == CrossModulesObserver.CrossModulesObserverEvent.SmartCamHSAConnectionBroken;
            CrossModulesObserver.GetInstance().EventPublished += observer;
            try
            {
                var mark = Host.Mark();
                // After the link is broken, a request is needed for the module to hit the failure.
                HsaBridge.Break();
                Host.Request(new CameraFeatureSettings { featureName = CameraFeatures.GestureMute, isOn = true });
                Host.Eventually(() => published);
                Assert.Contains("SmartCameraHelper.CloseRPCConnection()", Host.CallsSince(mark));
            }
            finally
            {
                CrossModulesObserver.GetInstance().EventPublished -= observer;
                // The connection is closed again so later tests do not inherit the broken link.
                SmartCameraHelper.CloseRPCConnection();
            }
        }

        [Fact]
        public void DaylightSaving_IsPushedOnResumeAndOnEachTimeChange()
        {
            var entry = Host.Load(Host.Alc2370, new SmartCameraStorageData { IsScreenTimeRecordOn = true });
            var mark = Host.Mark();
            // The expected value comes from the test machine's own clock, so it holds in either
            // season.
            var daylightSaving = $"SmartCameraHelper.SetDaylightSaving({DateTime.Now.IsDaylightSavingTime()})";
            Host.LogOn(entry);
            Assert.Equal(1, Host.Count(mark, daylightSaving));
            // Invoking AlderLakeCameraModel's private handler on the 23C2 instance works only
            // because that instance is an AlderLakeCameraModel. Reflection throws otherwise.
            typeof(AlderLakeCameraModel).GetMethod("SystemEvents_TimeChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(SmartCamera23C2Model.GetInstance(), new object[] { null, EventArgs.Empty });
            Host.Eventually(() => Host.Count(mark, daylightSaving) == 2);
        }

        [Fact]
        public void ConnectionClosed_RecordsTheStatus()
        {
            var entry = Host.Load(Host.Mtl);
            Host.App.Dispose();
            // Checked right after Dispose without waiting, so the status must be recorded before
            // Dispose returns.
            Assert.Equal(AppServiceConnectionStatus.AppUnavailable, Host.Field<AppServiceConnectionStatus>(entry, "_connectionStatus"));
        }
    }
}
