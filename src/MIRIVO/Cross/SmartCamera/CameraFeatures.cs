/*
 * Identifies each feature whose setting arrives in CameraFeatureSettings.featureName. Members take
 * numbers from zero in declared order, so inserting or reordering them renumbers every later one.
 * Where the value travels in JSON as a number, both ends must share this order.
 */
namespace MIRIVO.Cross.SmartCamera
{
    /// <summary>
    /// The features that the app sets, one id each.
    /// </summary>
    public enum CameraFeatures
    {
        AdaptiveDimming,
        WalkAwayLock,
        WakeOnApproach,
        ExternalMonitorSupportAdaptiveDimming,
        ExternalMonitorSupportWalkAwayLock,
        ExternalMonitorSupportWakeOnApproach,
        WALTimeToDim,
        ADLTimeToDim,
        WALTimeToLock,
        PresenceSensorApi,
        PresenceSensorTurnOnOff,
        SmartPowerSaving,
        SensorHubSettings,
        ShoulderSurfingEnhancedEventNotify,
        AutoFrameAdjustment,
        LightingCorrection,
        BeautyMode,
        EyeGazeCorrection,
        FramingHDR,
        BackgroundBlur,
        BackgroundReplacement,
        AirGesturePauseResume,
        AirGestureNextPrevious,
        AirGestureAutoFrame,
        GestureMute
    }
}
