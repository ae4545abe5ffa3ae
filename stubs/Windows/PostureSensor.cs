// Stand-in for the device's posture sensor: reports each change of the notebook's shape.
using System;
using StandIns;

namespace Windows.Devices.Sensors
{
    public static class PostureSensor
    {
        public static event EventHandler<string> PostureChanged;

        /// <summary>
        /// The device is put in a new posture, as the sensor would report it.
        /// </summary>
        public static void Report(string posture)
        {
            StandIn.Record("PostureSensor " + posture);
            PostureChanged?.Invoke(null, posture);
        }
    }
}
