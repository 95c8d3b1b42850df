/*
 * Lets the local player order owned wolves to follow, guard, regroup or attack, and has the wolf's
 * network owner check and apply those orders. WolfCommandAim picks and checks attack targets with
 * a camera raycast. WolfCommandControls, a Harmony prefix on Player.SetControls, clears native
 * attack inputs when an escort key is bound to the same input path. WolfCommands.Request queues a
 * Pending order keyed by sequence and sends it as an RPC on the wolf's view; Tick resends and
 * expires it. Receive runs on the owner and replies through Acknowledge, and ReceiveAck settles
 * the pending entry. The static dictionaries and scratch lists are unsynchronized, so all of these
 * calls must run on one thread.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    /// <summary>
    /// Target selection and checks, used both by the local request path and by the owner's re-check
    /// in Receive.
    /// </summary>
    internal static class WolfCommandAim
    {
        /// <summary>
        /// True only for a training-dummy-faction character whose ZDO prefab hash equals the stable
        /// hash of the practice dummy piece; other training-dummy-faction characters fail.
        /// </summary>
        internal static bool IsPracticeDummy(Character target)
        {
            if (!target || target.GetFaction() != Character.Faction.TrainingDummy) return false;
            ZNetView view = target.GetComponent<ZNetView>();
            return view && view.IsValid() && view.GetZDO().GetPrefab() == PracticeDummyPrefab;
        }

        /// <summary>
        /// Checks with the Forward group. Request and Receive both check Attack targets through
        /// this overload, so a dummy passes here only if that group value carries the Summon bit.
        /// </summary>
        internal static bool IsValidTarget(Player actor, Character target)
        {
            return IsValidCommandTarget(actor, target, EscortGroup.Forward);
        }

        internal static bool IsValidCommandTarget(Player actor, Character target, EscortGroup group)
        {
            // Dead, player, tamed or unregistered (no ZDOID) targets are never commandable.
            if (!actor || !target || target.IsDead() || target.IsPlayer() ||
                target.IsTamed() || target.GetZDOID().IsNone()) return false;
            if (target.GetFaction() == Character.Faction.TrainingDummy)
            {
                // Dummies skip the enemy test, but they are accepted only when the group includes
                // Summon and the object is the practice dummy prefab.
                if ((group & EscortGroup.Summon) == 0 || !IsPracticeDummy(target)) return false;
            }
            else if (target.m_aiSkipTarget || !BaseAI.IsEnemy(actor, target))
            {
                return false;
            }
            // Range is measured from WolfEscortAnchor.Position rather than the player transform,
            // and is compared against AttackCommandRange.
            return WolfPolicy.InEscortChaseRange(Vector3.Distance(
                target.transform.position, WolfEscortAnchor.Position(actor)),
                Settings.AttackCommandRange);
        }

        internal static Character FindTarget(Player actor, EscortGroup group)
        {
            if (!actor || !GameCamera.instance) return null;
            Transform camera = GameCamera.instance.transform;
            // The ray is lengthened by the camera-to-anchor distance so a third-person camera
            // offset does not shorten the command range: with a 30 m range and the camera 4 m from
            // the anchor, the ray reaches 34 m.
            float viewerDistance = Vector3.Distance(WolfEscortAnchor.Position(actor),
                camera.position);
            float distance = Settings.AttackCommandRange;
            // The character returned by SupportingMount is skipped in ClosestTarget, along with
            // the actor, so the ray is not stopped by it.
            Character support = WolfEscortAnchor.SupportingMount(actor);
            // Triggers are ignored, and the mask is the player's own interaction mask, read
            // through the field accessor below.
            RaycastHit[] hits = Physics.RaycastAll(camera.position, camera.forward,
                distance + viewerDistance, InteractionMask(actor),
                QueryTriggerInteraction.Ignore);
            Character target = ClosestTarget(actor, support, hits);
            // The closest hit is checked again under the group's rules, and it is dropped if
            // ParticleMist reports the line from actor to target as blocked.
            return IsValidCommandTarget(actor, target, group) &&
                !ParticleMist.IsMistBlocked(actor.GetCenterPoint(),
                    target.GetCenterPoint())
                ? target : null;
        }

        /// <summary>
        /// RaycastAll returns hits unordered, so this keeps the smallest distance seen. A nearer
        /// collider with no Character parent sets the result to null, so walls or terrain in front
        /// of a creature hide it; only the actor and support are skipped outright.
        /// </summary>
        internal static Character ClosestTarget(Player actor, Character support, RaycastHit[] hits)
        {
            float nearest = float.PositiveInfinity;
            Character result = null;
            foreach (RaycastHit hit in hits)
            {
                if (!hit.collider || hit.distance >= nearest) continue;
                Character candidate = hit.collider.GetComponentInParent<Character>();
                // The candidate && guard stops a null candidate from matching a null support under
                // Unity's null equality, which would otherwise let non-character hits be skipped
                // instead of occluding.
                if (candidate == actor || (candidate && candidate == support)) continue;
                nearest = hit.distance;
                result = candidate;
            }
            return result;
        }

        /// <summary>
        /// Reads Player.m_interactMask through a Harmony field reference; calling
        /// InteractionMask(actor) yields the int.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> InteractionMask =
            AccessTools.FieldRefAccess<Player, int>("m_interactMask");
        /// <summary>
        /// Computed once and compared against ZDO prefab hashes in IsPracticeDummy.
        /// </summary>
        private static readonly int PracticeDummyPrefab =
            "piece_TrainingDummy".GetStableHashCode();
    }

    /// <summary>
    /// Strips the native attack inputs on frames where a pressed escort command key shares their
    /// input path, so a command press does not also trigger that attack.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class WolfCommandControls
    {
        /// <summary>
        /// Last key seen for each shortcut; together with the cached paths below, this lets PathFor
        /// skip the reflection call until the configured key changes.
        /// </summary>
        private static KeyCode lastWolfKey, lastSummonKey;
        private static string wolfPath, summonPath;

        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes, so it sees any edits they made
        /// to the attack flags.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // The four negations bind first: nothing is done when no attack input is set, or when
            // escort input cannot be read for this player.
            if (!attack && !attackHold && !secondaryAttack && !secondaryAttackHold ||
                !WolfPlugin.CanReadEscortInput(__instance)) return;
            KeyboardShortcut wolfShortcut = Settings.EscortCommandKey.Value;
            KeyboardShortcut summonShortcut = Settings.SummonCommandKey.Value;
            bool sharedButtons = WolfPlugin.EscortButtonsShared;
            EscortGroup pressed = WolfPlugin.PressedGroups(false, sharedButtons);
            if (pressed == EscortGroup.None) return;
            // These locals shadow the static caches; the cached strings are reached through the
            // class-qualified names in the PathFor calls.
            string wolfPath = null;
            string summonPath = null;
            // In shared-button mode a Forward press commands both groups, so permission is checked
            // for both and no separate summon path is resolved.
            if ((pressed & EscortGroup.Forward) != 0 &&
                WolfPlugin.CanCommandGroup(__instance, sharedButtons
                    ? EscortGroup.Forward | EscortGroup.Summon : EscortGroup.Forward))
                wolfPath = PathFor(wolfShortcut.MainKey, ref lastWolfKey, ref WolfCommandControls.wolfPath);
            if (!sharedButtons && (pressed & EscortGroup.Summon) != 0 &&
                WolfPlugin.CanCommandGroup(__instance, EscortGroup.Summon))
                summonPath = PathFor(summonShortcut.MainKey, ref lastSummonKey, ref WolfCommandControls.summonPath);
            // Neither group was commandable, so native input is left untouched.
            if (wolfPath == null && summonPath == null) return;
            // Only a native attack action whose path exactly matches an escort
            // key is blocked; every other binding stays native.
            if (Overlaps("Attack", wolfPath, summonPath) && !ZInput.GetButton("JoyAttack"))
                attack = attackHold = false;
            // A held gamepad attack button keeps its native input even when the keyboard paths
            // match.
            if (Overlaps("SecondaryAttack", wolfPath, summonPath) &&
                !ZInput.GetButton("JoySecondaryAttack"))
                secondaryAttack = secondaryAttackHold = false;
        }

        /// <summary>
        /// Returns the cached path for key, recomputing it through ZInput.KeyCodeToPath only when
        /// key differs from previous; both refs are updated in place. A key equal to the default
        /// KeyCode.None on first use leaves path null, which Overlaps never matches.
        /// </summary>
        private static string PathFor(KeyCode key, ref KeyCode previous, ref string path)
        {
            if (key != previous) { previous = key; path = KeyPath(key, false); }
            return path;
        }

        /// <summary>
        /// Looks up the action's current binding path and compares it case-insensitively with
        /// either escort path; a missing ZInput or button definition counts as no overlap.
        /// </summary>
        private static bool Overlaps(string action, string first, string second)
        {
            string path = ZInput.instance?.GetButtonDef(action)?.GetActionPath(true);
            return path != null &&
                (string.Equals(path, first, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(path, second, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Delegate bound by reflection to ZInput.KeyCodeToPath(KeyCode, bool).
        /// </summary>
        private static readonly Func<KeyCode, bool, string> KeyPath =
            AccessTools.MethodDelegate<Func<KeyCode, bool, string>>(
                AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[]
                {
                    typeof(KeyCode), typeof(bool)
                }));
    }

    /// <summary>
    /// Sender and owner sides of the order protocol: the sender keeps retried Pending entries keyed
    /// by sequence, and the owner applies or refuses each order and replies with an ack naming the
    /// wolf and the sequence.
    /// </summary>
    public static class WolfCommands
    {
        internal const string CommandRpc = "TorviTor.Command.v1";
        private const string AckRpc = "TorviTor.Ack.v1";
        private const int Protocol = 1;
        /// <summary>
        /// Caps pending orders, tracked rate windows and requests per sender per second, and also
        /// serves as the size limit on command packages in Receive.
        /// </summary>
        private const int MaximumPending = 128;
        private static ZRoutedRpc registeredRouter;
        /// <summary>
        /// Seeded from the clock in ticks and pre-incremented, so sequences stay positive; the
        /// owner passes them to CommandPolicy.Evaluate together with its stored sequence.
        /// </summary>
        private static long nextSequence = DateTime.UtcNow.Ticks;
        private static float lastWarning;
        private readonly static Dictionary<long, Pending> PendingOrders = new Dictionary<long, Pending>();
        private readonly static Dictionary<long, RateWindow> Rates = new Dictionary<long, RateWindow>();
        /// <summary>
        /// Scratch lists reused by Request and Tick so that PendingOrders is never modified while
        /// it is being iterated.
        /// </summary>
        private readonly static List<long> Expired = new List<long>();
        private readonly static List<long> ToSend = new List<long>();

        /// <summary>
        /// One instance can be shared by several Request calls for a group order; only the first
        /// accepted acknowledgement logs and whistles.
        /// </summary>
        internal sealed class GroupFeedback
        {
            private readonly Player caller;
            private readonly WolfOrder order;
            private bool confirmed;

            internal GroupFeedback(Player caller, WolfOrder order)
            {
                this.caller = caller;
                this.order = order;
            }

            internal void OnAccepted(ZDOID wolfId, ZDOID target)
            {
                // Ignored once confirmed, or when the caller is not the living local player.
                if (confirmed || !Settings.Enabled || !caller ||
                    caller != Player.m_localPlayer || caller.IsDead()) return;
                confirmed = true;
                WolfPlugin.Log.LogInfo(FormattableString.Invariant(
                    $"TORVITOR_ESCORT_ORDER order={order} firstWolf={wolfId} target={target} recipientRange={RecipientRange(order):0.##}m targetRange={Settings.AttackCommandRange:0.##}m loadedOnly=true"));
                // An accepted group order gives auditory feedback.
                WolfWhistle.Play(caller);
            }
        }

        /// <summary>
        /// One in-flight order. Sends and NextAttempt drive retries in Tick, and Started drives the
        /// 3 s expiry. Recipients records every owner the order was sent to, so ReceiveAck accepts
        /// a reply from any of them even if ownership moved between sends.
        /// </summary>
        private sealed class Pending
        {
            internal WolfState Wolf; internal long ActorId, Sequence, ExpectedRevision;
            internal WolfOrder Order; internal GroupFeedback Feedback;
            internal bool PetOnAcceptance; internal ZDOID Target; internal int Sends;
            internal float Started, NextAttempt; internal long LastRecipient;
            internal readonly HashSet<long> Recipients = new HashSet<long>();
        }

        private sealed class RateWindow { internal float Start; internal int Count; }

        /// <summary>
        /// Attack orders use the attack range as the limit on wolf distance; all other orders use
        /// CommandRange.
        /// </summary>
        internal static float RecipientRange(WolfOrder order)
        {
            return order == WolfOrder.Attack ? Settings.AttackCommandRange : Settings.CommandRange;
        }

        /// <summary>
        /// Public entry without feedback; the success result is discarded.
        /// </summary>
        public static void Request(WolfState state, WolfOrder order, Player actor,
            Character target = null)
        {
            Request(state, order, actor, target, null);
        }

        /// <summary>
        /// Returns true once the order is queued and first sent, not when it is accepted;
        /// acceptance arrives later in ReceiveAck.
        /// </summary>
        internal static bool Request(WolfState state, WolfOrder order, Player actor,
            Character target, GroupFeedback feedback, bool petOnAcceptance = false)
        {
            if (!Settings.Enabled || !state || !actor || actor != Player.m_localPlayer) return false;
            state.EnsureInitialized();
            // Cubs skip the CanControl test here so they reach the more specific pup warning
            // below.
            if (!state.Ready || !state.IsCub && !state.CanControl(actor))
            {
                Warn("$saga_wolf_command_unavailable"); return false;
            }
            if (state.IsCub)
            {
                Warn("$saga_wolf_command_pup"); return false;
            }
            // Follow needs the wolf within InteractionRange of the anchor; Regroup and Attack
            // instead need the wolf to be following the actor already.
            if (order == WolfOrder.Follow && Vector3.Distance(WolfEscortAnchor.Position(actor),
                state.transform.position) > Settings.InteractionRange)
            {
                Warn("$saga_wolf_follow_distance"); return false;
            }
            if ((order == WolfOrder.Regroup || order == WolfOrder.Attack) &&
                !state.Follows(actor)) return false;
            if (!CommandPolicy.CanApplyToMode((int)order, state.Mode, state.CommanderId, actor.GetPlayerID(),
                    Vector3.Distance(WolfEscortAnchor.Position(actor), state.transform.position),
                    Settings.InteractionRange, RecipientRange(order))) return false;
            if (order == WolfOrder.Attack && !WolfCommandAim.IsValidTarget(actor, target)) return false;
            // Registers the ack handler if the router changed; without a router nothing can be
            // sent.
            EnsureRouter();
            if (registeredRouter == null) return false;
            // A new order replaces any earlier pending order for the same wolf, so a late ack for
            // the old sequence finds no entry and is ignored.
            Expired.Clear();
            foreach (KeyValuePair<long, Pending> item in PendingOrders)
                if (item.Value.Wolf == state) Expired.Add(item.Key);
            foreach (long sequence in Expired) PendingOrders.Remove(sequence);
            // After replacement, at most 128 orders stay in flight across all wolves.
            if (PendingOrders.Count >= MaximumPending)
            {
                Warn("$saga_wolf_orders_pending"); return false;
            }
            // ExpectedRevision captures the wolf's command revision as this client sees it; the
            // owner increments that revision each time it applies an order.
            Pending pending = new Pending
            {
                Wolf = state, ActorId = actor.GetPlayerID(), Sequence = ++nextSequence,
                ExpectedRevision = state.Data.GetLong("torvitor_command_revision", 0L),
                Order = order, Feedback = feedback, PetOnAcceptance = petOnAcceptance,
                Target = target ? target.GetZDOID() : ZDOID.None,
                Started = Time.realtimeSinceStartup
            };
            PendingOrders.Add(pending.Sequence, pending);
            Send(pending);
            return true;
        }

        /// <summary>
        /// Expires an entry after 3 s or once the wolf's view is gone, and resends entries that are
        /// due. With sends at 0, 0.5 and 1.4 s, an order with no reply by 3 s yields a timeout
        /// warning. All entries are cleared when the feature is disabled or there is no local
        /// player.
        /// </summary>
        public static void Tick()
        {
            EnsureRouter();
            if (!Settings.Enabled || !Player.m_localPlayer) { PendingOrders.Clear(); return; }
            float now = Time.realtimeSinceStartup;
            Expired.Clear(); ToSend.Clear();
            foreach (KeyValuePair<long, Pending> item in PendingOrders)
            {
                Pending pending = item.Value;
                if (!pending.Wolf || !pending.Wolf.View || !pending.Wolf.View.IsValid() ||
                    now - pending.Started > 3f) Expired.Add(item.Key);
                else if (pending.Sends < 3 && now >= pending.NextAttempt) ToSend.Add(item.Key);
            }
            // Each expired entry asks for a warning, but Warn's throttle shows at most one per 1.5
            // s.
            foreach (long sequence in Expired)
            {
                PendingOrders.Remove(sequence);
                Warn("$saga_wolf_order_timeout");
            }
            // Sending happens after the loop, so the dictionary is not touched while it is
            // enumerated.
            foreach (long sequence in ToSend)
                if (PendingOrders.TryGetValue(sequence, out Pending pending)) Send(pending);
        }

        /// <summary>
        /// Detects a new ZRoutedRpc instance by reference. Pending orders and rate windows from the
        /// previous router are dropped, and the ack handler is registered on the new one. A null
        /// router is recorded too, so Request refuses until a router exists.
        /// </summary>
        private static void EnsureRouter()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (ReferenceEquals(router, registeredRouter)) return;
            registeredRouter = router;
            PendingOrders.Clear();
            Rates.Clear();
            router?.Register<ZPackage>(AckRpc, ReceiveAck);
        }

        private static void Send(Pending pending)
        {
            if (!pending.Wolf || !pending.Wolf.View || !pending.Wolf.View.IsValid()) return;
            // Field order must match the reads in Receive: protocol, actor, sequence, expected
            // revision, order, target.
            ZPackage package = new ZPackage();
            package.Write(Protocol); package.Write(pending.ActorId);
            package.Write(pending.Sequence); package.Write(pending.ExpectedRevision);
            package.Write((int)pending.Order); package.Write(pending.Target);
            pending.Sends++;
            // The first retry comes 0.5 s after the first send, and later ones 0.9 s apart; Tick
            // allows three sends in total.
            pending.NextAttempt = Time.realtimeSinceStartup + (pending.Sends == 1 ? 0.5f : 0.9f);
            // The current owner is recorded before each send so ReceiveAck can match the reply's
            // sender.
            pending.LastRecipient = pending.Wolf.Data.GetOwner();
            pending.Recipients.Add(pending.LastRecipient);
            pending.Wolf.View.InvokeRPC(CommandRpc, package);
        }

        /// <summary>
        /// Runs on the wolf's owner for each command RPC. Every refusal after the sequence is
        /// parsed is acknowledged as rejected, except a rate-limited request: it gets no reply and
        /// is left to the sender's retry and timeout.
        /// </summary>
        internal static void Receive(WolfState wolf, long sender, ZPackage package)
        {
            // Non-owners ignore the RPC, and packages larger than MaximumPending are dropped
            // without an ack.
            if (!Settings.Enabled || !wolf || !wolf.IsOwner || package == null ||
                package.Size() > MaximumPending) return;
            wolf.EnsureInitialized();
            if (!wolf.Ready || wolf.IsCub) return;
            long sequence = 0L;
            try
            {
                int version = package.ReadInt();
                if (version != Protocol) return;
                long actorId = package.ReadLong();
                sequence = package.ReadLong();
                long expectedRevision = package.ReadLong();
                int rawOrder = package.ReadInt();
                ZDOID requestedTarget = package.ReadZDOID();
                // Only order values 0 to 3 are accepted; a non-positive sequence is dropped
                // without reply.
                if (sequence <= 0L || rawOrder < 0 || rawOrder > 3) return;
                WolfOrder order = (WolfOrder)rawOrder;

                // The sender only proposes; the owner applies its own live
                // world/player authority tests before mutating replicated state.
                Player actor = Player.GetPlayer(actorId);
                // The actor's identity is checked against the RPC sender and the actor's owner
                // through CommandPolicy.CanAuthenticate before control is tested.
                if (!actor || !CommandPolicy.CanAuthenticate(actorId, actor.GetPlayerID(), sender,
                    actor.GetOwner(), !actor.IsDead()) || !wolf.CanControl(actor))
                { Acknowledge(wolf, sender, sequence, false); return; }
                ZDO data = wolf.Data;
                // The last applied peer, sequence and revision are kept on the wolf's ZDO, not in
                // local fields.
                long peer = data.GetLong("torvitor_command_peer", 0L);
                long storedSequence = data.GetLong("torvitor_command_sequence", 0L);
                long storedRevision = data.GetLong("torvitor_command_revision", 0L);
                bool follows = (order == WolfOrder.Attack || order == WolfOrder.Regroup) && wolf.Follows(actor);
                CommandDisposition disposition = CommandPolicy.Evaluate(sender, peer,
                    sequence, storedSequence, expectedRevision, storedRevision, follows);
                // A Duplicate disposition is acknowledged as accepted, so a retry of an order
                // already applied settles on the sender; any other refusal is sent as a rejection.
                if (disposition != CommandDisposition.Apply)
                { Acknowledge(wolf, sender, sequence, disposition == CommandDisposition.Duplicate); return; }
                if (!WolfState.IsFinite(actor.transform.position) || !WolfState.IsFinite(wolf.transform.position) ||
                    !CommandPolicy.CanApplyToMode(rawOrder, wolf.Mode, wolf.CommanderId, actorId,
                        Vector3.Distance(WolfEscortAnchor.Position(actor), wolf.transform.position),
                        Settings.InteractionRange, RecipientRange(order))) { Acknowledge(wolf, sender, sequence, false); return; }
                // Rate-limited requests get no ack.
                if (!AllowRate(sender)) return;

                Character attackTarget = null;
                if (order == WolfOrder.Attack)
                {
                    GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(requestedTarget) : null;
                    attackTarget = instance ? instance.GetComponent<Character>() : null;
                    // The target must pass the actor-side check again on the owner and be
                    // explicitly attackable by this wolf, and the wolf must be within chase range
                    // of the anchor.
                    if (!WolfCommandAim.IsValidTarget(actor, attackTarget) ||
                        !TamedHostility.CanAttackExplicitly(wolf.Character, attackTarget) ||
                        !WolfPolicy.InEscortChaseRange(Vector3.Distance(
                            WolfEscortAnchor.Position(actor), wolf.transform.position),
                            Settings.AttackCommandRange))
                    { Acknowledge(wolf, sender, sequence, false); return; }
                }

                switch (order)
                {
                    case WolfOrder.Follow:
                        wolf.SetFollow(actor, false); break;
                    case WolfOrder.GuardHere:
                        wolf.SetGuard(wolf.transform.position); break;
                    case WolfOrder.Regroup:
                        wolf.SetFollow(actor, true); break;
                    case WolfOrder.Attack:
                        // Attack sets a manual target that lasts AttackOrderSeconds and clears any
                        // no-aggro window.
                        wolf.ManualTarget = attackTarget.GetZDOID();
                        wolf.ManualUntil = WolfAiClock.Now + Settings.AttackOrderSeconds;
                        wolf.NoAggroUntil = 0.0;
                        wolf.LastOrderAt = WolfState.Now;
                        wolf.Mode = WolfMode.Attacking;
                        break;
                }
                // Written only after the order is applied; the revision increment means any order
                // prepared against the old revision carries a stale ExpectedRevision.
                data.Set("torvitor_command_peer", sender);
                data.Set("torvitor_command_sequence", sequence);
                data.Set("torvitor_command_revision", storedRevision + 1L);
                // Only Attack and Regroup orders are logged here.
                if (order == WolfOrder.Attack || order == WolfOrder.Regroup)
                {
                    Vector3 anchor = WolfEscortAnchor.Position(actor);
                    string target = attackTarget
                        ? FormattableString.Invariant($"{Vector3.Distance(anchor, attackTarget.transform.position):0.00}m")
                        : "none";
                    WolfPlugin.Log.LogInfo(FormattableString.Invariant(
                        $"TORVITOR_COMMAND_APPLIED order={order} sequence={sequence} actor={actorId} sender={sender} owner={data.GetOwner()} wolf={data.m_uid} wolfDistance={Vector3.Distance(anchor, wolf.transform.position):0.00}m target={requestedTarget} targetDistance={target} recipientLimit={RecipientRange(order):0.##}m targetLimit={Settings.AttackCommandRange:0.##}m actorPos={actor.transform.position} anchor={anchor}") +
                        WolfEscortAnchor.Diagnostic(actor));
                }
                Acknowledge(wolf, sender, sequence, true);
            }
            catch (Exception error)
            {
                // Read failures are swallowed with a warning that names only the exception type; a
                // rejection ack goes out only if the sequence had already been read.
                WolfPlugin.Log.LogWarning("SagaCompanions ignored a malformed/failed command: " + error.GetType().Name);
                if (sequence > 0L) Acknowledge(wolf, sender, sequence, false);
            }
        }

        /// <summary>
        /// Uses a fixed one-second window per sender with at most 128 requests in it; for example,
        /// the 129th request within one second returns false. When a new window is needed while 128
        /// senders are tracked, all windows are reset.
        /// </summary>
        private static bool AllowRate(long sender)
        {
            float now = Time.realtimeSinceStartup;
            if (!Rates.TryGetValue(sender, out RateWindow window) || now - window.Start >= 1f)
            {
                window = new RateWindow { Start = now };
                if (Rates.Count >= MaximumPending) Rates.Clear();
                Rates[sender] = window;
            }
            return ++window.Count <= MaximumPending;
        }

        /// <summary>
        /// Routed to the peer that sent the command, carrying the wolf's ZDOID so the sender can
        /// match it.
        /// </summary>
        private static void Acknowledge(WolfState wolf, long receiver, long sequence, bool accepted)
        {
            if (ZRoutedRpc.instance == null || !wolf || wolf.Data == null) return;
            ZPackage package = new ZPackage();
            package.Write(wolf.Data.m_uid); package.Write(sequence); package.Write(accepted);
            ZRoutedRpc.instance.InvokeRoutedRPC(receiver, AckRpc, package);
        }

        /// <summary>
        /// Takes effect only when the sequence, the wolf's ZDOID and a recorded recipient all
        /// match. The pending entry is removed for both accept and reject.
        /// </summary>
        private static void ReceiveAck(long sender, ZPackage package)
        {
            if (package == null || package.Size() > 64) return;
            try
            {
                ZDOID wolfId = package.ReadZDOID();
                long sequence = package.ReadLong();
                bool accepted = package.ReadBool();
                if (!PendingOrders.TryGetValue(sequence, out Pending pending) || !pending.Wolf ||
                    pending.Wolf.Data == null || pending.Wolf.Data.m_uid != wolfId ||
                    !pending.Recipients.Contains(sender)) return;
                PendingOrders.Remove(sequence);
                if (accepted)
                {
                    pending.Feedback?.OnAccepted(wolfId, pending.Target);
                    // Petting runs only for the local player who issued the order, with a guard or
                    // follow message chosen by the order type.
                    if (pending.PetOnAcceptance && Player.m_localPlayer &&
                        Player.m_localPlayer.GetPlayerID() == pending.ActorId)
                    {
                        CompanionInteraction.Pet(pending.Wolf.GetComponent<Tameable>(),
                            Player.m_localPlayer, pending.Order == WolfOrder.GuardHere
                                ? "$saga_wolf_now_guards" : "$saga_wolf_now_follows");
                    }
                }
                else Warn("$saga_wolf_order_rejected");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Throttle: messages within 1.5 s of the last one shown are dropped, not queued.
        /// </summary>
        private static void Warn(string text)
        {
            if (Time.realtimeSinceStartup - lastWarning < 1.5f) return;
            lastWarning = Time.realtimeSinceStartup;
            WolfPlugin.Tell(text);
        }
    }
}
