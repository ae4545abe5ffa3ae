using MIRIVO.Bg.CommonLib;
using Windows.ApplicationModel.AppService;

namespace MIRIVO.Bg.BackgroundBasic
{
    /// <summary>
    /// Base of the modules that the background host loads. initObj is the module's
    /// EncryptServiceConnection to the app.
    /// </summary>
    public abstract class BaseEntry
    {
        protected readonly EncryptServiceConnection _connection;

        /// <summary>
        /// The app's public key, which messages to the app are encrypted with.
        /// </summary>
        protected readonly string _publicKey;

        /// <summary>
        /// This module's private key, which decrypts the app's requests.
        /// </summary>
        protected readonly string _privateKey;

        protected AppServiceConnectionStatus _connectionStatus;

        protected BaseEntry(object initObj)
        {
            _connection = (EncryptServiceConnection)initObj;
            _publicKey = _connection.PublicKey;
            _privateKey = _connection.PrivateKey;
        }

        public virtual void Terminated()
        {
        }

        public virtual void UserLock()
        {
        }

        public virtual void UserUnlock()
        {
        }

        public virtual void UserLogon()
        {
        }

        public virtual void UserLogout()
        {
        }
    }
}
