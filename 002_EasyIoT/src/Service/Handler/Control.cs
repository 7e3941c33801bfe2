using WebGateway;

namespace EasyIoT.Service.Handler
{
    // SKELETON: to be written.
    public class Control
    {
        private EasyIoTService _easyIoTService;
        public Control(EasyIoTService EasyIoTService) { _easyIoTService = EasyIoTService; }
        public bool ProcessRequest(WebServiceGatewayContex webContext) { return false; }
    }
}
