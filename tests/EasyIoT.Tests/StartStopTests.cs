using System.IO;
using Xunit;

namespace EasyIoT.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void ServerStartsAnswersAndSavesOnCtrlC()
        {
            using (var server = new Server())
            {
                server.Start();
                Assert.Equal(401, server.Get("Config/Webinterface/IsAdmin", null).Status);
                Assert.Equal("1", Server.Simple(server.Get("Config/Webinterface/IsAdmin")));
                foreach (string folder in new[] { "log", "config", "programs" })
                    Assert.True(Directory.Exists(Path.Combine(server.Dir, folder)));
                string serverId = System.Xml.Linq.XDocument.Load(server.ConfigFile).Root.Element("ServerId").Value;
                Assert.NotEmpty(serverId);

                server.Interrupt();
                Assert.True(File.Exists(Path.Combine(server.Dir, "config", "groups.xml")));
                Assert.Equal(serverId, System.Xml.Linq.XDocument.Load(server.ConfigFile).Root.Element("ServerId").Value);
            }
        }
    }
}
