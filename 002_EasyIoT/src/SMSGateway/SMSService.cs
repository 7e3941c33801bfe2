using System;
using System.Collections.Generic;

namespace SMSGateway
{
    // SKELETON: to be written.
    public class SMSService
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public string AlowedSender { get; set; }
        public bool DebugMode { get; set; }
        public string SMSCharRegex { get; set; }
        public List<SMSShortcut> SMSShortcutCollection { get; set; }
        public event Action<ShortMessage> ShortMessageReceivedEvent;
        public bool Start() { return false; }
        public void Stop() { }
        public void SendSMSInternal(string number, string text) { }
    }
}
