namespace Esp8266Driver
{
    /// <summary>
    /// One sensor of a node, as a module address "N&lt;node&gt;S&lt;sensor&gt;" names it.
    /// </summary>
    public class Sensor
    {
        public ushort NodeId { get; set; }
        public byte SensorId { get; set; }
    }
}
