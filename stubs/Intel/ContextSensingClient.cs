// Stand-in for the Intel context-sensing (ICSS) client: presence features on the TigerLake camera.
using StandIns;

namespace ContextSensingClient
{
    public enum FeatureType
    {
        ADAPTIVE_DIMMING,
        WAKE,
        LOCK
    }

    public interface IClientListener
    {
        void OnResponse(string message);
    }

    public class ClientBackendLink : SensingClient<FeatureType>
    {
        public ClientBackendLink(IClientListener listener) : base("ContextSensingClient", listener.OnResponse)
        {
        }
    }
}
