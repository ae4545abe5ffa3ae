// Stand-in for Windows.ApplicationModel.AppService: the app-service connection between the app
// and the background host, here as two ends joined in one process.
using System.Threading.Tasks;
using StandIns;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppUnavailable,
        Unknown
    }

    public class AppServiceConnection
    {
        private AppServiceConnection _peer;

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// The two joined ends of one connection: what one end sends, the other receives.
        /// </summary>
        public static AppServiceConnection[] CreatePair()
        {
            var first = new AppServiceConnection();
            var second = new AppServiceConnection { _peer = first };
            first._peer = second;
            return new[] { first, second };
        }

        /// <summary>
        /// Delivers the message to the other end's RequestReceived.
        /// </summary>
        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            StandIn.Record("AppServiceConnection.SendMessageAsync");
            var peer = _peer;
            return new AsyncOperation<AppServiceResponse>(Task.Run(() =>
            {
                peer?.RequestReceived?.Invoke(peer, new AppServiceRequestReceivedEventArgs { Request = new AppServiceRequest { Message = message } });
                return new AppServiceResponse();
            }));
        }

        /// <summary>
        /// Closes this end; the other end is told that the app is no longer there.
        /// </summary>
        public void Dispose()
        {
            StandIn.Record("AppServiceConnection.Dispose");
            var peer = _peer;
            _peer = null;
            if (peer != null)
            {
                peer._peer = null;
                peer.ServiceClosed?.Invoke(peer, new AppServiceClosedEventArgs { Status = AppServiceConnectionStatus.AppUnavailable });
            }
        }
    }

    public class AppServiceRequest
    {
        public ValueSet Message { get; set; }
    }

    public class AppServiceRequestReceivedEventArgs
    {
        public AppServiceRequest Request { get; set; }
    }

    public class AppServiceClosedEventArgs
    {
        public AppServiceConnectionStatus Status { get; set; }
    }

    public class AppServiceResponse
    {
    }
}
