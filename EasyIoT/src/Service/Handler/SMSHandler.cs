using System;
using SMSGateway;

namespace EasyIoT.Service.Handler
{
    /// <summary>
    /// Runs the driver command a received message carries and puts its result in the message's
    /// Response, which EasyIoTService sends back.
    /// </summary>
    public class SMSHandler
    {
        private const string USAGE = "Use: Domain Address Command [Value]";

        private EasyIoTService _easyIoTService;

        public SMSHandler(EasyIoTService EasyIoTService)
        {
            _easyIoTService = EasyIoTService;
        }

        /// <summary>
        /// A message "Domain Address Command [Value]" (three or four words) runs
        /// EasyIoTService.ProcessDriverCommad and answers with its result; any other text answers
        /// with the form.
        /// </summary>
        public void ProcessShortMessageReceivedEvent(ShortMessage sms)
        {
            string[] words = (sms.Message ?? "").Split(new char[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length < 3 || words.Length > 4)
            {
                sms.Response = USAGE;
                return;
            }

            string value = words.Length == 4 ? words[3] : string.Empty;
            sms.Response = _easyIoTService.ProcessDriverCommad(words[0], words[1], words[2], value);
        }
    }
}
