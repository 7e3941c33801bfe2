using System;
using Newtonsoft.Json;

namespace EasyIoT.Data
{
    /// <summary>
    /// Marked serializable so driver settings can be persisted by the binary serializer as well as
    /// JSON.
    /// </summary>
    [Serializable]
    public class Driver
    {
        /// <summary>
        /// Driver domain
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Driver enabled
        /// </summary>
        public bool Enabled { get; set; }
    }
}
