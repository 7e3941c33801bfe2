/*
 * Gives a program access to host services through six helper objects, which SetHost builds from
 * the host service and the program's container. SetHost must run before any helper property is
 * read, since each property returns its field and all of them stay null until then. MethodResult
 * is a separate holder for an exception and a return value.
 */
using System;
using EasyIoT.Automation.Helper;

namespace EasyIoT.Automation
{
    public class ProgramBase
    {
        private ProgramContainer _pc;

        private ProgramHelper _programHelper;
        private EventHelper _eventHelper;
        private EasyIoTService _easyIoTService;
        private DriverHelper _driverHelper;
        private ModuleHelper _moduleHelper;
        private SmsHelper _smsHelper;
        private EmailHelper _emailHelper;

        private bool Enabled { get; set; }

        /// <summary>
        /// Each call builds new helpers and replaces the old ones. ProgramHelper gets only the
        /// container, EventHelper gets both arguments, and the others get only the service.
        /// </summary>
        public void SetHost(EasyIoTService EasyIoTService, ProgramContainer pc)
        {
            _easyIoTService = EasyIoTService;
            _pc = pc;

            _programHelper = new ProgramHelper(pc);
            _eventHelper = new EventHelper(EasyIoTService, pc);
            _driverHelper = new DriverHelper(EasyIoTService);
            _moduleHelper = new ModuleHelper(EasyIoTService);
            _smsHelper = new SmsHelper(EasyIoTService);
            _emailHelper = new EmailHelper(EasyIoTService);
        }

        public ProgramHelper Program
        {
            get { return _programHelper; }
        }

        public EventHelper EventHelper
        {
            get { return _eventHelper; }
        }

        public DriverHelper DriverHelper
        {
            get { return _driverHelper;  }
        }

        public ModuleHelper ModuleHelper
        {
            get { return _moduleHelper;  }
        }

        public SmsHelper SmsHelper
        {
            get { return _smsHelper; }
        }

        public EmailHelper EmailHelper
        {
            get { return _emailHelper; }
        }
    }

    /// <summary>
    /// Both public fields stay null until a caller sets them.
    /// </summary>
    public class MethodResult
    {
        public Exception Exception;
        public object ReturnValue;
    }
}
