using System;
using Windows.Graphics.Display;

namespace MIRIVO.Bg.CommonLib.DisplayStateHelper
{
    /// <summary>
    /// Reports the display going on (Active) or off (Idle).
    /// </summary>
    public static class DisplayStateHelper
    {
        private static bool _listening;

        public static event EventHandler<DisplayState> DisplayStateChangedEvent;

        /// <summary>
        /// Starts listening to the display's power state, once.
        /// </summary>
        public static void Initial()
        {
            if (!_listening)
            {
                _listening = true;
                DisplayPower.StatusChanged += (sender, e) => DisplayStateChangedEvent?.Invoke(null, DisplayPower.Status == DisplayStatus.On ? DisplayState.Active : DisplayState.Idle);
            }
        }
    }
}
