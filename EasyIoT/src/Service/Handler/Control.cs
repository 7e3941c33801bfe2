using System.Text;
using System.Web;
using EasyIoT.Utility;
using GenericDriver;
using WebGateway;

namespace EasyIoT.Service.Handler
{
    /// <summary>
    /// Control API: commands to a module's driver and chart data of a logged property.
    /// </summary>
    public class Control
    {
        private EasyIoTService _easyIoTService;

        public Control(EasyIoTService EasyIoTService)
        {
            _easyIoTService = EasyIoTService;
        }

        /// <summary>
        /// Module/&lt;Domain&gt;/&lt;Address&gt;/&lt;Command&gt;[/&lt;Value&gt;] runs the driver command and
        /// answers its result; Chart/&lt;Domain&gt;/&lt;Address&gt;/&lt;Property&gt;/&lt;Mode&gt; answers the
        /// property's logged values. Anything else, or a chart of an unknown property, is not
        /// handled.
        /// </summary>
        public bool ProcessRequest(WebServiceGatewayContex webContext)
        {
            bool retVal = false;
            string response = string.Empty;

            string domain = HttpUtility.UrlDecode(webContext.getUrlLevel(4));
            string address = HttpUtility.UrlDecode(webContext.getUrlLevel(5));

            switch (webContext.getUrlLevel(3))
            {
                case "Module":
                    string command = webContext.getUrlLevel(6);
                    string value = webContext.getUrlLevel(7);

                    // A value like "?_=123" is only the browser's cache breaker.
                    if (value.StartsWith("?_"))
                    {
                        value = string.Empty;
                    }

                    response = JsonHelper.GetSimpleResponse(
                        _easyIoTService.ProcessDriverCommad(domain, address, command, HttpUtility.UrlDecode(value)));
                    retVal = true;
                    break;
                case "Chart":
                    string property = HttpUtility.UrlDecode(webContext.getUrlLevel(6));
                    string mode = webContext.getUrlLevel(7);

                    Module module = Modules.Instance.Find(domain, address);
                    ModuleParameter parameter = module == null ? null : module.FindProperty(property);

                    if (parameter != null)
                    {
                        response = _easyIoTService.DatabaseEngine.ReadRawValues(
                            domain, address, property, mode, parameter.Description, parameter.ChartSteps);
                        retVal = true;
                    }
                    break;
                default:
                    break;
            }

            if (retVal)
            {
                webContext.Context.Response.ContentType = "application/json";
                webContext.Context.Response.ContentEncoding = Encoding.UTF8;
                WebUtility.WriteStringToContext(webContext.Context, response);
            }

            return retVal;
        }
    }
}
