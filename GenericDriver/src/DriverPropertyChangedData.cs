using System;

namespace GenericDriver
{
    /// <summary>
    /// A new value of one property of one module, as a driver reports it or as a command queues it.
    /// </summary>
    [Serializable]
    public class DriverPropertyChangedData
    {
        public string Domain { get; set; }
        public string Address { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
    }
}
