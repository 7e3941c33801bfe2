/*
 * Describes a device as a domain, an address, a type and a list of named properties; Control looks
 * modules up and ClientHandler creates them in inclusion mode.
 */
using System;
using System.Collections.Generic;

namespace GenericDriver
{
    /// <summary>
    /// A device known to the server: a driver domain, its address on that driver and its properties.
    /// </summary>
    [Serializable]
    public class Module
    {
        /// <summary>
        /// ClientHandler casts a presentation frame's Type byte to this enum, so the order is the
        /// wire code: Unknown 0 up to S_DIMMER 10.
        /// </summary>
        public enum DeviceTypes
        {
            Unknown,
            PushButton,
            DigitalInput,
            DigitalOutput,
            LeakSensor,
            TemperatureSensor,
            HumiditySensor,
            S_ANALOG_OUTPUT,
            S_TEMP_AO,
            S_HUM_AO,
            S_DIMMER
        }

        public string Domain { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public DeviceTypes DeviceType { get; set; }
        public List<ModuleParameter> Properties { get; set; }

        public Module()
        {
            Properties = new List<ModuleParameter>();
        }

        public ModuleParameter FindProperty(string name)
        {
            // Exact, case-sensitive match; returns the first such property or null.
            return Properties.Find(p => p.Name == name);
        }
    }
}
