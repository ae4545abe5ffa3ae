using System.Threading;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.SmartCamera.Model
{
    /// <summary>
    /// Listens to the Intel CST client: each callback is logged and signals WaitLog.
    /// </summary>
    public class IcstClientListener : Intel.Cst.Client.IClientListener
    {
        private readonly ManualResetEvent _callback = new ManualResetEvent(false);

        public void OnResponse(string message)
        {
            BgLoggingHelper.Log($"{GetType().Name}: {message}", LoggingLevel.Info);
            _callback.Set();
        }

        public void Reset()
        {
            _callback.Reset();
        }

        /// <summary>
        /// Waits up to timeoutMs for a callback since the last Reset.
        /// </summary>
        public void WaitLog(int timeoutMs)
        {
            if (!_callback.WaitOne(timeoutMs))
            {
                BgLoggingHelper.Log($"{GetType().Name}: no answer in {timeoutMs} ms", LoggingLevel.Warning);
            }
        }
    }
}
