// Stand-in for the HSA bridge's NT service SDK (Ixvevo.Bridge.Client.SDKs.WindowsNTSDK): keeps
// each service's state; a start or stop is pending for a moment before it takes effect.
using System.Collections.Generic;
using System.Threading.Tasks;
using StandIns;

namespace Ixvevo.Bridge.Client.SDKs.WindowsNTSDK
{
    public static class NTServiceStatus
    {
        public const ulong ICSS_SERVICE_STOPPED = 1;
        public const ulong ICSS_SERVICE_RUNNING = 4;
        private static readonly string[] _descriptions = { "Unknown", "Stopped", "Start pending", "Stop pending", "Running", "Continue pending", "Pause pending", "Paused" };

        public static string GetFriendlyDescription(ulong status)
        {
            return status < (ulong)_descriptions.Length ? _descriptions[status] : _descriptions[0];
        }
    }

    public static class WindowsNTHelper
    {
        private const int _stateChangeDelay = 1000;
        private const ulong _startPending = 2;
        private const ulong _stopPending = 3;
        private static readonly Dictionary<string, ulong> _services = new Dictionary<string, ulong>();

        public static Task<ulong> GetNTServiceStatusAsync(string serviceName)
        {
            HsaBridge.Call($"WindowsNTHelper.GetNTServiceStatusAsync({serviceName})");
            lock (_services)
            {
                return Task.FromResult(_services.TryGetValue(serviceName, out var status) ? status : NTServiceStatus.ICSS_SERVICE_STOPPED);
            }
        }

        public static Task<bool> StartNTServiceAsync(string serviceName)
        {
            return Change("Start", serviceName, _startPending, NTServiceStatus.ICSS_SERVICE_RUNNING);
        }

        public static Task<bool> StopNTServiceAsync(string serviceName)
        {
            return Change("Stop", serviceName, _stopPending, NTServiceStatus.ICSS_SERVICE_STOPPED);
        }

        public static void CloseRPCConnection()
        {
            HsaBridge.Close("WindowsNTHelper.CloseRPCConnection()");
        }

        /// <summary>
        /// The service is changed by someone else, as the service manager would show it.
        /// </summary>
        public static void SetNTServiceStatus(string serviceName, ulong status)
        {
            StandIn.Record($"Service {serviceName} is now {NTServiceStatus.GetFriendlyDescription(status)}");
            lock (_services)
            {
                _services[serviceName] = status;
            }
        }

        private static Task<bool> Change(string action, string serviceName, ulong pending, ulong done)
        {
            HsaBridge.Call($"WindowsNTHelper.{action}NTServiceAsync({serviceName})");
            SetNTServiceStatus(serviceName, pending);
            Task.Delay(_stateChangeDelay).ContinueWith(task => SetNTServiceStatus(serviceName, done));
            return Task.FromResult(true);
        }
    }
}
