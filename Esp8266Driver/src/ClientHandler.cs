using GenericDriver;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Esp8266Driver
{
    /// <summary>
    /// One node connection. Its own thread reads Esp8266Message frames and, when woken by
    /// SignalSend, writes the driver's queued commands for its node. The node is known by the
    /// sender of its frames; 65535 means it has no id yet.
    /// </summary>
    public class ClientHandler
    {
        internal const ushort NO_NODE_ID = 65535;
        private const int TIMEOUT_SECONDS = 120;
        private const int POLL_MICROSECONDS = 20000;
        private const int IO_TIMEOUT_MS = 5000;

        private readonly Socket _socket;
        private readonly Esp8266 _driver;
        private readonly NetworkStream _stream;
        private readonly AutoResetEvent _sendSignal = new AutoResetEvent(false);
        // Set when the read thread leaves its loop; StopRead waits on it rather than on
        // Thread.Join, which can crash Mono when the thread ends during the join.
        private readonly ManualResetEvent _readEnded = new ManualResetEvent(false);
        private Thread _readTask;
        private volatile bool _isRunning;
        private bool _stopped;
        private DateTime _lastReceived;

        public ushort NodeId { get; private set; }

        public ClientHandler(Socket socket, Esp8266 driver)
        {
            _socket = socket;
            _driver = driver;
            NodeId = NO_NODE_ID;
            _lastReceived = DateTime.UtcNow;
            _socket.ReceiveTimeout = IO_TIMEOUT_MS;
            _socket.SendTimeout = IO_TIMEOUT_MS;
            _stream = new NetworkStream(socket, false);
        }

        /// <summary>
        /// Joins the driver's ClientList and starts the read thread.
        /// </summary>
        public void StartRead()
        {
            _isRunning = true;
            _driver.ClientList.Add(this);
            _readTask = new Thread(readThread);
            _readTask.IsBackground = true;
            _readTask.Start();
        }

        /// <summary>
        /// Closes the socket, ends the read thread, leaves ClientList and reports the node as
        /// disconnected. Only the first call does anything.
        /// </summary>
        public void StopRead()
        {
            lock (this)
            {
                if (_stopped)
                    return;
                _stopped = true;
            }
            _isRunning = false;
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }
            _socket.Close();
            if (_readTask != null && Thread.CurrentThread != _readTask)
                _readEnded.WaitOne(1000);
            _driver.ClientList.Remove(this);
            if (NodeId != NO_NODE_ID)
                call(() => _driver.DisconenctNode(NodeId));
        }

        /// <summary>
        /// Wakes the read thread to write the queued commands for this node.
        /// </summary>
        public void SignalSend()
        {
            _sendSignal.Set();
        }

        /// <summary>
        /// True when the node has sent nothing for TIMEOUT_SECONDS.
        /// </summary>
        public bool isTimeout()
        {
            return (DateTime.UtcNow - _lastReceived).TotalSeconds > TIMEOUT_SECONDS;
        }

        private void readThread()
        {
            try
            {
                while (_isRunning)
                {
                    if (_sendSignal.WaitOne(0))
                        sendQueued();
                    if (_socket.Poll(POLL_MICROSECONDS, SelectMode.SelectRead))
                    {
                        Esp8266Message message = Esp8266Message.Read(_stream);
                        // The node closed the connection.
                        if (message == null)
                            break;
                        _lastReceived = DateTime.UtcNow;
                        process(message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_isRunning)
                    log(SystemLogger.Logger.LogLevel.Error, "Client read error: " + ex.Message);
            }
            _readEnded.Set();
            StopRead();
        }

        /// <summary>
        /// A new sender makes it the node of this connection: the node is reported connected and
        /// gets the commands queued for it.
        /// </summary>
        private void process(Esp8266Message message)
        {
            Esp8266Message.MessageHeader header = message.Msg.Header;
            ushort previous = NodeId;
            if (header.Sender != NO_NODE_ID)
                NodeId = header.Sender;
            call(() => dispatch(message));

            // Done after the frame, so a module the frame has just included is reported too.
            if (NodeId != previous)
            {
                if (previous != NO_NODE_ID)
                    call(() => _driver.DisconenctNode(previous));
                log(SystemLogger.Logger.LogLevel.Info, "Node " + NodeId + " connected");
                call(() => _driver.ConnectNode(NodeId));
                sendQueued();
            }
        }

        /// <summary>
        /// Id requests are answered here, and so are presentations while InclusionMode is on;
        /// every other frame goes to the driver.
        /// </summary>
        private void dispatch(Esp8266Message message)
        {
            Esp8266Message.MessageHeader header = message.Msg.Header;
            if (header.Command == (byte)Esp8266Message.CommandType.C_INTERNAL &&
                header.Type == (byte)Esp8266Message.DataType.I_ID_REQUEST)
            {
                new Esp8266Message(header.Sender, header.Sensor, Esp8266Message.CommandType.C_INTERNAL,
                    (byte)Esp8266Message.DataType.I_ID_RESPONSE, _driver.GetNewNodeId().ToString()).Write(_stream);
            }
            else if (header.Command == (byte)Esp8266Message.CommandType.C_PRESENTATION && _driver.InclusionMode)
            {
                string address = _driver.GetHAAddress(header.Sender, header.Sensor);
                if (Modules.Instance.Find(_driver.Domain, address) == null)
                {
                    Modules.Instance.ModuleList.Add(new Module()
                    {
                        Domain = _driver.Domain,
                        Address = address,
                        DeviceType = (Module.DeviceTypes)header.Type
                    });
                    _driver.NewNodes.Add(address);
                    log(SystemLogger.Logger.LogLevel.Info, "New module " + address);
                }
            }
            else
            {
                _driver.MessageReceived(message);
            }
        }

        /// <summary>
        /// Takes this node's entries off the driver's queue and writes them as C_SET frames.
        /// </summary>
        private void sendQueued()
        {
            if (NodeId == NO_NODE_ID)
                return;
            List<DriverPropertyChangedData> entries;
            lock (_driver.QueueSend)
            {
                entries = _driver.QueueSend.FindAll(e =>
                {
                    Sensor sensor = Esp8266.GetSensor(e.Address);
                    return sensor != null && sensor.NodeId == NodeId;
                });
                foreach (DriverPropertyChangedData entry in entries)
                    _driver.QueueSend.Remove(entry);
            }
            foreach (DriverPropertyChangedData entry in entries)
            {
                if (entry.Property == "Sensor.DigitalOutput")
                {
                    new Esp8266Message(NodeId, Esp8266.GetSensor(entry.Address).SensorId, Esp8266Message.CommandType.C_SET,
                        (byte)Esp8266Message.DataType.V_DIGITAL_OUTPUT, entry.Value).Write(_stream);
                }
            }
        }

        /// <summary>
        /// Runs a step whose failure (a throwing event handler, for one) is logged and does not
        /// end the connection.
        /// </summary>
        private void call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                log(SystemLogger.Logger.LogLevel.Error, ex.Message);
            }
        }

        private void log(SystemLogger.Logger.LogLevel level, string description)
        {
            if (_driver.Settings.DebugMode || level == SystemLogger.Logger.LogLevel.Error)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = _driver.Domain,
                    Level = level,
                    Description = description
                });
            }
        }
    }
}
