/*
 * Holds the module list shared across the process as a single instance, and moves it to and from
 * modules.xml in the config folder beside the program's binaries. LoadModules adds what the file
 * holds to the list, and SaveModules writes the whole list back, creating the folder if needed.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace GenericDriver
{
    /// <summary>
    /// The one list of modules that the server and every driver share, kept in config/modules.xml.
    /// </summary>
    public class Modules
    {
        private const string MODULES_FILE = "modules.xml";
        /// <summary>
        /// Created once, the first time the class is used; the private constructor stops any other
        /// instance being made.
        /// </summary>
        private static readonly Modules _instance = new Modules();

        public static Modules Instance
        {
            get { return _instance; }
        }

        public LockedList<Module> ModuleList { get; private set; }

        private Modules()
        {
            ModuleList = new LockedList<Module>();
        }

        private static string FilePath
        {
            // Resolved against the application's base folder, not the working directory, so
            // loading and saving use the same file wherever the process was started from.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", MODULES_FILE); }
        }

        public void Clear()
        {
            ModuleList.Clear();
        }

        public Module Find(string domain, string address)
        {
            return ModuleList.Find(m => m.Domain == domain && m.Address == address);
        }

        public void LoadModules()
        {
            // With no file yet, the list is left as it is, which is empty on a first start.
            if (!File.Exists(FilePath))
                return;
            using (var reader = new StreamReader(FilePath))
            {
                var loaded = (LockedList<Module>)new XmlSerializer(typeof(LockedList<Module>)).Deserialize(reader);
                foreach (Module module in loaded)
                {
                    // Entries are appended rather than swapped in, so the ModuleList object stays
                    // the same and anything already in it is kept.
                    ModuleList.Add(module);
                }
            }
        }

        public bool SaveModules()
        {
            // Two SaveModules calls take turns here, but LoadModules does not take this lock.
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                using (XmlWriter writer = XmlWriter.Create(FilePath, new XmlWriterSettings() { Indent = true }))
                {
                    new XmlSerializer(typeof(LockedList<Module>)).Serialize(writer, ModuleList);
                }
            }
            // Returns true once the write has finished; a failed write throws instead of returning
            // false.
            return true;
        }
    }
}
