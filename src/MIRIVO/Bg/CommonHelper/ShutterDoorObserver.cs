using System;
using System.Threading.Tasks;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using MIRIVO.Cross.SmartCamera;

namespace MIRIVO.Bg.CommonHelper
{
    /// <summary>
    /// The camera's shutter door, as the camera reports it over the HSA bridge.
    /// </summary>
    public static class ShutterDoorObserver
    {
        static ShutterDoorObserver()
        {
            SmartCameraHelper.SetShutterDoorNotify(isOpen => ShutterDoorEveneHandler?.Invoke(null, ToStatus(isOpen)));
        }

        /// <summary>
        /// Raised on each change of the shutter door.
        /// </summary>
        public static event EventHandler<ShutterDoorStatus> ShutterDoorEveneHandler;

        public static async Task<ShutterDoorStatus> GetStatus()
        {
            return ToStatus(await SmartCameraHelper.GetShutterDoorStatus());
        }

        private static ShutterDoorStatus ToStatus(bool isOpen)
        {
            return isOpen ? ShutterDoorStatus.Open : ShutterDoorStatus.Close;
        }
    }
}
