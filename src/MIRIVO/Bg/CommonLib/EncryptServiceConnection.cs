using System;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.CommonLib
{
    /// <summary>
    /// A module's app-service connection to the app, with the keys its messages are encrypted with.
    /// </summary>
    public class EncryptServiceConnection
    {
        public EncryptServiceConnection(AppServiceConnection connection, string publicKey, string privateKey)
        {
            AppServiceConnection = connection;
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public AppServiceConnection AppServiceConnection { get; }

        /// <summary>
        /// The app's public key.
        /// </summary>
        public string PublicKey { get; }

        /// <summary>
        /// The module's private key.
        /// </summary>
        public string PrivateKey { get; }

        public void AddRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler)
        {
            AppServiceConnection.RequestReceived += handler;
        }

        public void AddCloseConnectionHandler(Action<AppServiceConnectionStatus> handler)
        {
            AppServiceConnection.ServiceClosed += (sender, args) => handler(args.Status);
        }
    }
}
