// Stand-in for the relay server, which is another program and not part of Rimo. It accepts WebSocket
// connections, groups them by the "room" query value, and forwards every message, whole and of the
// same type, to the other connections of that room.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Rimo.Stubs
{
    public static class RelayServer
    {
        private sealed class Conn
        {
            public WebSocket Ws;
            public string Room;
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1); // one send at a time
        }

        private static readonly List<Conn> _conns = new List<Conn>();

        public static async Task Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            Start(prefix);
            Console.WriteLine("relay stand-in listening on " + prefix);
            await Task.Delay(Timeout.Infinite);
        }

        /// <summary>Starts listening on the prefix (such as http://127.0.0.1:5080/) and returns at once.</summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = AcceptLoop(listener);
            return listener;
        }

        private static async Task AcceptLoop(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; } // stopped
                if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
                _ = Serve(ctx);
            }
        }

        private static async Task Serve(HttpListenerContext ctx)
        {
            var me = new Conn { Room = ctx.Request.QueryString["room"] ?? "" };
            try { me.Ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket; } catch { return; }
            lock (_conns) _conns.Add(me);
            var buf = new byte[65536];
            var msg = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await me.Ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    byte[] data = msg.ToArray();
                    msg.SetLength(0);
                    List<Conn> others;
                    lock (_conns) others = _conns.FindAll(c => c != me && c.Room == me.Room);
                    foreach (var o in others) await Forward(o, data, r.MessageType);
                }
            }
            catch { } // the client went away
            finally
            {
                lock (_conns) _conns.Remove(me);
                me.Ws.Dispose();
            }
        }

        private static async Task Forward(Conn to, byte[] data, WebSocketMessageType type)
        {
            await to.Gate.WaitAsync();
            try { await to.Ws.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None); }
            catch { } // that connection is closing; its own loop removes it
            finally { to.Gate.Release(); }
        }
    }
}
