// Stand-in for the HSA bridge's smart-camera SDK (Ixvevo.Bridge.Client.SDKs.SmartCameraSdk):
// keeps the gesture mask and callback and the shutter state, and prints every other call.
using System;
using System.Threading.Tasks;
using StandIns;

namespace Ixvevo.Bridge.Client.SDKs.SmartCameraSdk
{
    public class SmartCameraResult
    {
        public ulong Status { get; set; }
    }

    public static class SmartCameraHelper
    {
        private static ulong _gestureMask;
        private static Action<string> _gestureCallback;
        private static bool _shutterOpen = true;
        private static Action<bool> _shutterNotify;

        public static Task<int> Initial() => Call("Initial()");

        public static Task<int> InitGesture() => Call("InitGesture()");

        public static Task<int> InitialExtendedDistanceFeature() => Call("InitialExtendedDistanceFeature()");

        public static Task<int> Start() => Call("Start()");

        public static Task<int> Stop() => Call("Stop()");

        public static Task SaveAccumulatedTime() => Call("SaveAccumulatedTime()");

        public static Task SetHumanPresenceOnOff(bool isOn) => Call($"SetHumanPresenceOnOff({isOn})");

        public static Task SetWoaOnOff(bool isOn) => Call($"SetWoaOnOff({isOn})");

        public static Task SetDaylightSaving(bool isDaylightSaving) => Call($"SetDaylightSaving({isDaylightSaving})");

        public static Task SetScreenDistance(int distanceMm) => Call($"SetScreenDistance({distanceMm})");

        public static Task SetScreenDistanceNotify(bool isOn) => Call($"SetScreenDistanceNotify({isOn})");

        public static Task SetScreenDistanceFullNotify(bool isOn) => Call($"SetScreenDistanceFullNotify({isOn})");

        public static Task SetScreenTimeNotify(bool isRecordOn, bool isReminderOn) => Call($"SetScreenTimeNotify({isRecordOn}, {isReminderOn})");

        public static Task SetScreenTimeClock(int clock) => Call($"SetScreenTimeClock({clock})");

        public static Task SetShoulderSurfingNotify(bool isOn) => Call($"SetShoulderSurfingNotify({isOn})");

        public static Task SetShoulderSurfingEnhancedNotify(bool isOn) => Call($"SetShoulderSurfingEnhancedNotify({isOn})");

        public static Task<SmartCameraResult> SetGestureEnablingNotify(ulong mask, Action<string> callback)
        {
            Call($"SetGestureEnablingNotify(0x{mask:X}, {(callback == null ? "no callback" : "callback")})");
            _gestureMask = mask;
            _gestureCallback = callback;
            return Task.FromResult(new SmartCameraResult());
        }

        public static Task<bool> GetShutterDoorStatus()
        {
            Call("GetShutterDoorStatus()");
            return Task.FromResult(_shutterOpen);
        }

        public static void SetShutterDoorNotify(Action<bool> notify)
        {
            Call("SetShutterDoorNotify()");
            _shutterNotify = notify;
        }

        public static void CloseRPCConnection()
        {
            HsaBridge.Close("SmartCameraHelper.CloseRPCConnection()");
        }

        /// <summary>
        /// The camera sees a gesture: an enabled one is reported to the registered callback.
        /// </summary>
        public static void FireGesture(ulong gesture)
        {
            StandIn.Record($"Camera sees gesture 0x{gesture:X}");
            var callback = _gestureCallback;
            if ((gesture & _gestureMask) != 0 && callback != null)
            {
                callback(gesture.ToString());
            }
        }

        /// <summary>
        /// The camera's shutter door is opened or closed.
        /// </summary>
        public static void SetShutterDoor(bool isOpen)
        {
            StandIn.Record("Camera shutter door " + (isOpen ? "opened" : "closed"));
            _shutterOpen = isOpen;
            _shutterNotify?.Invoke(isOpen);
        }

        private static Task<int> Call(string call)
        {
            HsaBridge.Call("SmartCameraHelper." + call);
            return Task.FromResult(0);
        }
    }
}
