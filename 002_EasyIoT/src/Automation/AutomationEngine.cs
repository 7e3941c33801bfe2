using GenericDriver;

namespace EasyIoT.Automation
{
    // SKELETON: to be written.
    public class AutomationEngine
    {
        private EasyIoTService _easyIoTService;
        public LockedList<ProgramGroup> ProgramGroupList { get; set; }
        public AutomationEngine(EasyIoTService EasyIoTService) { _easyIoTService = EasyIoTService; ProgramGroupList = new LockedList<ProgramGroup>(); }
        public void Load() { }
        public void Save() { }
        public bool AddGroup(string name) { return false; }
        public int GetNewProgramId() { return 0; }
        public bool AddProgram(ProgramGroup group, ProgramContainer program) { return false; }
        public ProgramContainer GetProgramById(int id) { return null; }
        public ProgramContainer GetProgramByName(string name) { return null; }
        public void AddToScheduler(ProgramContainer program) { }
        public void RemoveFromScheduler(ProgramContainer program) { }
        public void Start() { }
        public void Stop() { }
        public void ProcessEvent(object sender, Module module, DriverPropertyChangedData change) { }
    }
}
