/*
 * Stored settings of the SMS gateway, with the same property names as SMSService, plus
 * SMSShortcut, which maps a message text to a command, and ShortMessage, which carries a received
 * message's sender and text.
 */
using System;
using System.Collections.Generic;

namespace SMSGateway
{
    [Serializable]
    public class SMSServiceConfig
    {
        public bool Enabled { get; set; }
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public bool DebugMode { get; set; }
        public string AlowedSender { get; set; }
        public string SMSCharRegex { get; set; }
        public List<SMSShortcut> SMSShortcutCollection { get; set; }

        public SMSServiceConfig()
        {
            // Starts empty, so a new config holds no shortcuts rather than a null list.
            SMSShortcutCollection = new List<SMSShortcut>();
        }
    }

    /// <summary>
    /// A message text that stands for a longer command.
    /// </summary>
    [Serializable]
    public class SMSShortcut
    {
        /// <summary>
        /// A received text that equals this exactly, case included, is replaced by Command before
        /// the message is raised.
        /// </summary>
        public string Shortcut { get; set; }
        public string Command { get; set; }
    }

    public class ShortMessage
    {
        public string Sender { get; set; }
        public string Message { get; set; }
        public string Response { get; set; }
    }
}
