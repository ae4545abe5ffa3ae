/*
 * Turns a camera feature setting into one call to the native TuneIpu function. The feature name
 * and on/off flag are looked up in two static tables, and the optional effect strength becomes the
 * level. If a feature has no entry in the table, the call is skipped without logging.
 */
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SmartCamera;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public static class IpuHelper
    {
        #region Export DLL Function
        [DllImport("MIRIVO.Bg.IpuLib.dll", EntryPoint = "TuneIpu")]
        private static extern long TuneIpu(ulong feature, uint onoff, uint level);
        #endregion

        /// <summary>
        /// Feature ids passed as TuneIpu's first argument. Any CameraFeatures value missing here
        /// makes SetIpuFeature a silent no-op.
        /// </summary>
        private static Dictionary<CameraFeatures, uint> featureSelector = new Dictionary<CameraFeatures, uint>()
        {
            { CameraFeatures.AutoFrameAdjustment, 3 },
            { CameraFeatures.LightingCorrection, 5 },
            { CameraFeatures.BeautyMode, 6 },
            { CameraFeatures.BackgroundBlur, 1 },
            { CameraFeatures.BackgroundReplacement, 2 }
        };

        /// <summary>
        /// Maps the on/off flag to the numeric switch TuneIpu expects: true sends 1 and false sends
        /// 0.
        /// </summary>
        private static Dictionary<bool, uint> _switchSelector = new Dictionary<bool, uint>()
        {
            {true, 1 },
            {false, 0 }
        };

        public static void SetIpuFeature(CameraFeatureSettings settings)
        {
            if (featureSelector.ContainsKey(settings.featureName) && _switchSelector.ContainsKey(settings.isOn))
            {
                BgLoggingHelper.Log($"IpuHelper.SetIpuFeature: {settings.featureName}, {settings.isOn}, {settings.effectStrength}", LoggingLevel.Info);
                // A null strength is sent as level 0. Otherwise the enum's underlying value is
                // cast to uint, so a strength whose value is 2 sends level 2.
                if (settings.effectStrength != null)
                {
                    TuneIpu(featureSelector[settings.featureName], _switchSelector[settings.isOn], (uint)settings.effectStrength.Value);
                }
                else
                {
                    TuneIpu(featureSelector[settings.featureName], _switchSelector[settings.isOn], 0);
                }
            }
        }
    }
}
