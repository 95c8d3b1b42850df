/*
 * Takes over the AI of summoned companions on the client that owns them, through Harmony patches
 * on MonsterAI.UpdateAI, MonsterAI.UpdateTarget, MonsterAI.DoAttack, BaseAI.MoveTowards and
 * Character.RPC_Damage. On each UpdateAI, Prepare sets sense ranges, reads orders and alarms from
 * the ZDO, picks a target and decides whether the brain takes control. If it does not, the native
 * update runs and the UpdateTarget postfix forces the chosen target through ApplyTarget. If it
 * does, only BaseAI.UpdateAI runs, and the postfix calls After, which drives movement and watches
 * for a stuck summon. A stuck summon joins a static rescue queue that all summons share, and is
 * teleported near the escort anchor once a sliced placement search succeeds; damage to summons,
 * players or tamed creatures spreads an alarm to nearby summons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    /// <summary>
    /// One component per summon: instance fields hold that summon's state, while the rescue queue
    /// and the scan counters are static and shared by every summon on this client.
    /// </summary>
    internal sealed class SummonBrain : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys for the current order code, the ordered target and the order time in
        /// milliseconds, which IsManual compares with Settings.AttackOrderSeconds.
        /// </summary>
        internal const string OrderKey = "sagacompanions.summon.order";
        internal const string TargetKey = "sagacompanions.summon.target";
        internal const string OrderAtKey = "sagacompanions.summon.orderAt";
        internal const string OrderSequenceKey = "sagacompanions.summon.orderSeq";
        /// <summary>
        /// rescueAfter is stored in the ZDO in milliseconds, so the cooldown survives a change of
        /// owner; Prepare reloads it when this client gains authority.
        /// </summary>
        private const string CooldownKey = "sagacompanions.summon.rescueAfter";
        /// <summary>
        /// Direct references to private MonsterAI fields, written so the native AI chases the
        /// brain's choice instead of its own, or nothing at all.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> NativeTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> NativeStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnown = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAt = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
        private static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensed = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
        /// <summary>
        /// Static layer mask that BaseAI uses for line-of-sight blocking, reused by
        /// CanSeePracticeDummy's linecast.
        /// </summary>
        private static readonly AccessTools.FieldRef<int> ViewBlockMask = AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(BaseAI), "m_viewBlockMask"));
        /// <summary>
        /// Bound with virtualCall false, so calling it runs BaseAI.UpdateAI itself and skips the
        /// MonsterAI override when the brain takes control.
        /// </summary>
        private static readonly BaseUpdateDelegate UpdateBase = AccessTools.MethodDelegate<BaseUpdateDelegate>(AccessTools.Method(typeof(BaseAI), "UpdateAI", new[] { typeof(float) }), null, false);
        private static readonly AlertDelegate Alert = AccessTools.MethodDelegate<AlertDelegate>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        /// <summary>
        /// Reused across ticks: the tracker builds up no-progress time, and the search keeps its
        /// position between rescue slices.
        /// </summary>
        private readonly StuckTracker stuck = new StuckTracker();
        private readonly RescueSettings recovery = new RescueSettings();
        private readonly WolfRescuePlacement.Search search = new WolfRescuePlacement.Search();
        private SummonState state;
        private SummonMovement movement;
        private Character selected, rememberedAggressor;
        private Player leader;
        private Vector3 anchor, retreatPoint;
        /// <summary>
        /// tickAllowed is set by the UpdateAI prefix and gates After; takingControl decides whether
        /// native MonsterAI logic is skipped.
        /// </summary>
        private bool configured, authority, takingControl, tickAllowed, hazard, regroup, stranded, queued, retreating;
        private bool supportKnown;
        private int supportId, failures, rescueGeneration;
        /// <summary>
        /// -1 never matches a stored revision (default 0), so the first ReadOrder after a reset
        /// always processes the order.
        /// </summary>
        private long orderRevision = -1;
        /// <summary>
        /// Times in seconds on the WolfState.Now clock; ownerAt marks when authority was taken and
        /// is handed to the stuck tracker.
        /// </summary>
        private double nextSense, alertUntil, aggressionUntil, nextRetreat, retreatUntil, ownerAt;
        /// <summary>
        /// strandedAt stays -1 while the summon is within StrandedDistance of the anchor.
        /// </summary>
        private double strandedAt = -1, rescueAfter;
        private double suppressUntil, nextHazard, nextLog;
        /// <summary>
        /// Original AI and speed values, captured once by Configure and put back by
        /// RestoreDefaults.
        /// </summary>
        private float oldView, oldHear, oldAngle, oldRunSpeed;
        private bool oldFire, oldWater, oldLava;
        /// <summary>
        /// Statistics for the current rescue search; searchStartedAt is -1 while no search is
        /// running.
        /// </summary>
        private double searchMilliseconds, noProgressAtSearchStart, searchStartedAt = -1;
        private int searchSlices;
        private int practiceAttacksStarted;
        private ZDOID lastPracticeTarget;
        private bool skeletonBody;
        private string activity = "inactivo";
        private string recoveryStatus = "idle";
        /// <summary>
        /// A queue entry is valid only while its brain still exists, is still queued and has the
        /// same generation; CancelSearch and each new enqueue bump the generation, which makes
        /// older tickets stale.
        /// </summary>
        private readonly struct RescueTicket
        {
            internal readonly SummonBrain Brain;
            internal readonly int Generation;
            internal RescueTicket(SummonBrain brain) { Brain = brain; Generation = brain.rescueGeneration; }
            internal bool Live => Brain && Brain.queued && Brain.rescueGeneration == Generation;
        }
        /// <summary>
        /// FIFO queue shared by all summons: only the brain at the head may run a slice, and a
        /// pending search is re-queued at the tail, so searches take turns.
        /// </summary>
        private static readonly Queue<RescueTicket> RescueQueue = new Queue<RescueTicket>();
        /// <summary>
        /// Cap full target scans across all summons at two per rendered frame.
        /// </summary>
        private static int scanFrame = -1, scans;

        /// <summary>
        /// Returns null unless the summon is ready and has a MonsterAI; otherwise reuses the
        /// existing brain or adds one.
        /// </summary>
        internal static SummonBrain Ensure(SummonState state) => !state || !state.Ready || !state.AI
            ? null : state.GetComponent<SummonBrain>() ?? state.gameObject.AddComponent<SummonBrain>();

        /// <summary>
        /// Writes one log line per ready summon; a summon without a brain component is reported as
        /// remote.
        /// </summary>
        internal static void LogDiagnostics()
        {
            foreach (SummonState state in SummonState.All)
            {
                if (!state || !state.Ready) continue;
                SummonBrain b = state.GetComponent<SummonBrain>();
                WolfPlugin.Log?.LogInfo("SAGACOMPANIONS_SUMMON id=" + state.Character.GetZDOID() +
                    " owner=" + state.OwnerId + " authority=" + state.IsOwner + " species=" + state.Species +
                    " spirit=" + state.IsSpiritSummon + " archer=" + state.IsArcher + " pos=" + state.transform.position +
                    " hp=" + state.Character.GetHealth().ToString("0.0") + "/" + state.Character.GetMaxHealth().ToString("0.0") +
                    (b ? b.Diagnostic : " brain=remote"));
            }
        }

        /// <summary>
        /// Returns every brain's AI to its original settings and clears the shared queue, formation
        /// cache and scan budget.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (SummonState state in SummonState.All)
            {
                if (!state) continue;
                SummonBrain b = state.GetComponent<SummonBrain>();
                if (!b) continue;
                b.ResetTransient(); b.RestoreDefaults();
            }
            RescueQueue.Clear();
            SummonMovement.ResetFormationCache();
            scanFrame = -1; scans = 0;
        }

        internal string Activity => activity;

        /// <summary>
        /// Single-line status used in diagnostics: target, drive status, rescue state, no-progress
        /// time, remaining cooldown, search age and cost, and leader anchor data.
        /// </summary>
        internal string Diagnostic => FormattableString.Invariant(
            $" summonActivity={activity} summonTarget={(selected ? selected.GetZDOID() : ZDOID.None)} summonDrive={movement?.Status} ") + FormattableString.Invariant(
            $"summonRescue={recoveryStatus} summonNoProgress={stuck.NoProgressSeconds(WolfState.Now):0.00}s ") + FormattableString.Invariant(
            $"summonRescueThreshold={SummonSettings.RescueDelay:0.00}s summonRescueRetry={Math.Max(0d, rescueAfter - WolfState.Now):0.00}s ") + FormattableString.Invariant(
            $"summonSearchActive={queued} summonSearchAge={(queued && searchStartedAt >= 0d ? Math.Max(0d, WolfState.Now - searchStartedAt) : 0d):0.00}s ") + FormattableString.Invariant(
            $"summonSearchMs={searchMilliseconds:0.000} summonSearchSlices={searchSlices} summonStranded={stranded} summonRetreat={retreating}"
        ) + PracticeDiagnostic() + (leader ? WolfEscortAnchor.Diagnostic(leader) : " leader=unloaded");

        /// <summary>
        /// Returns empty for non-owners, and when there is neither an active ordered dummy target
        /// nor any dummy attack counted; the distance is measured to the dummy's surface by
        /// subtracting its radius.
        /// </summary>
        private string PracticeDiagnostic()
        {
            if (!state || !state.IsOwner) return "";
            bool active = selected && IsManual(selected, WolfState.Now) && WolfCommandAim.IsPracticeDummy(selected);
            if (!active && practiceAttacksStarted == 0) return "";
            string text = " practiceStartsLocal=" + practiceAttacksStarted + " practiceLastTarget=" + lastPracticeTarget;
            if (!active) return text;
            bool visible = CanSeePracticeDummy(state.AI, state.Character, selected);
            float distance = Mathf.Max(0f, Vector3.Distance(transform.position, selected.transform.position) - selected.GetRadius());
            return text + FormattableString.Invariant($" practiceVisible={visible} practiceDistance={distance:0.0}m");
        }

        /// <summary>
        /// The brain acts only while some summon setting is active and this client owns a ready,
        /// living summon that has an AI.
        /// </summary>
        private bool Active => SummonSettings.AnyActive && state && state.Ready && state.IsOwner &&
            state.Character && !state.Character.IsDead() && state.AI;

        /// <summary>
        /// The movement helper needs the SummonState, so a brain on an object without one has no
        /// movement.
        /// </summary>
        private void Awake()
        {
            state = GetComponent<SummonState>();
            if (state)
            {
                movement = new SummonMovement(state);
                skeletonBody = WolfState.PrefabName(gameObject) == "Skeleton_Friendly";
            }
        }

        /// <summary>
        /// Disabling the component drops transient state and hands the AI its original ranges,
        /// avoidance flags and speed.
        /// </summary>
        private void OnDisable()
        {
            ResetTransient(); RestoreDefaults();
        }

        /// <summary>
        /// After a transport, the order is re-read, the ownership clock restarts and the native
        /// targets are cleared so the summon does not resume an old chase.
        /// </summary>
        internal void ResetAfterTransport()
        {
            ResetTransient();
            orderRevision = -1;
            ownerAt = WolfState.Now;
            if (state && state.IsOwner && state.AI)
            {
                NativeTarget(state.AI) = null; NativeStatic(state.AI) = null;
            }
        }

        /// <summary>
        /// Clearing authority makes the next Prepare run its authority-gain branch again.
        /// </summary>
        private void ResetTransient()
        {
            authority = tickAllowed = takingControl = hazard = regroup = retreating = stranded = supportKnown = false;
            selected = rememberedAggressor = null; leader = null; strandedAt = -1;
            stuck.Reset(); movement?.Reset(); CancelSearch();
        }

        /// <summary>
        /// The first call snapshots the originals; each later call reapplies the overrides:
        /// detection radius for sight and hearing, full 360° vision, avoiding fire and lava but not
        /// water.
        /// </summary>
        private void Configure()
        {
            MonsterAI ai = state.AI;
            if (!configured)
            {
                oldView = ai.m_viewRange; oldHear = ai.m_hearRange; oldAngle = ai.m_viewAngle;
                oldRunSpeed = state.Character.m_runSpeed;
                oldFire = ai.m_avoidFire; oldWater = ai.m_avoidWater; oldLava = ai.m_avoidLava;
                configured = true;
            }
            ai.m_viewRange = ai.m_hearRange = SummonSettings.DetectionRadius;
            ai.m_viewAngle = 360f; ai.m_avoidFire = true; ai.m_avoidLava = true;
            ai.m_avoidWater = false;
            // Catch-up speed is applied later in Prepare; start each tick from the original speed.
            state.Character.m_runSpeed = oldRunSpeed;
        }

        /// <summary>
        /// Clearing configured makes the next Configure take a fresh snapshot.
        /// </summary>
        private void RestoreDefaults()
        {
            if (!configured || !state || !state.AI) return;
            state.AI.m_viewRange = oldView; state.AI.m_hearRange = oldHear; state.AI.m_viewAngle = oldAngle;
            state.AI.m_avoidFire = oldFire; state.AI.m_avoidWater = oldWater; state.AI.m_avoidLava = oldLava;
            configured = false; state.Character.m_runSpeed = oldRunSpeed;
        }

        /// <summary>
        /// Runs in the UpdateAI prefix; false leaves the native AI alone for this tick, and true
        /// means takingControl decides between native and brain-driven movement.
        /// </summary>
        private bool Prepare()
        {
            tickAllowed = false;
            // Losing eligibility drops transient state only if this client held authority, then
            // restores defaults.
            if (!Active) { if (authority) ResetTransient(); RestoreDefaults(); return false; }
            double now = WolfState.Now;
            Configure();
            // On gaining authority, sensing runs at once, the order is re-read and the rescue
            // cooldown is loaded from the ZDO.
            if (!authority) { authority = true; ownerAt = now; nextSense = 0; orderRevision = -1;
                rescueAfter = state.Data.GetLong(CooldownKey, 0L) / 1000.0; movement.Reset(); stuck.Reset(); CancelSearch(); }
            leader = state.Leader;
            // With no usable leader the brain takes control with no target, and After stops
            // movement.
            if (!leader || leader.IsDead() || leader.IsTeleporting())
            {
                selected = null; state.AI.SetFollowTarget(null); CancelSearch(); stuck.Reset();
                activity = leader && leader.IsTeleporting() ? "portal" : "dueño ausente"; takingControl = true;
                return true;
            }
            anchor = WolfEscortAnchor.Position(leader);
            if (!WolfState.IsFinite(anchor)) { takingControl = true; activity = "ancla inválida"; return true; }
            state.AI.SetFollowTarget(leader.gameObject);
            // Mounting or dismounting changes the anchor's support, so stuck tracking, movement
            // and search restart.
            Character support = WolfEscortAnchor.SupportingMount(leader);
            int supportInstance = support ? support.GetInstanceID() : 0;
            if (supportKnown && supportId != supportInstance) { stuck.Reset(); movement.Reset(); CancelSearch(); }
            supportKnown = true; supportId = supportInstance;
            ReadOrder(now);
            float distance = Vector3.Distance(transform.position, anchor);
            stranded = distance > SummonSettings.StrandedDistance;
            // The first tick beyond StrandedDistance records when stranding began; returning
            // within range clears it.
            if (!stranded) strandedAt = -1; else if (strandedAt < 0) strandedAt = now;
            // A regroup ends when the summon is within formation radius plus 2 m and within 2 m of
            // the anchor's height; the order is cleared in the ZDO and targeting is suppressed for
            // 1 s.
            if (regroup && distance <= movement.FormationRadius + 2f && Mathf.Abs(transform.position.y - anchor.y) < 2f)
            { regroup = false; state.Data.Set(OrderKey, 0); suppressUntil = now + 1.0; }
            // Hazard checks are throttled to every 0.2 s and are skipped entirely when hazard
            // avoidance is off.
            if (now >= nextHazard)
            {
                nextHazard = now + .2; hazard = Settings.AvoidHazards &&
                    (WolfLiquidHazards.IsExposed(state.Character) || WolfHazards.IsDangerous(transform.position, WolfHazards.NavigationClearance(state.Character)));
            }
            ReadAlarm(now);
            // A target that became ineligible is dropped and sensing is forced; otherwise an
            // eligible native target is adopted.
            if (selected && !Eligible(selected, IsManual(selected, now), true)) { selected = null; nextSense = 0; }
            if (!selected && state.AI.GetTargetCreature() && Eligible(state.AI.GetTargetCreature(), false, true))
                selected = state.AI.GetTargetCreature();
            // Hazard, regroup, stranding or suppression clear the target and skip sensing.
            if (hazard || regroup || stranded || now < suppressUntil) selected = null;
            else if (now >= nextSense) Sense(now);
            if (selected) alertUntil = now + Settings.AlertSeconds;
            Alert(state.AI, selected || hazard || now < alertUntil);
            // A retreat ends after its 2 s window, when the target is lost, or once the summon is
            // within 0.65 m horizontally of the retreat point.
            if (retreating)
            {
                if (now >= retreatUntil || !selected || SummonMovement.Horizontal(transform.position, retreatPoint) < .65f)
                { retreating = false; movement.Reset(); }
            }
            // Archers retreat at most once every 8 s, and only when the target's surface is under
            // 3 m away and no attack is in progress.
            if (!retreating && selected && state.IsArcher && now >= nextRetreat &&
                !state.Character.InAttack() && Vector3.Distance(selected.transform.position, transform.position) - selected.GetRadius() < 3.0f)
            {
                nextRetreat = now + 8.0;
                if (movement.TryRetreat(selected, now, out retreatPoint)) { retreating = true; retreatUntil = now + 2.0; }
            }
            // The brain drives movement when escaping, retreating or idle; with a target and none
            // of these, native combat runs.
            takingControl = hazard || retreating || !selected;
            // Catch-up speed applies only when idle and beyond formation radius plus 4 m;
            // Configure resets speed on the next tick.
            if (takingControl && !hazard && !retreating && !selected && distance > movement.FormationRadius + 4f)
                state.Character.m_runSpeed = oldRunSpeed * SummonSettings.CatchUpMultiplier;
            // Without a target the native fields are cleared so MonsterAI does not chase something
            // on its own.
            if (!selected) { NativeTarget(state.AI) = null; NativeStatic(state.AI) = null; }
            activity = hazard ? "evitando peligro" : retreating ? "retroceso" : selected ? "combate" :
                regroup ? "llamada" : stranded ? "retorno lejano" : "escolta";
            return true;
        }

        /// <summary>
        /// Acts only when the stored revision changes; a repeated regroup while already regrouping
        /// keeps the current state, and any other change clears target, retreat, stuck tracking and
        /// the search.
        /// </summary>
        private void ReadOrder(double now)
        {
            long revision = state.Data.GetLong("sagacompanions.summon.orderRevision", 0L);
            if (revision == orderRevision) return;
            orderRevision = revision;
            bool regroupOrder = state.Data.GetInt(OrderKey, 0) == (int)WolfOrder.Regroup;
            if (regroup && regroupOrder) return;
            regroup = regroupOrder; selected = null; retreating = false; nextSense = 0; stuck.Reset(); movement.Reset(); CancelSearch();
            if (regroup) suppressUntil = now + 1.0;
        }

        /// <summary>
        /// Example: order time 10000 ms with AttackOrderSeconds 5 keeps the target manual while now
        /// is at most 15.0 s, and only while the order code is still Attack and the ZDOID matches.
        /// </summary>
        private bool IsManual(Character target, double now)
        {
            return target && state.Data.GetInt(OrderKey, 0) == (int)WolfOrder.Attack &&
                target.GetZDOID() == state.Data.GetZDOID(TargetKey) &&
                now <= state.Data.GetLong(OrderAtKey, 0L) / 1000.0 + Settings.AttackOrderSeconds;
        }

        /// <summary>
        /// The leader's alarm is used when still running; an alarm that has expired or is not later
        /// than the remembered one is ignored.
        /// </summary>
        private void ReadAlarm(double now)
        {
            ZDO source = state.Data;
            ZNetView leaderView = leader ? leader.GetComponent<ZNetView>() : null;
            if (leaderView && leaderView.IsValid() && leaderView.GetZDO().GetLong("torvitor.alert.until", 0L) / 1000.0 > now)
                source = leaderView.GetZDO();
            double alarmUntil = source.GetLong("torvitor.alert.until", 0L) / 1000.0;
            if (alarmUntil <= now || alarmUntil <= aggressionUntil) return;
            GameObject origin = ZNetScene.instance ? ZNetScene.instance.FindInstance(source.GetZDOID("torvitor.alert.target")) : null;
            Character attacker = origin ? origin.GetComponent<Character>() : null;
            if (attacker) RememberAttack(attacker, alarmUntil);
        }

        /// <summary>
        /// Remembered aggressors stay eligible until the alarm ends, and nextSense 0 forces a sense
        /// on the next tick.
        /// </summary>
        private void RememberAttack(Character attacker, double until)
        {
            rememberedAggressor = attacker;
            aggressionUntil = until;
            alertUntil = Math.Max(alertUntil, until);
            nextSense = 0;
        }

        /// <summary>
        /// explicitOrder widens the range to AttackRange; both the target and the summon must be
        /// within range of the anchor, and acquired skips the detection radius check for targets
        /// already held.
        /// </summary>
        internal bool Eligible(Character target, bool explicitOrder, bool acquired = false)
        {
            if (!target || !state || !leader || target == state.Character || target.IsDead() ||
                target.IsPlayer() || target.IsTamed()) return false;
            float range = explicitOrder ? SummonSettings.AttackRange : SummonSettings.ChaseRadius;
            if (Vector3.Distance(anchor, target.transform.position) > range ||
                Vector3.Distance(anchor, transform.position) > range) return false;
            // Training dummies are only attacked on an explicit order.
            if (target.GetFaction() == Character.Faction.TrainingDummy)
                return explicitOrder && WolfCommandAim.IsPracticeDummy(target);
            if (target.m_aiSkipTarget || SummonState.IsEscort(target) || target.GetFaction() == Character.Faction.Players ||
                target.GetFaction() == Character.Faction.PlayerSpawned) return false;
            BaseAI baseAI = target.GetBaseAI();
            bool aggressor = target == rememberedAggressor && WolfState.Now < aggressionUntil;
            Character leaderThreat = baseAI is MonsterAI monster ? monster.GetTargetCreature() : null;
            bool fightingProtected = aggressor || leaderThreat && (
                leaderThreat == leader || leaderThreat.IsTamed() || SummonState.IsEscort(leaderThreat));
            string prefab = WolfState.PrefabName(target.gameObject);
            // Since && binds tighter than ||, the not-aggravated condition applies only to
            // Dverger; animals and the listed prefabs count as passive regardless.
            bool native = baseAI is AnimalAI || prefab is "Deer" or "Hare" or "Hen" or "Chicken" ||
                target.GetFaction() == Character.Faction.Dverger &&
                (!baseAI || !baseAI.IsAggravated());
            // Passive targets are skipped unless the hostility setting allows them, the attack was
            // ordered, or the target is an aggressor or is fighting the leader, a tamed creature
            // or an escort.
            if (native && !TamedHostility.HostileToPassive && !explicitOrder && !fightingProtected)
                return false;
            if (!fightingProtected && !TamedHostility.CanAttackExplicitly(this.state.Character, target)) return false;
            if (!acquired && !explicitOrder && Vector3.Distance(transform.position, target.transform.position) > SummonSettings.DetectionRadius)
                return false;
            return true;
        }

        /// <summary>
        /// Priority order: a manual target, then a remembered aggressor, then the current target if
        /// still eligible, then the nearest sensed eligible character.
        /// </summary>
        private void Sense(double now)
        {
            if (scanFrame != Time.frameCount) { scanFrame = Time.frameCount; scans = 0; }
            if (scans >= 2) return;
            scans++;
            // Adds 0 to 0.159 s of per-instance jitter to spread scans; for example an instance ID
            // of 1000 gives 1000 % 160 = 40, so the next sense is 0.79 s later.
            nextSense = now + .75 + unchecked((uint)GetInstanceID() % 160u) * .001;
            GameObject tagged = ZNetScene.instance ? ZNetScene.instance.FindInstance(state.Data.GetZDOID(TargetKey)) : null;
            Character t = tagged ? tagged.GetComponent<Character>() : null;
            if (t && IsManual(t, now) && Eligible(t, true)) { selected = t; return; }
            if (rememberedAggressor && now < aggressionUntil && Eligible(rememberedAggressor, false)) { selected = rememberedAggressor; return; }
            if (selected && Eligible(selected, false, true)) return;
            selected = null;
            using (WolfPerf.MeasureSummonScan(skeletonBody))
            {
                float best = float.MaxValue;
                foreach (Character candidate in Character.GetAllCharacters())
                {
                    if (!candidate) continue;
                    float sqr = (candidate.transform.position - transform.position).sqrMagnitude;
                    // The cheap squared-distance checks run before Eligible and CanSenseTarget; a
                    // candidate at the same distance as the best does not replace it.
                    if (sqr >= best || sqr > SummonSettings.DetectionRadius * SummonSettings.DetectionRadius ||
                        !Eligible(candidate, false) || !state.AI.CanSenseTarget(candidate)) continue;
                    selected = candidate; best = sqr;
                }
            }
        }

        /// <summary>
        /// Runs after native UpdateTarget and overwrites its result with the brain's choice,
        /// including null.
        /// </summary>
        private void ApplyTarget(ref bool canHear, ref bool canSee)
        {
            if (!Active) return;
            MonsterAI ai = state.AI;
            NativeTarget(ai) = selected;
            NativeStatic(ai) = null;
            canHear = canSee = false;
            if (!selected)
            {
                Alert(ai, hazard || WolfState.Now < alertUntil);
                return;
            }
            // Resetting the last-known position and sensing time makes the native AI treat the
            // target as freshly sensed.
            LastKnown(ai) = selected.transform.position;
            BeenAt(ai) = false;
            SinceSensed(ai) = 0f;
            bool manual = IsManual(selected, WolfState.Now);
            // A manually ordered training dummy uses its own vision check instead of the native one.
            canSee = manual && WolfCommandAim.IsPracticeDummy(selected) ? CanSeePracticeDummy(ai, state.Character, selected) : ai.CanSeeTarget(selected);
            // A manual order or an active aggressor counts as heard even when the native hearing
            // check fails.
            canHear = manual || ai.CanHearTarget(selected) ||
                (selected == rememberedAggressor && WolfState.Now < aggressionUntil);
            Alert(ai, true);
        }

        /// <summary>
        /// The view range is scaled by the target's stealth factor capped at 1; a linecast hit on
        /// any collider other than the target's blocks sight, and mist blocks it unless the AI has
        /// mist vision.
        /// </summary>
        private static bool CanSeePracticeDummy(BaseAI ai, Character observer, Character target)
        {
            float viewRange = ai.m_viewRange * Mathf.Min(1f, target.GetStealthFactor());
            if (viewRange <= 0f || (observer.transform.position - target.transform.position).sqrMagnitude > viewRange * viewRange)
                return false;
            Vector3 origin = observer.GetEyePoint();
            Vector3 point = target.GetCenterPoint();
            if (Physics.Linecast(origin, point, out RaycastHit hit, ViewBlockMask()) && hit.collider != target.GetCollider())
                return false;
            return ai.m_mistVision || !ParticleMist.IsMistBlocked(origin, point);
        }

        /// <summary>
        /// Runs in the UpdateAI postfix only when the prefix allowed it; movement is not driven
        /// during an attack or stagger.
        /// </summary>
        private void After(float dt)
        {
            if (!tickAllowed || !Active) return;
            double now = WolfState.Now;
            if (!leader || leader.IsDead() || leader.IsTeleporting()) { state.AI.StopMoving(); return; }
            if (takingControl && !state.Character.InAttack() && !state.Character.IsStaggering())
            {
                // Escape takes priority over retreat, and retreat over following the leader.
                if (hazard) movement.Escape(now);
                else if (retreating) movement.Walk(retreatPoint, now);
                else movement.Follow(leader, now);
            }
            if (selected || hazard || now < alertUntil) Alert(state.AI, true);
            ObserveRecovery(now);
        }

        /// <summary>
        /// Stranding for at least RescueDelay forces the rescue path even if the stuck tracker
        /// disagrees.
        /// </summary>
        private void ObserveRecovery(double now)
        {
            float distance = Vector3.Distance(transform.position, anchor);
            bool watching = stranded && strandedAt >= 0 && now - strandedAt >= SummonSettings.RescueDelay;
            // A summon that attacked within the last 3.5 s is treated as busy fighting, unless
            // stranding is already being watched.
            bool combatLocked = selected && (state.Character.InAttack() || state.Character.GetTimeSinceLastAttack() < 3.5f);
            // Minimum distance drops to 0 during a hazard or with more than 2.5 m of height
            // difference, so a summon standing nearby can still count as stuck.
            recovery.MinDistance = hazard || Mathf.Abs(transform.position.y - anchor.y) > 2.5f ? 0f : movement.FormationRadius + 2f;
            recovery.ProgressMeters = .6f;
            recovery.StuckSeconds = SummonSettings.RescueDelay;
            RescueAssessment assessment = stuck.ObserveEscort(
                now, Point(transform.position), Point(anchor), hazard || movement.WantsMovement || selected,
                combatLocked && !watching, ownerAt, recovery);
            if (!watching && assessment != RescueAssessment.EscortRecovery)
            {
                CancelSearch(); recoveryStatus = assessment.ToString(); return;
            }
            // Summons farther than RescueRange, or more than 30 m off the anchor's height, are not
            // teleported.
            if (distance > SummonSettings.RescueRange || Mathf.Abs(transform.position.y - anchor.y) > 30f)
            { CancelSearch(); recoveryStatus = "outside-range"; return; }
            if (state.Character.InAttack() || state.Character.IsStaggering() ||
                leader.GetStandingOnShip() || state.Character.GetStandingOnShip())
            { CancelSearch(); recoveryStatus = "busy-or-ship"; return; }
            // A search already queued keeps running even if the cooldown has not passed.
            if (!queued && now < rescueAfter) { recoveryStatus = "cooldown"; return; }
            // Starting a search writes the cooldown at once, so a repeated search is held back
            // even if this one never finishes.
            if (!queued)
            {
                queued = true; rescueGeneration++; search.Reset();
                RescueQueue.Enqueue(new RescueTicket(this));
                searchMilliseconds = 0; searchSlices = 0; searchStartedAt = now;
                noProgressAtSearchStart = stuck.NoProgressSeconds(now);
                rescueAfter = now + SummonSettings.RescueCooldown;
                state.Data.Set(CooldownKey, (long)(rescueAfter * 1000.0));
            }
            StepRecovery(now);
        }

        /// <summary>
        /// Stale tickets at the head are discarded first; a slice runs only when this brain is at
        /// the head and WolfBrain grants a slice.
        /// </summary>
        private void StepRecovery(double now)
        {
            while (RescueQueue.Count > 0 && !RescueQueue.Peek().Live) RescueQueue.Dequeue();
            if (RescueQueue.Count == 0 || RescueQueue.Peek().Brain != this || !WolfBrain.TryTakeRescueSlice()) return;
            using var recoveryWork = WolfPerf.MeasureRescueSlice(skeletonBody);
            {
                RescueQueue.Dequeue();
                Vector3 rescueOrigin = transform.position;
                long began = Stopwatch.GetTimestamp();
                // Clearance is at least 0.35 m, and the searched height is at least twice the
                // clearance.
                float clearance = Mathf.Max(.35f, state.Character.GetRadius());
                WolfRescuePlacement.Result placement = search.StepGeometry(anchor, rescueOrigin,
                    clearance, Mathf.Max(clearance * 2f, state.Character.GetHeight()),
                    transform, false, SummonSettings.ArrivalRadius, SummonMovement.AreaReady,
                    (p, r) => WolfRescuePlacement.EnvironmentSafe(p, r, out _),
                    out Vector3 point, out string reason);
                // Converts Stopwatch ticks to milliseconds using the timer frequency.
                double milliseconds = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
                searchMilliseconds += milliseconds; searchSlices++;
                // Authority or eligibility may have changed during the slice; the search is then
                // dropped.
                if (!Active) { CancelSearch(); return; }
                // A pending search goes back to the tail, so other queued summons get their slices
                // first.
                if (placement == WolfRescuePlacement.Result.Pending)
                {
                    RescueQueue.Enqueue(new RescueTicket(this)); recoveryStatus = "searching"; return;
                }
                double searchSeconds = searchStartedAt >= 0 ? Math.Max(0, now - searchStartedAt) : 0;
                queued = false; recoveryStatus = reason;
                // Before teleporting, the area readiness, the range and the environment safety are
                // checked again.
                if (placement == WolfRescuePlacement.Result.Found && SummonMovement.AreaReady(point) &&
                    Vector3.Distance(transform.position, anchor) <= SummonSettings.RescueRange &&
                    WolfRescuePlacement.EnvironmentSafe(point, clearance, out reason))
                {
                    state.Character.StopMovement();
                    Rigidbody body = GetComponent<Rigidbody>();
                    // Rigidbody, transform and ZDO are all set so physics and the networked
                    // position agree on the new spot.
                    if (body) { body.position = point; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                    transform.position = point; state.Data.SetPosition(point); state.Data.SetRotation(transform.rotation);
                    selected = null; NativeTarget(state.AI) = null; NativeStatic(state.AI) = null;
                    // Targeting is suppressed for 1 s after a rescue.
                    failures = 0; strandedAt = -1; suppressUntil = now + 1.0; nextSense = now + 1.0;
                    stuck.Reset(); movement.Reset(); recoveryStatus = "rescued";
                    WolfPerf.CountCompletedRescue(skeletonBody);
                    rescueAfter = now + SummonSettings.RescueCooldown;
                    WolfPlugin.Log?.LogInfo(FormattableString.Invariant(
                        $"SAGACOMPANIONS_SUMMON_RESCUE id={state.Character.GetZDOID()} time={now:0.000} owner={state.OwnerId} origin={rescueOrigin} destination={point} distance={Vector3.Distance(rescueOrigin, anchor):0.00}m ") + FormattableString.Invariant(
                        $"threshold={SummonSettings.RescueDelay:0.00}s noProgressBeforeSearch={noProgressAtSearchStart:0.00}s searchSeconds={searchSeconds:0.00}s ") + FormattableString.Invariant(
                        $"slices={searchSlices} searchMs={searchMilliseconds:0.000} {search.Summary}") + WolfEscortAnchor.Diagnostic(leader));
                }
                else
                {
                    // Backoff with failures capped at 4; for example a 10 s cooldown gives retries
                    // after 10, 20, 40, then min(80, 60) = 60 s.
                    failures = Math.Min(4, failures + 1);
                    rescueAfter = now + Math.Min(60.0, SummonSettings.RescueCooldown * Math.Pow(2, failures - 1));
                    // Failure logging is limited to once every 8 s.
                    if (now >= nextLog) { nextLog = now + 8.0; WolfPlugin.Log?.LogInfo(FormattableString.Invariant(
                        $"SAGACOMPANIONS_SUMMON_RESCUE_FAILED id={state.Character.GetZDOID()} time={now:0.000} reason={reason} ") + FormattableString.Invariant(
                        $"threshold={SummonSettings.RescueDelay:0.00}s noProgressBeforeSearch={noProgressAtSearchStart:0.00}s searchSeconds={searchSeconds:0.00}s ") + FormattableString.Invariant(
                        $"slices={searchSlices} searchMs={searchMilliseconds:0.000} retry={rescueAfter-now:0.0}s {search.Summary}")); }
                }
                // The cooldown is written in milliseconds so it survives a change of owner, then
                // the search state is cleared.
                state.Data.Set(CooldownKey, (long)(rescueAfter * 1000.0)); search.Reset(); searchStartedAt = -1;
            }
        }

        /// <summary>
        /// Bumping the generation invalidates any queued ticket; the stale ticket is removed when
        /// it reaches the head.
        /// </summary>
        private void CancelSearch() { if (queued) rescueGeneration++; queued = false; search.Reset(); searchStartedAt = -1; }
        private static WorldPoint Point(Vector3 p) => new WorldPoint(p.x, p.y, p.z);

        /// <summary>
        /// Returning false from the prefix skips MonsterAI.UpdateAI; __state carries the brain to
        /// the postfix.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class UpdatePatch
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result, out SummonBrain __state)
            {
                using (WolfPerf.Measure())
                {
                    __state = __instance.GetComponent<SummonBrain>();
                    // Brains are attached lazily the first time a summon's AI updates while any
                    // summon setting is active.
                    if (!__state && SummonSettings.AnyActive) __state = Ensure(__instance.GetComponent<SummonState>());
                    if (!__state || !__state.Prepare()) return true;
                }
                // Without control, native logic runs, and After runs in the postfix when the
                // native update returns true.
                if (!__state.takingControl) { __state.tickAllowed = true; return true; }
                // With control, only the base update runs; its result becomes the method's result
                // and gates After.
                __result = UpdateBase(__instance, dt); __state.tickAllowed = __result; return false;
            }
            private static void Postfix(float dt, bool __result, SummonBrain __state)
            { if (__state && __result) { using (WolfPerf.Measure()) __state.After(dt); } }
        }

        /// <summary>
        /// Lets ApplyTarget overwrite the target and sensing results that native UpdateTarget
        /// computed.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class TargetPatch
        {
            private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            { using (WolfPerf.Measure()) { SummonBrain b = __instance.GetComponent<SummonBrain>(); b?.ApplyTarget(ref canHearTarget, ref canSeeTarget); } }
        }

        /// <summary>
        /// Counts successful attack starts on the manually ordered practice dummy for diagnostics.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "DoAttack")]
        private static class PracticeAttackDiagnostics
        {
            private static void Postfix(MonsterAI __instance, Character target, bool __result)
            {
                if (!__result || !WolfCommandAim.IsPracticeDummy(target)) return;
                SummonBrain brain = __instance.GetComponent<SummonBrain>();
                if (!brain || brain.selected != target || !brain.IsManual(target, WolfState.Now)) return;
                brain.practiceAttacksStarted++;
                brain.lastPracticeTarget = target.GetZDOID();
            }
        }

        /// <summary>
        /// Returning false cancels the step: the summon stops and alert is refreshed, unless the
        /// brain is driving an escape or the movement helper allows the direction.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "MoveTowards", new[] { typeof(Vector3), typeof(bool) })]
        private static class HazardStepPatch
        {
            private static bool Prefix(BaseAI __instance, Vector3 dir)
            {
                SummonBrain brain = __instance.GetComponent<SummonBrain>();
                if (!brain || !brain.Active || brain.movement.DrivingEscape || brain.movement.AllowsStep(dir, WolfState.Now))
                    return true;
                __instance.StopMoving(); brain.recoveryStatus = "hazard-step-blocked";
                Alert(__instance, brain.selected || brain.hazard || WolfState.Now < brain.alertUntil);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class DamagePatch
        {
            /// <summary>
            /// Records health before the damage RPC so the postfix can tell whether health actually
            /// fell.
            /// </summary>
            private static void Prefix(Character __instance, out float __state) { __state = __instance.GetHealth(); }
            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (!SummonSettings.AnyActive || !__instance || __instance.GetHealth() >= __state) return;
                Character attacker = hit.GetAttacker();
                // Attacks from players or tamed creatures never raise the alarm.
                if (!attacker || attacker.IsPlayer() || attacker.IsTamed()) return;
                ZNetView attackedView = __instance.GetComponent<ZNetView>();
                if (!attackedView || !attackedView.IsValid() || !attackedView.IsOwner()) return;
                SummonState attackedSummon = __instance.GetComponent<SummonState>();
                // Only summons, players and tamed creatures owned by this client spread the alarm.
                if (!attackedSummon && !__instance.IsPlayer() && !__instance.IsTamed()) return;
                double until = WolfState.Now + Settings.AlertSeconds;
                // The alarm is written to the victim summon's ZDO so ReadAlarm can pick it up
                // later, even on another owner.
                if (attackedSummon && attackedSummon.Ready)
                {
                    attackedSummon.Data.Set("torvitor.alert.target", attacker.GetZDOID());
                    attackedSummon.Data.Set("torvitor.alert.until", (long)(until * 1000.0));
                    attackedSummon.Data.Set("torvitor.alert.at", (long)(WolfState.Now * 1000.0));
                }
                // Every owned summon within DetectionRadius of the victim remembers the attacker
                // until the alarm ends.
                foreach (SummonState summon in SummonState.All)
                {
                    if (!summon || !summon.Ready || !summon.IsOwner ||
                        Vector3.Distance(summon.transform.position, __instance.transform.position) > SummonSettings.DetectionRadius) continue;
                    SummonBrain brain = Ensure(summon); if (brain) brain.RememberAttack(attacker, until);
                }
            }
        }

        /// <summary>
        /// Signatures for the delegates bound to BaseAI.UpdateAI and BaseAI.SetAlerted, taking the
        /// instance as the first argument.
        /// </summary>
        private delegate bool BaseUpdateDelegate(BaseAI ai, float dt);
        private delegate void AlertDelegate(BaseAI ai, bool value);
    }
}
