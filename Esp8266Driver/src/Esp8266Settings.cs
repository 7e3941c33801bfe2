using System;

namespace Esp8266Driver
{
    /// <summary>
    /// The gateway's settings, kept in config/Esp8266.xml.
    /// </summary>
    [Serializable]
    public class Esp8266Settings
    {
        public int Port { get; set; }
        public bool DebugMode { get; set; }
    }
}
