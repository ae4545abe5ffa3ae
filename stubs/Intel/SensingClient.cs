// Shared by the stand-ins for the Intel CST and ICSS sensing clients: keeps which features are
// on and answers each call through the client's listener.
using System;
using System.Collections.Generic;

namespace StandIns
{
    public abstract class SensingClient<TFeature>
    {
        private static readonly HashSet<TFeature> _enabled = new HashSet<TFeature>();
        private readonly string _name;
        private readonly Action<string> _answer;

        protected SensingClient(string name, Action<string> answer)
        {
            _name = name;
            _answer = answer;
        }

        public void Enable(TFeature feature)
        {
            Change(feature, true);
        }

        public void Disable(TFeature feature)
        {
            Change(feature, false);
        }

        protected void Answer(string call, string answer)
        {
            StandIn.Record(_name + "." + call);
            _answer(answer);
        }

        private void Change(TFeature feature, bool isOn)
        {
            lock (_enabled)
            {
                if (isOn)
                {
                    _enabled.Add(feature);
                }
                else
                {
                    _enabled.Remove(feature);
                }
                Answer($"{(isOn ? "Enable" : "Disable")}({feature})", "enabled: " + string.Join(", ", _enabled));
            }
        }
    }
}
