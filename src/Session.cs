using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Rimo
{
    /// <summary>
    /// One peer-to-peer session. Tries direct candidates, then a birthday punch, then a relay,
    /// until a live path exists or the session is disposed. Callers see text via
    /// <see cref="Received"/> and binary frames via <see cref="BinaryReceived"/>, whichever path is used.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private const int Phase1Sec = 6;     // candidates the peer advertised
        private const int Phase2Sec = 12;    // birthday (only when exactly one side is hard)
        private const int Phase3Sec = 12;    // relay
        private const int BdaySockets = 256;

        private enum BdayRole { None, Hard, Easy }

        private readonly LocalInfo _me;
        private readonly Dictionary<string, IPEndPoint> _peer;
        private readonly string _room;
        private readonly string _myId;
        private readonly bool _initiator;
        private readonly object _lock = new object();
        private readonly Random _rnd = new Random();
        private readonly List<P2PSocket> _bdaySocks = new List<P2PSocket>();

        private P2PSocket _sock;
        private IPEndPoint _remote;
        private Relay _relay;
        private bool _viaRelay;
        private volatile bool _closed;
        private BdayRole _bday;
        private int _bdayIndex, _bdayProbes;

        public string Method { get; private set; }        // label of the candidate that got through, or "relay"
        public double FirstRttMs { get; private set; }
        public bool Connected => Method != null;
        public event Action<string> Received;

        public bool ViaRelay => _viaRelay;
        /// <summary>
        /// Relay frames may be larger than direct UDP ones, and sealing reserves 49 bytes per
        /// frame.
        /// </summary>
        public int MaxChunk => (_viaRelay ? 60000 : 1100) - (_crypto != null ? 49 : 0);
        private Crypto _crypto;
        public void SetCrypto(Crypto c) { _crypto = c; } // set to seal payloads end-to-end
        public bool Encrypted => _crypto != null;

        private readonly byte[] _roomHash; // 4-byte routing tag inside binary frames
        private DateTime _lastUdpRx = DateTime.UtcNow; // last direct ACK or binary frame received over direct UDP

        public event Action<byte[]> BinaryReceived; // RUDP data path (binary, direct UDP or relay)

        public Session(LocalInfo me, string myId, string room, Dictionary<string, IPEndPoint> peer, bool initiator)
        {
            _me = me; _myId = myId; _room = room; _peer = peer; _initiator = initiator;
            {
                // 32-bit FNV-1a over the room's UTF-16 chars. GetBytes follows host byte order, so
                // both peers must share the same endianness for the tags to match.
                uint h = 2166136261u;
                foreach (char ch in room) { h ^= ch; h *= 16777619u; }
                _roomHash = BitConverter.GetBytes(h);
            }
            if (_me.V4 != null) { _me.V4.PeerMessage += OnUdp; _me.V4.BinaryMessage += OnUdpBinary; }
            if (_me.V6 != null) { _me.V6.PeerMessage += OnUdp; _me.V6.BinaryMessage += OnUdpBinary; }

            // Hard is the side that opens many sockets, and Easy is the side that sprays ports at
            // the hard side's STUN address.
            bool hardMe = Candidates.IsHard(me.Cands), hardPeer = Candidates.IsHard(peer);
            // Birthday punch only when both sides have a STUN candidate and exactly one of them is hard.
            if (peer.ContainsKey("stun") && me.Cands.ContainsKey("stun") && hardMe != hardPeer)
                _bday = hardMe ? BdayRole.Hard : BdayRole.Easy;
        }

        /// <summary>Runs the whole ladder. Returns true once a live remote endpoint exists.</summary>
        public async Task<bool> ConnectAsync(Action<string> progress)
        {
            // Phase 1 — the candidates the peer actually advertised.
            DateTime end = DateTime.UtcNow.AddSeconds(Phase1Sec);
            while (!_closed && !Connected && DateTime.UtcNow < end)
            {
                SendDirectHellos();
                progress("1단계 · 직접 연결 중... " + Left(end) + "초");
                await Task.Delay(300);
            }

            // Phase 2 — birthday (only when one side is hard to reach).
            if (!_closed && !Connected && _bday != BdayRole.None)
            {
                if (_bday == BdayRole.Hard)
                {
                    for (int i = 0; i < BdaySockets; i++)
                    {
                        // Each socket gets its own local port, so the hard side exposes up to 256
                        // new mappings. The first construction failure stops the loop and keeps
                        // the sockets already opened.
                        try { var s = new P2PSocket(false); s.PeerMessage += OnUdp; s.BinaryMessage += OnUdpBinary; lock (_lock) _bdaySocks.Add(s); }
                        catch { break; }
                    }
                }
                end = DateTime.UtcNow.AddSeconds(Phase2Sec);
                while (!_closed && !Connected && DateTime.UtcNow < end)
                {
                    SendDirectHellos();
                    SendBdayProbes();
                    progress("2단계 · 구멍 뚫기 강화 중... " + Left(end) + "초");
                    await Task.Delay(300);
                }
            }

            // Phase 3 — relay.
            if (!_closed && !Connected)
            {
                _relay = new Relay();
                _relay.TextReceived += OnRelayText;
                _relay.BinaryReceived += OnRelayBinary;
                // Not awaited. The loop below polls IsOpen and keeps sending until the relay
                // opens.
                _relay.ConnectAsync(_room, _initiator);
                end = DateTime.UtcNow.AddSeconds(Phase3Sec);
                while (!_closed && !Connected && DateTime.UtcNow < end)
                {
                    // Direct hellos continue during the relay phase, and whichever ACK arrives
                    // first sets the path.
                    SendDirectHellos(); // still races — a direct link opening late still wins
                    // HELLO over the relay carries the label "relay", which is echoed back as the
                    // method.
                    if (_relay.IsOpen) _relay.SendTextAsync($"HELLO {_myId} {DateTime.UtcNow.Ticks} relay {_room}");
                    progress("3단계 · 중계로 연결 중... " + Left(end) + "초");
                    await Task.Delay(300);
                }
            }

            CleanupLater();
            return Connected;
        }

        /// <summary>
        /// Rounds up. For example, 5.2 s remaining shows as 6.
        /// </summary>
        private static int Left(DateTime end) => Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalSeconds));

        private void SendDirectHellos()
        {
            long ts = DateTime.UtcNow.Ticks;
            foreach (string label in Candidates.SendTypes)
            {
                if (!_peer.TryGetValue(label, out IPEndPoint ep)) continue;
                var sock = ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? _me.V6 : _me.V4;
                sock?.Send(ep, $"HELLO {_myId} {ts} {label} {_room}");
            }
        }

        private void SendBdayProbes()
        {
            if (!_peer.TryGetValue("stun", out IPEndPoint ep)) return;
            string msg = $"HELLO {_myId} {DateTime.UtcNow.Ticks} bday {_room}";
            if (_bday == BdayRole.Hard)
            {
                lock (_lock)
                    for (int i = 0; i < 40 && _bdaySocks.Count > 0; i++)
                        _bdaySocks[_bdayIndex++ % _bdaySocks.Count].Send(ep, msg);
            }
            else if (_bday == BdayRole.Easy && _me.V4 != null)
            {
                // Walk port offsets around the peer's public port (-1 +1 -2 +2 …); switch to a
                // random sweep after 200 probes.
                _peer.TryGetValue("stun2", out IPEndPoint e2);
                // With a second STUN mapping, the sweep centers on the higher of the two public
                // ports.
                int center = e2 != null ? Math.Max(e2.Port, ep.Port) : ep.Port;
                for (int i = 0; i < 40; i++)
                {
                    int port;
                    if (_bdayProbes < 200)
                    {
                        int k = _bdayProbes + 1;
                        // Alternating walk around center: k=1 gives center-1, k=2 center+1, k=3
                        // center-2, k=4 center+2, so 200 probes cover center-100 to center+100.
                        port = center + ((k % 2 == 0) ? k / 2 : -(k / 2 + 1));
                    }
                    else port = 1024 + _rnd.Next(64511);
                    _bdayProbes++;
                    // Offsets near 0 or 65535 can leave the valid port range. They are skipped but
                    // still counted, so the walk keeps advancing.
                    if (port < 1 || port > 65535) continue;
                    _me.V4.Send(new IPEndPoint(ep.Address, port), msg);
                }
            }
        }

        private async void CleanupLater()
        {
            await Task.Delay(6000); // a straggler ACK may still be in flight; let it land
            lock (_lock)
            {
                // The birthday socket that won the connection is kept, because _sock may point at
                // it.
                foreach (var s in _bdaySocks) if (!ReferenceEquals(s, _sock)) s.Dispose();
                _bdaySocks.RemoveAll(s => !ReferenceEquals(s, _sock));
            }
            // An open relay is kept even when unused, because SendFrame may fall back to it.
            if (!_viaRelay && _relay != null && !_relay.IsOpen) { _relay.Dispose(); _relay = null; }
        }

        // ---------------------------------------------------------------------- inbound

        private void OnUdp(P2PSocket sock, IPEndPoint from, string msg)
        {
            if (_closed) return;

            // Application data rides on the established path with a room tag ("D <room> <payload>")
            // so a late HELLO on the same path can never be mistaken for user data.
            if (msg.StartsWith("D "))
            {
                // Encrypted sessions drop "D " text entirely, since plaintext would bypass
                // sealing.
                if (_crypto != null || !TakeData(msg, out string payload)) return; // encrypted sessions take data only as binary frames
                lock (_lock)
                {
                    if (!IsPeerAddress(from.Address)) return; // plaintext data only from the peer's own addresses
                    // Only direct sessions follow the data source, so a relayed session is never
                    // pulled back to UDP by text data.
                    if (!_viaRelay && Connected) { _sock = sock; _remote = from; } // follow source-port changes
                }
                Raise(payload);
                return;
            }

            string[] p = msg.Split(' ');
            // Drops our own reflected messages and other rooms. p[1] is the sender id, p[2] the
            // timestamp, p[3] the label and p[4] the room.
            if (p.Length < 5 || p[1] == _myId || p[4] != _room) return;

            if (p[0] == "HELLO")
            {
                // Echo the sender's timestamp and label unchanged, so the sender can measure RTT
                // and learn which candidate got through.
                sock.Send(from, $"ACK {_myId} {p[2]} {p[3]} {_room}");
                return;
            }
            if (p[0] == "ACK" && long.TryParse(p[2], out long tsEcho))
            {
                lock (_lock)
                {
                    // Only the first ACK on any path sets Method and the path. Later ACKs,
                    // including relay ones, are ignored.
                    if (Connected) return;
                    _sock = sock; _remote = from; _lastUdpRx = DateTime.UtcNow; // the ACK proves the direct path
                    // Ticks are 100 ns units, so dividing by 10000 gives milliseconds. For
                    // example, 2,500,000 ticks is 250 ms. The timestamp is our own, echoed back,
                    // so clock skew between peers does not matter.
                    FirstRttMs = Math.Max(0, (DateTime.UtcNow.Ticks - tsEcho) / 10000.0);
                    Method = p[3]; // label the proven candidate type (host / host6 / stun / stun2 / bday)
                }
            }
        }

        private void OnRelayText(string msg)
        {
            if (_closed) return;
            if (msg.StartsWith("D "))
            {
                if (_crypto == null && TakeData(msg, out string payload)) Raise(payload);
                return;
            }
            string[] p = msg.Split(' ');
            if (p.Length < 5 || p[1] == _myId || p[4] != _room) return;

            if (p[0] == "HELLO") { _relay.SendTextAsync($"ACK {_myId} {p[2]} relay {_room}"); return; }
            if (p[0] == "ACK" && long.TryParse(p[2], out long tsEcho))
            {
                lock (_lock)
                {
                    if (Connected) return;
                    _viaRelay = true;
                    FirstRttMs = Math.Max(0, (DateTime.UtcNow.Ticks - tsEcho) / 10000.0);
                    Method = "relay";
                }
            }
        }

        private void OnUdpBinary(P2PSocket sock, IPEndPoint from, byte[] b)
        {
            if (_closed || !Connected) return;
            if (!RoomMatch(b)) return;
            // Sealed frames skip the address check. Only frames that Open accepts reach the path
            // update below.
            if (_crypto == null)
            {
                lock (_lock) { if (!IsPeerAddress(from.Address)) return; } // unsealed frames only from the peer's own addresses
            }
            if (RaiseBinary(b))
            {
                _lastUdpRx = DateTime.UtcNow;
                // A frame accepted on direct UDP moves sending back off the relay and onto that
                // socket and source address.
                lock (_lock) { _sock = sock; _remote = from; _viaRelay = false; }
            }
        }

        private void OnRelayBinary(byte[] b)
        {
            if (_closed || !RoomMatch(b)) return;
            RaiseBinary(b);
        }

        // Caller holds _lock.
        private bool IsPeerAddress(IPAddress a)
        {
            if (a == null) return false;
            if (_remote != null && _remote.Address.Equals(a)) return true;
            foreach (var ep in _peer.Values)
                if (ep != null && ep.Address.Equals(a)) return true;
            return false;
        }

        /// <summary>
        /// A frame needs at least the marker byte 183 plus the four room-hash bytes. Shorter input
        /// never matches.
        /// </summary>
        private bool RoomMatch(byte[] b)
            => b.Length >= 5 && b[0] == P2PSocket.BinaryMarker
               && b[1] == _roomHash[0] && b[2] == _roomHash[1] && b[3] == _roomHash[2] && b[4] == _roomHash[3];

        private bool RaiseBinary(byte[] b)
        {
            byte[] body;
            var c = _crypto;
            if (c != null)
            {
                body = c.Open(b, 5, b.Length - 5);
                if (body == null || body.Length == 0) return false;
                // Decrypted body byte 0 selects the kind: 0 is control text for Received, anything
                // else is a data chunk for BinaryReceived.
                if (body[0] == 0) // control frame — same channel as the unencrypted path
                {
                    string txt;
                    try { txt = System.Text.Encoding.UTF8.GetString(body, 1, body.Length - 1); } catch { return false; }
                    Raise(txt);
                    return true;
                }
                byte[] chunk = new byte[body.Length - 1]; // data chunk ⇒ strip prefix
                Buffer.BlockCopy(body, 1, chunk, 0, chunk.Length);
                body = chunk;
            }
            else
            {
                body = new byte[b.Length - 5];
                Buffer.BlockCopy(b, 5, body, 0, body.Length);
            }

            var h = BinaryReceived;
            // Handler exceptions are swallowed so a subscriber cannot break the receive loop.
            if (h != null) { try { h(body); } catch { } }
            return true;
        }

        /// <summary>Raw binary frame on the already-established path (RUDP data + control).</summary>
        public void SendBinary(byte[] payload, int offset, int count)
        {
            var c = _crypto;
            if (c != null)
            {
                // Data frames carry prefix 1 before sealing; control text uses prefix 0.
                var p = new byte[count + 1];
                p[0] = 1;
                Buffer.BlockCopy(payload, offset, p, 1, count);
                var box = c.Seal(p, 0, p.Length);
                SendFrame(box);
                return;
            }
            byte[] raw = new byte[count];
            Buffer.BlockCopy(payload, offset, raw, 0, count);
            SendFrame(raw);
        }

        private void SendFrame(byte[] payload)
        {
            if (_closed || !Connected) return;
            int n = payload.Length;
            var frame = new byte[n + 5];
            frame[0] = P2PSocket.BinaryMarker;
            Buffer.BlockCopy(_roomHash, 0, frame, 1, 4);
            Buffer.BlockCopy(payload, 0, frame, 5, n);

            // Use the relay when connected through it, or when it is open and direct UDP has been
            // silent for more than 3s; otherwise send on the direct path.
            if (_viaRelay || (_relay != null && _relay.IsOpen && (DateTime.UtcNow - _lastUdpRx).TotalSeconds > 3))
            {
                var rl = _relay; // snapshot: Dispose() may null the field behind our back
                // Blocks the caller for up to 10 s waiting on the relay send.
                if (rl != null) rl.SendBinaryAsync(frame).Wait(10000);
            }
            else
            {
                P2PSocket s; IPEndPoint ep;
                lock (_lock) { s = _sock; ep = _remote; }
                s?.SendRaw(ep, frame);
            }
        }

        /// <summary>"D &lt;room&gt; &lt;payload&gt;" → payload, only if the room tag matches.</summary>
        private bool TakeData(string msg, out string payload)
        {
            payload = null;
            // For "D abc hello world", sp is 5, the room is "abc" and the payload is "hello
            // world". Spaces after the room stay in the payload.
            int sp = msg.IndexOf(' ', 2);
            if (sp < 0) return false;
            if (msg.Substring(2, sp - 2) != _room) return false;
            payload = msg.Substring(sp + 1);
            return true;
        }

        private void Raise(string payload)
        {
            var h = Received; if (h != null) { try { h(payload); } catch { } }
        }

        // ---------------------------------------------------------------------- outbound

        public void Send(string payload)
        {
            var c = _crypto;
            if (c != null)
            {
                // Encrypted sessions send text as a sealed binary frame.
                var pt = System.Text.Encoding.UTF8.GetBytes(payload);
                // A new array is zero-filled, so p[0] is already the control prefix 0.
                var p = new byte[pt.Length + 1];
                Buffer.BlockCopy(pt, 0, p, 1, pt.Length); // control prefix = 0
                var box = c.Seal(p, 0, p.Length);
                SendFrame(box);
                return;
            }
            SendPlain(payload);
        }

        /// <summary>Always plaintext text message on the established path.</summary>
        public void SendPlain(string payload)
        {
            if (_closed || !Connected) return;
            string msg = $"D {_room} {payload}";
            if (_viaRelay)
            {
                var rl = _relay; // snapshot (cross-thread dispose race)
                if (rl != null) rl.SendTextAsync(msg);
            }
            else
            {
                P2PSocket s; IPEndPoint ep;
                lock (_lock) { s = _sock; ep = _remote; }
                s?.Send(ep, msg);
            }
        }

        public void Dispose()
        {
            // Set first so handlers already running on other threads return early.
            _closed = true;
            if (_me.V4 != null) { _me.V4.PeerMessage -= OnUdp; _me.V4.BinaryMessage -= OnUdpBinary; }
            if (_me.V6 != null) { _me.V6.PeerMessage -= OnUdp; _me.V6.BinaryMessage -= OnUdpBinary; }
            // Disposes every birthday socket, including one that may be carrying _sock.
            lock (_lock) { foreach (var s in _bdaySocks) s.Dispose(); _bdaySocks.Clear(); }
            if (_relay != null) { _relay.Dispose(); _relay = null; }
        }
    }
}
