using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rimo
{
    /// <summary>
    /// Client of the relay server over WebSocket: text messages carry HELLO/ACK and "D" data, binary
    /// messages carry frames. The server forwards each message to the other peer of the same room.
    /// </summary>
    public sealed class Relay : IDisposable
    {
        /// <summary>The relay server's address: RIMO_RELAY, else a server on this machine.</summary>
        public static string Url = Environment.GetEnvironmentVariable("RIMO_RELAY") ?? "ws://127.0.0.1:5080/";

        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1); // a WebSocket takes one send at a time

        public event Action<string> TextReceived;
        public event Action<byte[]> BinaryReceived;
        public bool IsOpen => _ws.State == WebSocketState.Open;

        /// <summary>Connects, then receives until the socket closes. A failed connect ends quietly.</summary>
        public async Task ConnectAsync(string room, bool initiator)
        {
            try
            {
                var uri = new Uri($"{Url}?room={Uri.EscapeDataString(room)}&initiator={(initiator ? 1 : 0)}");
                await _ws.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
                var buf = new byte[65536];
                var msg = new MemoryStream();
                while (true)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue; // put a message that came in several frames together first
                    byte[] data = msg.ToArray();
                    msg.SetLength(0);
                    if (r.MessageType == WebSocketMessageType.Text) TextReceived?.Invoke(Encoding.UTF8.GetString(data));
                    else BinaryReceived?.Invoke(data);
                }
            }
            catch { } // refused, closed or disposed: IsOpen tells the caller
        }

        public Task SendTextAsync(string text) => SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);

        public Task SendBinaryAsync(byte[] data) => SendAsync(data, WebSocketMessageType.Binary);

        private async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _sendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsOpen) await _ws.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch { } // closed while sending
            finally { _sendGate.Release(); }
        }

        public void Dispose() => _ws.Dispose();
    }
}
