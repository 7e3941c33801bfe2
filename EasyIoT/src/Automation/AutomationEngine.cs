using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using GenericDriver;
using NCrontab;
using SystemLogger;

namespace EasyIoT.Automation
{
    /// <summary>
    /// Keeps the program groups in config/programs.xml, runs enabled programs on their cron
    /// schedule and hands module changes to the programs' handlers. Nothing runs before Start.
    /// </summary>
    public class AutomationEngine
    {
        private const string PROGRAMS_FILE = "programs.xml";
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// A scheduled program: its parsed cron expression (null when it has none, so only Setup
        /// and its handler run) and the time of its next Run.
        /// </summary>
        private class ScheduleEntry
        {
            public ProgramContainer Program;
            public CrontabSchedule Schedule;
            public DateTime Next;
            public int Running;
        }

        private EasyIoTService _easyIoTService;
        private List<ScheduleEntry> _schedule;
        private Thread _schedulerThread;
        private ManualResetEvent _stopSignal;
        private volatile bool _isrunning;

        public LockedList<ProgramGroup> ProgramGroupList { get; set; }

        public AutomationEngine(EasyIoTService EasyIoTService)
        {
            _easyIoTService = EasyIoTService;
            ProgramGroupList = new LockedList<ProgramGroup>();
            _schedule = new List<ScheduleEntry>();
            _stopSignal = new ManualResetEvent(false);
        }

        private static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", PROGRAMS_FILE); }
        }

        /// <summary>
        /// Reads the groups and programs and loads each program's compiled assembly, if any.
        /// </summary>
        public void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (StreamReader reader = new StreamReader(FilePath))
                    {
                        ProgramGroupList = (LockedList<ProgramGroup>)new XmlSerializer(typeof(LockedList<ProgramGroup>)).Deserialize(reader);
                    }
                }
            }
            catch (Exception e)
            {
                log(Logger.LogLevel.Error, "", "Loading programs failed: " + e.Message);
            }

            LoadPrograms(allPrograms());
        }

        /// <summary>
        /// Gives programs read from the file or a request their service and compiled assembly,
        /// and schedules them once the engine runs.
        /// </summary>
        public void LoadPrograms(List<ProgramContainer> programs)
        {
            foreach (ProgramContainer program in programs)
            {
                program.SetService(_easyIoTService);
                program.LoadAssembly();
                AddToScheduler(program);
            }
        }

        public void Save()
        {
            try
            {
                lock (this)
                {
                    using (XmlWriter writer = XmlWriter.Create(FilePath, new XmlWriterSettings() { Indent = true }))
                    {
                        new XmlSerializer(typeof(LockedList<ProgramGroup>)).Serialize(writer, ProgramGroupList);
                    }
                }
            }
            catch (Exception e)
            {
                log(Logger.LogLevel.Error, "", "Saving programs failed: " + e.Message);
            }
        }

        /// <summary>
        /// False when a group of this name exists.
        /// </summary>
        public bool AddGroup(string name)
        {
            if (ProgramGroupList.Find(g => g.GroupName == name) != null)
            {
                return false;
            }
            ProgramGroupList.Add(new ProgramGroup() { GroupName = name });
            return true;
        }

        /// <summary>
        /// One more than the highest id in use, counting the dll files left in programs/, so a
        /// new program never picks up the compiled code of a deleted one.
        /// </summary>
        public int GetNewProgramId()
        {
            int max = 0;
            foreach (ProgramContainer program in allPrograms())
            {
                max = Math.Max(max, program.ProgramId);
            }
            try
            {
                foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs"), "*.dll"))
                {
                    int id;
                    if (int.TryParse(Path.GetFileNameWithoutExtension(file), out id))
                    {
                        max = Math.Max(max, id);
                    }
                }
            }
            catch (Exception)
            {
            }
            return max + 1;
        }

        /// <summary>
        /// False when a program of this name exists in any group.
        /// </summary>
        public bool AddProgram(ProgramGroup group, ProgramContainer program)
        {
            lock (this)
            {
                if (GetProgramByName(program.Name) != null)
                {
                    return false;
                }
                group.Programs.Add(program);
                return true;
            }
        }

        public ProgramContainer GetProgramById(int id)
        {
            return allPrograms().Find(p => p.ProgramId == id);
        }

        public ProgramContainer GetProgramByName(string name)
        {
            return allPrograms().Find(p => p.Name == name);
        }

        /// <summary>
        /// (Re)schedules a program once the engine runs: an enabled program with compiled code runs
        /// Setup now and Run at each occurrence of its cron expression. Any other program is
        /// taken off the schedule.
        /// </summary>
        public void AddToScheduler(ProgramContainer program)
        {
            RemoveFromScheduler(program);

            if (!_isrunning || !program.Enabled || program.AppAssembly == null)
            {
                return;
            }

            ScheduleEntry entry = new ScheduleEntry() { Program = program };
            if (!string.IsNullOrEmpty(program.CronExpression))
            {
                entry.Schedule = CrontabSchedule.TryParse(program.CronExpression);
                if (entry.Schedule == null)
                {
                    log(Logger.LogLevel.Warning, program.ProgramId.ToString(), "Invalid cron expression: " + program.CronExpression);
                }
            }

            invoke(program, "Setup", program.Setup);

            lock (_schedule)
            {
                if (!_isrunning || !program.Enabled)
                {
                    return;
                }
                if (entry.Schedule != null)
                {
                    entry.Next = entry.Schedule.GetNextOccurrence(DateTime.Now);
                    program.NextOccurrence = entry.Next.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
                }
                _schedule.Add(entry);
            }
        }

        /// <summary>
        /// Ends the program's schedule and detaches its handler.
        /// </summary>
        public void RemoveFromScheduler(ProgramContainer program)
        {
            lock (_schedule)
            {
                _schedule.RemoveAll(e => e.Program == program);
                program.LastOccurrence = "-";
                program.NextOccurrence = "-";
            }
            program.Stop();
        }

        public void Start()
        {
            if (_isrunning)
            {
                return;
            }
            _isrunning = true;
            _stopSignal.Reset();

            foreach (ProgramContainer program in allPrograms())
            {
                AddToScheduler(program);
            }

            _schedulerThread = new Thread(new ThreadStart(schedulerThread));
            _schedulerThread.IsBackground = true;
            _schedulerThread.Start();
        }

        /// <summary>
        /// Ends the schedule and calls every program's Stop.
        /// </summary>
        public void Stop()
        {
            _isrunning = false;
            _stopSignal.Set();

            foreach (ProgramContainer program in allPrograms())
            {
                RemoveFromScheduler(program);
            }
        }

        /// <summary>
        /// Hands the change to the handler of every enabled program that set one.
        /// </summary>
        public void ProcessEvent(object sender, Module module, DriverPropertyChangedData change)
        {
            if (!_isrunning)
            {
                return;
            }

            foreach (ProgramContainer program in allPrograms())
            {
                Func<object, Module, DriverPropertyChangedData, bool> handler = program.ModuleChangedHandler;
                if (program.Enabled && handler != null)
                {
                    invoke(program, "ModuleChangedHandler", delegate { handler(sender, module, change); });
                }
            }
        }

        /// <summary>
        /// Twice a second: drops programs that were deleted or disabled and starts Run of every
        /// program whose time has come, unless its previous Run is still going.
        /// </summary>
        private void schedulerThread()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            while (!_stopSignal.WaitOne(500))
            {
                List<ProgramContainer> programs = allPrograms();
                List<ScheduleEntry> due = new List<ScheduleEntry>();
                DateTime now = DateTime.Now;

                lock (_schedule)
                {
                    foreach (ScheduleEntry entry in _schedule.FindAll(e => !e.Program.Enabled || !programs.Contains(e.Program)))
                    {
                        _schedule.Remove(entry);
                        entry.Program.Stop();
                    }

                    foreach (ScheduleEntry entry in _schedule)
                    {
                        if (entry.Schedule != null && now >= entry.Next)
                        {
                            entry.Program.LastOccurrence = entry.Next.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
                            entry.Next = entry.Schedule.GetNextOccurrence(now);
                            entry.Program.NextOccurrence = entry.Next.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
                            if (Interlocked.CompareExchange(ref entry.Running, 1, 0) == 0)
                            {
                                due.Add(entry);
                            }
                        }
                    }
                }

                foreach (ScheduleEntry entry in due)
                {
                    ThreadPool.QueueUserWorkItem(runProgram, entry);
                }
            }
        }

        private void runProgram(object state)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            ScheduleEntry entry = (ScheduleEntry)state;
            try
            {
                bool scheduled;
                lock (_schedule)
                {
                    scheduled = _schedule.Contains(entry);
                }
                if (scheduled && _isrunning)
                {
                    invoke(entry.Program, "Run", entry.Program.Run);
                }
            }
            finally
            {
                entry.Running = 0;
            }
        }

        /// <summary>
        /// Runs a step of a script; its exceptions are logged, never passed on.
        /// </summary>
        private void invoke(ProgramContainer program, string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Exception inner = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                log(Logger.LogLevel.Error, program.ProgramId.ToString(), "Program " + program.Name + ", " + step + ": " + inner.Message);
            }
        }

        private List<ProgramContainer> allPrograms()
        {
            List<ProgramContainer> result = new List<ProgramContainer>();
            foreach (ProgramGroup group in ProgramGroupList)
            {
                if (group.Programs != null)
                {
                    result.AddRange(group.Programs);
                }
            }
            return result;
        }

        private static void log(Logger.LogLevel level, string address, string description)
        {
            Logger.Instance.WriteToLog(new LogEntry() { Domain = "Automation", Level = level, Address = address, Description = description });
        }
    }
}
