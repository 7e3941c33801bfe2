using System;
using GenericDriver;

namespace VirtualDriver
{
    /// <summary>
    /// Driver for modules with no hardware behind them: while it is enabled, a queued command is
    /// raised back at once as the module's new value.
    /// </summary>
    public class Virtual : DriverBase, DriverInterface
    {
        private bool _enabled;

        public override string Domain
        {
            get { return "Virtual"; }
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

        public override void addToSendQueue(DriverPropertyChangedData sendVal)
        {
            var handler = DriverPropertyChangedEvent;
            if (_enabled && handler != null)
            {
                handler(sendVal);
            }
        }
    }
}
