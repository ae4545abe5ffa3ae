/*
 * Pins down the rules beneath the jobs: suspend and resume running once per change, the AlderLake
 * presence and walk-away options, the gesture bit mask and dispatch by app in front. It also
 * covers the power-saving helpers' skipping of unchanged states, NV12 conversion, EXIF rotation,
 * snooze timers, promotion dropping and the IPU feature map. Some tests go through an Entry from
 * Host.Load. Others call helpers directly, so they depend only on the stored settings and the
 * recorded call log.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ixvevo.Bridge.Client;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using Ixvevo.Bridge.Client.SDKs.WindowsNTSDK;
using MIRIVO.Bg.SmartCamera.Model;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.SmartCamera;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The service name the helper is expected to pass to the NT service calls.
        /// </summary>
        private const string _contextSensingService = "IntelContextService";

        [Fact]
        public void SuspendFlag_ResumeAndSuspendEachRunOnceInARow()
        {
            var entry = Host.Load(Host.TigerLake);
            var mark = Host.Mark();
            // Logon then unlock should resume once; lock, logout and termination should suspend
            // once. The suspend flag makes each repeat a no-op.
            entry.UserLogon();
            entry.UserUnlock();
            Host.Eventually(() => !Host.IsSuspended(entry));
            Host.Settle();
            entry.UserLock();
            entry.UserLogout();
            entry.Terminated();
            Host.Eventually(() => Host.IsSuspended(entry));
            Host.Settle();
            Assert.Equal(1, Host.Count(mark, "SmartCameraHelper.Start()"));
            Assert.Equal(1, Host.Count(mark, "SmartCameraHelper.SaveAccumulatedTime()"));
            Assert.Equal(1, Host.Count(mark, "SmartCameraHelper.Stop()"));
        }

        [Fact]
        public void AlderLakeResume_RestoresPresenceAndIcstOnlyWhenM1IsWanted()
        {
            var entry = Host.Load(Host.AlderLake);
            var mark = Host.Mark();
            Host.LogOn(entry);
            // With no stored walk-away options, resume makes no Intel.Cst.Client call at all.
            Assert.DoesNotContain(Host.CallsSince(mark), call => call.StartsWith("Intel.Cst.Client"));

            entry = Host.Load(Host.AlderLake, new SmartCameraStorageData { IsWalkAwayLockOn = true, WALDimTime = 30, WALLockTime = 5 });
            mark = Host.Mark();
            Host.LogOn(entry);
            var calls = Host.CallsSince(mark);
            Assert.Contains("Intel.Cst.Client.Enable(Wpt)", calls);
            // Stored times are seconds and are sent as milliseconds: 30 gives 30000 and 5 gives
            // 5000. DimWaitTime is never set.
            Assert.Contains("Intel.Cst.Client.SetOption(Wpt, PreDimInterval, 30000)", calls);
            Assert.Contains("Intel.Cst.Client.SetOption(Wpt, LockAfterDimInterval, 5000)", calls);
            Assert.DoesNotContain(calls, call => call.Contains("DimWaitTime"));
        }

        [Fact]
        public void AlderLakeSuspend_KeepsPresenceOnForWakeOnApproach()
        {
            var entry = Host.Load(Host.AlderLake, new SmartCameraStorageData { IsWakeOnApproachOn = true });
            Host.LogOn(entry);
            var mark = Host.Mark();
            entry.UserLock();
            Host.Eventually(() => Host.IsSuspended(entry));
            // M1 still stops, but presence stays on so wake on approach keeps working.
            Assert.Contains("SmartCameraHelper.Stop()", Host.CallsSince(mark));
            Assert.DoesNotContain("SmartCameraHelper.SetHumanPresenceOnOff(False)", Host.CallsSince(mark));
        }

        [Fact]
        public async Task GestureMask_HoldsTheBitsOfEachEnabledGesture()
        {
            Host.Load(Host.AlderLake);
            var model = AlderLakeCameraModel.GetInstance();
            var mark = Host.Mark();
            await model.SetGestureFeature(CameraFeatures.AirGesturePauseResume, true);
            await model.SetGestureFeature(CameraFeatures.AirGestureAutoFrame, true);
            await model.SetGestureFeature(CameraFeatures.GestureMute, true);
            await model.SetGestureFeature(CameraFeatures.AirGestureNextPrevious, true);
            // BeautyMode is not a gesture and adds no call, which is why eight calls follow nine
            // requests.
            await model.SetGestureFeature(CameraFeatures.BeautyMode, true);
            foreach (var gesture in new[] { CameraFeatures.AirGesturePauseResume, CameraFeatures.AirGestureAutoFrame, CameraFeatures.GestureMute, CameraFeatures.AirGestureNextPrevious })
            {
                await model.SetGestureFeature(gesture, false);
            }
            // Trace: 0x11 (pause/resume), +0x100 gives 0x111, +0x200 gives 0x311, +0xC0 gives
            // 0x3D1. Removing in the same order gives 0x3C0, 0x2C0, 0xC0 and 0x0. At 0x0 the
            // callback is dropped.
            Assert.Equal(new[] { "0x11, callback", "0x111, callback", "0x311, callback", "0x3D1, callback", "0x3C0, callback", "0x2C0, callback", "0xC0, callback", "0x0, no callback" },
                Host.CallsSince(mark).Select(call => call.Replace("SmartCameraHelper.SetGestureEnablingNotify(", string.Empty).TrimEnd(')')));
        }

        [Fact]
        public async Task GestureDispatch_PlaysAnywhereButPagesAndMutesOnlyTheirAppsInFront()
        {
            Host.Load(Host.AlderLake);
            var model = AlderLakeCameraModel.GetInstance();
            await model.SetGestureFeature(CameraFeatures.AirGesturePauseResume, true);
            await model.SetGestureFeature(CameraFeatures.AirGestureNextPrevious, true);
            await model.SetGestureFeature(CameraFeatures.GestureMute, true);
            Host.PutAppInFront("Teams.exe");
            // With Teams in front, the mute bit 0x200 sends a six-event key sequence.
            SmartCameraHelper.FireGesture(0x200);
            Assert.Equal("user32 SendInput: 0x11 down 0x10 down 0x4D down 0x4D up 0x10 up 0x11 up", Host.User32LastCall());
            // 0x40 belongs to next/previous, which pages only the photo viewer. Teams gets
            // nothing, so the last user32 call is unchanged.
            SmartCameraHelper.FireGesture(0x40);
            Assert.Equal("user32 SendInput: 0x11 down 0x10 down 0x4D down 0x4D up 0x10 up 0x11 up", Host.User32LastCall());
            // Play/pause bit 0x10 sends one extended media key whatever is in front.
            SmartCameraHelper.FireGesture(0x10);
            Assert.Equal("user32 SendInput: 0xB3 down (extended) 0xB3 up (extended)", Host.User32LastCall());
            Host.PutAppInFront("notepad.exe");
            SmartCameraHelper.FireGesture(0x200);
            // With notepad in front, mute sends no input; the last user32 call is then a process
            // query, not SendInput.
            Assert.StartsWith("user32: process", Host.User32LastCall());
        }

        [Fact]
        public async Task HumanPresence_FollowsStorageUnlessForcedAndSkipsAnUnchangedState()
        {
            Host.Store(new SmartCameraStorageData());
            // The forced set primes the state to off without regard to storage.
            await SmartCameraPowerSavingHelper.SetHumanPresence(false);
            var mark = Host.Mark();
            // False means unchanged: storage wants presence off and it is already off.
            Assert.False(await SmartCameraPowerSavingHelper.TrySetHumanPresence(false));
            Host.Store(new SmartCameraStorageData { IsScreenDistanceReminderOn = true });
            // The screen-distance reminder needs presence, so storage overrides the false argument
            // and presence turns on (the first True call).
            Assert.True(await SmartCameraPowerSavingHelper.TrySetHumanPresence(false));
            Assert.False(await SmartCameraPowerSavingHelper.TrySetHumanPresence(true));
            // A forced set sends again even when unchanged, giving the second True call.
            await SmartCameraPowerSavingHelper.SetHumanPresence(true);
            Assert.Equal(new[] { "SmartCameraHelper.SetHumanPresenceOnOff(True)", "SmartCameraHelper.SetHumanPresenceOnOff(True)" }, Host.CallsSince(mark));

            // A send that fails on a broken link leaves the state unapplied, so the next try sends.
            Host.Store(new SmartCameraStorageData());
            HsaBridge.Break();
            // The failed send returns false and leaves the state unapplied, so the retry sends and
            // returns true.
            Assert.False(await SmartCameraPowerSavingHelper.TrySetHumanPresence(false));
            Assert.True(await SmartCameraPowerSavingHelper.TrySetHumanPresence(false));
        }

        [Fact]
        public async Task M1_IsWantedForEachGestureAndPresenceFeatureAndSkipsAnUnchangedState()
        {
            Host.Store(new SmartCameraStorageData());
            await SmartCameraPowerSavingHelper.SetM1StartOrStop(false);
            var mark = Host.Mark();
            Assert.False(await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(false));
            var storage = new SmartCameraStorageData();
            storage.GestureEnablingStatus[CameraFeatures.GestureMute] = true;
            Host.Store(storage);
            // An enabled gesture wants M1, so trying to stop it starts it instead and returns
            // true.
            Assert.True(await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(false));
            await SmartCameraPowerSavingHelper.SetM1StartOrStop(true);
            // Only one Start is recorded: the later SetM1StartOrStop(true) adds no call once M1 is
            // running.
            Assert.Equal(new[] { "SmartCameraHelper.Start()" }, Host.CallsSince(mark));
            Host.Store(new SmartCameraStorageData { IsShoulderSurfingOn = true });
            // Shoulder surfing alone wants M1 but not the context sensing service.
            Assert.True(SmartCameraPowerSavingHelper.ReviewM1SupposedToBeStartedOrStopped());
            Assert.False(SmartCameraPowerSavingHelper.ReviewContextSensingServiceSupposedStatus());

            // A stop that fails on a broken link leaves M1 running, so the next try stops it.
            Host.Store(new SmartCameraStorageData());
            HsaBridge.Break();
            Assert.False(await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(false));
            Assert.True(await SmartCameraPowerSavingHelper.TrySetM1StartOrStop(false));
        }

        [Fact]
        public async Task ContextSensingService_StartsWhenWantedBypassesWhenRunningAndTimesOut()
        {
            Host.Store(new SmartCameraStorageData());
            WindowsNTHelper.SetNTServiceStatus(_contextSensingService, NTServiceStatus.ICSS_SERVICE_STOPPED);
            var mark = Host.Mark();
            var start = "WindowsNTHelper.StartNTServiceAsync(IntelContextService)";
            try
            {
                // The first start runs the service and returns true. The second finds it running
                // and returns false without a second start call.
                Assert.True(await SmartCameraPowerSavingHelper.TrySetContextSensingServiceStatus(true));
                Assert.False(await SmartCameraPowerSavingHelper.TrySetContextSensingServiceStatus(true));
                Assert.Equal(1, Host.Count(mark, start));
                Assert.True(await SmartCameraPowerSavingHelper.TrySetContextSensingServiceStatus(false));
                Assert.Equal(1, Host.Count(mark, "WindowsNTHelper.StopNTServiceAsync(IntelContextService)"));
                // With the status set to the raw value 2, a start request returns false and issues
                // no start call.
                WindowsNTHelper.SetNTServiceStatus(_contextSensingService, 2);
                Assert.False(await SmartCameraPowerSavingHelper.TrySetContextSensingServiceStatus(true));
                Assert.Equal(1, Host.Count(mark, start));
            }
            finally
            {
                // The stopped status is restored so other tests see the same service state.
                WindowsNTHelper.SetNTServiceStatus(_contextSensingService, NTServiceStatus.ICSS_SERVICE_STOPPED);
            }
        }

        [Fact]
        public void Nv12_HasAFullLumaPlaneThenQuarterChromaAndFlipMirrorsBoth()
        {
            // A 4x2 picture, red left and blue right. Luma is one byte per pixel: 76 for red, 29
            // for blue. Chroma is one U,V pair per 2x2 block: red gives 84,255 and blue gives
            // 255,107. Flipping mirrors each luma row and swaps the chroma pairs.
            Assert.Equal(new byte[] { 76, 76, 29, 29, 76, 76, 29, 29, 84, 255, 255, 107 }, BackgroundReplaceHelper.BitmapToNv12(RedThenBlue(4, 2), false));
            Assert.Equal(new byte[] { 29, 29, 76, 76, 29, 29, 76, 76, 255, 107, 84, 255 }, BackgroundReplaceHelper.BitmapToNv12(RedThenBlue(4, 2), true));
        }

        [Fact]
        public void ExifOrientation_TurnsThePictureUprightBeforeItIsScaledToFullHd()
        {
            // The private method takes a file path and returns an upright full-HD bitmap.
            var upright = typeof(BackgroundReplaceHelper).GetMethod("Get0DegreeBitmap", BindingFlags.NonPublic | BindingFlags.Static);
            byte[] jpeg;
            using (var bitmap = RedThenBlue(64, 32))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                jpeg = stream.ToArray();
            }
            foreach (var orientation in new byte[] { 1, 6 })
            {
                // An APP1 segment with an EXIF block that holds only the orientation.
                var exif = new byte[] { 0xFF, 0xE1, 0x00, 0x22, 0x45, 0x78, 0x69, 0x66, 0, 0, 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, orientation, 0, 0, 0, 0, 0, 0, 0 };
                var path = Path.Combine(Path.GetTempPath(), $"mirivo-orientation-{orientation}.jpg");
                // The segment goes right after the JPEG's first two bytes (its start marker),
                // where an APP1 segment belongs.
                File.WriteAllBytes(path, jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray());
                using (var picture = (Bitmap)upright.Invoke(null, new object[] { path }))
                {
                    Assert.Equal(new Size(1920, 1080), picture.Size);
                    var topRight = picture.GetPixel(1800, 100);
                    // The left half is red. Orientation 1 leaves the top right blue. Orientation 6
                    // turns the picture so its red left side becomes the top, making the top right
                    // red.
                    Assert.Equal(orientation == 6, topRight.R > topRight.B);
                }
            }
        }

        [Fact]
        public void Snooze_StartsAFreshTimerEachTimeAndLeavesDetectionOffWhenNoLongerWanted()
        {
            var entry = Host.Load(Host.AlderLake, new SmartCameraStorageData { IsShoulderSurfingOn = true, ShoulderSurfingSnoozeTime = 2 });
            Host.SendShoulderSurfingAction(true);
            Host.Eventually(() => Host.Field<System.Timers.Timer>(entry, "_snoozeTimer") != null);
            var first = Host.Field<System.Timers.Timer>(entry, "_snoozeTimer");
            // ShoulderSurfingSnoozeTime counts minutes: 2 gives 120000 ms.
            Assert.Equal(2 * 60 * 1000, first.Interval);
            Host.SendShoulderSurfingAction(true);
            Host.Eventually(() => Host.Field<System.Timers.Timer>(entry, "_snoozeTimer") is System.Timers.Timer timer && timer != first);
            // Detection is no longer wanted when the timer fires, so the test expects no call at
            // all.
            Host.Store(new SmartCameraStorageData());
            var mark = Host.Mark();
            Host.Field<System.Timers.Timer>(entry, "_snoozeTimer").Interval = 100;
            Host.Settle();
            Assert.Empty(Host.CallsSince(mark));
        }

        [Fact]
        public void Promotion_IsDroppedWhenTheFeatureWasPromotedMeanwhile()
        {
            Environment.SetEnvironmentVariable("MIRIVO_PROMOTION_DELAY_SECONDS", "1");
            try
            {
                var mark = Host.Mark();
                Host.Load(Host.Mtl);
                // Marks shoulder surfing as already promoted before the 1 s delay ends.
                File.WriteAllText(Path.Combine(Host.DataFolder, "MIRIVO", "HighlightRecord.json"), "{\"IdShoulderSurfing\": true}");
                // Two seconds covers the shortened delay, so a toast would have been recorded by
                // now.
                Host.Settle(2000);
                Assert.DoesNotContain(Host.CallsSince(mark), call => call.StartsWith("Toast shown"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIRIVO_PROMOTION_DELAY_SECONDS", null);
            }
        }

        [Fact]
        public void IpuFeatures_SendTheirIdSwitchAndLevelAndUnmappedOnesAreIgnored()
        {
            IpuHelper.SetIpuFeature(new CameraFeatureSettings { featureName = CameraFeatures.LightingCorrection, isOn = true });
            // Lighting correction maps to feature 5; with no strength set, the level is 0.
            Assert.Equal("IpuLib TuneIpu feature 5, on 1, level 0", Host.IpuLastCall());
            IpuHelper.SetIpuFeature(new CameraFeatureSettings { featureName = CameraFeatures.EyeGazeCorrection, isOn = true, effectStrength = EffectStrength.Low });
            // Eye-gaze correction has no IPU mapping, so nothing is sent and the last call stays
            // the lighting one.
            Assert.Equal("IpuLib TuneIpu feature 5, on 1, level 0", Host.IpuLastCall());
        }

        private static Bitmap RedThenBlue(int width, int height)
        {
            // The blue background is drawn first; red then covers columns 0 to width/2 - 1.
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Blue);
                graphics.FillRectangle(Brushes.Red, 0, 0, width / 2, height);
            }
            return bitmap;
        }
    }
}
