/*
 * A process-wide logger reached through Instance. WriteToLog formats an entry into one line and
 * writes it under the instance lock; OpenLog and CloseLog switch the file on and off, while
 * console output always continues.
 */
using System;
using System.IO;

namespace SystemLogger
{
    public class LogEntry
    {
        public string Domain { get; set; }
        public Logger.LogLevel Level { get; set; }
        public string Address { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Writes each entry as one line to the console and, while open, to log/easyiot.log under the
    /// base directory.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// ClientHandler writes levels other than Error only when DebugMode is set.
        /// </summary>
        public enum LogLevel
        {
            Error,
            Warning,
            Info,
            InternalEvent
        }

        private static readonly Logger _instance = new Logger();
        private StreamWriter _writer;

        public static Logger Instance
        {
            get { return _instance; }
        }

        public void OpenLog()
        {
            lock (this)
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                Directory.CreateDirectory(folder);
                // Appends to an existing file; AutoFlush puts each line on disk as it is written.
                _writer = new StreamWriter(Path.Combine(folder, "easyiot.log"), true);
                _writer.AutoFlush = true;
            }
        }

        public void CloseLog()
        {
            lock (this)
            {
                if (_writer != null)
                    _writer.Close();
                // From here on WriteToLog writes to the console only.
                _writer = null;
            }
        }

        public void WriteToLog(LogEntry entry)
        {
            // Unset fields become empty text, so an entry with only Level, Domain and Description
            // has four spaces between Domain and Description.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + entry.Level + " " + entry.Domain +
                " " + entry.Address + " " + entry.Property + " " + entry.Value + " " + entry.Description;
            lock (this)
            {
                Console.WriteLine(line);
                if (_writer != null)
                    _writer.WriteLine(line);
            }
        }
    }
}
