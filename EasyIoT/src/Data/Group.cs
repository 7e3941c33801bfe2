using System;
using System.Collections.Generic;
using GenericDriver;

namespace EasyIoT.Data
{
    /// <summary>
    /// A named group of modules, kept in config/groups.xml.
    /// </summary>
    [Serializable]
    public class Group
    {
        public string GroupName { get; set; }
        public List<Module> Modules { get; set; }

        public Group()
        {
            Modules = new List<Module>();
        }
    }
}
