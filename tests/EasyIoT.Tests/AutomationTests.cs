/*
 * Tests the automation feature end to end against a running server, using only its HTTP API.
 * Groups and programs are set up, scripts are compiled, and scheduled and event programs are
 * watched as they switch Virtual modules. AutomationSteps holds the request sequences the tests
 * share. Each test starts its own Server in a fresh folder and disposes it, so tests share no
 * state. Answers are read through Server.Simple, where "1" marks a change that was applied and "0"
 * one that was refused.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EasyIoT.Tests
{
    /// <summary>
    /// Steps the automation tests share: programs, Virtual modules and their values, all through
    /// the server's API.
    /// </summary>
    internal static class AutomationSteps
    {
        /// <summary>
        /// Run switches the module on at its first occurrence and off at its second.
        /// </summary>
        public static string Toggle(string address)
        {
            // The script keeps a field n between runs. The first Run raises it to 1, which is odd,
            // and sends ControlOn; the second raises it to 2 and sends ControlOff. The address is
            // pasted into a C# string literal as it stands.
            return "int n;\npublic void Run()\n{\n    n++;\n    DriverHelper.ProcessCommand(\"Virtual\", \"" + address +
                "\", n % 2 == 1 ? \"ControlOn\" : \"ControlOff\", \"\");\n}\n";
        }

        /// <summary>
        /// Adds the program to group G, which the caller must have created first. It then looks up
        /// the program's id, uploads the source, sets the schedule if one is given, and enables the
        /// program. The id is returned.
        /// </summary>
        public static int AddProgram(Server s, string name, string source, string cron)
        {
            Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/AddProgram/G", JsonConvert.SerializeObject(new { Name = name }))));
            // The id is not read from the answer but looked up by name across all groups, so the
            // name must not already be in use.
            int id = (int)Program(s, name)["ProgramId"];
            // Update answers with a JSON array of compile errors, so "[]" means the source
            // compiled.
            Assert.Equal("[]", s.Post("Config/AutomationProgram/" + id + "/Update", JsonConvert.SerializeObject(new { SourceCode = source })).Body);
            // A null cron leaves the program without a schedule, as for programs that only
            // register handlers in Setup. The cron's spaces travel in the URL path, hence %20.
            if (cron != null)
                Assert.Equal("1", Server.Simple(s.Get("Config/AutomationProgram/" + id + "/SetCron/" + cron.Replace(" ", "%20"))));
            Assert.Equal("1", Server.Simple(s.Get("Config/AutomationProgram/" + id + "/SetEnabled/1")));
            return id;
        }

        /// <summary>
        /// Flattens the Programs arrays of all groups and returns the first program with that name.
        /// It returns null when no program has the name, which tests use to confirm a deletion.
        /// </summary>
        public static JObject Program(Server s, string name)
        {
            return JArray.Parse(s.Get("Config/AutomationGroup/List").Body).SelectMany(g => g["Programs"])
                .Cast<JObject>().FirstOrDefault(p => (string)p["Name"] == name);
        }

        /// <summary>
        /// Each address becomes a Virtual DigitalOutput with no properties. The Virtual driver is
        /// enabled once, after all the modules exist. Addresses are spliced into the JSON text
        /// unescaped.
        /// </summary>
        public static void AddModules(Server s, params string[] addresses)
        {
            foreach (string address in addresses)
                Assert.Equal("1", Server.Simple(s.Post("Config/Module/Update",
                    "{\"Domain\":\"Virtual\",\"Address\":\"" + address + "\",\"DeviceType\":\"DigitalOutput\",\"Properties\":[]}")));
            Assert.Equal("1", Server.Simple(s.Get("Config/Driver/Virtual/SetIsEnabled/1")));
        }

        /// <summary>
        /// The module's Sensor.DigitalValue, null while it has none.
        /// </summary>
        public static string Value(Server s, string address)
        {
            // First throws when the address is not listed at all. The property lookup below
            // instead gives null, which callers read as a module that has never been switched.
            JToken module = JObject.Parse(s.Get("Config/Module/List").Body)["Modules"].First(m => (string)m["Address"] == address);
            JToken property = module["Properties"].FirstOrDefault(p => (string)p["Name"] == "Sensor.DigitalValue");
            return property == null ? null : (string)property["Value"];
        }

        /// <summary>
        /// Switches a module as a user does.
        /// </summary>
        public static void Switch(Server s, string address, string command)
        {
            // Goes through the Control API. Scripts instead call DriverHelper.ProcessCommand from
            // inside the server.
            Assert.Equal("1", Server.Simple(s.Get("Control/Module/Virtual/" + address + "/" + command)));
        }
    }

    public class AutomationConfigTests
    {
        [Fact]
        public void GroupsAreAddedRenamedSavedAndDeleted()
        {
            using (var s = new Server())
            {
                s.Start();
                // A fresh copy of the build output holds no groups.
                Assert.Equal("[]", s.Get("Config/AutomationGroup/List").Body);
                Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/Add", "Lights")));
                // A group name that already exists is refused.
                Assert.Equal("0", Server.Simple(s.Post("Config/AutomationGroup/Add", "Lights")));
                Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/Add", "Other")));
                // Renaming onto an existing name is refused as well.
                Assert.Equal("0", Server.Simple(s.Post("Config/AutomationGroup/Rename/Lights", "Other")));
                Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/Rename/Lights", "Garden")));
                Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/AddProgram/Garden", "{\"Name\":\"Water\"}")));
                // Program names are unique across groups: "Water" already exists in Garden, so
                // adding it to Other fails.
                Assert.Equal("0", Server.Simple(s.Post("Config/AutomationGroup/AddProgram/Other", "{\"Name\":\"Water\"}")));

                JArray groups = JArray.Parse(s.Get("Config/AutomationGroup/List").Body);
                // Lights was added before Other and renamed to Garden, so it keeps its first
                // place.
                Assert.Equal(new[] { "Garden", "Other" }, groups.Select(g => (string)g["GroupName"]));
                JToken program = groups[0]["Programs"].Single();
                Assert.Equal(1, (int)program["ProgramId"]);
                // A new program starts with template source that has a Setup method.
                Assert.Contains("public void Setup()", (string)program["SourceCode"]);
                // "-" means no next run, since no cron is set.
                Assert.Equal("-", (string)program["NextOccurrence"]);

                program["Name"] = "Watering";
                // SaveAll takes back the whole group list, here with one program renamed, and
                // applies it.
                Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/SaveAll", groups.ToString())));
                Assert.NotNull(AutomationSteps.Program(s, "Watering"));
                Assert.Equal("1", Server.Simple(s.Get("Config/AutomationGroup/Delete/Garden")));
                Assert.Equal("Other", (string)JArray.Parse(s.Get("Config/AutomationGroup/List").Body).Single()["GroupName"]);
            }
        }

        [Fact]
        public void ProgramIsRenamedScheduledCompiledAndDeleted()
        {
            using (var s = new Server())
            {
                s.Start();
                // Group G must exist before AddProgram can add programs to it.
                s.Post("Config/AutomationGroup/Add", "G");
                int id = AutomationSteps.AddProgram(s, "A", "public void Run()\n{\n}\n", null);
                // B exists only so that renaming A to B clashes. Empty source still compiles to
                // "[]".
                AutomationSteps.AddProgram(s, "B", "", null);
                string path = "Config/AutomationProgram/" + id + "/";

                Assert.Equal("0", Server.Simple(s.Get(path + "Rename/B")));
                Assert.Equal("1", Server.Simple(s.Get(path + "Rename/C")));
                Assert.Equal("1", Server.Simple(s.Get(path + "SetCron/0%20*%20*%20*%20*")));
                // SetEnabled answers with the new state, so disabling gives "0"; enabling in
                // AddProgram gives "1".
                Assert.Equal("0", Server.Simple(s.Get(path + "SetEnabled/0")));
                // The List route of a single program returns one object, not an array.
                JObject program = JObject.Parse(s.Get(path + "List").Body);
                Assert.Equal("C", (string)program["Name"]);
                Assert.Equal("0 * * * *", (string)program["CronExpression"]);
                Assert.False((bool)program["Enabled"]);

                // The error is on the script's third line; the line before it has none.
                JArray errors = JArray.Parse(s.Post(path + "Update",
                    JsonConvert.SerializeObject(new { SourceCode = "public void Run()\n{\n    int x = \"text\";\n}\n" })).Body);
                Assert.Equal(3, (int)errors.Single()["Line"]);
                // CS0029 is the C# compiler's error for a type that cannot be implicitly
                // converted.
                Assert.Equal("CS0029", (string)errors.Single()["ErrorNumber"]);
                // A failed compile leaves CodeOk false.
                Assert.False((bool)JObject.Parse(s.Get(path + "List").Body)["CodeOk"]);

                // Warnings are no errors.
                Assert.Equal("[]", s.Post(path + "Update", JsonConvert.SerializeObject(new { SourceCode = "public void Run()\n{\n    int unused;\n}\n" })).Body);
                program = JObject.Parse(s.Get(path + "List").Body);
                // Errors is a string that holds a JSON array, hence the string cast.
                Assert.Equal("[]", (string)program["Errors"]);
                Assert.True((bool)program["CodeOk"]);
                // A successful compile writes programs/<id>.dll into the server's folder.
                Assert.True(File.Exists(Path.Combine(s.Dir, "programs", id + ".dll")));

                Assert.Equal("1", Server.Simple(s.Get(path + "Delete")));
                Assert.Null(AutomationSteps.Program(s, "C"));
                // The deleted program's compiled form is not handed to a new program.
                Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/AddProgram/G", "{\"Name\":\"D\"}")));
                Assert.NotEqual(id, (int)AutomationSteps.Program(s, "D")["ProgramId"]);
            }
        }
    }

    public class AutomationRunTests
    {
        [Fact]
        public void ScheduledAndEventProgramsSwitchModulesOnceTheEngineRuns()
        {
            using (var s = new Server())
            {
                s.Start();
                // N1S0 is toggled by Timed, N2S0 triggers Event, N3S0 is switched by Event, and
                // N4S0 is toggled by Deleted.
                AutomationSteps.AddModules(s, "N1S0", "N2S0", "N3S0", "N4S0");
                s.Post("Config/AutomationGroup/Add", "G");
                // Scheduled first, so its handler is set before Timed shows the engine runs.
                AutomationSteps.AddProgram(s, "Event",
                    "public void Setup()\n{\n    EventHelper.ModuleChangedHandler((sender, module, change) =>\n    {\n" +
                    "        if (module.Address == \"N2S0\" && change.Value == \"1\")\n" +
                    "            DriverHelper.ProcessCommand(\"Virtual\", \"N3S0\", \"ControlOn\", \"\");\n        return true;\n    });\n}\n",
                    null);
                // "* * * * *" schedules a run every minute.
                int timed = AutomationSteps.AddProgram(s, "Timed", AutomationSteps.Toggle("N1S0"), "* * * * *");
                int deleted = AutomationSteps.AddProgram(s, "Deleted", AutomationSteps.Toggle("N4S0"), "* * * * *");
                // Failing throws in both Setup and Run. The rest of the test checks that the other
                // programs still run and that both messages reach the server output.
                AutomationSteps.AddProgram(s, "Failing",
                    "public void Setup()\n{\n    throw new Exception(\"setup failed\");\n}\npublic void Run()\n{\n    throw new Exception(\"run failed\");\n}\n",
                    "* * * * *");

                // Nothing runs before the engine starts, a minute after start-up.
                AutomationSteps.Switch(s, "N2S0", "ControlOn");
                Thread.Sleep(1000);
                // N3S0 has no value yet, so the handler did not fire before the engine started.
                Assert.Null(AutomationSteps.Value(s, "N3S0"));
                Assert.Equal("-", (string)AutomationSteps.Program(s, "Timed")["NextOccurrence"]);

                // Up to 90 s covers the minute before the engine starts. NextOccurrence leaving
                // "-" shows that the engine is running.
                Assert.True(Server.WaitFor(() => (string)AutomationSteps.Program(s, "Timed")["NextOccurrence"] != "-", 90000));
                string first = (string)AutomationSteps.Program(s, "Timed")["NextOccurrence"];

                // N2S0 has been on since before the engine started, so it is switched off and on
                // again to give the handler a fresh change to "1".
                AutomationSteps.Switch(s, "N2S0", "ControlOff");
                AutomationSteps.Switch(s, "N2S0", "ControlOn");
                Assert.True(Server.WaitFor(() => AutomationSteps.Value(s, "N3S0") == "1", 5000));

                // 70 s covers the wait to the next minute boundary. Deleted shares that minute, so
                // a short wait suffices for it.
                Assert.True(Server.WaitFor(() => AutomationSteps.Value(s, "N1S0") == "1", 70000));
                Assert.True(Server.WaitFor(() => AutomationSteps.Value(s, "N4S0") == "1", 5000));
                JObject program = AutomationSteps.Program(s, "Timed");
                // After the run, LastOccurrence equals the time NextOccurrence showed before it.
                // The new NextOccurrence is later; an ordinal comparison is enough because
                // "yyyy-MM-dd HH:mm:ss" sorts as text.
                Assert.Equal(first, (string)program["LastOccurrence"]);
                string next = (string)program["NextOccurrence"];
                Assert.True(string.CompareOrdinal(next, first) > 0);

                // Programs posted back through SaveAll keep their handler.
                Assert.Equal("1", Server.Simple(s.Post("Config/AutomationGroup/SaveAll", s.Get("Config/AutomationGroup/List").Body)));
                // N3S0 is reset so the next check needs the handler to fire again.
                AutomationSteps.Switch(s, "N3S0", "ControlOff");
                AutomationSteps.Switch(s, "N2S0", "ControlOff");
                AutomationSteps.Switch(s, "N2S0", "ControlOn");
                Assert.True(Server.WaitFor(() => AutomationSteps.Value(s, "N3S0") == "1", 5000));

                Assert.Equal("0", Server.Simple(s.Get("Config/AutomationProgram/" + timed + "/SetEnabled/0")));
                Assert.Equal("1", Server.Simple(s.Get("Config/AutomationProgram/" + deleted + "/Delete")));
                // A disabled program shows no next run.
                Assert.Equal("-", (string)AutomationSteps.Program(s, "Timed")["NextOccurrence"]);
                DateTime nextRun = DateTime.ParseExact(next, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // Sleeps until 3 s after the run that was planned, between 0 and 65 s. For
                // example, a run due in 40 s gives a 43 s sleep.
                Thread.Sleep((int)Math.Max(0, Math.Min(65000, (nextRun - DateTime.Now).TotalMilliseconds + 3000)));
                // A second run of Toggle would have sent ControlOff. The value staying "1" shows
                // that neither the disabled nor the deleted program ran.
                Assert.Equal("1", AutomationSteps.Value(s, "N1S0"));
                Assert.Equal("1", AutomationSteps.Value(s, "N4S0"));

                // Exceptions from Setup and Run end up in the server's output while the server
                // keeps running.
                Assert.Contains("setup failed", s.Log);
                Assert.Contains("run failed", s.Log);
            }
        }
    }

    public class AutomationRestartTests
    {
        [Fact]
        public void ProgramsComeBackCompiledAfterRestartAndRunAgain()
        {
            using (var s = new Server())
            {
                s.Start();
                AutomationSteps.AddModules(s, "N1S0");
                s.Post("Config/AutomationGroup/Add", "G");
                // An empty group is added too, so the restart must also bring back groups that
                // have no programs.
                s.Post("Config/AutomationGroup/Add", "Empty");
                int id = AutomationSteps.AddProgram(s, "Timed", AutomationSteps.Toggle("N1S0"), "* * * * *");
                // This snapshot is taken soon after start-up, before the engine runs, while
                // NextOccurrence still reads "-".
                string before = s.Get("Config/AutomationGroup/List").Body;
                // Ctrl+C lets the server shut down on its own rather than being killed. The
                // compiled dll is still on disk afterwards.
                s.Interrupt();
                Assert.True(File.Exists(Path.Combine(s.Dir, "programs", id + ".dll")));

                s.Start();
                // This second snapshot is also taken before the engine starts after the restart,
                // so the two lists can match exactly.
                Assert.Equal(before, s.Get("Config/AutomationGroup/List").Body);
                // Allows for the engine's start-up delay plus up to a minute until the next run.
                // The script's n starts at 0 again, so the first run turns N1S0 on.
                Assert.True(Server.WaitFor(() => AutomationSteps.Value(s, "N1S0") == "1", 150000));
            }
        }
    }
}
