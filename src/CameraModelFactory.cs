/*
 * Picks the shared camera-model instance for a model type, gives it the encryption service
 * connection and key, and returns it. Unknown and unlisted types give null.
 */
using MIRIVO.Cross.SmartCamera.Enums;
using MIRIVO.Bg.CommonLib;

namespace MIRIVO.Bg.SmartCamera.Model
{
    public static class CameraModelFactory
    {
        /// <summary>
        /// The connection and key land in static fields of CameraModelBase, so each call overwrites
        /// them for every model, not just the one returned.
        /// </summary>
        public static ICameraModel Factory(CameraModelType model, EncryptServiceConnection connection, string key)
        {
            switch (model)
            {
                case CameraModelType.TigerLake:
                    var tgl = TigerLakeCameraModel.GetInstance();
                    tgl.SetEncryptServiceConnection(connection, key);
                    return tgl;
                case CameraModelType.Alc2370:
                    var sc23c2 = SmartCamera23C2Model.GetInstance();
                    sc23c2.SetEncryptServiceConnection(connection, key);
                    return sc23c2;
                case CameraModelType.AlderLake:
                    var inst = AlderLakeCameraModel.GetInstance();
                    inst.SetEncryptServiceConnection(connection, key);
                    return inst;
                case CameraModelType.MTL:
                    var sapMtl = IpuOnlyCameraModel.GetInstance();
                    sapMtl.SetEncryptServiceConnection(connection, key);
                    return sapMtl;
                case CameraModelType.Unknown:
                default:
                    return null;
            }
        }
    }
}
