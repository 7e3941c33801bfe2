using SMSGateway;

namespace EasyIoT.Service.Handler
{
    // SKELETON: to be written.
    public class SMSHandler
    {
        private EasyIoTService _easyIoTService;
        public SMSHandler(EasyIoTService EasyIoTService) { _easyIoTService = EasyIoTService; }
        public void ProcessShortMessageReceivedEvent(ShortMessage sms) { }
    }
}
