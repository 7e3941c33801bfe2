/*
 * Tests the server's SMS gateway from end to end. Configuration goes through Config/Smsinterface
 * HTTP calls. An SmsModem runs a Python script that acts as a GSM modem at a path under /tmp, and
 * the server is started with a pty shim, a shared library that gcc builds from C on first use, so
 * it can open that path as a serial port. Incoming texts are written to the script's standard
 * input as "number text" lines. Replies come back as "SMS to " lines on its output; these are
 * collected into a locked list that tests poll with WaitSent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EasyIoT.Tests
{
    public class SmsGatewayTests
    {
        private const string Admitted = "+38640111222";
        /// <summary>
        /// The reply to text the gateway cannot turn into a command; the third test expects it for
        /// "Virtual ControlOn", which has no address.
        /// </summary>
        private const string Usage = "Use: Domain Address Command [Value]";

        [Fact]
        public void SmsSettingsAreSavedAndTheGatewayStartsOnTheNextStart()
        {
            using (var modem = new SmsModem())
            using (var server = new Server())
            {
                server.Start(modem.Shim);
                // Each Sms call returns the plain reply body; a gateway that has never been
                // enabled reports 0.
                Assert.Equal("0", Sms(server, "GetEnabled"));
                Assert.Equal("/tmp/sms-missing", Sms(server, "SetPort/tmp/sms-missing"));
                // Enabling answers 0 while the port path does not exist, so the reply shows
                // whether the gateway really started, not the value asked for.
                Assert.Equal("0", Sms(server, "SetEnabled/1"));
                // a fresh pseudo-terminal: the port opens, but no modem answers
                Assert.Equal("/dev/ptmx", Sms(server, "SetPort/dev/ptmx"));
                Assert.Equal("0", Sms(server, "SetEnabled/1"));

                // Only with the modem's own path does enabling succeed and answer 1.
                Assert.Equal(modem.Path, Sms(server, "SetPort" + modem.Path));
                Assert.Equal(modem.Path, Sms(server, "GetPort"));
                Assert.Equal("1", Sms(server, "SetEnabled/1"));
                Assert.Equal("1", Sms(server, "GetEnabled"));
                Assert.Equal(Admitted, Sms(server, "SetAlowedSender/" + Admitted));
                Assert.Equal(Admitted, Sms(server, "GetAlowedSender"));
                Assert.Equal("0", Sms(server, "SetDebugMode/0"));
                Assert.Equal("0", Sms(server, "GetDebugMode"));
                // Interrupt stops the server, and then its settings file is read; Enabled and
                // DebugMode are stored as the words true and false, not 1 and 0.
                server.Interrupt();

                XElement saved = XDocument.Load(server.ConfigFile).Root.Element("SmsGateway");
                Assert.Equal("true", saved.Element("Enabled").Value);
                Assert.Equal(modem.Path, saved.Element("PortName").Value);
                Assert.Equal(Admitted, saved.Element("AlowedSender").Value);
                Assert.Equal("false", saved.Element("DebugMode").Value);

                // started by itself; the usage reply falls outside this character set: logged, not sent
                server.EditConfig(root => root.Element("SmsGateway").Element("SMSCharRegex").Value = "^[0-9]*$");
                // This start has no SetEnabled call, so the gateway comes up from the saved
                // Enabled value alone.
                server.Start(modem.Shim);
                modem.Receive(Admitted, "hello");
                // The reply to "hello" is the usage text, which contains letters and fails
                // ^[0-9]*$, so the server logs "Not sent to" with the sender and the modem records
                // nothing.
                Assert.True(Server.WaitFor(() => server.Log.Contains("Not sent to " + Admitted), 15000), server.Log);
                Assert.Empty(modem.Sent);

                // Disabling answers 0 and reaches the file at once, without an Interrupt.
                Assert.Equal("0", Sms(server, "SetEnabled/0"));
                Assert.Equal("false", XDocument.Load(server.ConfigFile).Root.Element("SmsGateway").Element("Enabled").Value);
            }
        }

        [Fact]
        public void SmsShortcutsAreAddedListedAndRemoved()
        {
            using (var server = new Server())
            {
                server.Start();
                // Add takes the URL-encoded shortcut name in the path and the command in the body;
                // the first add answers 1.
                Assert.Equal("1", Server.Simple(server.Post("Config/Smsinterface/Add/lights%20on", "Virtual N1S0 ControlOn")));
                Response again = server.Post("Config/Smsinterface/Add/lights%20on", "Virtual N1S0 ControlOff");
                // Adding the same name again gives status 500 and 0, and the list below shows the
                // first command is kept.
                Assert.Equal(500, again.Status);
                Assert.Equal("0", Server.Simple(again));

                JArray list = JArray.Parse(server.Get("Config/Smsinterface/List").Body);
                Assert.Single(list);
                Assert.Equal("lights on", (string)list[0]["Shortcut"]);
                Assert.Equal("Virtual N1S0 ControlOn", (string)list[0]["Command"]);
                Assert.Contains("<Shortcut>lights on</Shortcut>", File.ReadAllText(server.ConfigFile));

                // Removing answers 1 once, then 0 when the shortcut is already gone, and it also
                // drops the shortcut from the config file.
                Assert.Equal("1", Sms(server, "Remove/lights%20on"));
                Assert.Equal("0", Sms(server, "Remove/lights%20on"));
                Assert.Empty(JArray.Parse(server.Get("Config/Smsinterface/List").Body));
                Assert.DoesNotContain("lights on", File.ReadAllText(server.ConfigFile));
            }
        }

        [Fact]
        public void SmsCommandsSwitchModulesAndAreAnswered()
        {
            using (var modem = new SmsModem())
            using (var server = new Server())
            {
                server.Start(modem.Shim);
                // A Virtual DigitalOutput module N1S0 and an enabled Virtual driver let ControlOn
                // and ControlOff change its Sensor.DigitalValue.
                server.Post("Config/Module/Update", "{\"Domain\":\"Virtual\",\"Address\":\"N1S0\",\"DeviceType\":\"DigitalOutput\",\"Properties\":[]}");
                Assert.Equal("1", Server.Simple(server.Get("Config/Driver/Virtual/SetIsEnabled/1")));
                Sms(server, "SetPort" + modem.Path);
                // The allowed-sender value is a comma-separated list; the tested number is the
                // second entry.
                Sms(server, "SetAlowedSender/+38640333444," + Admitted);
                Assert.Equal("1", Sms(server, "SetEnabled/1"));
                // The shortcut "off" is expanded to the full command when the second text arrives.
                Assert.Equal("1", Server.Simple(server.Post("Config/Smsinterface/Add/off", "Virtual N1S0 ControlOff")));

                modem.Receive(Admitted, "Virtual N1S0 ControlOn");
                Assert.True(modem.WaitSent(1), server.Log);
                // A command that succeeds is answered with "1", which the modem records as
                // "number: 1".
                Assert.Equal(Admitted + ": 1", modem.Sent[0]);
                Assert.Equal("1", Value(server));

                modem.Receive(Admitted, "off");
                Assert.True(modem.WaitSent(2), server.Log);
                Assert.Equal(Admitted + ": 1", modem.Sent[1]);
                Assert.Equal("0", Value(server));

                // A sender not on the list gets no reply and leaves the module alone; the next
                // text lacks an address and gets the usage reply.
                modem.Receive("+38640999999", "Virtual N1S0 ControlOn");
                modem.Receive(Admitted, "Virtual ControlOn");
                Assert.True(modem.WaitSent(3), server.Log);
                // The pause lets any late reply arrive before the check, so exactly one extra
                // message shows the unlisted sender was ignored.
                Thread.Sleep(1000);
                Assert.Equal(new[] { Admitted + ": " + Usage }, modem.Sent.Skip(2));
                Assert.Equal("0", Value(server));
            }
        }

        private static string Sms(Server server, string path)
        {
            return Server.Simple(server.Get("Config/Smsinterface/" + path));
        }

        private static string Value(Server server)
        {
            JToken modules = JObject.Parse(server.Get("Config/Module/List").Body)["Modules"];
            // JSONPath picks the Sensor.DigitalValue of the module whose Address is N1S0; the cast
            // gives null if nothing matches.
            return (string)modules.SelectToken("[?(@.Address=='N1S0')].Properties[?(@.Name=='Sensor.DigitalValue')].Value");
        }
    }

    /// <summary>
    /// The GSM modem stand-in (stubs/gsm_modem.py) at a path /tmp/sms-..., and the pty shim the
    /// server needs to open it.
    /// </summary>
    public class SmsModem : IDisposable
    {
        /// <summary>
        /// Unique for each instance, and passed to the script as its only argument; the Guid's N
        /// format is hex digits only, so the path needs no quoting.
        /// </summary>
        public readonly string Path = "/tmp/sms-" + Guid.NewGuid().ToString("N");
        private readonly string _shimFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sms-shim-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _sent = new List<string>();
        private readonly Process _process;

        public SmsModem()
        {
            var ready = new ManualResetEvent(false);
            var info = new ProcessStartInfo("python3", "\"" + System.IO.Path.Combine(Server.RepoRoot, "stubs", "gsm_modem.py") + "\" " + Path)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (s, e) =>
            {
                // Runs on the output reader thread: "ready" releases the constructor, and each
                // "SMS to " line loses those 7 characters, leaving "number: text".
                if (e.Data != null && e.Data.StartsWith("ready"))
                    ready.Set();
                else if (e.Data != null && e.Data.StartsWith("SMS to "))
                    lock (_sent) _sent.Add(e.Data.Substring(7));
            };
            _process.Start();
            _process.BeginOutputReadLine();
            // Waits up to 10 seconds for the script's ready line, and otherwise throws.
            if (!ready.WaitOne(10000))
                throw new Exception("modem stand-in did not start");
        }

        /// <summary>
        /// The pty shim, built with gcc into a temp folder of this modem's own.
        /// </summary>
        public string Shim
        {
            get
            {
                string so = System.IO.Path.Combine(_shimFolder, "ptyshim.so");
                // The library is built once per instance; later reads reuse the file.
                if (File.Exists(so))
                    return so;
                Directory.CreateDirectory(_shimFolder);
                var gcc = Process.Start(new ProcessStartInfo("gcc", "-shared -fPIC -o \"" + so + "\" \"" +
                    System.IO.Path.Combine(Server.RepoRoot, "stubs", "ptyshim.c") + "\" -ldl") { UseShellExecute = false });
                // The build must end within 60 seconds with exit code 0.
                if (!gcc.WaitForExit(60000) || gcc.ExitCode != 0)
                    throw new Exception("gcc could not build the pty shim");
                return so;
            }
        }

        /// <summary>
        /// "number: text" of each message sent to the modem so far.
        /// </summary>
        public List<string> Sent
        {
            // Returns a copy taken under the lock, so callers can read while the handler keeps
            // adding.
            get { lock (_sent) return new List<string>(_sent); }
        }

        public void Receive(string number, string text)
        {
            // One line per message, the number and text separated by a space, flushed so the
            // script sees it at once.
            _process.StandardInput.WriteLine(number + " " + text);
            _process.StandardInput.Flush();
        }

        public bool WaitSent(int count)
        {
            // Polls for up to 15 seconds until the total sent, not the count since the last call,
            // reaches count.
            return Server.WaitFor(() => Sent.Count >= count, 15000);
        }

        public void Dispose()
        {
            try
            {
                // Closing standard input lets the script end by itself; it is killed after 5
                // seconds, and shutdown errors are swallowed so the shim folder is still deleted.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000))
                    _process.Kill();
            }
            catch
            {
            }
            if (Directory.Exists(_shimFolder))
                Directory.Delete(_shimFolder, true);
        }
    }
}
