/*
 * Relays posture changes from PostureSensor to ShapeChangedEventHandler subscribers as
 * NotebookShape values, with a null sender.
 */
using System;
using Windows.Devices.Sensors;

namespace MIRIVO.Cross.SystemControl.Edna
{
    /// <summary>
    /// Raises ShapeChangedEventHandler on each posture that the posture sensor reports.
    /// </summary>
    public static class NotebookShapeObserver
    {
        /// <summary>
        /// Runs once, on the first use of the class, so the sensor is hooked before any subscriber
        /// is added.
        /// </summary>
        static NotebookShapeObserver()
        {
            PostureSensor.PostureChanged += (sender, posture) =>
            {
                // Matching ignores case, so "tablet" gives Tablet; a name matching no shape raises
                // no event.
                if (Enum.TryParse(posture, true, out NotebookShape shape))
                {
                    ShapeChangedEventHandler?.Invoke(null, shape);
                }
            };
        }

        public static event EventHandler<NotebookShape> ShapeChangedEventHandler;
    }
}
