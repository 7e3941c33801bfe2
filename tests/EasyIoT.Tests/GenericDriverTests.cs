/*
 * Tests GenericDriver's module list serialization, the saving and loading of the shared module
 * list, and Logger's file output. The class runs in the EspInProcess collection because it uses
 * Modules.Instance and the config and log folders under the base directory. Sample builds a dimmer
 * module with one property marked for logging, and AssertSample checks the fields that must
 * survive each round trip.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using GenericDriver;
using Newtonsoft.Json;
using SystemLogger;
using Xunit;

namespace EasyIoT.Tests
{
    [Collection("EspInProcess")]
    public class GenericDriverTests
    {
        private static Module Sample(string address)
        {
            var module = new Module { Domain = "Virtual", Address = address, DeviceType = Module.DeviceTypes.S_DIMMER };
            module.Properties.Add(new ModuleParameter { Name = "Sensor.DimmerLevel", Value = "40", LogToDatabase = true });
            return module;
        }

        private static void AssertSample(Module module)
        {
            Assert.Equal(Module.DeviceTypes.S_DIMMER, module.DeviceType);
            Assert.Equal("40", module.FindProperty("Sensor.DimmerLevel").Value);
            Assert.True(module.FindProperty("Sensor.DimmerLevel").LogToDatabase);
        }

        [Fact]
        public void LockedListRoundTripsThroughJsonAndXml()
        {
            var list = new LockedList<Module> { Sample("A"), Sample("B") };
            // The JSON round trip keeps the order of the items and the property's flag.
            var json = JsonConvert.DeserializeObject<LockedList<Module>>(JsonConvert.SerializeObject(list));
            Assert.Equal("B", json[1].Address);
            AssertSample(json[0]);

            var serializer = new XmlSerializer(typeof(LockedList<Module>));
            var writer = new StringWriter();
            serializer.Serialize(writer, list);
            // The XML round trip goes through XmlSerializer, reading back the text it wrote.
            var xml = (LockedList<Module>)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(2, xml.Count);
            AssertSample(xml[1]);
        }

        [Fact]
        public void ModulesAreSavedAndLoaded()
        {
            // A unique address lets Find pick this module out after the reload.
            Modules.Instance.ModuleList.Add(Sample("GenericDriverTests"));
            try
            {
                Assert.True(Modules.Instance.SaveModules());
                // Clear runs before LoadModules, so the module found afterwards must have come
                // from the saved file.
                Modules.Instance.Clear();
                Modules.Instance.LoadModules();
                AssertSample(Modules.Instance.Find("Virtual", "GenericDriverTests"));
            }
            finally
            {
                // The module is removed even if an assertion fails, so other tests in the
                // collection do not see it.
                Modules.Instance.ModuleList.Remove(Modules.Instance.Find("Virtual", "GenericDriverTests"));
            }
        }

        [Fact]
        public void LoggerWritesToItsFileAndIgnoresWritesAfterClose()
        {
            Logger.Instance.OpenLog();
            Logger.Instance.WriteToLog(new LogEntry { Domain = "GenericDriverTests", Level = Logger.LogLevel.Error, Description = "open" });
            Logger.Instance.CloseLog();
            // This entry is written after CloseLog, and the check below expects it to be missing
            // from the file.
            Logger.Instance.WriteToLog(new LogEntry { Domain = "GenericDriverTests", Level = Logger.LogLevel.Info, Description = "closed" });
            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "easyiot.log"));
            // The file shows the domain, four spaces, then the description.
            Assert.Contains("GenericDriverTests    open", text);
            Assert.DoesNotContain("GenericDriverTests    closed", text);
        }
    }
}
