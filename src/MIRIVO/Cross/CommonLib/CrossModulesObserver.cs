/*
 * A single shared instance lets modules publish and hear events. Publish logs each event and then
 * calls the EventPublished handlers on the caller's thread. The private constructor and static
 * field make GetInstance return the same object every time.
 */
using System;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Cross.CommonLib
{
    /// <summary>
    /// Tells the program's other modules of events that concern them.
    /// </summary>
    public class CrossModulesObserver
    {
        public enum CrossModulesObserverEvent
        {
            SmartCamHSAConnectionBroken,
            IcssChanged
        }

        private static readonly CrossModulesObserver _instance = new CrossModulesObserver();

        private CrossModulesObserver()
        {
        }

        public event EventHandler<CrossModulesObserverEvent> EventPublished;

        public static CrossModulesObserver GetInstance()
        {
            return _instance;
        }

        public void Publish(CrossModulesObserverEvent observerEvent)
        {
            BgLoggingHelper.Log($"CrossModulesObserver publishes {observerEvent}", LoggingLevel.Info);
            // With no handlers attached, the event is only logged.
            EventPublished?.Invoke(this, observerEvent);
        }
    }
}
