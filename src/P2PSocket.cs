using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Rimo
{
    /// <summary>
    /// One UDP socket that a session both sends and listens on. Datagrams that start with the binary
    /// marker 183 are raised whole on <see cref="BinaryMessage"/>; any other is UTF-8 text on
    /// <see cref="PeerMessage"/>.
    /// </summary>
    public sealed class P2PSocket : IDisposable
    {
        internal const byte BinaryMarker = 183;

        private readonly Socket _socket;
        private volatile bool _closed;

        public int Port { get; }
        public event Action<P2PSocket, IPEndPoint, string> PeerMessage;
        public event Action<P2PSocket, IPEndPoint, byte[]> BinaryMessage;

        /// <summary>Binds to the any-address on a free port and starts receiving at once. Throws on failure.</summary>
        public P2PSocket(bool v6)
        {
            var any = new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            _socket = new Socket(any.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try { _socket.Bind(any); }
            catch { _socket.Dispose(); throw; }
            Port = ((IPEndPoint)_socket.LocalEndPoint).Port;
            _ = ReceiveLoop(any);
        }

        private async Task ReceiveLoop(IPEndPoint any)
        {
            var buf = new byte[65536]; // the largest UDP datagram
            while (!_closed)
            {
                SocketReceiveFromResult r;
                try { r = await _socket.ReceiveFromAsync(buf, SocketFlags.None, any).ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; } // e.g. a reset reported for an unreachable candidate; ends once closed
                var from = (IPEndPoint)r.RemoteEndPoint;
                if (r.ReceivedBytes > 0 && buf[0] == BinaryMarker)
                    BinaryMessage?.Invoke(this, from, buf.AsSpan(0, r.ReceivedBytes).ToArray());
                else
                    PeerMessage?.Invoke(this, from, Encoding.UTF8.GetString(buf, 0, r.ReceivedBytes));
            }
        }

        public void Send(IPEndPoint to, string text) => SendRaw(to, Encoding.UTF8.GetBytes(text));

        /// <summary>Never throws: targets may be unreachable, or the socket already disposed.</summary>
        public void SendRaw(IPEndPoint to, byte[] data)
        {
            try { _socket.SendTo(data, to); } catch { }
        }

        public void Dispose()
        {
            _closed = true;
            _socket.Dispose();
        }
    }
}
