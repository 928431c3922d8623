using System.Collections.Generic;
using System.Net;

namespace Rimo
{
    /// <summary>What one side has: its sockets and the candidates it advertises. The caller fills it.</summary>
    public sealed class LocalInfo
    {
        public P2PSocket V4;
        public P2PSocket V6;
        public Dictionary<string, IPEndPoint> Cands = new Dictionary<string, IPEndPoint>(); // label → advertised endpoint
    }
}
