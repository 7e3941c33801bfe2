/*
 * Tests that each start their own server, for behaviour that touches startup, shutdown, users and
 * ports. DriverEnabled reads a driver's Enabled element straight from the server's config file,
 * which shows what was saved rather than what the API answers. The second test changes ports and
 * ForceSsl, stops the server, sets up a certificate for the HTTPS port with Run, and starts the
 * server again to check what the restart kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace EasyIoT.Tests
{
    public class ApiLifecycleTests
    {
        private static string DriverEnabled(Server server, string domain)
        {
            // Single throws unless exactly one Driver element has this Domain.
            return XDocument.Load(server.ConfigFile).Root.Element("Drivers").Elements("Driver")
                .Single(d => d.Element("Domain").Value == domain).Element("Enabled").Value;
        }

        [Fact]
        public void StartsConfiguredDriversSavesConfigurationAndShutsDown()
        {
            // A server of its own rather than a shared fixture, since this test shuts it down.
            using (var server = new Server())
            {
                // Virtual is listed as enabled before start, so it comes up enabled. Esp8266 is
                // not listed and reads 0.
                server.EditConfig(root => root.Element("Drivers").Add(
                    new XElement("Driver", new XElement("Domain", "Virtual"), new XElement("Enabled", "true"))));
                server.Start();
                // Startup creates the log, config and programs folders inside the server folder.
                foreach (string folder in new[] { "log", "config", "programs" })
                    Assert.True(Directory.Exists(Path.Combine(server.Dir, folder)), folder);
                // The ServerId is compared again after shutdown to show it is kept, not made anew.
                string serverId = XDocument.Load(server.ConfigFile).Root.Element("ServerId").Value;
                Assert.NotEmpty(serverId);
                Assert.Equal("1", Server.Simple(server.Get("Config/Driver/Virtual/GetIsEnabled")));
                Assert.Equal("0", Server.Simple(server.Get("Config/Driver/Esp8266/GetIsEnabled")));

                Assert.Equal("0", Server.Simple(server.Get("Config/Driver/Virtual/SetIsEnabled/0")));
                // SaveConfiguration writes the driver state together with the groups, modules and
                // Esp8266 files.
                Assert.Equal("1", Server.Simple(server.Get("Config/General/SaveConfiguration")));
                foreach (string file in new[] { "groups.xml", "modules.xml", "Esp8266.xml" })
                    Assert.True(File.Exists(Path.Combine(server.Dir, "config", file)), file);
                // The saved Enabled is false, matching the SetIsEnabled/0 just before.
                Assert.Equal("false", DriverEnabled(server, "Virtual"));

                // Enabled again but not saved by hand, so the later true in the file comes from
                // the shutdown.
                Assert.Equal("1", Server.Simple(server.Get("Config/Driver/Virtual/SetIsEnabled/1")));
                Assert.Equal("1", Server.Simple(server.Get("Config/General/ShutdownServer")));
                // Waits up to 15 seconds for the process to exit, with the log as the failure
                // message.
                Assert.True(Server.WaitFor(() => server.HasExited, 15000), server.Log);
                Assert.Equal("true", DriverEnabled(server, "Virtual"));
                Assert.Equal(serverId, XDocument.Load(server.ConfigFile).Root.Element("ServerId").Value);
            }
        }

        [Fact]
        public void SignInRolesUsersAndPortsWithRestartOnTheNewPorts()
        {
            using (var server = new Server())
            {
                server.Start();
                // With null credentials the request gets 401 and a Basic challenge, as does a
                // wrong password below.
                Response anonymous = server.Get("Config/Webinterface/IsAdmin", null);
                Assert.Equal(401, anonymous.Status);
                Assert.Equal("Basic", anonymous.Authenticate);
                Assert.Equal(401, server.Get("Config/Webinterface/IsAdmin", "admin", "wrong").Status);

                // AddUser takes the name from the path and the password from the body. A name that
                // is taken answers 0, whatever the password.
                Assert.Equal("1", Server.Simple(server.Post("Config/Webinterface/AddUser/bob", "pw1")));
                Assert.Equal("0", Server.Simple(server.Post("Config/Webinterface/AddUser/bob", "other")));
                Assert.Equal("0", Server.Simple(server.Get("Config/Webinterface/IsAdmin", "bob", "pw1")));
                // Each of these admin commands answers 403 to a user who is not an admin, with the
                // value 1.
                foreach (string adminCall in new[] { "Webinterface/UserList", "Webinterface/SetHttpPort/1",
                    "Webinterface/AddUser/x", "General/SaveConfiguration", "Module/Update", "Group/Add",
                    "AutomationGroup/Add", "AutomationGroup/SaveAll", "AutomationProgram/1/Update", "Driver/Virtual/SetIsEnabled/1" })
                {
                    Response denied = server.Post("Config/" + adminCall, "x", "bob", "pw1");
                    Assert.Equal(403, denied.Status);
                    Assert.Equal("1", Server.Simple(denied));
                }
                // ChangePassword sets the caller's own password from the body, and the old
                // password stops working at once.
                Assert.Equal("1", Server.Simple(server.Post("Config/Webinterface/ChangePassword", "pw2", "bob", "pw1")));
                Assert.Equal(401, server.Get("Config/Webinterface/IsAdmin", "bob", "pw1").Status);
                // LogOff answers 401 with a Basic challenge even when the credentials are valid.
                Response logOff = server.Get("Config/Webinterface/LogOff", "bob", "pw2");
                Assert.Equal(401, logOff.Status);
                Assert.Equal("Basic", logOff.Authenticate);

                Assert.Equal("1", Server.Simple(server.Post("Config/Webinterface/AddUser/eve", "pw")));
                // RemoveUser takes the name from the path. The removed user can no longer sign in,
                // and the list is back to admin and bob.
                Assert.Equal("1", Server.Simple(server.Get("Config/Webinterface/RemoveUser/eve")));
                Assert.Equal(401, server.Get("Config/Webinterface/IsAdmin", "eve", "pw").Status);
                Assert.Equal("[{\"Username\":\"admin\"},{\"Username\":\"bob\"}]", server.Get("Config/Webinterface/UserList").Body);

                int port = Server.FreePort();
                int sslPort = Server.FreePort();
                // The new ports are echoed and read back at once, but the calls below still reach
                // the server on its old port until the restart.
                Assert.Equal(port.ToString(), Server.Simple(server.Get("Config/Webinterface/SetHttpPort/" + port)));
                Assert.Equal(sslPort.ToString(), Server.Simple(server.Get("Config/Webinterface/SetSslPort/" + sslPort)));
                Assert.Equal(port.ToString(), Server.Simple(server.Get("Config/Webinterface/GetHttpPort")));
                Assert.Equal(sslPort.ToString(), Server.Simple(server.Get("Config/Webinterface/GetSslPort")));
                Assert.Equal("0", Server.Simple(server.Get("Config/Webinterface/GetForceSsl")));
                // A group and a module added before the restart, checked over HTTPS afterwards.
                Assert.Equal("1", Server.Simple(server.Post("Config/Group/Add", "Hall")));
                Assert.Equal("1", Server.Simple(server.Post("Config/Module/Update", "{\"Domain\":\"Virtual\",\"Address\":\"R1\"}")));
                Assert.Equal("1", Server.Simple(server.Get("Config/Webinterface/SetForceSsl/1")));
                server.Interrupt();

                // The HTTPS port's certificate, installed the way the README tells, under a
                // configuration folder of this server's own.
                Run("makecert", "-r -n CN=127.0.0.1 -sv easyiot.pvk easyiot.cer", server.Dir);
                // Binds the certificate files just made in the server folder to the new HTTPS
                // port.
                Run("httpcfg", "-add -port " + sslPort + " -pvk easyiot.pvk -cert easyiot.cer", server.Dir);
                // From here requests use the new HTTP port. The restart gets the server folder as
                // configHome, the same folder Run passes to the tools as XDG_CONFIG_HOME.
                server.Port = port;
                server.Start(configHome: server.Dir);

                Response redirect = server.Get("Config/Webinterface/IsAdmin?x=1", null);
                // With ForceSsl on, a plain HTTP request without credentials is answered 302 to
                // the same path and query on the HTTPS port.
                Assert.Equal(302, redirect.Status);
                Assert.Equal("https://127.0.0.1:" + sslPort + "/Api/EasyIoT/Config/Webinterface/IsAdmin?x=1", redirect.Location);

                // Over HTTPS: the changed password, ForceSSL, the group and the module were kept.
                ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                // bob signs in with the changed password after the restart and is still not an
                // admin.
                Assert.Equal("{\"response\":\"0\"}", GetSecure(sslPort, "Config/Webinterface/IsAdmin", "bob:pw2"));
                Assert.Equal("{\"response\":\"1\"}", GetSecure(sslPort, "Config/Webinterface/GetForceSsl", "admin:admin"));
                Assert.Contains("\"GroupName\":\"Hall\"", GetSecure(sslPort, "Config/Group/List", "admin:admin"));
                Assert.Contains("\"Address\":\"R1\"", GetSecure(sslPort, "Config/Module/List", "admin:admin"));
            }
        }

        private static string GetSecure(int port, string path, string credentials)
        {
            // Goes to the HTTPS port directly, with its own Basic header built from
            // "user:password".
            var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + port + "/Api/EasyIoT/" + path);
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private static void Run(string program, string arguments, string folder)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = folder;
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe buffer cannot block the
                // tool.
                process.StandardOutput.ReadToEnd();
                // Fails if the tool runs longer than 20 seconds or exits with a nonzero code; the
                // message names the program.
                Assert.True(process.WaitForExit(20000) && process.ExitCode == 0, program);
            }
        }
    }
}
