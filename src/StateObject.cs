using System.Text;
using System.Net.Sockets;

namespace Server
{
    /// <summary>
    /// Per-connection receive state; sb collects decoded text across reads until a known code
    /// arrives.
    /// </summary>
    public class StateObject
    {
        // Client socket.  
        public Socket workSocket = null;
        // Size of receive buffer.  
        public const int BufferSize = 1024;
        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        // Received data string.  
        public StringBuilder sb = new StringBuilder();
    }
}
