/*
 * Holds the server settings: web interface ports and logging, the SMS gateway's serial settings, a
 * server id and the driver list, with defaults set by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using GenericDriver;
using WebGateway;
using SMSGateway;

namespace EasyIoT.Data
{
    [Serializable]
    public class SystemConfig
    {
        [Serializable]
        public class WebInterfaceConfig: WebServiceConfig
        {
            public bool EnableLogging { get; set; }
        }

        public WebInterfaceConfig WebInterface { get; set; }
        public SMSServiceConfig SmsGateway { get; set; }
        public string ServerId { get; set; }
        public List<Driver> Drivers = new List<Driver>();

        /// <summary>
        /// Defaults are HTTP on port 80 with SSL forced and logging on, and an SMS gateway that is
        /// disabled, with debug mode on, at 19200 baud on /dev/ttyUSB0.
        /// </summary>
        public SystemConfig()
        {
            WebInterface = new WebInterfaceConfig();
            WebInterface.HttpPort = 80;
            WebInterface.SslPort = 1301;
            WebInterface.ForceSSL = true;
            WebInterface.EnableLogging = true;

            SmsGateway = new SMSServiceConfig();
            SmsGateway.Enabled = false;
            SmsGateway.BaudRate = 19200;
            SmsGateway.DebugMode = true;
            SmsGateway.PortName = "/dev/ttyUSB0";
            SmsGateway.AlowedSender = "*";
            // Anchored with ^ and $ and repeated with *, so a whole text matches only if every
            // character is in the listed set; the empty string matches.
            SmsGateway.SMSCharRegex = "^[A-Za-z0-9 \\r\\n@£$¥èéùìòÇØøÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ!\"#$%&'()*+,\\-./:;<=>?¡ÄÖÑÜ§¿äöñüà^{}\\\\\\[~\\]|€]*$";
        }
    }
}
