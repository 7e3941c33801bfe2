using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SystemLogger;

namespace SMSGateway
{
    /// <summary>
    /// Gateway to a GSM modem on a serial port, spoken to in text mode (AT+CMGF=1). The modem
    /// hands each new message straight to the port (AT+CNMI=2,2: a line +CMT: "sender",...
    /// followed by the text line); a reader thread takes the lines and raises
    /// ShortMessageReceivedEvent on a pool thread, so a handler may answer with SendSMSInternal.
    /// </summary>
    public class SMSService
    {
        private const string DOMAIN = "SMSGateway";
        private const int COMMAND_TIMEOUT = 5000;
        private const int READ_TIMEOUT = 500;

        private SerialPort _port;
        private Thread _readerTask;
        // Set when the reader thread leaves its loop; Stop waits on it rather than on
        // Thread.Join, which can crash Mono when the thread ends during the join.
        private readonly ManualResetEvent _readerEnded = new ManualResetEvent(true);
        private volatile bool _isrunning;

        // one exchange with the modem at a time
        private readonly object _commandLock = new object();
        private readonly AutoResetEvent _resultEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _promptEvent = new AutoResetEvent(false);
        private string _result;

        // sender of a +CMT line whose text is the next line
        private string _pendingSender;

        public string PortName { get; set; }
        public int BaudRate { get; set; }

        /// <summary>
        /// "*" admits anyone; otherwise the admitted numbers, separated by commas or semicolons.
        /// </summary>
        public string AlowedSender { get; set; }
        public bool DebugMode { get; set; }

        /// <summary>
        /// Anchored pattern a text must match to be sent (the modem's character set).
        /// </summary>
        public string SMSCharRegex { get; set; }
        public List<SMSShortcut> SMSShortcutCollection { get; set; }

        public event Action<ShortMessage> ShortMessageReceivedEvent;

        public SMSService()
        {
            SMSShortcutCollection = new List<SMSShortcut>();
        }

        /// <summary>
        /// Opens PortName at BaudRate, starts the reader thread and sets the modem up (echo off,
        /// text mode, new messages delivered to the port). Answers whether the modem answered OK
        /// to all of it; when not, the port is closed again.
        /// </summary>
        public bool Start()
        {
            Stop();

            try
            {
                _port = new SerialPort(PortName, BaudRate);
                _port.Encoding = Encoding.UTF8;
                _port.ReadTimeout = READ_TIMEOUT;
                _port.WriteTimeout = COMMAND_TIMEOUT;
                _port.Open();
            }
            catch (Exception e)
            {
                log(Logger.LogLevel.Error, "Cannot open " + PortName + ": " + e.Message);
                _port = null;
                return false;
            }

            _isrunning = true;
            _readerEnded.Reset();
            _readerTask = new Thread(new ThreadStart(readerThread));
            _readerTask.IsBackground = true;
            _readerTask.Start();

            bool ret = command("ATE0") && command("AT+CMGF=1") && command("AT+CNMI=2,2,0,0,0");

            if (ret)
            {
                log(Logger.LogLevel.Info, "Modem ready on " + PortName);
            }
            else
            {
                log(Logger.LogLevel.Error, "No modem answers on " + PortName);
                Stop();
            }

            return ret;
        }

        /// <summary>
        /// Stops the reader thread and closes the port.
        /// </summary>
        public void Stop()
        {
            _isrunning = false;

            if (_readerTask != null)
            {
                _readerEnded.WaitOne(2 * READ_TIMEOUT + 1000);
                _readerTask = null;
            }

            if (_port != null)
            {
                try
                {
                    _port.Close();
                }
                catch (Exception)
                {
                }
                _port = null;
            }
        }

        /// <summary>
        /// Sends text to number with AT+CMGS, if it matches SMSCharRegex; a text that does not is
        /// logged and not sent.
        /// </summary>
        public void SendSMSInternal(string number, string text)
        {
            if (text == null || !Regex.IsMatch(text, SMSCharRegex))
            {
                log(Logger.LogLevel.Warning, "Not sent to " + number + ", characters outside the SMS character set: " + text);
                return;
            }

            lock (_commandLock)
            {
                try
                {
                    if (_port == null)
                    {
                        log(Logger.LogLevel.Warning, "Not sent to " + number + ", gateway not started: " + text);
                        return;
                    }

                    _promptEvent.Reset();
                    _resultEvent.Reset();
                    write("AT+CMGS=\"" + number + "\"\r");

                    // the modem asks for the text with "> ", or refuses with an error
                    if (WaitHandle.WaitAny(new WaitHandle[] { _promptEvent, _resultEvent }, COMMAND_TIMEOUT) != 0)
                    {
                        write("\x1B");
                        log(Logger.LogLevel.Error, "Modem refused a message to " + number);
                        return;
                    }

                    write(text + "\x1A");

                    if (_resultEvent.WaitOne(COMMAND_TIMEOUT) && _result == "OK")
                    {
                        if (DebugMode)
                        {
                            log(Logger.LogLevel.Info, "Sent to " + number + ": " + text);
                        }
                    }
                    else
                    {
                        log(Logger.LogLevel.Error, "Modem did not send a message to " + number);
                    }
                }
                catch (Exception e)
                {
                    log(Logger.LogLevel.Error, "Sending to " + number + " failed: " + e.Message);
                }
            }
        }

        /*
         * Sends one AT command and waits for the modem's final answer.
         */
        private bool command(string at)
        {
            lock (_commandLock)
            {
                try
                {
                    _result = null;
                    _resultEvent.Reset();
                    write(at + "\r");
                    return _resultEvent.WaitOne(COMMAND_TIMEOUT) && _result == "OK";
                }
                catch (Exception e)
                {
                    log(Logger.LogLevel.Error, at + " failed: " + e.Message);
                    return false;
                }
            }
        }

        private void write(string data)
        {
            if (DebugMode)
            {
                log(Logger.LogLevel.Info, "-> " + data.Replace("\r", "").Replace("\x1A", "<Ctrl+Z>").Replace("\x1B", "<Esc>"));
            }
            _port.Write(data);
        }

        /*
         * Reads the port until Stop: splits it into lines, and sees the "> " prompt, which ends
         * no line.
         */
        private void readerThread()
        {
            byte[] buffer = new byte[256];
            List<byte> line = new List<byte>();

            while (_isrunning)
            {
                int count;
                try
                {
                    count = _port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    if (_isrunning)
                    {
                        log(Logger.LogLevel.Error, "Reading " + PortName + " failed: " + e.Message);
                        Thread.Sleep(READ_TIMEOUT);
                    }
                    continue;
                }

                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] == '\n')
                    {
                        processLine(Encoding.UTF8.GetString(line.ToArray()).Trim('\r'));
                        line.Clear();
                    }
                    else
                    {
                        line.Add(buffer[i]);
                        if (line.Count == 2 && line[0] == '>' && line[1] == ' ')
                        {
                            line.Clear();
                            _promptEvent.Set();
                        }
                    }
                }
            }
            _readerEnded.Set();
        }

        private void processLine(string line)
        {
            if (_pendingSender != null)
            {
                string sender = _pendingSender;
                _pendingSender = null;
                if (DebugMode)
                {
                    log(Logger.LogLevel.Info, "<- " + line);
                }
                received(sender, line);
                return;
            }

            if (line == "")
            {
                return;
            }

            if (DebugMode)
            {
                log(Logger.LogLevel.Info, "<- " + line);
            }

            if (line == "OK" || line == "ERROR" || line.StartsWith("+CMS ERROR") || line.StartsWith("+CME ERROR"))
            {
                _result = line;
                _resultEvent.Set();
            }
            else
            {
                Match cmt = Regex.Match(line, "^\\+CMT: \"([^\"]*)\"");
                if (cmt.Success)
                {
                    _pendingSender = cmt.Groups[1].Value;
                }
            }
        }

        /*
         * A message from an admitted sender is raised, a shortcut's text replaced by its command.
         */
        private void received(string sender, string text)
        {
            if (!isAllowed(sender))
            {
                if (DebugMode)
                {
                    log(Logger.LogLevel.Info, "Dropped a message from " + sender + ", sender not allowed");
                }
                return;
            }

            SMSShortcut shortcut = SMSShortcutCollection.Find(s => s.Shortcut == text);
            if (shortcut != null)
            {
                text = shortcut.Command;
            }

            ShortMessage sms = new ShortMessage() { Sender = sender, Message = text };
            Action<ShortMessage> handler = ShortMessageReceivedEvent;

            if (handler != null)
            {
                // not on the reader thread: the handler's answer needs it to read the modem
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        handler(sms);
                    }
                    catch (Exception e)
                    {
                        log(Logger.LogLevel.Error, "Processing a message from " + sender + " failed: " + e.Message);
                    }
                });
            }
        }

        private bool isAllowed(string sender)
        {
            string allowed = AlowedSender ?? "";

            if (allowed.Trim() == "*")
            {
                return true;
            }

            foreach (string number in allowed.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (number.Trim() == sender)
                {
                    return true;
                }
            }
            return false;
        }

        private void log(Logger.LogLevel level, string description)
        {
            Logger.Instance.WriteToLog(new LogEntry() { Domain = DOMAIN, Level = level, Address = PortName, Description = description });
        }
    }
}
