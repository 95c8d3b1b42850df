/*
 * Filters whistles received over the network. WhistleNetworkPolicy.Authenticated combines a sender
 * check, the CommandPolicy authentication rule and the 35 m hearing range. WhistleReceiveGate
 * drops, per sender, repeated or out-of-order sequences and whistles less than 0.25 s after the
 * last played one, and it tracks at most 64 senders.
 */
using System.Collections.Generic;

namespace TorviTor.Core
{
    public static class WhistleNetworkPolicy
    {
        public const float AudibleRange = 35f;
        public const double MinimumInterval = 0.25;
        public const int MaximumPeers = 64;

        public static bool InRange(float distance) { return Numbers.IsNonNegativeFinite(distance) && distance <= AudibleRange; }

        public static bool Authenticated(long sender, long localPeer, long sourcePeer,
            long requestedPlayer, long resolvedPlayer, bool sourceAlive, float distance)
        {
            // The local peer must be known, and the whistle must come from someone else.
            return localPeer != 0 && sender != localPeer
                && CommandPolicy.CanAuthenticate(requestedPlayer, resolvedPlayer, sender,
                    sourcePeer, sourceAlive) && InRange(distance);
        }
    }

    /// <summary>Drops duplicate, stale, and flooded whistle receipts per sender.</summary>
    public sealed class WhistleReceiveGate
    {
        private readonly Dictionary<long, Receipt> receipts =
            new Dictionary<long, Receipt>();

        private struct Receipt { internal long Sequence; internal double PlayedAt; }

        public bool Accept(long peer, long sequence, double now)
        {
            if (peer == 0 || sequence <= 0 || double.IsNaN(now)
                || double.IsInfinity(now) || now < 0.0) return false;
            Receipt receipt;
            // Unknown senders are added only while fewer than 64 are tracked; after that they are
            // refused until Clear.
            if (receipts.TryGetValue(peer, out receipt))
            {
                // Sequences must rise strictly, so a repeated or reordered packet is dropped.
                if (sequence <= receipt.Sequence) return false;
                receipt.Sequence = sequence;
                // A rate-limited whistle still stores its sequence so it cannot be accepted later,
                // while PlayedAt keeps the last accepted time. After a whistle played at 10.0,
                // sequence 6 at 10.1 is dropped and sequence 7 at 10.3 is accepted.
                if (now < receipt.PlayedAt || now - receipt.PlayedAt
                    < WhistleNetworkPolicy.MinimumInterval)
                {
                    receipts[peer] = receipt;
                    return false;
                }
            }
            else if (receipts.Count >= WhistleNetworkPolicy.MaximumPeers)
                return false;
            receipts[peer] = new Receipt { Sequence = sequence, PlayedAt = now };
            return true;
        }

        public void Clear() { receipts.Clear(); }
    }
}
