// Stand-in for the product's server (Core): the address of a Unix domain socket, which the
// .NET Framework has no class for.
namespace Selmevex.Core.Stub
{
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// A Unix domain socket, named by its path in the file system.
    /// </summary>
    internal sealed class UnixEndPoint : EndPoint
    {
        private readonly string path;

        /// <summary>
        /// The socket at a path.
        /// </summary>
        /// <param name="path">The path of the socket file.</param>
        public UnixEndPoint(string path)
        {
            this.path = path;
        }

        public override AddressFamily AddressFamily
        {
            get { return AddressFamily.Unix; }
        }

        /// <summary>
        /// The socket address: the family, then the path's bytes ending in a zero byte.
        /// </summary>
        public override SocketAddress Serialize()
        {
            byte[] pathBytes = Encoding.UTF8.GetBytes(path);
            var address = new SocketAddress(AddressFamily.Unix, 2 + pathBytes.Length + 1);
            for (int i = 0; i < pathBytes.Length; i++)
            {
                address[2 + i] = pathBytes[i];
            }

            address[2 + pathBytes.Length] = 0;
            return address;
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            int end = 2;
            while (end < socketAddress.Size && socketAddress[end] != 0)
            {
                end++;
            }

            var pathBytes = new byte[end - 2];
            for (int i = 0; i < pathBytes.Length; i++)
            {
                pathBytes[i] = socketAddress[2 + i];
            }

            return new UnixEndPoint(Encoding.UTF8.GetString(pathBytes));
        }

        public override string ToString()
        {
            return path;
        }
    }
}
