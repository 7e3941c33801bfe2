/*
 * Tests the Esp8266 driver inside the test process. The driver runs a TCP gateway on a port, and
 * Node plays a device that connects and exchanges binary frames. Tests register modules in the
 * shared Modules.Instance, start the gateway on a free port, then check the driver's events, its
 * answers and the frames the nodes receive. xUnit builds a new instance for each test, so _events
 * and _addresses start empty every time. Dispose turns the gateway off and removes the registered
 * modules, because Modules.Instance outlives each instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Esp8266Driver;
using GenericDriver;
using Xunit;

namespace EasyIoT.Tests
{
    /// <summary>
    /// Tests that share Modules.Instance and the config folder of the test run; they run alone.
    /// </summary>
    [CollectionDefinition("EspInProcess", DisableParallelization = true)]
    public class EspInProcessCollection
    {
    }

    /// <summary>
    /// Shares the non-parallel collection with GenericDriverTests, which also uses
    /// Modules.Instance.
    /// </summary>
    [Collection("EspInProcess")]
    public class EspDriverTests : IDisposable
    {
        /// <summary>
        /// Values for the frame's Command byte.
        /// </summary>
        private const byte PRESENTATION = 0, SET = 1, INTERNAL = 3;
        /// <summary>
        /// Values for the Type byte; their meaning depends on the command. OUTPUT is the type in
        /// the command frames the driver sends, as in "502/2/1/3/1".
        /// </summary>
        private const byte TEMP = 0, OUTPUT = 3, BATTERY = 5, ID_REQUEST = 6;
        /// <summary>
        /// Each event is stored as "address property value". The list is locked because the driver
        /// raises events while the test thread reads them.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        private readonly List<string> _addresses = new List<string>();
        private readonly Esp8266 _driver = new Esp8266();

        public EspDriverTests()
        {
            // The driver saves its settings and modules.xml in this folder, so it must exist
            // first.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"));
            _driver.DriverPropertyChangedEvent += d => { lock (_events) _events.Add(d.Address + " " + d.Property + " " + d.Value); };
        }

        public void Dispose()
        {
            // The gateway is turned off before the modules this test registered are removed.
            _driver.SetIsEnabled("0");
            foreach (string address in _addresses)
                _driver.RemoveModule(address);
        }

        private int Start()
        {
            // Server.FreePort skips ports already given to other tests of this run.
            int port = Server.FreePort();
            _driver.SetPort(port.ToString());
            Assert.Equal("1", _driver.SetIsEnabled("1"));
            return port;
        }

        /// <summary>
        /// Adds the module straight to the shared list. Addresses take the form
        /// N&lt;node&gt;S&lt;sensor&gt;.
        /// </summary>
        private string AddModule(string address, Module.DeviceTypes type)
        {
            Modules.Instance.ModuleList.Add(new Module { Domain = "Esp8266", Address = address, DeviceType = type });
            _addresses.Add(address);
            return address;
        }

        private string Events()
        {
            lock (_events) return string.Join("|", _events);
        }

        [Fact]
        public void SettingsStartMoveStopTheGatewayAndPersist()
        {
            // Text that is not a number is refused with "" and the port stays as it was.
            Assert.Equal("", _driver.SetPort("x"));
            Assert.Equal("37602", _driver.GetPort());
            // Values above the TCP range are clamped: 70000 becomes 65535.
            Assert.Equal("65535", _driver.SetPort("70000"));
            int port = Start();
            // Enabling a gateway that is already running still answers "1".
            Assert.Equal("1", _driver.SetIsEnabled("1"));
            Thread.Sleep(500);
            Assert.Equal("1", _driver.GetIsEnabled());
            int moved = Server.FreePort();
            using (var a = new Node(port))
            using (var b = new Node(port))
            {
                Assert.True(Server.WaitFor(() => _driver.ClientList.Count == 2, 5000));
                // Moving the port while the gateway runs drops the connected nodes, so both of
                // them read end of stream.
                Assert.Equal(moved.ToString(), _driver.SetPort(moved.ToString()));
                Assert.True(a.Closed() && b.Closed());
            }
            Assert.False(Server.Accepts(port));
            // Node retries the connection for about 2 s and throws if the new port never accepts.
            using (new Node(moved))
            {
            }
            Assert.Equal("0", _driver.SetDebugMode("0"));
            // A fresh driver that loads the config sees the moved port and the debug mode, so each
            // change has been saved.
            var loaded = new Esp8266();
            loaded.LoadConfig();
            Assert.Equal(moved.ToString(), loaded.GetPort());
            Assert.Equal("0", loaded.GetDebugMode());
            Assert.Equal("0", _driver.SetIsEnabled("0"));
            Assert.Equal("0", _driver.GetIsEnabled());
            Assert.False(Server.Accepts(moved));

            // A port that is taken: the gateway stops rather than retrying the accept.
            var taken = new TcpListener(System.Net.IPAddress.Any, moved);
            taken.Start();
            try
            {
                Assert.Equal(moved.ToString(), _driver.SetPort(moved.ToString()));
                _driver.SetIsEnabled("1");
                // When the port cannot be bound, the driver falls back to reporting "0".
                Assert.True(Server.WaitFor(() => _driver.GetIsEnabled() == "0", 5000));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void ReadingsOfAKnownNodeRaiseEvents()
        {
            // N5011S0 starts with "N501", but the expected events below show it gets none, so
            // nodes are matched on the whole number.
            AddModule("N501S0", Module.DeviceTypes.TemperatureSensor);
            AddModule("N501S1", Module.DeviceTypes.HumiditySensor);
            AddModule("N5011S0", Module.DeviceTypes.TemperatureSensor);
            using (var node = new Node(Start()))
            {
                // Sensor 1 is a HumiditySensor, and this temperature reading for it raises no
                // Sensor.Temperature event.
                node.Send(501, 1, SET, TEMP, "30");
                node.Send(501, 0, SET, TEMP, "21.5");
                // A battery report from sensor 0 is applied to every module of node 501.
                node.Send(501, 0, INTERNAL, BATTERY, "87");
                Assert.True(Server.WaitFor(() => Events().Contains("N501S1 Status.Battery"), 5000), Events());
                // The node's first frame raises Status.Connection 1 for each of its modules,
                // before the readings.
                Assert.Equal("N501S0 Status.Connection 1|N501S1 Status.Connection 1|N501S0 Sensor.Temperature 21.5|" +
                    "N501S0 Status.Battery 87|N501S1 Status.Battery 87", Events());
            }
            // Closing the node raises Status.Connection 0 for each module and removes the client.
            Assert.True(Server.WaitFor(() => Events().EndsWith("N501S0 Status.Connection 0|N501S1 Status.Connection 0"), 5000), Events());
            Assert.Empty(_driver.ClientList);
        }

        [Fact]
        public async Task AddNodeIncludesAPresentedSensor()
        {
            using (var node = new Node(Start()))
            {
                // Outside inclusion mode the ID request is answered with 65535 in the payload, not
                // with a new id.
                node.Send(65535, 0, INTERNAL, ID_REQUEST);
                Assert.Equal("65535/0/3/7/65535", node.Read());
                // AddNode blocks until a node presents itself, so it runs on another task.
                Task<string> added = Task.Run(() => _driver.AddNode());
                Assert.True(Server.WaitFor(() => _driver.InclusionMode, 5000));
                node.Send(65535, 0, INTERNAL, ID_REQUEST);
                // The fifth field of the reply is the payload, here the new node id.
                string id = node.Read().Split('/')[4];
                // The address is recorded before the remaining checks so that Dispose removes it
                // even if they fail.
                _addresses.Add("N" + id + "S0");
                // The Type byte of a presentation is the numeric DeviceTypes value.
                node.Send(ushort.Parse(id), 0, PRESENTATION, (byte)Module.DeviceTypes.TemperatureSensor);
                Assert.Equal("N" + id + "S0", await added);
            }
            Module module = Modules.Instance.Find("Esp8266", _addresses[0]);
            Assert.Equal(Module.DeviceTypes.TemperatureSensor, module.DeviceType);
            // The included module has been written to modules.xml.
            Assert.Contains("<Address>" + _addresses[0] + "</Address>",
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "modules.xml")));
        }

        [Fact]
        public void CommandsReachTheNodeAndModulesAreRemoved()
        {
            string address = AddModule("N502S2", Module.DeviceTypes.DigitalOutput);
            int port = Start();
            // A command to a known module is accepted while no node is connected; an unknown
            // address gets "0".
            Assert.Equal("1", _driver.ControlOn(address));
            Assert.Equal("0", _driver.ControlOn("N502S9"));
            using (var node = new Node(port))
            {
                node.Send(502, 2, PRESENTATION, (byte)Module.DeviceTypes.DigitalOutput);
                // The queued command is delivered once node 502 presents: SET, type 3, payload
                // "1".
                Assert.Equal("502/2/1/3/1", node.Read());
                Assert.Equal("1", _driver.ControlOff(address));
                Assert.Equal("502/2/1/3/0", node.Read());
            }
            // The send queue is empty once the command has been delivered.
            Assert.Empty(_driver.QueueSend);
            Assert.Equal("1", _driver.RemoveModule(address));
            // Removing twice answers "0" the second time, and commands to the removed module are
            // refused.
            Assert.Equal("0", _driver.RemoveModule(address));
            Assert.Equal("0", _driver.ControlOff(address));
        }

        /// <summary>
        /// A node on the test side, writing and reading frames byte by byte as the frame layout
        /// says: Sender (u16, little-endian), Sensor, Command, Type, Length, Payload.
        /// </summary>
        private sealed class Node : IDisposable
        {
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;

            public Node(int port)
            {
                // The when filter catches the first 20 failures, 100 ms apart. The 21st attempt's
                // SocketException reaches the caller.
                for (int i = 0; _client == null; i++)
                {
                    try
                    {
                        // The receive timeout makes a read with nothing arriving throw after 5 s
                        // instead of blocking.
                        _client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
                    }
                    catch (SocketException) when (i < 20)
                    {
                        Thread.Sleep(100);
                    }
                }
                _stream = _client.GetStream();
            }

            public void Send(ushort sender, byte sensor, byte command, byte type, string payload = "")
            {
                // Six header bytes come before the payload. ASCII gives one byte per character,
                // and the length must fit in one byte.
                byte[] frame = new byte[6 + payload.Length];
                // The sender is written low byte first: 502 (0x1F6) becomes 246 then 1.
                new byte[] { (byte)sender, (byte)(sender >> 8), sensor, command, type, (byte)payload.Length }.CopyTo(frame, 0);
                Encoding.ASCII.GetBytes(payload).CopyTo(frame, 6);
                _stream.Write(frame, 0, frame.Length);
            }

            /// <summary>
            /// One frame as "sender/sensor/command/type/payload", null at the end of the stream.
            /// </summary>
            public string Read()
            {
                byte[] h = Take(6);
                // The sender is rebuilt from its two bytes. A zero length makes Take return an
                // empty array, which gives an empty payload.
                return h == null ? null : (h[0] | h[1] << 8) + "/" + h[2] + "/" + h[3] + "/" + h[4] + "/" + Encoding.ASCII.GetString(Take(h[5]));
            }

            public bool Closed()
            {
                // True only when the peer has closed the connection; if a frame arrives instead,
                // it is consumed and the result is false.
                return Read() == null;
            }

            private byte[] Take(int count)
            {
                byte[] buffer = new byte[count];
                // A stream read may return fewer bytes than asked, so the loop continues until
                // count bytes are in. A read of 0 means end of stream.
                for (int done = 0, n; done < count; done += n)
                    if ((n = _stream.Read(buffer, done, count - done)) == 0)
                        return null;
                return buffer;
            }

            public void Dispose()
            {
                _client.Close();
            }
        }
    }
}
