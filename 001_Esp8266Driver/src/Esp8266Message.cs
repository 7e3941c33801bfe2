namespace Esp8266Driver
{
    // SKELETON: to be written.
    public class Esp8266Message
    {
        public enum CommandType : byte { C_PRESENTATION = 0, C_SET = 1, C_REQ = 2, C_INTERNAL = 3 }
        public enum DataType : byte { V_TEMP = 0, V_HUM = 1, V_DIGITAL_INPUT = 2, V_DIGITAL_OUTPUT = 3, V_DOOR = 4, V_VAR3 = 5 }
        public class MessageHeader { public ushort Sender; public byte Sensor; public byte Command; public byte Type; }
        public class Message { public MessageHeader Header = new MessageHeader(); public byte[] Payload = new byte[0]; }
        public Message Msg = new Message();
        public string getMessageString() { return System.Text.Encoding.ASCII.GetString(Msg.Payload); }
    }
}
