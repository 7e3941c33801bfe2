// Stand-in for the MQTTClient driver, which drives an MQTT broker. Neither that hardware nor
// the driver's own code is here: this only keeps the enabled flag, so the server can load,
// enable and save it. It reports no values and sends nothing.
using System;
using GenericDriver;

namespace MQTTClientDriver
{
    public class MQTTClient : DriverInterface
    {
        private bool _enabled;

        public string Domain
        {
            get { return "MQTTClient"; }
        }

        public event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        public string GetIsEnabled()
        {
            return _enabled ? "1" : "0";
        }

        public string SetIsEnabled(string value)
        {
            _enabled = value == "1";
            return GetIsEnabled();
        }

        public void LoadConfig()
        {
        }

        public bool SaveConfig()
        {
            return true;
        }
    }
}
