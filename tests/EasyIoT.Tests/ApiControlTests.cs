/*
 * Tests of the control API, the live event stream and the charted history, run against one shared
 * server per class. The constructor enables the Virtual driver, so a control command on a Virtual
 * module comes back as that module's new property value, which _fixture then reads through the
 * module list. Chart reads Control/Chart for Sensor.DimmerLevel in a given period. OpenStream and
 * NextEvent read the server-sent event stream frame by frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EasyIoT.Tests
{
    public class ApiControlTests : IClassFixture<ApiServerFixture>
    {
        private readonly ApiServerFixture _fixture;
        private readonly Server _server;

        public ApiControlTests(ApiServerFixture fixture)
        {
            _fixture = fixture;
            _server = fixture.Server;
            // xUnit builds a new instance for each test, so this runs before every test; enabling
            // a second time still answers 1.
            Assert.Equal("1", Simple("Config/Driver/Virtual/SetIsEnabled/1"));
        }

        private string Simple(string path, string body = null)
        {
            return Server.Simple(body == null ? _server.Get(path) : _server.Post(path, body));
        }

        private void AddModule(string address, int deviceType, string properties)
        {
            // The description is the address plus " module", which the chart label check below
            // relies on.
            Assert.Equal("1", Simple("Config/Module/Update", "{\"Domain\":\"Virtual\",\"Address\":\"" + address +
                "\",\"Description\":\"" + address + " module\",\"DeviceType\":" + deviceType + ",\"Properties\":[" + properties + "]}"));
        }

        /// <summary>
        /// The values of a chart's [time, value] pairs.
        /// </summary>
        private string[] Chart(string address, string mode)
        {
            // The path always names Sensor.DimmerLevel, so only dimmer modules are charted through
            // this helper. The mode picks the period: Day, Week, Month or All.
            return JObject.Parse(_server.Get("Control/Chart/Virtual/" + address + "/Sensor.DimmerLevel/" + mode).Body)["data"]
                .Select(point => point[1].ToString()).ToArray();
        }

        [Fact]
        public void ControlCommandsOfTheVirtualDriverSetTheModulesProperties()
        {
            // Type 3 takes ControlOn and ControlOff, and type 10 takes ControlLevel, as the
            // commands below show.
            AddModule("C1", 3, "");
            AddModule("C2", 10, "");
            // The very next read of the module already holds the new value, because the driver
            // raises the change before the call returns.
            Assert.Equal("1", Simple("Control/Module/Virtual/C1/ControlOn"));
            Assert.Equal("1", _fixture.Value("C1", "Sensor.DigitalValue"));
            Assert.Equal("1", Simple("Control/Module/Virtual/C1/ControlOff/?_=1"));
            Assert.Equal("0", _fixture.Value("C1", "Sensor.DigitalValue"));
            Assert.Equal("1", Simple("Control/Module/Virtual/C2/ControlLevel/40"));
            Assert.Equal("40", _fixture.Value("C2", "Sensor.DimmerLevel"));

            // Nothing to do: a level for an on/off module, an unknown command, module or driver.
            Assert.Equal("", Simple("Control/Module/Virtual/C1/ControlLevel/40"));
            Assert.Equal("", Simple("Control/Module/Virtual/C1/Blink"));
            Assert.Equal("", Simple("Control/Module/Virtual/Nowhere/ControlOn"));
            Assert.Equal("", Simple("Control/Module/Nowhere/C1/ControlOn"));
            // The unknown command is logged by name.
            Assert.Contains("ProcessDriverCommad:Blink", _server.Log);
            // The rejected level created no Sensor.DimmerLevel property on C1.
            Assert.Null(_fixture.Module("C1")["Properties"].FirstOrDefault(p => (string)p["Name"] == "Sensor.DimmerLevel"));
        }

        [Fact]
        public void ControlOfAnEsp8266ModuleReachesTheNodeStandIn()
        {
            int port = Server.FreePort();
            Assert.Equal(port.ToString(), Simple("Config/Driver/Esp8266/SetPort/" + port));
            Assert.Equal("1", Simple("Config/Driver/Esp8266/SetIsEnabled/1"));
            // Registers node 7, sensor 0, as module N7S0 of the Esp8266 driver, which now listens
            // on the free port.
            Assert.Equal("1", Simple("Config/Module/Update", "{\"Domain\":\"Esp8266\",\"Address\":\"N7S0\",\"DeviceType\":3,\"Properties\":[]}"));
            var output = new StringBuilder();
            var node = new System.Diagnostics.Process();
            // Runs the Python node script from the repository root, connecting to that port as
            // node 7 with one digital output whose starting value is 0.
            node.StartInfo = new System.Diagnostics.ProcessStartInfo("python3", "stubs/esp8266_node.py --node-id 7 --device-type DigitalOutput --values 0 --port " + port)
            {
                WorkingDirectory = Server.RepoRoot,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Output lines arrive on another thread, so the builder is locked both when appending
            // and when reading.
            node.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            node.Start();
            node.BeginOutputReadLine();
            try
            {
                Assert.Equal("1", Simple("Control/Module/Esp8266/N7S0/ControlOn"));
                // Waits up to 10 seconds for the script to print the command it received; the
                // whole output is the failure message.
                Assert.True(Server.WaitFor(() => { lock (output) return output.ToString().Contains("received: node 7 sensor 0 command 1 digital output = 1"); }, 10000), output.ToString());
                // The module's Status.Connection reads 1 after the node has talked to the server.
                Assert.Equal("1", _fixture.Value("N7S0", "Status.Connection"));
            }
            finally
            {
                // Kill sits in finally so that a failed assertion still stops the script.
                node.Kill();
            }
        }

        [Fact]
        public void EventStreamSendsNewChangesAndResumesAfterTheLastEventId()
        {
            AddModule("E1", 3, "");
            string firstId;
            using (StreamReader stream = OpenStream(null))
            {
                // The stream opens with the retry field, the reconnection delay in milliseconds,
                // before any event.
                Assert.Equal("retry: 1000", stream.ReadLine());
                // ControlOn is sent while the stream is open, so its change arrives as a new
                // event.
                Assert.Equal("1", Simple("Control/Module/Virtual/E1/ControlOn"));
                JObject change = NextEvent(stream, "E1", out firstId);
                Assert.Equal("Virtual/E1/Sensor.DigitalValue/1",
                    change["Domain"] + "/" + change["Address"] + "/" + change["Property"] + "/" + change["Value"]);
            }

            // A browser reconnecting with the last id it saw gets what came after it only, even at once.
            Assert.Equal("1", Simple("Control/Module/Virtual/E1/ControlOff"));
            // ControlOff was sent while no stream was open. Reconnecting with Last-Event-ID yields
            // the 0 change first, not a replay of the 1.
            using (StreamReader stream = OpenStream(firstId))
            {
                string id;
                Assert.Equal("0", (string)NextEvent(stream, "E1", out id)["Value"]);
                // A different id shows this is a later event, not the first one again.
                Assert.NotEqual(firstId, id);
            }
        }

        private StreamReader OpenStream(string lastEventId)
        {
            // ReadWriteTimeout makes a read that gets no data fail after 15 seconds instead of
            // hanging on the open stream.
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _server.Port + "/Api/EasyIoT/Events/RealTime.EventStream");
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
            request.UserAgent = "Mozilla/5.0";
            request.ReadWriteTimeout = 15000;
            if (lastEventId != null)
                request.Headers["Last-Event-ID"] = lastEventId;
            var response = (HttpWebResponse)request.GetResponse();
            // StartsWith allows a charset to follow the media type.
            Assert.StartsWith("text/event-stream", response.ContentType);
            return new StreamReader(response.GetResponseStream());
        }

        /// <summary>
        /// Reads frames ("id: ...", "data: {json}", blank line) until one of this module's.
        /// </summary>
        private static JObject NextEvent(StreamReader stream, string address, out string id)
        {
            id = null;
            // Lines other than id and data lines, such as retry and the blank separators, are
            // skipped. id keeps the last id line seen before the matching data line.
            for (string line = stream.ReadLine(); line != null; line = stream.ReadLine())
            {
                if (line.StartsWith("id: "))
                    id = line.Substring(4);
                else if (line.StartsWith("data: ") && (string)JObject.Parse(line.Substring(6))["Address"] == address)
                    return JObject.Parse(line.Substring(6));
            }
            // Reaching the end of the stream without a match fails the test.
            throw new Exception("stream ended");
        }

        [Fact]
        public void LoggedChangesAreChartedAndCleaningEmptiesTheHistory()
        {
            // The description holds escaped quotes that reappear unescaped in the chart label.
            // ChartSteps and LogToDatabase are both on.
            string logged = "{\"Name\":\"Sensor.DimmerLevel\",\"Value\":\"0\",\"Description\":\"Level \\\"1\\\"\",\"ChartSteps\":true,\"LogToDatabase\":true";
            AddModule("H1", 10, logged + "}");
            // H2 is the same property with an averaging interval of 5.
            AddModule("H2", 10, logged + ",\"AvreageInterval\":5}");
            // NaN is accepted as a command and answers 1, but the expected chart shows no row
            // stored for it.
            foreach (string level in new[] { "10", "20", "NaN" })
                Assert.Equal("1", Simple("Control/Module/Virtual/H1/ControlLevel/" + level));
            Assert.Equal("1", Simple("Control/Module/Virtual/H1/ControlLevel/30"));
            Assert.Equal("1", Simple("Control/Module/Virtual/H2/ControlLevel/50"));

            // Rows for 10, 20 and 30 (not NaN), then the current value at now.
            Assert.True(Server.WaitFor(() => Chart("H1", "Day").Length == 4, 5000), string.Join(",", Chart("H1", "Day")));
            foreach (string mode in new[] { "Day", "Week", "Month", "All" })
                Assert.Equal(new[] { "10", "20", "30", "30" }, Chart("H1", mode));
            JObject chart = JObject.Parse(_server.Get("Control/Chart/Virtual/H1/Sensor.DimmerLevel/Week").Body);
            // The label is the module description, a comma, then the property description with its
            // quotes unescaped.
            Assert.Equal("H1 module,Level \"1\"", (string)chart["label"]);
            Assert.True((bool)chart["lines"]["steps"]);
            // Averaged properties get no row per change: only the value at its update and now.
            Assert.Equal(new[] { "50", "50" }, Chart("H2", "Day"));
            // A property the module does not have answers 404.
            Assert.Equal(404, _server.Get("Control/Chart/Virtual/H1/Sensor.Nothing/Day").Status);

            // CleanDatabaseHistory removes the stored rows, leaving only the current value 30,
            // shown twice.
            Assert.Equal("1", Simple("Config/General/CleanDatabaseHistory"));
            Assert.Equal(new[] { "30", "30" }, Chart("H1", "Day"));
            Assert.Equal("1", Simple("Control/Module/Virtual/H1/ControlLevel/60"));
            Assert.Equal("1", Simple("Control/Module/Virtual/H1/ControlLevel/70"));
            // Logging carries on after the clean: rows for 60 and 70, then the current 70 at now.
            Assert.True(Server.WaitFor(() => Chart("H1", "Month").Length == 3, 5000), string.Join(",", Chart("H1", "Month")));
            Assert.Equal(new[] { "60", "70", "70" }, Chart("H1", "Month"));
        }

        [Fact]
        public void AveragedPropertyGetsOneAveragedRowPerInterval()
        {
            // With AvreageInterval 1, values wait in the property's list until the interval ends,
            // rather than each getting a row.
            AddModule("H3", 10, "{\"Name\":\"Sensor.DimmerLevel\",\"Value\":\"0\",\"LogToDatabase\":true,\"AvreageInterval\":1}");
            Assert.Equal("1", Simple("Control/Module/Virtual/H3/ControlLevel/10"));
            Assert.Equal("1", Simple("Control/Module/Virtual/H3/ControlLevel/20"));

            // The interval is in minutes: the average of 10 and 20 is written once it has passed.
            Assert.True(Server.WaitFor(() => Chart("H3", "All")[0] == "15", 150000), string.Join(",", Chart("H3", "All")));
            // After the wait there is one averaged row, (10 + 20) / 2 = 15, then the current value
            // 20 at now.
            Assert.Equal(new[] { "15", "20" }, Chart("H3", "All"));
        }
    }
}
