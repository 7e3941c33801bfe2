/*
 * Runs the ESP8266 driver as a TCP server. connect starts a worker thread and a cleaner thread:
 * the worker listens on Settings.Port and wraps each accepted socket in a ClientHandler, and the
 * cleaner stops clients that report a timeout. disconnect stops the clients, the listener and both
 * threads. Incoming node messages reach MessageReceived, which maps each reading to a property
 * name and raises DriverPropertyChangedEvent for the matching module. ControlOn and ControlOff
 * queue outgoing commands in QueueSend and signal the handlers of the target node. Module
 * addresses have the form "N<node>S<sensor>", and the settings are saved as XML after every
 * setting change.
 */
using GenericDriver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Esp8266Driver
{
    /// <summary>
    /// Exposes string-based getters and setters ("1"/"0" flags, port text), so a caller can drive
    /// the gateway with plain text values.
    /// </summary>
    public class Esp8266 : DriverInterface
    {
        /// <summary>
        /// File name of the settings file, saved beside CONFIG under the application base directory
        /// by SaveConfig and LoadConfig.
        /// </summary>
        private const string ESP8266_CONFIG_FILE = "Esp8266.xml";
        public Esp8266Settings Settings { get; set; }
        /// <summary>
        /// Handlers for the currently open node connections. disconnect and the cleaner thread stop
        /// entries here, and addToSendQueue scans it by NodeId.
        /// </summary>
        public LockedList<ClientHandler> ClientList { get; set; }
        /// <summary>
        /// Pending outgoing commands. Every access in this class locks the list itself: connect
        /// clears it and addToSendQueue appends to it.
        /// </summary>
        public List<DriverPropertyChangedData> QueueSend;
        private const string CONFIG = "config";
        /// <summary>
        /// Upper bound applied to a port parsed by SetPort.
        /// </summary>
        private const int MAX_PORT = 65535;
        /// <summary>
        /// True only during the 15-second window opened by AddNode. Outside that window
        /// GetNewNodeId refuses to hand out ids.
        /// </summary>
        public bool InclusionMode { get; set; }
        /// <summary>
        /// Set and cleared together with _isRunning in connect, disconnect and the worker's
        /// failed-bind path, so IsConnected reports the same state as IsRunning.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Loop condition for both background threads. Clearing it is how disconnect asks them to
        /// end.
        /// </summary>
        private bool _isRunning;
        public bool IsRunning
        {
            get { return _isRunning; }
        }

        private Thread _workerTask;
        private Thread _cleanerTask;
        /// <summary>
        /// The listener the worker opened, stored so that disconnect can stop it from another
        /// thread and unblock AcceptSocket.
        /// </summary>
        private TcpListener _listener;

        /// <summary>
        /// Entries gathered during an inclusion window. AddNode clears the list at the start of the
        /// window and reads it at the end.
        /// </summary>
        public LockedList<string> NewNodes { get; set; }

        /// <summary>
        /// Sets the defaults, which stay in effect when LoadConfig finds no readable file. The port
        /// and debug mode are written through Settings, so a later LoadConfig replaces them with
        /// the saved values.
        /// </summary>
        public Esp8266()
        {
            _connected = false;
            Settings = new Esp8266Settings();
            QueueSend = new List<DriverPropertyChangedData>();
            ClientList = new LockedList<ClientHandler>();
            Settings.DebugMode = true;
            Settings.Port = 37602;
            InclusionMode = false;
            NewNodes = new LockedList<string>();
        }

        public string Domain
        {
            get { return "Esp8266"; }
        }

        public bool IsConnected
        {
            get { return _connected; }
        }

        #region Event Handling

        public event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;

        #endregion Event Handling

        #region TCP Gateway

        /// <summary>
        /// Reports whether the server threads were started and not yet stopped, not whether any
        /// node is connected.
        /// </summary>
        public string GetIsEnabled()
        {
            if (!_isRunning)
                return "0";
            return "1";
        }

        /// <summary>
        /// Only the exact text "1" enables the server, and any other value disables it. The
        /// settings are saved in both cases, and the result is "1" only when enabling reported
        /// success.
        /// </summary>
        public string SetIsEnabled(string value)
        {
            string retVal;
            if (value == "1")
            {
                bool ok = connect();
                retVal = ok ? "1" : "0";
            }
            else
            {
                disconnect();
                retVal = "0";
            }
            SaveConfig();
            return retVal;
        }

        /// <summary>
        /// A value that does not parse, or is below 1, leaves the port as it was and returns an
        /// empty string. A parsed value above 65535 is stored as 65535. A running server is
        /// restarted so the new port takes effect, and the lock keeps two concurrent port changes
        /// from interleaving the restart.
        /// </summary>
        public string SetPort(string port)
        {
            string retVal = "";
            lock (this)
            {
                int p;
                if (int.TryParse(port, out p) && p > 0)
                {
                    Settings.Port = p;
                    // The upper bound is applied here. For example, "70000" becomes 65535.
                    Settings.Port = Math.Min(Settings.Port, MAX_PORT);
                    if (_isRunning)
                    {
                        disconnect();
                        connect();
                    }
                    retVal = Settings.Port.ToString();
                }
            }
            SaveConfig();
            return retVal;
        }

        /// <summary>
        /// Returns the stored port, which can differ from the port in use if a SetPort call has not
        /// yet restarted the server.
        /// </summary>
        public string GetPort()
        {
            return Settings.Port.ToString();
        }

        public bool IsDeviceConnected()
        {
            return true;
        }

        public string GetDebugMode()
        {
            if (Settings.DebugMode)
                return "1";
            return "0";
        }

        /// <summary>
        /// Any value other than "1" turns debug logging off. The result reflects the stored flag
        /// after the change.
        /// </summary>
        public string SetDebugMode(string mode)
        {
            Settings.DebugMode = mode == "1";
            SaveConfig();
            if (Settings.DebugMode)
                return "1";
            return "0";
        }

        /// <summary>
        /// Writes Settings to &lt;base directory&gt;/config/Esp8266.xml with indented XML. The old
        /// file is deleted first, so a failure after the delete leaves no file until the next
        /// successful save. Failures are logged and reported as false.
        /// </summary>
        public bool SaveConfig()
        {
            bool retVal = false;
            try
            {
                // The config folder must already exist, or XmlWriter.Create throws and the save
                // fails through the catch below.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, ESP8266_CONFIG_FILE);
                if (File.Exists(path)) File.Delete(path);

                XmlWriterSettings writerSettings = new XmlWriterSettings();
                writerSettings.Indent = true;

                // The serializer is built from the runtime type of Settings, so every public
                // read/write property of that object is written.
                XmlSerializer s = new XmlSerializer(Settings.GetType());
                XmlWriter w = XmlWriter.Create(path, writerSettings);
                s.Serialize(w, Settings);
                w.Close();

                retVal = true;
            }
            catch (Exception ex)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = Domain,
                    Level = SystemLogger.Logger.LogLevel.Error,
                    Description = ex.Message + "\n" + ex.StackTrace
                });
            }
            return retVal;
        }

        /// <summary>
        /// Replaces Settings with the saved copy. A missing file makes the StreamReader throw,
        /// which is logged and leaves the current settings unchanged.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(Esp8266Settings));
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG, ESP8266_CONFIG_FILE);

                // READING THE FILE AND DESERIALIZE DATA
                StreamReader reader = new StreamReader(path);
                try
                {
                    // A file that does not deserialize is ignored without logging, and Settings
                    // keeps its previous object.
                    Settings = (Esp8266Settings)xs.Deserialize(reader);
                }
                catch
                {
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = Domain,
                    Level = SystemLogger.Logger.LogLevel.Error,
                    Description = ex.Message + "\n" + ex.StackTrace
                });
            }
        }

        public bool Send(DriverPropertyChangedData sendVal)
        {
            return true;
        }

        /// <summary>
        /// Start the TCP server and the client cleaner threads.
        /// </summary>
        private bool connect()
        {
            // Enabling a running server keeps it as it is: a second worker could not bind the
            // port.
            if (_isRunning)
            {
                return true;
            }
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = Domain,
                    Level = SystemLogger.Logger.LogLevel.Info,
                    Description = "MySensors Connect"
                });
            }
            // Both flags are set before the threads start, so their loops see _isRunning as true
            // on their first check.
            _isRunning = true;
            _connected = true;
            lock (QueueSend)
            {
                // Commands queued while the server was stopped are dropped here, so a restart
                // begins with an empty queue.
                QueueSend.Clear();
            }
            _workerTask = new Thread(workerThread);
            _workerTask.Start();
            _cleanerTask = new Thread(cleanerThread);
            _cleanerTask.Start();
            // Returns the flag as it stands right after the threads start. If the worker later
            // fails to bind the port, it clears the flag, and this return value may not show that.
            return _isRunning;
        }

        /// <summary>
        /// Shuts the server down in order: flags first, so both loops stop at their next check,
        /// then the client connections, then the listener and threads.
        /// </summary>
        private void disconnect()
        {
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = Domain,
                    Level = SystemLogger.Logger.LogLevel.Info,
                    Description = "MySensors Disconnect"
                });
            }
            // Cleared first, so that any wake-up in either thread finds the loop condition false.
            _isRunning = false;
            _connected = false;

            #region Destroy active clients.

            try
            {
                // Stopping each client's read closes the node connections. StopRead takes the
                // client off ClientList, so the list is walked from its end. Exceptions are
                // swallowed so the thread shutdown below still runs.
                for (int i = ClientList.Count - 1; i >= 0; i--)
                {
                    ClientHandler ch = ClientList[i];
                    ch.StopRead();
                }
            }
            catch
            {
            }

            #endregion Destroy active clients.

            // One counter serves both waits. The worker and the cleaner together get at most 20
            // polls of 50 ms, about one second in total, before an abort.
            int times = 0;
            try
            {
                // The worker can sit blocked in AcceptSocket. Stopping the listener ends that
                // call, closes the port and lets the worker see _isRunning; an abort after the
                // wait remains the fallback, as aborting the thread leaves the port open.
                if (_listener != null)
                {
                    _listener.Stop();
                }
                while (_workerTask != null && (times < 20 && _workerTask.IsAlive))
                {
                    Thread.Sleep(50);
                    times++;
                }
                if (_workerTask.IsAlive)
                {
                    _workerTask.Abort();
                }
                // If the worker used up the 20 polls, this loop does not run and the cleaner is
                // checked at once.
                while (_cleanerTask != null && (times < 20 && _cleanerTask.IsAlive))
                {
                    Thread.Sleep(50);
                    times++;
                }
                if (_cleanerTask.IsAlive)
                {
                    _cleanerTask.Abort();
                }
            }
            catch
            {
            }
            // The references are cleared so that a later connect creates fresh threads.
            _cleanerTask = null;
            _workerTask = null;
        }

        /// <summary>
        /// Every 100 ms, asks each client whether it has timed out and stops those that have.
        /// Errors from a list that changes during the scan are swallowed so that the loop keeps
        /// running.
        /// </summary>
        private void cleanerThread()
        {
            while (_isRunning)
            {
                try
                {
                    for (int i = 0; i < ClientList.Count; i++)
                    {
                        ClientHandler ch = ClientList[i];
                        if (ch.isTimeout())
                            ch.StopRead();
                    }
                }
                catch
                {
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Blocks the caller for 15 seconds with InclusionMode on. It then returns the entries
        /// collected in NewNodes, joined with ", ", and saves the module list.
        /// </summary>
        public string AddNode()
        {
            string retVal = "";
            NewNodes.Clear();
            InclusionMode = true;
            // During this sleep GetNewNodeId hands out free node ids, because InclusionMode is
            // true.
            Thread.Sleep(15000);
            InclusionMode = false;
            foreach (var newNode in NewNodes)
            {
                retVal = retVal + newNode + ", ";
            }
            // Removes the trailing separator. For example, "N3S0, N3S1, " becomes "N3S0, N3S1".
            // With no entries the result stays empty.
            if (retVal.Length > 2)
            {
                retVal = retVal.Substring(0, retVal.Length - 2);
            }
            Modules.Instance.SaveModules();
            return retVal;
        }

        /// <summary>
        /// Removes the first module of this domain whose address matches exactly, and returns "1"
        /// if one was found, else "0". The module list is saved either way.
        /// </summary>
        public string RemoveModule(string address)
        {
            string retVal = "0";
            var module = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain && mc.Address == address);
            if (module != null)
            {
                Modules.Instance.ModuleList.Remove(module);
                retVal = "1";
            }
            Modules.Instance.SaveModules();
            return retVal;
        }

        /// <summary>
        /// Binds a listener on all interfaces at Settings.Port, then accepts connections until
        /// _isRunning is cleared. Each socket gets its own ClientHandler, which receives this
        /// driver so that it can report back.
        /// </summary>
        private void workerThread()
        {
            int counter = 0;
            TcpListener listener = null;
            //Setup tcp listener.
            while (counter < 5)
            {
                try
                {
                    listener = new TcpListener(IPAddress.Any, Settings.Port);
                    listener.Start();
                    counter = 5;
                    _listener = listener;
                }
                catch
                {
                    listener = null;
                    counter += 1;
                    Thread.Sleep(10);
                }
            }
            // With all 5 attempts failed, the server counts as stopped, so the accept loop is
            // skipped. This message is written even then.
            if (listener == null)
            {
                _isRunning = false;
                _connected = false;
            }
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = "Esp8266",
                    Level = SystemLogger.Logger.LogLevel.Info,
                    Description = "Server Started"
                });
            }
            // Exceptions from AcceptSocket are swallowed, including the one raised when disconnect
            // stops the listener. The loop then re-checks _isRunning, so a failed accept while
            // running simply tries again.
            while (_isRunning)
            {
                try
                {
                    Socket socket = listener.AcceptSocket();
                    ClientHandler clientHandler = new ClientHandler(socket, this);
                    // The handler is not added to ClientList here.
                    clientHandler.StartRead();
                }
                catch
                {
                }
            }

            //Stop tcp listener.
            if (listener != null)
            {
                listener.Stop();
            }
            if (Settings.DebugMode)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = "Esp8266",
                    Level = SystemLogger.Logger.LogLevel.Info,
                    Description = "Server Stopped"
                });
            }
        }

        /// <summary>
        /// Outside inclusion mode, returns ClientHandler.NO_NODE_ID. Otherwise it returns the
        /// lowest id from 1 that no module of this domain uses as its node number. For example,
        /// with modules N1S0, N1S1 and N2S0 it returns 3.
        /// </summary>
        public ushort GetNewNodeId()
        {
            if (InclusionMode == false)
                return ClientHandler.NO_NODE_ID;
            ushort newNodeId = 1;
            // If every id below NO_NODE_ID is taken, the loop ends with newNodeId equal to
            // NO_NODE_ID, the same value as the refusal case.
            while (newNodeId < ClientHandler.NO_NODE_ID)
            {
                // Takes the node part of an address as the text between the first character and
                // the first "S". For "N12S3" that is "12", compared as text with the candidate id.
                var module = Modules.Instance.ModuleList.Find(mc => mc.Domain.Equals(Domain) && mc.Address.Substring(1, mc.Address.IndexOf("S") - 1).Equals(newNodeId.ToString()));
                if (module == null)
                    break;
                newNodeId++;
            }
            return newNodeId;
        }

        /// <summary>
        /// Queues a command to set the output to "1", but only for a known module of this domain
        /// with this exact address. The result says whether a command was queued, not whether the
        /// node received it.
        /// </summary>
        public string ControlOn(string address)
        {
            string retVal = "0";
            var module = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain && mc.Address == address);
            if (module != null)
            {
                addToSendQueue(new DriverPropertyChangedData()
                {
                    Domain = Domain,
                    Address = address,
                    Property = "Sensor.DigitalOutput",
                    Value = "1"
                });
                retVal = "1";
            }
            return retVal;
        }

        /// <summary>
        /// Same as ControlOn with the value "0".
        /// </summary>
        public string ControlOff(string address)
        {
            string retVal = "0";
            var module = Modules.Instance.ModuleList.Find(mc => mc.Domain == this.Domain && mc.Address == address);
            if (module != null)
            {
                addToSendQueue(new DriverPropertyChangedData()
                {
                    Domain = Domain,
                    Address = address,
                    Property = "Sensor.DigitalOutput",
                    Value = "0"
                });
                retVal = "1";
            }
            return retVal;
        }

        /// <summary>
        /// Parses "N&lt;node&gt;S&lt;sensor&gt;" into ids and returns null if either letter is
        /// missing. For "N12S3": s is 3, node is Substring(1, 2) = "12", and sensorPart is
        /// Substring(4, 1) = "3". The node part always starts at index 1, whatever the position of
        /// "N".
        /// </summary>
        public static Sensor GetSensor(string address)
        {
            Sensor sensor = null;
            int n = address.IndexOf("N");
            int s = address.IndexOf("S");
            if (n != -1 && s != -1)
            {
                string node = address.Substring(1, s - 1);
                string sensorPart = address.Substring(s + 1, address.Length - s - 1);

                ushort nodeId = 0;
                byte sensorId = 0;
                // TryParse sets its output to 0 on failure, so a non-numeric part or an
                // out-of-range sensor such as "300" yields id 0.
                ushort.TryParse(node, out nodeId);
                byte.TryParse(sensorPart, out sensorId);
                sensor = new Sensor()
                {
                    NodeId = nodeId,
                    SensorId = sensorId
                };
            }
            return sensor;
        }

        /// <summary>
        /// Appends the command and signals every open client whose NodeId matches the address, all
        /// while holding the QueueSend lock. A handler that takes the same lock on signal therefore
        /// waits until this method returns.
        /// </summary>
        private void addToSendQueue(DriverPropertyChangedData sendVal)
        {
            lock (QueueSend)
            {
                QueueSend.Add(sendVal);
                var sensor = GetSensor(sendVal.Address);
                try
                {
                    for (int i = 0; i < ClientList.Count; i++)
                    {
                        ClientHandler ch = ClientList[i];
                        if (sensor.NodeId == ch.NodeId)
                            ch.SignalSend();
                    }
                }
                catch
                {
                }
            }
        }

        public void MessageReceived(Esp8266Message message)
        {
            // Without a subscriber, every message is dropped before any lookup or logging.
            if (DriverPropertyChangedEvent != null)
            {
                // C_SET messages carry sensor values. The module is looked up by the exact address
                // built from the sender and sensor ids.
                if (message.Msg.Header.Command == (byte)Esp8266Message.CommandType.C_SET)
                {
                    var module = GetModule(message.Msg.Header.Sender, message.Msg.Header.Sensor);
                    if (module != null)
                    {
                        // Each data type is accepted only for matching device types, and also for
                        // Unknown. A mismatch is logged in debug mode and produces no event.
                        switch ((Esp8266Message.DataType)(message.Msg.Header.Type))
                        {
                            // A digital input is reported under different properties depending on
                            // the module's device type: PushButton or Unknown gives DigitalInput,
                            // DigitalInput gives DoorWindow, and LeakSensor gives Leak.
                            case Esp8266Message.DataType.V_DIGITAL_INPUT:
                                if (module.DeviceType == Module.DeviceTypes.PushButton || module.DeviceType == Module.DeviceTypes.Unknown)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalInput",
                                        Value = message.getMessageString()
                                    });
                                    return;
                                }
                                else if (module.DeviceType == Module.DeviceTypes.DigitalInput)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DoorWindow",
                                        Value = message.getMessageString()
                                    });
                                    return;
                                }
                                else if (module.DeviceType == Module.DeviceTypes.LeakSensor)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Leak",
                                        Value = message.getMessageString()
                                    });
                                    return;
                                }
                                if (Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                                    {
                                        Domain = "Esp8266",
                                        Level = SystemLogger.Logger.LogLevel.Error,
                                        Description = "Invalid DataType(" + (Esp8266Message.DataType)(message.Msg.Header.Type) + "), DeviceType (" + module.DeviceType + ") combination"
                                    });
                                }
                                break;
                            case Esp8266Message.DataType.V_DIGITAL_OUTPUT:
                                if (module.DeviceType == Module.DeviceTypes.DigitalOutput || module.DeviceType == Module.DeviceTypes.Unknown)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DigitalOutput",
                                        Value = message.getMessageString()
                                    });
                                    return;
                                }
                                if (Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                                    {
                                        Domain = "MySensors",
                                        Level = SystemLogger.Logger.LogLevel.Error,
                                        Description = "Invalid DataType(" + (Esp8266Message.DataType)(message.Msg.Header.Type) + "), DeviceType (" + module.DeviceType + ") combination"
                                    });
                                }
                                break;
                            case Esp8266Message.DataType.V_DOOR:
                                if (module.DeviceType == Module.DeviceTypes.DigitalInput || module.DeviceType == Module.DeviceTypes.Unknown)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.DoorWindow",
                                        Value = message.getMessageString()
                                    });
                                    return;
                                }
                                if (Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                                    {
                                        Domain = "MySensors",
                                        Level = SystemLogger.Logger.LogLevel.Error,
                                        Description = "Invalid DataType(" + (Esp8266Message.DataType)(message.Msg.Header.Type) + "), DeviceType (" + module.DeviceType + ") combination"
                                    });
                                }
                                break;
                            case Esp8266Message.DataType.V_TEMP:
                                if (module.DeviceType == Module.DeviceTypes.TemperatureSensor || module.DeviceType == Module.DeviceTypes.Unknown)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Temperature",
                                        Value = message.getMessageString()
                                    });
                                    return;
                                }
                                if (Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                                    {
                                        Domain = "MySensors",
                                        Level = SystemLogger.Logger.LogLevel.Error,
                                        Description = "Invalid DataType(" + (Esp8266Message.DataType)(message.Msg.Header.Type) + "), DeviceType (" + module.DeviceType + ") combination"
                                    });
                                }
                                break;
                            case Esp8266Message.DataType.V_HUM:
                                if (module.DeviceType == Module.DeviceTypes.HumiditySensor || module.DeviceType == Module.DeviceTypes.Unknown)
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = GetHAAddress(message.Msg.Header.Sender, message.Msg.Header.Sensor),
                                        Property = "Sensor.Humidity",
                                        Value = message.getMessageString()
                                    });
                                    return;
                                }
                                if (Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                                    {
                                        Domain = "MySensors",
                                        Level = SystemLogger.Logger.LogLevel.Error,
                                        Description = "Invalid DataType(" + (Esp8266Message.DataType)(message.Msg.Header.Type) + "), DeviceType (" + module.DeviceType + ") combination"
                                    });
                                }
                                break;
                            default:
                                if (Settings.DebugMode)
                                {
                                    SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                                    {
                                        Domain = "MySensors",
                                        Level = SystemLogger.Logger.LogLevel.Error,
                                        Description = "Invalid DataType(" + (Esp8266Message.DataType)(message.Msg.Header.Type) + "), DeviceType (" + module.DeviceType + ") combination"
                                    });
                                }
                                break;
                        }
                        // Ends handling after any C_SET for a known module, whether or not an
                        // event was raised.
                        return;
                    }
                    else if (Settings.DebugMode)
                    {
                        SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                        {
                            Domain = "MySensors",
                            Level = SystemLogger.Logger.LogLevel.Error,
                            Description = "Error messageReceived, module not found. Module:" +
                                message.Msg.Header.Sender + " ,SenderId:" + message.Msg.Header.Sensor
                        });
                    }
                }
                else if (message.Msg.Header.Command == (byte)Esp8266Message.CommandType.C_INTERNAL &&
                        message.Msg.Header.Type == (byte)Esp8266Message.DataType.V_VAR3)
                {
                    foreach (Module module in Modules.Instance.ModuleList)
                    {
                        // Only addresses that start with "N" and contain an "S" are compared, so
                        // the node-part Substring below always gets a valid range.
                        if (module.Domain.Equals(this.Domain) && module.Address.IndexOf("N") == 0)
                        {
                            var sIndex = module.Address.IndexOf("S");
                            if (sIndex != -1)
                            {
                                if (module.Address.Substring(1, sIndex - 1).Equals(message.Msg.Header.Sender.ToString()))
                                {
                                    DriverPropertyChangedEvent(new DriverPropertyChangedData()
                                    {
                                        Domain = Domain,
                                        Address = module.Address,
                                        Property = "Status.Battery",
                                        Value = message.getMessageString()
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises Status.Connection = "1" for every module of this domain on the given node,
        /// matched by node number only.
        /// </summary>
        public void ConnectNode(uint nodeId)
        {
            foreach (Module module in Modules.Instance.ModuleList)
            {
                if (module.Domain.Equals(this.Domain) && module.Address.IndexOf("N") == 0)
                {
                    var sIndex = module.Address.IndexOf("S");
                    if (sIndex != -1)
                    {
                        if (module.Address.Substring(1, sIndex - 1).Equals(nodeId.ToString()))
                        {
                            DriverPropertyChangedEvent(new DriverPropertyChangedData()
                            {
                                Domain = Domain,
                                Address = module.Address,
                                Property = "Status.Connection",
                                Value = "1"
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of ConnectNode that raises Status.Connection = "0" for each module on the node.
        /// </summary>
        public void DisconenctNode(uint nodeId)
        {
            foreach (Module module in Modules.Instance.ModuleList)
            {
                if (module.Domain.Equals(this.Domain) && module.Address.IndexOf("N") == 0)
                {
                    var sIndex = module.Address.IndexOf("S");
                    if (sIndex != -1)
                    {
                        if (module.Address.Substring(1, sIndex - 1).Equals(nodeId.ToString()))
                        {
                            DriverPropertyChangedEvent(new DriverPropertyChangedData()
                            {
                                Domain = Domain,
                                Address = module.Address,
                                Property = "Status.Connection",
                                Value = "0"
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the module address. For example, node 12 and sensor 3 give "N12S3", the form that
        /// GetSensor parses back.
        /// </summary>
        public string GetHAAddress(ushort nodeId, byte sensorId)
        {
            return "N" + nodeId.ToString() + "S" + sensorId.ToString();
        }

        /// <summary>
        /// Exact-address lookup of a single sensor's module within this domain. The result is null
        /// when there is none.
        /// </summary>
        public Module GetModule(ushort nodeId, byte sensorId)
        {
            var address = GetHAAddress(nodeId, sensorId);
            return Modules.Instance.ModuleList.Find(mc => mc.Domain == Domain && mc.Address == address);
        }

        /// <summary>
        /// Returns the first module of this domain on the given node, whatever its sensor id, using
        /// the same node-part extraction as GetNewNodeId.
        /// </summary>
        public Module GetModule(ushort nodeId)
        {
            return Modules.Instance.ModuleList.Find(mc => mc.Domain.Equals(Domain) && mc.Address.Substring(1, mc.Address.IndexOf("S") - 1).Equals(nodeId.ToString()));
        }
    }

    #endregion

}
