using System;
using System.IO;
using System.Text;

namespace Esp8266Driver
{
    /// <summary>
    /// One frame between the gateway and a node. Both directions use the same layout, numbers are
    /// little-endian:
    /// <code>
    /// offset size field
    ///  0     2    Sender   node id (65535 = a node that has no id yet); in frames the gateway
    ///                      writes, the id of the node the frame is for
    ///  2     1    Sensor   sensor id on the node
    ///  3     1    Command  CommandType
    ///  4     1    Type     DataType; for C_PRESENTATION the Module.DeviceTypes number
    ///  5     1    Length   payload length, 0 to 255
    ///  6     n    Payload  ASCII text, for example "21.5"
    /// </code>
    /// A node asks for an id with C_INTERNAL/I_ID_REQUEST and gets C_INTERNAL/I_ID_RESPONSE with
    /// the id as text ("65535" outside inclusion mode). C_INTERNAL/V_VAR3 carries the battery level.
    /// </summary>
    public class Esp8266Message
    {
        public const int HEADER_SIZE = 6;
        public const int MAX_PAYLOAD = 255;

        public enum CommandType : byte
        {
            C_PRESENTATION = 0,
            C_SET = 1,
            C_INTERNAL = 3
        }

        public enum DataType : byte
        {
            V_TEMP = 0,
            V_HUM = 1,
            V_DIGITAL_INPUT = 2,
            V_DIGITAL_OUTPUT = 3,
            V_DOOR = 4,
            V_VAR3 = 5,
            I_ID_REQUEST = 6,
            I_ID_RESPONSE = 7
        }

        public class MessageHeader
        {
            public ushort Sender;
            public byte Sensor;
            public byte Command;
            public byte Type;
        }

        public class Message
        {
            public MessageHeader Header = new MessageHeader();
            public byte[] Payload = new byte[0];
        }

        public Message Msg = new Message();

        public Esp8266Message()
        {
        }

        public Esp8266Message(ushort sender, byte sensor, CommandType command, byte type, string payload)
        {
            Msg.Header.Sender = sender;
            Msg.Header.Sensor = sensor;
            Msg.Header.Command = (byte)command;
            Msg.Header.Type = type;
            Msg.Payload = Encoding.ASCII.GetBytes(payload ?? "");
        }

        public string getMessageString()
        {
            return Encoding.ASCII.GetString(Msg.Payload);
        }

        /// <summary>
        /// Reads one frame. Returns null when the stream ends before a frame starts and throws
        /// EndOfStreamException when it ends inside one.
        /// </summary>
        public static Esp8266Message Read(Stream stream)
        {
            byte[] header = new byte[HEADER_SIZE];
            if (!readFully(stream, header, true))
                return null;
            Esp8266Message message = new Esp8266Message();
            message.Msg.Header.Sender = (ushort)(header[0] | (header[1] << 8));
            message.Msg.Header.Sensor = header[2];
            message.Msg.Header.Command = header[3];
            message.Msg.Header.Type = header[4];
            message.Msg.Payload = new byte[header[5]];
            readFully(stream, message.Msg.Payload, false);
            return message;
        }

        /// <summary>
        /// Writes the frame in one call.
        /// </summary>
        public void Write(Stream stream)
        {
            if (Msg.Payload.Length > MAX_PAYLOAD)
                throw new ArgumentException("Payload longer than " + MAX_PAYLOAD + " bytes");
            byte[] frame = new byte[HEADER_SIZE + Msg.Payload.Length];
            frame[0] = (byte)(Msg.Header.Sender & 0xFF);
            frame[1] = (byte)(Msg.Header.Sender >> 8);
            frame[2] = Msg.Header.Sensor;
            frame[3] = Msg.Header.Command;
            frame[4] = Msg.Header.Type;
            frame[5] = (byte)Msg.Payload.Length;
            Array.Copy(Msg.Payload, 0, frame, HEADER_SIZE, Msg.Payload.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        private static bool readFully(Stream stream, byte[] buffer, bool endAllowed)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int count = stream.Read(buffer, offset, buffer.Length - offset);
                if (count <= 0)
                {
                    if (offset == 0 && endAllowed)
                        return false;
                    throw new EndOfStreamException("Frame cut short");
                }
                offset += count;
            }
            return true;
        }
    }
}
