namespace GenericDriver
{
    public class DriverBase
    {
        public virtual string Domain { get { return "Unkonown"; } }

        /// <summary>
        /// In this class the queue call does nothing, so commands reach a device only through a
        /// driver that overrides it.
        /// </summary>
        public virtual void addToSendQueue(DriverPropertyChangedData sendVal)
        {

        }


        public virtual string ControlOn(string address)
        {
            string r = "";

            // A module matches only when both its domain and its address equal this driver's, so a
            // driver never queues for another domain's module.
            Module s = Modules.Instance.ModuleList.Find(
                delegate(Module mc)
                {
                    return ((mc.Domain == this.Domain) && (mc.Address == address));
                });

            if (s != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.DigitalValue", Value = "1" });
                r = "1";
            }
            return r;
        }

        public virtual string ControlOff(string address)
        {
            // When no module matches, this returns "0", while ControlOn and ControlLevel return an
            // empty string in that case; "1" still means the command was queued.
            string r = "0";
            Module s = Modules.Instance.ModuleList.Find(
                delegate(Module mc)
                {
                    return ((mc.Domain == this.Domain) && (mc.Address == address));
                });

            if (s != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.DigitalValue", Value = "0" });
                r = "1";
            }

            return r;
        }

        /// <summary>
        /// Value is passed through unchanged; only the device type decides which property it is
        /// written to.
        /// </summary>
        public virtual string ControlLevel(string address, string value)
        {
            string r = string.Empty;

            Module s = Modules.Instance.ModuleList.Find(
                delegate(Module mc)
                {
                    return ((mc.Domain == this.Domain) && (mc.Address == address));
                });

            if (s != null)
            {
                if (s.DeviceType == Module.DeviceTypes.S_ANALOG_OUTPUT)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.AnalogValue", Value = value });
                    r = "1";
                }
                else if (s.DeviceType == Module.DeviceTypes.S_TEMP_AO)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.Temperature", Value = value });
                    r = "1";
                }
                else if (s.DeviceType == Module.DeviceTypes.S_HUM_AO)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.Humidity", Value = value });
                    r = "1";
                }
                else if (s.DeviceType == Module.DeviceTypes.S_DIMMER)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.DimmerLevel", Value = value });
                    r = "1";
                }
            }

            // Empty when the module is missing or its device type is none of the four handled
            // kinds, so nothing was queued.
            return r;
        }
    }

}
