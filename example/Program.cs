using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Rimo.Example
{
    /// <summary>
    /// Two peers, A and B, in one process on loopback. Options: "crypto" seals both ends with one
    /// random key; "relay" advertises no candidates, so the session falls through to the relay
    /// (RIMO_RELAY). Every other argument is a word sent both ways.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            bool crypto = args.Contains("crypto"), relay = args.Contains("relay");
            var words = args.Where(a => a != "crypto" && a != "relay");

            LocalInfo meA = Side(relay), meB = Side(relay);
            var a = new Session(meA, "A", "example", meB.Cands, true);
            var b = new Session(meB, "B", "example", meA.Cands, false);
            if (crypto)
            {
                var c = new Crypto(RandomNumberGenerator.GetBytes(32));
                a.SetCrypto(c); b.SetCrypto(c);
            }
            b.Received += s => Console.WriteLine("B received text: " + s);
            a.BinaryReceived += d => Console.WriteLine($"A received {d.Length} bytes: {Encoding.UTF8.GetString(d)}");

            await Task.WhenAll(a.ConnectAsync(p => Console.WriteLine("A: " + p)), b.ConnectAsync(p => Console.WriteLine("B: " + p)));
            foreach (var (name, s) in new[] { ("A", a), ("B", b) })
                Console.WriteLine(s.Connected
                    ? $"{name} connected: Method={s.Method} FirstRttMs={s.FirstRttMs:0.0} ViaRelay={s.ViaRelay}"
                    : $"{name} did not connect");

            foreach (string w in words)
            {
                a.Send(w);
                byte[] bytes = Encoding.UTF8.GetBytes(w);
                b.SendBinary(bytes, 0, bytes.Length);
                await Task.Delay(300); // let both arrive before the next word
            }
            a.Dispose(); b.Dispose();
        }

        private static LocalInfo Side(bool relay)
        {
            var me = new LocalInfo { V4 = new P2PSocket(false) };
            if (!relay) me.Cands["host"] = new IPEndPoint(IPAddress.Loopback, me.V4.Port);
            return me;
        }
    }
}
