// Stand-in for the product's server (Core): carries the translator's named-pipe connections to
// the service, which listens on TCP.
namespace Selmevex.Core.Stub
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Listens on the Unix socket that Mono's named-pipe client connects to for a pipe name, and
    /// forwards each connection byte for byte to a TCP port on this machine, both ways, until
    /// either side ends it.
    /// </summary>
    internal sealed class PipeForwarder : IDisposable
    {
        private readonly string socketPath;
        private readonly int tcpPort;
        private readonly Socket listener;

        /// <summary>
        /// Starts forwarding.
        /// </summary>
        /// <param name="socketPath">The path of the Unix socket to listen on; a file left there is replaced.</param>
        /// <param name="tcpPort">The port on 127.0.0.1 to forward to.</param>
        public PipeForwarder(string socketPath, int tcpPort)
        {
            this.socketPath = socketPath;
            this.tcpPort = tcpPort;
            File.Delete(socketPath);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixEndPoint(socketPath));
            listener.Listen(16);
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and removes the socket file; connections under way are dropped when
        /// the program ends.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
            File.Delete(socketPath);
        }

        private void AcceptConnections()
        {
            while (true)
            {
                Socket pipeSide;
                try
                {
                    pipeSide = listener.Accept();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }

                new Thread(() => Forward(pipeSide)) { IsBackground = true }.Start();
            }
        }

        private void Forward(Socket pipeSide)
        {
            using (pipeSide)
            using (var tcpSide = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    tcpSide.Connect(IPAddress.Loopback, tcpPort);
                }
                catch (SocketException ex)
                {
                    Console.Error.WriteLine("Core: cannot reach the service on port " + tcpPort + ": " + ex.Message);
                    return;
                }

                var back = new Thread(() => Copy(tcpSide, pipeSide)) { IsBackground = true };
                back.Start();
                Copy(pipeSide, tcpSide);
                back.Join();
            }
        }

        /// <summary>
        /// Copies what arrives on one socket to the other until the first one's sender is done,
        /// then tells the other one's receiver that no more is coming.
        /// </summary>
        private static void Copy(Socket from, Socket to)
        {
            var buffer = new byte[65536];
            try
            {
                int received;
                while ((received = from.Receive(buffer)) > 0)
                {
                    int sent = 0;
                    while (sent < received)
                    {
                        sent += to.Send(buffer, sent, received - sent, SocketFlags.None);
                    }
                }

                to.Shutdown(SocketShutdown.Send);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // One side broke off: closing both ends the copy the other way too.
                from.Close();
                to.Close();
            }
        }
    }
}
