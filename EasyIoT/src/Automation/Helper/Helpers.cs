using System;
using GenericDriver;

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

        /// <summary>
        /// Sets the handler the automation engine calls with every module change while the program
        /// is enabled; null removes it.
        /// </summary>
        public void ModuleChangedHandler(Func<object, Module, DriverPropertyChangedData, bool> handler)
        {
            _programContainer.ModuleChangedHandler = handler;
        }
    }

    public class DriverHelper
    {
        private EasyIoTService _easyIoTService;

        public DriverHelper(EasyIoTService easyIoTService)
        {
            _easyIoTService = easyIoTService;
        }

        /// <summary>
        /// Sends a command (for example ControlOn, ControlOff or ControlLevel with its value) to a
        /// module of a driver; answers what the driver answers.
        /// </summary>
        public string ProcessCommand(string domain, string address, string command, string value)
        {
            return _easyIoTService.ProcessDriverCommad(domain, address, command, value);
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
