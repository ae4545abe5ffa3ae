/*
 * Holds the app-service connection and public key shared by the camera models. The fields are
 * static, so a call on any instance replaces them for every subclass.
 */
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using MIRIVO.Bg.CommonLib;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public class CameraModelBase
    {
        protected static EncryptServiceConnection _connection = null;
        protected static string _publicKey = string.Empty;
        public void SetEncryptServiceConnection(EncryptServiceConnection connection, string pKey)
        {
            _connection = connection;
            _publicKey = pKey;
        }
    }
}
