// Stand-in for the Intel CST client (Intel.Cst.Client): presence features and their options.
using System.Threading.Tasks;
using StandIns;

namespace Intel.Cst.Client
{
    public enum FeatureType
    {
        Adl,
        Wpt,
        Woa
    }

    public enum FeatureProperty
    {
        EnableWithExtMonitor,
        PreDimInterval,
        DisengagedDimWaitTime,
        NotPresentDimWaitTime,
        LockAfterDimInterval
    }

    public interface IClientListener
    {
        void OnResponse(string message);
    }

    public class ClientBackendLink : SensingClient<FeatureType>
    {
        public ClientBackendLink(IClientListener listener) : base("Intel.Cst.Client", listener.OnResponse)
        {
        }

        public Task SetOption(FeatureType feature, FeatureProperty property, object value)
        {
            Answer($"SetOption({feature}, {property}, {value})", $"{feature} {property} = {value}");
            return Task.CompletedTask;
        }
    }
}
