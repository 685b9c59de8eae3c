using System;
using System.Collections.Generic;
using System.Linq;

namespace Gaea.Services.Unity
{
    /// <summary>
    /// Pipe service used by UI to communicate
    /// </summary>
    public static class PipeService
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static NLog.Logger Logger;

        /// <summary>
        /// The message receive buffer.
        /// </summary>
        private static byte[] buffer;


        /// <summary>
        /// The current received text.
        /// </summary>
        /// <value>The current received text.</value>
        private static string currentText;

        /// <summary>
        /// The connected socket.
        /// </summary>
        private static System.Net.Sockets.Socket socket;


        /// <summary>
        /// The listening port.
        /// </summary>
        private static int listenPort;


        /// <summary>
        /// The connection.
        /// </summary>
        private static System.Net.Sockets.Socket connection;

        /// <summary>
        /// Indicates whether the service has been closed.
        /// </summary>
        internal static bool IsClosed;

        /// <summary>
        /// The port.
        /// </summary>
        private static int port;

        static PipeService()
        {
            Logger = NLog.LogManager.GetCurrentClassLogger();
            connection = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        }

        /// <summary>
        /// Indicates if the UI can write to the stream
        /// Only available if connected
        /// </summary>
        public static bool CanWrite => !IsWaitingForConnection && IsConnected;

        /// <summary>
        /// Indicates if the service is connected to UI
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                try
                {
                    return socket != null && socket.Connected;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Indicates whether this instance is waiting for connection.
        /// </summary>
        /// <value><c>true</c> if this instance is waiting for connection; otherwise, <c>false</c>.</value>
        public static bool IsWaitingForConnection { get; private set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public static int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <returns></returns>
        public static void StartPipeService(int port = 3363, int bufferSize = 1024)
        {
            try
            {
                IsClosed = false;
                listenPort = port;
                currentText = "";
                buffer = new byte[bufferSize];
                connection = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp);
                connection.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, listenPort));
                connection.Listen(1);
                IsWaitingForConnection = true;
                connection.BeginAccept(ReceiveConnection, null);
            }
            catch (System.Exception ex)
            {
                Logger.Error(new NLog.LogMessageGenerator(ex.ToString));
            }
        }

        /// <summary>
        /// Event available when receiving text from UI.
        /// </summary>
        public static event ReceivedText OnRead;

        /// <summary>
        /// Receives the connection.
        /// </summary>
        /// <param name="ar">The ar.</param>
        private static void ReceiveConnection(System.IAsyncResult ar)
        {
            try
            {
                socket = connection.EndAccept(ar);
                if (IsClosed)
                {
                    return;
                }

                socket.BeginReceive(buffer, 0, buffer.Length, System.Net.Sockets.SocketFlags.None, ReceiveData, null);
                IsWaitingForConnection = false;
            }
            catch (System.Exception)
            {
                //ignored
            }
        }
        /// <summary>
        /// Receives the data.
        /// </summary>
        /// <param name="ar">The ar.</param>
        private static void ReceiveData(System.IAsyncResult ar)
        {
            try
            {
                var length = socket.EndReceive(ar);
                byte[] received = new byte[length];
                Array.Copy(buffer, received, length);
                List<byte> bytes = new List<byte>();
                for (int i = 0; i < length; i++)
                {
                    byte b = received[i];
                    if (b == 10)
                    {
                        currentText += System.Text.Encoding.ASCII.GetString(bytes.ToArray());
                        OnRead?.Invoke(currentText);
                        currentText = "";
                        bytes.Clear();
                    }
                    else
                    {
                        bytes.Add(b);
                        if (i == length - 1)
                        {
                            currentText += System.Text.Encoding.ASCII.GetString(bytes.ToArray());
                        }
                    }

                }
                if (IsClosed || !socket.Connected)
                {
                    return;
                }

                socket.BeginReceive(buffer, 0, buffer.Length, System.Net.Sockets.SocketFlags.None, ReceiveData, null);
            }
            catch (System.Exception ex)
            {
                Logger.Error(new NLog.LogMessageGenerator(ex.ToString));
            }
        }
        /// <summary>
        /// Sends the data callback.
        /// </summary>
        /// <param name="ar">The ar.</param>
        private static void SendCallback(System.IAsyncResult ar)
        {
            try
            {
                socket.EndSend(ar);
                if (IsClosed)
                {
                    return;
                }
                if (((byte[])ar.AsyncState)[0] == 0xff)
                {
                    CloseConnections();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(new NLog.LogMessageGenerator(ex.ToString));
            }
        }

        /// <summary>
        /// Closes the service's connections and host.
        /// </summary>
        public static void CloseConnections()
        {
            try
            {
                if (IsClosed)
                {
                    return;
                }
                if (connection.Connected)
                {
                    connection.Disconnect(true);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(new NLog.LogMessageGenerator(ex.ToString));
            }
            IsClosed = true;
        }

        /// <summary>
        /// Writes to the stream async.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        private static void Write(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return;
            }
            try
            {
                if (socket == null)
                {
                    return;
                }

                socket.BeginSend(bytes, 0, bytes.Length, System.Net.Sockets.SocketFlags.None, SendCallback, bytes);
            }
            catch
            {
                //ignored
            }
        }

        /// <summary>
        /// Prepares the strem to be sent.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="signature">The signature.</param>
        private static void PrepareStream(System.Collections.Generic.IList<byte> bytes, byte signature)
        {
            for (int i = 0; i < bytes.Count; i++)
            {
                if (bytes[i] == 10)
                {
                    i++;
                    bytes.Insert(i, signature);
                }
            }
            bytes.Add(10);
        }

        /// <summary>
        /// Gets the stream ready to be written.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <param name="signature">The signature.</param>
        /// <param name="text">The text.</param>
        private static void WriteStream(byte c, byte signature, System.Collections.Generic.IEnumerable<byte> text)
        {
            if (!CanWrite)
            {
                return;
            }
            List<byte> bytes = new List<byte> {c};
            bytes.AddRange(text);
            PrepareStream(bytes, signature);
            Write(bytes.ToArray());
        }
        /// <summary>
        /// Sends a message to UI in the initialized port.
        /// Only available if connected to UI.
        /// </summary>
        /// <param name="text">Message text.</param>
        public static void WriteLine(string text)
        {
            if (!CanWrite)
            {
                return;
            }
            WriteStream(0, 0, System.Text.Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Finds a free tcp port to connect to UI application
        /// </summary>
        /// <returns></returns>
        public static int FreeTcpPort()
        {

            if (Environment.CommandLine.Contains("--port:"))
            {
                if (!int.TryParse(Environment.GetCommandLineArgs().First(arg => arg.Contains("--port:")).Replace("--port:", string.Empty), out int parsedPort))
                {
                    return 3363;
                }

                return parsedPort;
            }

            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return Port;
        }
    }
}
