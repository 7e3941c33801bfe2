using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using EasyIoT.Automation;

namespace EasyIoT.Automation
{
    /// <summary>
    /// EasyIoT program Group
    /// </summary>
    [Serializable]
    public class ProgramGroup
    {
        /// <summary>
        /// Name of group
        /// </summary>
        public String GroupName { get; set; }

        /// <summary>
        /// programs in program group
        /// </summary>
        public List<ProgramContainer> Programs { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ProgramGroup()
        {
            // Starts with an empty list so callers can add programs without a null check. A setter
            // can still replace it with null.
            this.Programs = new List<ProgramContainer>();
        }
    }
}
