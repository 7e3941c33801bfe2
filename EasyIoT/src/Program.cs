/*
 * Console entry point: opens the log, creates the service and idles in one-second sleeps until
 * ShutDown clears _isrunning. Pressing Ctrl+C calls ShutDown, which logs, closes the log and shuts
 * the service down.
 */
using System;
using System.Text;
using SystemLogger;

namespace EasyIoT
{
    class Program
    {
        static bool _isrunning = true;
        static EasyIoTService _easyIoTService;

        static void Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            // The handler leaves e.Cancel false, so the runtime ends the process once the handler
            // returns.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);
            Logger.Instance.OpenLog();

            Logger.Instance.WriteToLog(
                new LogEntry()
                {
                    Domain = "System",
                    Level = Logger.LogLevel.Info,
                    Description = "System started"
                }
                );

            _easyIoTService = new EasyIoTService();

            try
            {
                while (_isrunning)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch
            {
                Console.WriteLine("unknown error");
            }
            // If ShutDown already ran, the null service means this call only clears the flag.
            ShutDown();
        }

        public static void ShutDown()
        {
            // The null check means a repeated call skips the shutdown; the first call logs, closes
            // the log, shuts the service down and drops it.
            if (_easyIoTService != null)
            {
                Logger.Instance.WriteToLog(
                    new LogEntry()
                    {
                        Domain = "System",
                        Level = Logger.LogLevel.Info,
                        Description = "System shutdown"
                    }
                );
                // The log is closed before the service shuts down, so anything logged during
                // service shutdown comes after CloseLog.
                Logger.Instance.CloseLog();
                _easyIoTService.Shutdown();
                _easyIoTService = null;
            }
            _isrunning = false;
        }

        static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            ShutDown();
        }
    }
}
