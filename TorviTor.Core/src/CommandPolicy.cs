namespace TorviTor.Core;

/// <summary>Authenticates and sequences commands sent by a wolf's real owner.</summary>
public static class CommandPolicy
{
    public static bool CanAuthenticate(long requestActorId, long resolvedActorId,
                                       long requestSenderPeer, long resolvedPlayerPeer,
                                       bool isPlayerAlive)
    {
        // Zero ids and peers count as unset and never authenticate, even when both sides are zero.
        return isPlayerAlive
            && requestActorId != 0
            && requestActorId == resolvedActorId
            && requestSenderPeer != 0
            && requestSenderPeer == resolvedPlayerPeer;
    }

    /// <summary>Sacrifice is a recovery command: authenticated and adjacent, regardless of combat state.</summary>
    public static bool CanSacrifice(long invoker, long actor, long sender, long actorPeer,
                                    bool alive, float distance, float interactionRange)
    {
        return CanAuthenticate(invoker, actor, sender, actorPeer, alive)
            && Numbers.IsNonNegativeFinite(distance)
            && Numbers.IsNonNegativeFinite(interactionRange)
            && distance <= interactionRange;
    }

    /// <summary>
    /// Apply sequences, repeated retries, and replicated-state races exactly once.
    /// Within the same authenticated sender, escort ownership may advance while a
    /// command is queued; an order for the sender's own escort still applies.
    /// Other state races and stale explicit revisions are rejected.
    /// </summary>
    public static CommandDisposition Evaluate(long sender, long lastSender, long sequence,
                                              long lastSequence, long expectedRevision,
                                              long currentRevision, bool ordersOwnEscort = false)
    {
        // Malformed input is rejected before any replay check.
        if (sender == 0 || sequence <= 0 || lastSequence < 0 || expectedRevision < 0 || currentRevision < 0)
            return CommandDisposition.Reject;
        // Sequences are only compared for the same sender. A different sender starts fresh.
        if (lastSender == sender)
        {
            // A retry of the last sequence reports AlreadyApplied, so it never runs twice.
            if (sequence == lastSequence) return CommandDisposition.AlreadyApplied;
            if (sequence < lastSequence) return CommandDisposition.Reject;
        }

        // Only a newer current revision is tolerated, and only for the same sender ordering its
        // own escort. A lower current revision still rejects.
        bool ownershipAdvanced = ordersOwnEscort && sender == lastSender && expectedRevision < currentRevision;
        // A current revision of long.MaxValue always rejects.
        if ((expectedRevision != currentRevision && !ownershipAdvanced) || currentRevision == long.MaxValue)
            return CommandDisposition.Reject;
        return CommandDisposition.Apply;
    }

    /// <summary>Validate the whole local selection payload, not just recall's range.</summary>
    public static bool CanApplyToMode(int order, WolfMode mode, long commanderId, long actorId,
                                      float distance, float interactionRange, float commandRange)
    {
        // Orders and modes outside 0..3 reject, and every range must be finite and non-negative.
        if (actorId == 0 || order < 0 || order > 3 || (int)mode < 0 || (int)mode > 3
            || !Numbers.IsNonNegativeFinite(distance)
            || !Numbers.IsNonNegativeFinite(interactionRange)
            || !Numbers.IsNonNegativeFinite(commandRange))
            return false;
        // Recall is a wire-compatible umbrella: releasing a guard stand stays adjacent,
        // while freeing stray pack members uses the ordinary command radius.
        if (order == 0) return distance <= interactionRange
                               && (WolfPolicy.IsStationed(mode) || commanderId == 0 || commanderId == actorId);
        // Every non-recall order beyond commandRange fails.
        if (distance > commandRange) return false;
        // A commander whose wolf already follows or regroups may issue any non-recall order within
        // commandRange.
        if (commanderId == actorId && (mode == WolfMode.Follow || mode == WolfMode.Regroup)) return true;
        // Only the current commander may follow into a new radius. Others regain an
        // explicit commander with their own later Follow.
        return order == 1 && commanderId == actorId && WolfPolicy.IsStationed(mode) && distance <= interactionRange;
    }
}
