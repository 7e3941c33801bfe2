/*
 * Turns on, off and level commands for a module address into property-change messages handed to
 * addToSendQueue. Each command first looks the address up in the shared
 * Modules.Instance.ModuleList, matching on both this driver's Domain and the address, and queues
 * nothing if no module matches. Subclasses supply Domain and the real send queue by overriding
 * them.
 */
namespace GenericDriver
{
    public class DriverBase
    {
        /// <summary>
        /// Module lookups compare against this value, so a subclass that doesn't override it only
        /// finds modules whose Domain equals this string.
        /// </summary>
        public virtual string Domain { get { return "Unkonown"; } }

        /// <summary>
        /// The base body discards the message, so Control calls send nothing unless a subclass
        /// overrides this.
        /// </summary>
        public virtual void addToSendQueue(DriverPropertyChangedData sendVal)
        {

        }


        /// <summary>
        /// Queues Sensor.DigitalValue = "1" and returns "1" when the module exists; otherwise
        /// returns an empty string.
        /// </summary>
        public virtual string ControlOn(string address)
        {
            string retVal = "";

            Module module = Modules.Instance.ModuleList.Find(
                delegate(Module mc)
                {
                    return ((mc.Domain == this.Domain) && (mc.Address == address));
                });

            if (module != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.DigitalValue", Value = "1" });
                retVal = "1";
            }
            return retVal;
        }

        /// <summary>
        /// Returns "0" when no module matches and "1" when the off message was queued.
        /// </summary>
        public virtual string ControlOff(string address)
        {
            string retVal = "0";
            Module module = Modules.Instance.ModuleList.Find(
                delegate(Module mc)
                {
                    return ((mc.Domain == this.Domain) && (mc.Address == address));
                });

            if (module != null)
            {
                addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.DigitalValue", Value = "0" });
                retVal = "1";
            }

            return retVal;
        }

        /// <summary>
        /// The property written depends on the module's DeviceType, e.g. an S_DIMMER with value
        /// "50" queues Sensor.DimmerLevel = "50" and returns "1".
        /// </summary>
        public virtual string ControlLevel(string address, string value)
        {
            string retVal = string.Empty;

            Module module = Modules.Instance.ModuleList.Find(
                delegate(Module mc)
                {
                    return ((mc.Domain == this.Domain) && (mc.Address == address));
                });

            if (module != null)
            {
                if (module.DeviceType == Module.DeviceTypes.S_ANALOG_OUTPUT)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.AnalogValue", Value = value });
                    retVal = "1";
                }
                else if (module.DeviceType == Module.DeviceTypes.S_TEMP_AO)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.Temperature", Value = value });
                    retVal = "1";
                }
                else if (module.DeviceType == Module.DeviceTypes.S_HUM_AO)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.Humidity", Value = value });
                    retVal = "1";
                }
                else if (module.DeviceType == Module.DeviceTypes.S_DIMMER)
                {
                    addToSendQueue(new DriverPropertyChangedData() { Domain = this.Domain, Address = address, Property = "Sensor.DimmerLevel", Value = value });
                    retVal = "1";
                }
            }

            // Empty when the module is missing or its DeviceType is none of the four handled
            // types.
            return retVal;
        }
    }

}
