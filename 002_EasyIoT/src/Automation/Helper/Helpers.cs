namespace EasyIoT.Automation.Helper
{
    /// <summary>
    /// What a script reaches through ProgramBase.Program: its own program.
    /// </summary>
    public class ProgramHelper
    {
        private ProgramContainer _programContainer;

        public ProgramHelper(ProgramContainer programContainer)
        {
            _programContainer = programContainer;
        }
    }

    public class EventHelper
    {
        private EasyIoTService _easyIoTService;
        private ProgramContainer _programContainer;

        public EventHelper(EasyIoTService easyIoTService, ProgramContainer programContainer)
        {
            _easyIoTService = easyIoTService;
            _programContainer = programContainer;
        }
    }

    public class DriverHelper
    {
        private EasyIoTService _easyIoTService;

        public DriverHelper(EasyIoTService easyIoTService)
        {
            _easyIoTService = easyIoTService;
        }
    }

    public class ModuleHelper
    {
        private EasyIoTService _easyIoTService;

        public ModuleHelper(EasyIoTService easyIoTService)
        {
            _easyIoTService = easyIoTService;
        }
    }

    public class SmsHelper
    {
        private EasyIoTService _easyIoTService;

        public SmsHelper(EasyIoTService easyIoTService)
        {
            _easyIoTService = easyIoTService;
        }
    }

    public class EmailHelper
    {
        private EasyIoTService _easyIoTService;

        public EmailHelper(EasyIoTService easyIoTService)
        {
            _easyIoTService = easyIoTService;
        }
    }
}
