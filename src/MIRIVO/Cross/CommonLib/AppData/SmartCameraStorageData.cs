/*
 * Settings object that SmartCameraStorageDataHelper writes to and reads from JSON. Each property
 * without an initializer starts at its type's default: false, 0, null or the enum's first member.
 * Only the snooze time, the TGL beauty strength and the gesture map start otherwise.
 */
using System.Collections.Generic;
using MIRIVO.Cross.SmartCamera;

namespace MIRIVO.Cross.CommonLib.AppData
{
    /// <summary>
    /// The smart-camera settings; a new instance holds the defaults.
    /// </summary>
    public class SmartCameraStorageData
    {
        public bool AllowCustomTrigger { get; set; }

        public bool IsShoulderSurfingOn { get; set; }

        public ShoulderSurfingReminderEffect ShoulderSurfingReminderEffect { get; set; }

        /// <summary>
        /// Minutes.
        /// </summary>
        public int ShoulderSurfingSnoozeTime { get; set; } = 5;

        public bool IsAutoFrameOn { get; set; }

        public bool IsLightingCorrectionOn { get; set; }

        public bool IsBeautyModeOn { get; set; }

        /// <summary>
        /// Nullable, so it stays null until a strength is set. The TGL value below is instead a
        /// plain int that starts at Medium.
        /// </summary>
        public EffectStrength? BeautyModeEffectForADL { get; set; }

        /// <summary>
        /// Stored as the enum's number, not its name, so the JSON holds an integer.
        /// </summary>
        public int BeautyModeEffectForTGL { get; set; } = (int)EffectStrength.Medium;

        public bool IsEyeGazeCorrectionOn { get; set; }

        public bool IsBackgroundBlurOrReplacementOn { get; set; }

        /// <summary>
        /// The lower-camel name becomes the JSON property "bgConcealMode" as written here.
        /// </summary>
        public BackgroundConcealmentMode bgConcealMode { get; set; }

        public string SelectedBackgroundFilePath { get; set; }

        public bool IsAdaptiveDimmingOn { get; set; }

        public bool IsWalkAwayLockOn { get; set; }

        public bool IsWakeOnApproachOn { get; set; }

        public bool AdaptiveDimmingExternalMonitorSupport { get; set; }

        public bool WALExternalMonitorSupport { get; set; }

        public bool WOAExternalMonitorSupport { get; set; }

        /// <summary>
        /// Seconds, as are AdaptiveDimmingDimTime and WALLockTime.
        /// </summary>
        public int WALDimTime { get; set; }

        public int AdaptiveDimmingDimTime { get; set; }

        public int WALLockTime { get; set; }

        public int ScreenDistanceMm { get; set; }

        public bool IsScreenDistanceReminderOn { get; set; }

        public bool IsScreenTimeRecordOn { get; set; }

        public bool IsScreenTimeReminderOn { get; set; }

        public int ScreenTimeClock { get; set; }

        /// <summary>
        /// All four gestures start switched off.
        /// </summary>
        public Dictionary<CameraFeatures, bool> GestureEnablingStatus { get; set; } = new Dictionary<CameraFeatures, bool>
        {
            { CameraFeatures.AirGesturePauseResume, false },
            { CameraFeatures.AirGestureNextPrevious, false },
            { CameraFeatures.AirGestureAutoFrame, false },
            { CameraFeatures.GestureMute, false }
        };
    }
}
