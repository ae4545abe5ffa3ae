// Stand-in for Windows' display power state: keeps whether the display is on and raises
// StatusChanged when it changes, as the display's power notification would.
using System;
using StandIns;

namespace Windows.Graphics.Display
{
    public enum DisplayStatus
    {
        Off,
        On
    }

    public static class DisplayPower
    {
        public static DisplayStatus Status { get; private set; } = DisplayStatus.On;

        public static event EventHandler StatusChanged;

        /// <summary>
        /// The display goes on or off, as Windows would report it.
        /// </summary>
        public static void SetStatus(DisplayStatus status)
        {
            StandIn.Record("Display " + status);
            Status = status;
            StatusChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
