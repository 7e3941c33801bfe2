using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GenericDriver
{
    /// <summary>
    /// One property of a module. Setting Value stamps UpdateTime (UTC), the time the database
    /// records for it.
    /// </summary>
    [Serializable]
    public class ModuleParameter
    {
        private string _value;

        public string Name { get; set; }

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                UpdateTime = DateTime.UtcNow;
            }
        }

        public DateTime UpdateTime { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public int AvreageInterval { get; set; }
        public bool LogToDatabase { get; set; }
        public bool ChartSteps { get; set; }
        public bool DisableUINotification { get; set; }

        /// <summary>
        /// Set by the web interface when the user edited the property.
        /// </summary>
        [XmlIgnore]
        public bool UIUpdate { get; set; }

        [XmlIgnore]
        public DateTime LastDbWrite { get; set; }

        /// <summary>
        /// Values waiting for the next interval average.
        /// </summary>
        [XmlIgnore]
        public List<string> Measurments { get; set; }

        public ModuleParameter()
        {
            Measurments = new List<string>();
        }
    }
}
