/*
 * Runs pairs of real sessions on loopback and checks which method each pair connects by, then that
 * text and binary data arrive both ways. Connect builds each session against the other side's
 * candidate dictionary and awaits both ConnectAsync calls together, since each side needs the
 * other running. Next turns the next raise of an event into a task, and AssertExchange uses it to
 * check one text and one binary message in each direction. The last test checks the hard-NAT rule
 * and Crypto.Open's rejections without any sockets.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Rimo.Stubs;
using Xunit;

namespace Rimo.Tests
{
    /// <summary>Two sessions on loopback, joined as a caller joins them, with the real classes.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Upper limit on waiting for anything that should arrive.
        /// </summary>
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(30); // slow, noisy machines
        /// <summary>
        /// How long to wait before deciding that something which must not arrive did not.
        /// </summary>
        private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(1);  // for what must not arrive

        private static LocalInfo Side(params (string label, int port)[] cands)
        {
            var me = new LocalInfo { V4 = new P2PSocket(false) };
            // A port of 0 means this side's own socket port, so Side(("host", 0)) advertises
            // loopback at V4.Port.
            foreach (var (label, port) in cands) me.Cands[label] = new IPEndPoint(IPAddress.Loopback, port == 0 ? me.V4.Port : port);
            return me;
        }

        private static async Task<(Session a, Session b)> Connect(LocalInfo meA, LocalInfo meB, Crypto ca = null, Crypto cb = null)
        {
            var a = new Session(meA, "A", "room", meB.Cands, true);
            var b = new Session(meB, "B", "room", meA.Cands, false);
            a.SetCrypto(ca); b.SetCrypto(cb);
            var both = await Task.WhenAll(a.ConnectAsync(_ => { }), b.ConnectAsync(_ => { }));
            // Both sessions must report success, or the test fails here.
            Assert.Equal(new[] { true, true }, both);
            return (a, b);
        }

        private static Task<T> Next<T>(Action<Action<T>> subscribe)
        {
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            // the thread that raised the event.
            var t = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps only the first value, so later raises of the same event are
            // ignored.
            subscribe(v => t.TrySetResult(v));
            return t.Task;
        }

        private static async Task AssertExchange(Session a, Session b, int binaryLength)
        {
            foreach (var (from, to) in new[] { (a, b), (b, a) })
            {
                // Subscribing before sending means a fast delivery cannot be missed.
                var text = Next<string>(h => to.Received += h);
                from.Send("hello wide world");
                Assert.Equal("hello wide world", await text.WaitAsync(Bound));

                var binary = Next<byte[]>(h => to.BinaryReceived += h);
                byte[] data = RandomNumberGenerator.GetBytes(binaryLength);
                from.SendBinary(data, 0, data.Length);
                Assert.Equal(data, await binary.WaitAsync(Bound));
            }
        }

        [Fact]
        public async Task Direct_HostCandidatesConnectAndCarryTextAndBinaryBothWays()
        {
            var (a, b) = await Connect(Side(("host", 0)), Side(("host", 0)));
            Assert.Equal("host", a.Method);
            Assert.Equal("host", b.Method);
            Assert.False(a.ViaRelay);
            // MaxChunk is the largest binary payload, so this also checks that a full-size chunk
            // gets through.
            await AssertExchange(a, b, a.MaxChunk);
            a.Dispose(); b.Dispose();
        }

        [Fact]
        public async Task Birthday_EasySideWalksAroundHardSidesPortAndConnects()
        {
            // Loopback stands in for both NATs. A is hard: its two "public" ports differ and nothing
            // answers there. B is easy: one mapping, its real port.
            var meA = new LocalInfo { V4 = new P2PSocket(false) };
            // Ports +1 and +3 differ, so Candidates.IsHard is true for A.
            meA.Cands["stun"] = new IPEndPoint(IPAddress.Loopback, meA.V4.Port + 1);
            meA.Cands["stun2"] = new IPEndPoint(IPAddress.Loopback, meA.V4.Port + 3);
            // Both of B's mappings are its own real port, so B counts as easy.
            var meB = Side(("stun", 0), ("stun2", 0));

            var (a, b) = await Connect(meA, meB);
            // Only B's method is checked: B is the easy side.
            Assert.Equal("bday", b.Method);
            a.Dispose(); b.Dispose();
        }

        [Fact]
        public async Task Sealing_SharedKeyCarriesData_OtherKeyAndPlaintextAreDropped()
        {
            var key = new Crypto(RandomNumberGenerator.GetBytes(32));
            var (a, b) = await Connect(Side(("host", 0)), Side(("host", 0)), key, key);
            await AssertExchange(a, b, a.MaxChunk);

            var plain = Next<string>(h => b.Received += h);
            a.SendPlain("not sealed");
            // The unsealed text must not be raised on B within the Quiet window.
            Assert.False(await Arrives(plain));

            var (c, d) = await Connect(Side(("host", 0)), Side(("host", 0)),
                key, new Crypto(RandomNumberGenerator.GetBytes(32)));
            var text = Next<string>(h => d.Received += h);
            var binary = Next<byte[]>(h => d.BinaryReceived += h);
            c.Send("secret");
            c.SendBinary(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.False(await Arrives(text));
            Assert.False(await Arrives(binary));
            foreach (var s in new[] { a, b, c, d }) s.Dispose();
        }

        /// <summary>
        /// WhenAny returns whichever task finished first, so the result is true only if t completed
        /// within Quiet.
        /// </summary>
        private static async Task<bool> Arrives(Task t) => await Task.WhenAny(t, Task.Delay(Quiet)) == t;

        [Fact]
        public async Task Relay_NoCandidatesFallThroughToRelayAndCarryFullChunks_LateDirectAckCarriesDataDirect()
        {
            // Binding a TCP listener to port 0 picks a free port, which HttpListener cannot pick
            // for itself; the listener is stopped at once so the relay server can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using var server = RelayServer.Start($"http://127.0.0.1:{port}/");
            // Url is static, so every relay opened after this line goes to this server.
            Relay.Url = $"ws://127.0.0.1:{port}/";

            // Neither side advertises a candidate, so only the relay remains.
            var (a, b) = await Connect(Side(), Side());
            Assert.Equal("relay", a.Method);
            Assert.Equal("relay", b.Method);
            Assert.True(a.ViaRelay && b.ViaRelay);
            await AssertExchange(a, b, a.MaxChunk);
            a.Dispose(); b.Dispose();

            // C's only candidate for D is C's own socket, so C reaches the relay phase and opens the
            // relay, while D connects directly and never joins the relay. When C learns D's address
            // late, its direct ACK wins, and data must then go direct.
            var (meC, meD) = (Side(("host", 0)), Side(("host", 0)));
            var toD = new Dictionary<string, IPEndPoint> { ["host"] = meC.Cands["host"] };
            var c = new Session(meC, "C", "room", toD, true);
            var d = new Session(meD, "D", "room", meC.Cands, false);
            var relayPhase = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Progress text starting with "3" is taken as C reaching the relay phase.
            var cUp = c.ConnectAsync(s => { if (s.StartsWith("3")) relayPhase.TrySetResult(); });
            Assert.True(await d.ConnectAsync(_ => { }));
            await relayPhase.Task.WaitAsync(Bound);
            await Task.Delay(Quiet); // the relay opens on loopback meanwhile
            // Swaps the entry in the dictionary C was built with for D's real address.
            toD["host"] = meD.Cands["host"];
            Assert.True(await cUp);
            Assert.Equal("host", c.Method);
            await AssertExchange(c, d, c.MaxChunk);
            c.Dispose(); d.Dispose();
        }

        [Fact]
        public void Rules_IsHardAndOpenOfBadBoxes()
        {
            IPEndPoint At(int port) => new IPEndPoint(IPAddress.Loopback, port);
            // Ports 4000 and 4001 differ, so the side is hard.
            Assert.True(Candidates.IsHard(new Dictionary<string, IPEndPoint> { ["stun"] = At(4000), ["stun2"] = At(4001) }));
            Assert.False(Candidates.IsHard(new Dictionary<string, IPEndPoint> { ["stun"] = At(4000), ["stun2"] = At(4000) }));
            // Without stun2 the second TryGetValue fails, so the side is not hard.
            Assert.False(Candidates.IsHard(new Dictionary<string, IPEndPoint> { ["stun"] = At(4000) }));

            var c = new Crypto(RandomNumberGenerator.GetBytes(32));
            byte[] box = c.Seal(new byte[] { 9, 8, 7 }, 0, 3);
            // Flipping one bit of the ciphertext makes the tag check fail, so Open returns null.
            box[box.Length - 1] ^= 1;
            Assert.Null(c.Open(box, 0, box.Length));
            // 27 bytes is one less than the 28 bytes of nonce and tag, so Open returns null before
            // trying to decrypt.
            Assert.Null(c.Open(box, 0, 27));
        }
    }
}
