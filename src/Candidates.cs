using System.Collections.Generic;
using System.Net;

namespace Rimo
{
    /// <summary>Candidate labels and the NAT rule the session ladder rests on.</summary>
    public static class Candidates
    {
        /// <summary>Labels that phase 1 sends HELLO to, when the peer advertised them: host IPv4, host IPv6,
        /// and the public mappings that two STUN servers saw.</summary>
        public static readonly string[] SendTypes = { "host", "host6", "stun", "stun2" };

        /// <summary>A side is hard when its NAT gives each destination a new port, so its two STUN
        /// mappings differ.</summary>
        public static bool IsHard(Dictionary<string, IPEndPoint> cands)
            => cands.TryGetValue("stun", out IPEndPoint a) && cands.TryGetValue("stun2", out IPEndPoint b)
               && a.Port != b.Port;
    }
}
