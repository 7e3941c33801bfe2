/*
 * xUnit tests that drive the server's configuration API over HTTP for modules, groups and driver
 * settings. ApiServerFixture starts one server for the whole class and reads module state back
 * through Config/Module/List. All tests in a class share that server and its state, so each test
 * uses its own module addresses and group names. Simple sends a POST when a body is given and a
 * GET otherwise, and passes the response to Server.Simple.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EasyIoT.Tests
{
    /// <summary>
    /// One started server shared by the tests of a class.
    /// </summary>
    public class ApiServerFixture : IDisposable
    {
        /// <summary>
        /// Started in the constructor and disposed with the fixture, so one server serves every
        /// test of the class that uses it.
        /// </summary>
        public readonly Server Server = new Server();

        public ApiServerFixture()
        {
            Server.Start();
        }

        /// <summary>
        /// The module at this address as Config/Module/List shows it.
        /// </summary>
        public JToken Module(string address)
        {
            // Single throws if no module, or more than one, has this address, so a missing or
            // duplicated module fails the test at once.
            return JObject.Parse(Server.Get("Config/Module/List").Body)["Modules"].Single(m => (string)m["Address"] == address);
        }

        public string Value(string address, string property)
        {
            // As with Module, a missing or repeated property name makes Single throw.
            return (string)Module(address)["Properties"].Single(p => (string)p["Name"] == property)["Value"];
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class ApiConfigTests : IClassFixture<ApiServerFixture>
    {
        private readonly ApiServerFixture _fixture;
        private readonly Server _server;

        public ApiConfigTests(ApiServerFixture fixture)
        {
            _fixture = fixture;
            _server = fixture.Server;
        }

        /// <summary>
        /// A null body means GET; any other body, even an empty string, is sent as a POST.
        /// </summary>
        private string Simple(string path, string body = null)
        {
            return Server.Simple(body == null ? _server.Get(path) : _server.Post(path, body));
        }

        [Fact]
        public void ModuleUpdateCreatesUpdatesAndDeletesPropertiesAndSaveAllOnlyAdds()
        {
            Assert.Equal("1", Simple("Config/Module/Update", "{\"Domain\":\"Virtual\",\"Address\":\"M1\",\"Description\":\"Lamp\",\"DeviceType\":3," +
                "\"Properties\":[{\"Name\":\"A\",\"Value\":\"1\"},{\"Name\":\"B\",\"Value\":\"2\"},{\"Name\":\"C\",\"Value\":\"3\"}]}"));
            // This second Update uses the same Domain and Address. The expected list shows A's
            // value, unit and log flag replaced (A carries UIUpdate). C keeps its old 3 although 9
            // was sent. D is added, and B, which is absent here, is removed.
            Assert.Equal("1", Simple("Config/Module/Update", "{\"Domain\":\"Virtual\",\"Address\":\"M1\",\"Description\":\"Dimmer\",\"DeviceType\":10," +
                "\"Properties\":[{\"Name\":\"A\",\"Value\":\"5\",\"Unit\":\"W\",\"LogToDatabase\":true,\"UIUpdate\":true},{\"Name\":\"C\",\"Value\":\"9\"},{\"Name\":\"D\",\"Value\":\"4\"}]}"));
            JToken module = _fixture.Module("M1");
            Assert.Equal("Dimmer", (string)module["Description"]);
            // DeviceType is sent as a number and listed as a name, so 10 comes back as S_DIMMER.
            Assert.Equal("S_DIMMER", (string)module["DeviceType"]);
            // Each property is flattened to Name:Value:Unit:LogToDatabase, and an unset unit shows
            // as nothing between two colons.
            Assert.Equal(new[] { "A:5:W:true", "C:3::false", "D:4::false" }, module["Properties"]
                .Select(p => p["Name"] + ":" + p["Value"] + ":" + p["Unit"] + ":" + p["LogToDatabase"]));

            // SaveAll replaces the description but, as the names below show, removes no property.
            Assert.Equal("1", Simple("Config/Module/SaveAll", "[{\"Domain\":\"Virtual\",\"Address\":\"M1\",\"Description\":\"Saved\",\"DeviceType\":3," +
                "\"Properties\":[{\"Name\":\"E\",\"Value\":\"6\"}]}]"));
            module = _fixture.Module("M1");
            Assert.Equal("Saved", (string)module["Description"]);
            // E is appended after A, C and D, which keep their order.
            Assert.Equal(new[] { "A", "C", "D", "E" }, module["Properties"].Select(p => (string)p["Name"]));
            // SaveAll also writes modules.xml into the server's config folder.
            string saved = File.ReadAllText(Path.Combine(_server.Dir, "config", "modules.xml"));
            Assert.Contains("<Description>Saved</Description>", saved);
            Assert.Contains("<Name>E</Name>", saved);
        }

        [Fact]
        public void GroupsAddListSaveAllRenameAndDelete()
        {
            Assert.Equal("1", Simple("Config/Group/Add", "Front Hall"));
            // Adding a name that exists answers 500 with the value 0; an empty name answers 0 as
            // well.
            Response again = _server.Post("Config/Group/Add", "Front Hall");
            Assert.Equal(500, again.Status);
            Assert.Equal("0", Server.Simple(again));
            Assert.Equal("0", Simple("Config/Group/Add", ""));
            Assert.Equal("1", Simple("Config/Group/Add", "Yard"));
            // Yard is left out of this list but is still there afterwards, since the later Delete
            // of it answers 1.
            Assert.Equal("1", Simple("Config/Group/SaveAll", "[{\"GroupName\":\"Front Hall\",\"Modules\":[{\"Domain\":\"Virtual\",\"Address\":\"G1\"}]}]"));

            // Renaming onto a name already taken, or renaming a name that does not exist, both
            // answer 500. The old name is URL-encoded in the path.
            Assert.Equal(500, _server.Post("Config/Group/Rename/Front%20Hall", "Yard").Status);
            Assert.Equal(500, _server.Post("Config/Group/Rename/Nowhere", "Porch").Status);
            Assert.Equal("1", Simple("Config/Group/Rename/Front%20Hall", "Porch"));
            Assert.Equal("1", Simple("Config/Group/Delete", "Yard"));
            // Compared as an exact string, spacing included. Only Porch remains, and it kept the
            // G1 module that Front Hall had.
            Assert.Equal("{ \"Groups\": [{\"GroupName\":\"Porch\",\"Modules\":[ {\"Domain\":\"Virtual\",\"Address\":\"G1\"}]}]}",
                _server.Get("Config/Group/List").Body);
            // Rename and Delete reach groups.xml, with no trace of Yard left.
            string saved = File.ReadAllText(Path.Combine(_server.Dir, "config", "groups.xml"));
            Assert.Contains("<GroupName>Porch</GroupName>", saved);
            Assert.DoesNotContain("Yard", saved);
        }

        [Fact]
        public void DriverCommandsOfEsp8266AndVirtualAndUnknownCommands()
        {
            int port = Server.FreePort();
            Assert.Equal(port.ToString(), Simple("Config/Driver/Esp8266/SetPort/" + port));
            Assert.Equal("1", Simple("Config/Driver/Esp8266/SetIsEnabled/1"));
            Assert.Equal("1", Simple("Config/Driver/Esp8266/GetIsEnabled"));
            // Enabling the driver opens a listener on the port just set.
            Assert.True(Server.Accepts(port));

            // A new port restarts the gateway there and frees the old one.
            int newPort = Server.FreePort();
            Assert.Equal(newPort.ToString(), Simple("Config/Driver/Esp8266/SetPort/" + newPort));
            Assert.True(Server.Accepts(newPort));
            Assert.False(Server.Accepts(port));
            // Disabling closes the listener, and enabling again reopens it on the last port set.
            Assert.Equal("0", Simple("Config/Driver/Esp8266/SetIsEnabled/0"));
            Assert.False(Server.Accepts(newPort));
            Assert.Equal("1", Simple("Config/Driver/Esp8266/SetIsEnabled/1"));
            Assert.True(Server.Accepts(newPort));
            Assert.Equal("0", Simple("Config/Driver/Esp8266/SetIsEnabled/0"));

            // The query string after the command does not change the answer.
            Assert.Equal(newPort.ToString(), Simple("Config/Driver/Esp8266/GetPort/?_=123"));
            Assert.Equal("0", Simple("Config/Driver/Esp8266/SetDebugMode/0"));
            Assert.Equal("0", Simple("Config/Driver/Esp8266/GetDebugMode"));
            // Port and debug mode are written to Esp8266.xml as they change, without a
            // SaveConfiguration call.
            string saved = File.ReadAllText(Path.Combine(_server.Dir, "config", "Esp8266.xml"));
            Assert.Contains("<Port>" + newPort + "</Port>", saved);
            Assert.Contains("<DebugMode>false</DebugMode>", saved);

            // There is no assert here: the module only has to exist so the first RemoveModule
            // finds it. The second call finds nothing and answers 0.
            Simple("Config/Module/Update", "{\"Domain\":\"Esp8266\",\"Address\":\"N5S1\",\"Properties\":[]}");
            Assert.Equal("1", Simple("Config/Driver/Esp8266/RemoveModule/N5S1"));
            Assert.Equal("0", Simple("Config/Driver/Esp8266/RemoveModule/N5S1"));

            Assert.Equal("1", Simple("Config/Driver/Virtual/SetIsEnabled/1"));
            Assert.Equal("1", Simple("Config/Driver/Virtual/GetIsEnabled"));

            // An unknown command of a known driver answers 404, as does any command of an unknown
            // driver. The first case is also written to the server's log.
            Assert.Equal(404, _server.Get("Config/Driver/Esp8266/Frobnicate").Status);
            Assert.Equal(404, _server.Get("Config/Driver/Nowhere/GetIsEnabled").Status);
            Assert.Contains("Error processig web command. Domain:Esp8266, command:Frobnicate", _server.Log);
        }
    }
}
