using System;
using Newtonsoft.Json;

namespace EasyIoT.Data
{
    /// <summary>
    /// Event
    /// </summary>
    public class Event
    {
        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTime Timestamp;

        /// <summary>
        /// Not serialized; it is rebuilt from Timestamp on first read.
        /// </summary>
        [JsonIgnore]
        private double _uts = 0;
        [JsonIgnore]
        public double UnixTimestamp
        {
            get
            {
                // Zero marks "not yet computed", so a timestamp exactly at the epoch is recomputed
                // each time. Because the value is cached, later changes to Timestamp are not
                // reflected.
                if(_uts == 0)
                {
                    // Milliseconds since the Unix epoch, e.g. 1970-01-02 00:00 UTC gives 86400000.
                    TimeSpan span = Timestamp - new DateTime( 1970, 1, 1, 0, 0, 0, 0 );
                    _uts = span.TotalMilliseconds;
                }
                return _uts;
            }
        }

        /// <summary>
        /// Domain of driver
        /// </summary>
        public String Domain = "";

        /// <summary>
        /// Address on driver
        /// </summary>
        public String Address = "";

        /// <summary>
        /// Property
        /// </summary>
        public String Property = "";

        /// <summary>
        /// Updated value
        /// </summary>
        public String Value = "";

        /// <summary>
        /// Description
        /// </summary>
        public String Description = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public Event()
        {
            // Defaults to UTC to match the epoch used for UnixTimestamp.
            this.Timestamp = System.DateTime.UtcNow;
        }
    }
}
