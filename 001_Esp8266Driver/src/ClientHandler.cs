using System.Net.Sockets;

namespace Esp8266Driver
{
    // SKELETON: to be written.
    public class ClientHandler
    {
        public ushort NodeId { get; private set; }
        public ClientHandler(Socket socket, Esp8266 driver) { }
        public void StartRead() { }
        public void StopRead() { }
        public void SignalSend() { }
        public bool isTimeout() { return false; }
    }
}
