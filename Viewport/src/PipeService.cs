using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Viewport2.Assets.Scripts
{
    /// <summary>
    /// The viewport's end of the editor's text pipe: connects to the editor listening on the
    /// loopback port, raises each line the editor sends through <see cref="OnRead"/> (the editor
    /// puts a 0 byte before each message; it is dropped), and <see cref="Send"/> writes a line back.
    /// </summary>
    public class PipeService
    {
        private readonly NetworkStream stream;
        private readonly byte[] buffer;
        private Action<string> read;
        private Thread reader;

        public PipeService(int port, int bufferSize)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            stream = client.GetStream();
            buffer = new byte[bufferSize];
        }

        /// <summary>Raised on the reading thread with each received line. Reading starts with the first handler.</summary>
        public event Action<string> OnRead
        {
            add
            {
                read += value;
                if (reader != null) return;
                reader = new Thread(Receive) { IsBackground = true };
                reader.Start();
            }
            remove => read -= value;
        }

        private void Receive()
        {
            var line = new List<byte>();
            try
            {
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < length; i++)
                    {
                        if (buffer[i] != 10)
                        {
                            line.Add(buffer[i]);
                            continue;
                        }
                        read?.Invoke(Encoding.ASCII.GetString(line.ToArray()).TrimStart('\0'));
                        line.Clear();
                    }
                }
            }
            catch (IOException)
            {
                // the editor closed the pipe
            }
        }

        public void Send(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text + "\n");
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
