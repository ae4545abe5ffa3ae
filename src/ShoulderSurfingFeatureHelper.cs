using System.Threading.Tasks;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SmartCamera.Enums;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public static class ShoulderSurfingFeatureHelper
    {
        /// <summary>
        /// Turns the camera's shoulder-surfing event notify on or off: the plain notify on TGL, the
        /// enhanced one on AlderLake.
        /// </summary>
        public static async Task SetShoulderSurfingEventNotify(bool isOn, CpuGen cpuGen)
        {
            BgLoggingHelper.Log($"SetShoulderSurfingEventNotify {isOn}, {cpuGen}", LoggingLevel.Info);
            if (cpuGen == CpuGen.TGL)
            {
                await SmartCameraHelper.SetShoulderSurfingNotify(isOn);
            }
            else
            {
                await SmartCameraHelper.SetShoulderSurfingEnhancedNotify(isOn);
            }
        }

        /// <summary>
        /// Asks the system service, which owns the privacy panel, to show it.
        /// </summary>
        public static void PrivacyPanelWorksWhenSSOut()
        {
            SysPipeClientBackgroundApp.SendToServer(Command.PrivacyPanelWorksWhenSSOut, null);
        }
    }
}
