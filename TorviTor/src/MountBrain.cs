/*
 * Takes over a creature's AI while a player calls it, while it guards a home point, or while it
 * escapes a hazard, by hooking the native monster AI update through Harmony patches. Each native
 * UpdateAI runs BeforeTick in a prefix and AfterTick in a postfix. BeforeTick narrows detection
 * ranges, prunes targets, and about once a second decides on calls, hazards, returning home and
 * stuck recovery. AfterTick then issues movement toward the caller, home or escape goal. Other
 * patches stop follow, idle, wander and eating while the brain is driving, filter targets after
 * native selection, and veto steps by zeroing the move direction after MoveTowards. Per-creature
 * state lives in a MountBrain attached lazily to the MountState object, and the call owner is kept
 * in MountState's synced data.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace TorviTor
{
    /// <summary>
    /// One instance per creature, added by Ensure, holding the decision timers, the call and escape
    /// flags and the saved native AI ranges.
    /// </summary>
    internal sealed class MountBrain : MonoBehaviour
    {
        /// <summary>
        /// Reflection accessors into private native AI state: the current target, the character's
        /// applied move direction, the food target and the patrol flag. The FieldRef ones can be
        /// read and assigned in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<Character, Vector3> ActualDirection =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> Food =
            AccessTools.FieldRefAccess<MonsterAI, ItemDrop>("m_consumeTarget");
        private static readonly AccessTools.FieldRef<BaseAI, bool> NativePatrol =
            AccessTools.FieldRefAccess<BaseAI, bool>("m_patrol");
        /// <summary>
        /// Bound to BaseAI's private MoveTo; its last argument asks the native code to run rather
        /// than walk.
        /// </summary>
        private static readonly MoveToDelegate MoveTo = AccessTools.MethodDelegate<MoveToDelegate>(
            AccessTools.Method(typeof(BaseAI), "MoveTo"));
        /// <summary>
        /// Bound with virtualCall false, so it calls BaseAI's own UpdateAI and skips MonsterAI's
        /// override. That override is the method patched below, so a virtual call would re-enter
        /// the prefix.
        /// </summary>
        private static readonly BaseUpdateDelegate UpdateBase = AccessTools.MethodDelegate<
            BaseUpdateDelegate>(AccessTools.Method(typeof(BaseAI), "UpdateAI",
                new[] { typeof(float) }), null, false);
        private static readonly Action<BaseAI, Vector3> SetPatrol = AccessTools
            .MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint",
                new[] { typeof(Vector3) }));
        private static readonly Action<BaseAI, bool> SetAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(
            AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        /// <summary>
        /// Layers the SafeStep raycasts treat as floor when projecting a probe sample downward.
        /// </summary>
        private static readonly int StepFloorMask = LayerMask.GetMask("piece", "Default", "static_solid",
            "Default_small", "terrain");
        /// <summary>
        /// Run/walk hysteresis for a call. Beyond 20 m the mount runs, under 12 m it walks, and in
        /// between it keeps its previous choice, so it does not flicker at one threshold.
        /// </summary>
        internal const float CallRunStartDistance = 20f;
        internal const float CallWalkResumeDistance = 12f;
        /// <summary>
        /// Synced data key recording that a rescue has just happened, so a creature that changes
        /// owner still respects the rescue cooldown.
        /// </summary>
        private const string RescueWaitingKey = "torvitor_mount_rescue_waiting";

        private MountState state;
        private MonsterAI ai;
        private Player caller;
        private Character defenseTarget;
        private MountPlacement.BodyShape shape;
        private bool shapeValid;
        private bool captured;
        private bool hadOwner;
        private bool dismountPending;
        private bool returning;
        private bool observing;
        private bool evading;
        private bool hasEscape;
        private bool escapeSteering;
        private bool driving;
        private bool callRunRequested;
        private float originalView;
        private float originalHear;
        private float originalAlert;
        private float originalChase;
        private float originalWander;
        /// <summary>
        /// Last home pushed into the native patrol point; compared against state.Home to avoid
        /// re-pushing it every tick.
        /// </summary>
        private Vector3 nativeHome;
        private Vector3 checkpoint;
        private Vector3 escapeGoal;
        private Vector3 lastProbePosition;
        private Vector3 lastProbeDirection;
        /// <summary>
        /// Mount position when the current target was first seen; it is the defense anchor while a
        /// call is active.
        /// </summary>
        private Vector3 defenseOrigin;
        /// <summary>
        /// Calling player id this brain last acted on; a mismatch with the synced id means the call
        /// changed elsewhere.
        /// </summary>
        private long observedCall;
        /// <summary>
        /// Deadlines and timestamps below are in seconds on the Now clock.
        /// </summary>
        private double nextDecision;
        private double nextArrivalProbe;
        private double lastProgress;
        private double nextRescue;
        private double escapeUntil;
        private double probeUntil;
        private bool probeSafe;
        private int escapeCursor;
        private int recoveryCandidates;
        private string callPaceStatus = "none";
        private string callPaceResetReason = "not-calling";
        private string status = "idle";
        private string arrivalReason = "not-calling";
        private string recoveryReason = "not-attempted";
        private string lastEventAction;
        private string lastEventReason;
        private Character lastEventTarget;
        private double nextTargetLog;
        private int suppressedTargetEvents;
        private string lastTargetEvent = "none";
        private string lastTargetDrop = "none";
        private string trackedTargetDescription = "targetId=none";
        private double lastTargetEventAt = -1;
        private double lastTargetDropAt = -1;
        /// <summary>
        /// Monotonic wall-clock seconds from Stopwatch, not Unity's scaled game time.
        /// </summary>
        private static double Now
        {
            get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; }
        }

        internal string Status { get { return status; } }
        internal bool IsCalling
        {
            // True only when a MountState exists and its synced calling id is nonzero.
            get { return state && state.CallingPlayerId != 0L; }
        }
        /// <summary>
        /// One-line status text for logs and debugging. callDistance is -1 without a caller, the
        /// ages are -1 for events that never happened, and the interpolated parts use invariant
        /// number formatting.
        /// </summary>
        internal string Diagnostics
        {
            get
            {
                Character target = ai ? ai.GetTargetCreature() : null;
                float callDistance = caller
                    ? Vector3.Distance(transform.position, caller.transform.position)
                    : -1f;
                return "status=" + status + " driving=" + driving +
                    " returning=" + returning + " callDistance=" + callDistance.ToString("F2") +
                    " arrivalReason=" + arrivalReason +
                    System.FormattableString.Invariant($" callPaceRequest={callPaceStatus} callPaceReset={callPaceResetReason} callPaceDistance3D={callDistance:F2}m callRunAbove={CallRunStartDistance:F1}m callWalkBelow={CallWalkResumeDistance:F1}m callPaceMeaning=native-request-not-measured-speed") +
                    " recoveryReason=" + recoveryReason + " recoveryCandidates=" +
                    recoveryCandidates + "/" + MountPlacement.PlacementCandidates +
                    " alerted=" + (ai && ai.IsAlerted()) +
                    " targetId=" + (target ? target.GetZDOID().ToString() : "none") +
                    " view=" + (ai ? ai.m_viewRange : 0f).ToString("F1") +
                    " hear=" + (ai ? ai.m_hearRange : 0f).ToString("F1") +
                    " targetNow=[" + DescribeTarget(target) + "]" +
                    " lastTargetEvent=[" + lastTargetEvent + "]" +
                    " lastTargetDrop=[" + lastTargetDrop + "]" +
                    System.FormattableString.Invariant($" targetEventAge={Age(lastTargetEventAt):F1}s targetDropAge={Age(lastTargetDropAt):F1}s targetLogsSuppressed={suppressedTargetEvents}");
            }
        }

        /// <summary>
        /// Gate for every action. The feature must be on, the mount ready and owned locally with a
        /// character and AI, and the creature must be unridden, not riding, and not on or attached
        /// to a ship.
        /// </summary>
        internal static bool CanAct(MountState mount)
        {
            return MountSettings.Enabled && mount && mount.Ready && mount.IsOwner && mount.Character &&
                mount.AI && !MountPlacement.HasRider(mount.Character) && !mount.Character.IsRiding() &&
                !mount.Character.GetStandingOnShip() && !mount.Character.IsAttachedToShip();
        }

        /// <summary>
        /// Starts a call toward a player. It refuses dead, teleporting, riding or ship-bound
        /// players, players with id 0, a repeat call from the same player, and a body shape that
        /// cannot be measured. A missing home is set to the current spot so the mount has a guard
        /// point when the call ends. Native follow is cleared both on the AI and in synced data so
        /// it does not compete with the call.
        /// </summary>
        internal static bool BeginCall(Character character, Player player)
        {
            MountState mount = character ? MountState.For(character) : null;
            if (!CanAct(mount) || !player || player.IsDead() || player.IsTeleporting() || player.IsRiding() ||
                player.GetStandingOnShip() || player.IsAttachedToShip() ||
                player.GetPlayerID() == 0L || mount.CallingPlayerId == player.GetPlayerID()) return false;
            MountBrain brain = Ensure(mount);
            if (!brain.shapeValid) return false;
            if (!mount.HasHome) mount.SetHome(character.transform.position);
            mount.CallingPlayerId = player.GetPlayerID();
            brain.caller = player;
            brain.observedCall = mount.CallingPlayerId;
            brain.returning = false;
            brain.observing = false;
            brain.nextDecision = 0;
            brain.nextArrivalProbe = 0;
            brain.arrivalReason = "approaching";
            brain.hasEscape = false;
            brain.escapeCursor = 0;
            brain.status = "called";
            brain.ResetCallPace("new-call");
            mount.AI.SetFollowTarget(null);
            mount.Data.Set(ZDOVars.s_follow, string.Empty);
            return true;
        }

        /// <summary>
        /// Only flags the dismount; the next BeforeTick turns it into a guard point here. Zeroing
        /// nextDecision makes that tick also run a full decision.
        /// </summary>
        internal static void OnDismount(Character character)
        {
            MountState mount = character ? MountState.For(character) : null;
            if (!mount || !mount.IsOwner) return;
            MountBrain brain = Ensure(mount);
            brain.dismountPending = true;
            brain.nextDecision = 0;
        }

        /// <summary>
        /// Runs the same Before/After pair as the UpdateAI patch, back to back, for callers outside
        /// the native update.
        /// </summary>
        internal static void Tick(Character character, float dt)
        {
            MountState mount = character ? MountState.For(character) : null;
            if (!mount) return;
            MountBrain brain = Ensure(mount);
            brain.BeforeTick();
            brain.AfterTick(dt);
        }

        /// <summary>
        /// Reuses or adds the component and refreshes its state and AI references on every call.
        /// The body shape is retried only until it succeeds once; Decide re-measures it later.
        /// </summary>
        private static MountBrain Ensure(MountState mount)
        {
            MountBrain brain = mount.GetComponent<MountBrain>() ?? mount.gameObject.AddComponent<MountBrain>();
            brain.state = mount;
            brain.ai = mount.AI;
            if (!brain.shapeValid) brain.shapeValid = MountPlacement.TryShape(mount.Character, out brain.shape);
            return brain;
        }

        private void BeforeTick()
        {
            using (WolfPerf.Scope _ = WolfPerf.Measure())
            {
            // Unable to act: native ranges come back and all steering flags drop. If the local
            // owner still holds a call while someone rides the mount, the call is cancelled.
            if (!CanAct(state))
            {
                RestoreRanges();
                driving = evading = hasEscape = observing = false;
                if (state && state.IsOwner && state.CallingPlayerId != 0L && MountPlacement.HasRider(state.Character))
                {
                    state.ClearCall();
                    observedCall = 0;
                    caller = null;
                }
                // Losing ownership clears hadOwner, so regaining it re-runs the first-ownership
                // setup below.
                if (state && !state.IsOwner) hadOwner = false;
                return;
            }
            double now = Now;
            // First tick as owner forces a decision. If a recent rescue was flagged in synced
            // data, the full cooldown restarts from now.
            if (!hadOwner)
            {
                hadOwner = true;
                nextDecision = 0;
                observing = false;
                if (state.Data.GetBool(RescueWaitingKey, false))
                    nextRescue = now + MountSettings.RescueCooldownSeconds;
            }
            if (dismountPending)
            {
                dismountPending = false;
                SetGuardHere();
                status = "dismounted";
            }
            // With no home and no call there is nothing to guard, so the creature keeps its
            // original native ranges.
            if (!state.HasHome && state.CallingPlayerId == 0)
            {
                RestoreRanges();
                return;
            }
            CaptureAndLimitRanges();
            // The native patrol point is pushed only when home moved by more than 1 cm (squared
            // distance 0.0001).
            if ((nativeHome - state.Home).sqrMagnitude > 0.0001f)
            {
                nativeHome = state.Home;
                SetPatrol(ai, nativeHome);
                ai.ResetRandomMovement();
            }
            LimitTarget();
            if (now >= nextDecision)
            {
                // Spacing is 1.0 s plus 0.017 s per step of the instance id modulo 7, spreading
                // creatures over 1.0 to 1.102 s; for example a remainder of 3 gives 1.051 s.
                // Math.Abs handles negative instance ids.
                nextDecision = now + 1.0 + (Math.Abs(GetInstanceID() % 7) * 0.017);
                Decide(now);
            }
            else CheckArrival(now);
            driving = evading || IsCalling || returning;
            // Any pending food target is dropped while the brain steers, so the native consume
            // logic has nothing to chase.
            if (driving && Food(ai)) Food(ai) = null;
            }
        }

        private void Decide(double now)
        {
            if (!CanAct(state)) return;
            // The shape is re-measured every decision because the body can change; an unmeasurable
            // body halts all brain steering.
            shapeValid = MountPlacement.TryShape(state.Character, out shape);
            if (!shapeValid) { status = "unsupported-body"; return; }
            // The persisted rescue flag is cleared only once its cooldown has passed.
            if (state.Data.GetBool(RescueWaitingKey, false) && now >= nextRescue)
                state.Data.Set(RescueWaitingKey, false);
            // The synced call id changed, either to another player or cleared elsewhere, so
            // caller, stall observation and pace are reset.
            if (observedCall != state.CallingPlayerId)
            {
                observedCall = state.CallingPlayerId;
                caller = null;
                observing = false;
                nextArrivalProbe = 0;
                ResetCallPace("caller-changed");
            }
            if (IsCalling)
            {
                // The caller is looked up by id on every decision; a missing, dead or teleporting
                // caller ends the call with a guard point here.
                caller = ResolvePlayer(state.CallingPlayerId);
                if (!caller || caller.IsDead() || caller.IsTeleporting())
                {
                    SetGuardHere();
                    status = "caller-unavailable";
                }
            }
            // Hazard means being exposed to liquid, or danger within the footprint radius plus 0.2
            // m around the feet.
            if (MountSettings.AvoidHazards && (WolfLiquidHazards.IsExposed(state.Character) ||
                MountPlacement.Dangerous(shape.Feet(transform.position), shape.FootprintRadius + 0.2f)))
            {
                evading = true;
                SetAlerted(ai, true);
                // An escape goal expires after 5 s, or earlier if the goal itself has become
                // dangerous.
                if (hasEscape && (now >= escapeUntil ||
                    MountPlacement.Dangerous(shape.Feet(escapeGoal), shape.FootprintRadius))) hasEscape = false;
                // Escape searches draw on the shared search budget; without budget the mount holds
                // still as hazard-no-exit.
                if (!hasEscape && MountPlacement.TryTakeSearchBudget())
                {
                    hasEscape = MountPlacement.TryEscape(state.Character, ref escapeCursor, out escapeGoal);
                    escapeUntil = now + 5;
                }
                status = hasEscape ? "leaving-hazard" : "hazard-no-exit";
            }
            else if (evading)
            {
                evading = hasEscape = false;
                escapeCursor = 0;
            }
            CheckArrival(now);
            // Return hysteresis while not calling. Returning starts beyond GuardRadius
            // horizontally and continues until within 2 m horizontally and 1.5 m vertically of
            // home. With a GuardRadius of 10, a mount at 11 m returns and keeps going at 5 m until
            // it is close.
            if (!IsCalling) returning = MountPlacement.DistanceXZ(transform.position, state.Home) >
                MountSettings.GuardRadius || (returning && (MountPlacement.DistanceXZ(transform.position, state.Home) > 2 ||
                Mathf.Abs(transform.position.y - state.Home.y) > 1.5f));
            ObserveRecovery(now);
        }

        private bool WithinArrivalDistance()
        {
            // Uses 3D distance, so a caller straight above or below also counts as within the
            // arrival radius.
            return caller && (transform.position - caller.transform.position).sqrMagnitude <=
                MountSettings.ArrivalDistance * MountSettings.ArrivalDistance;
        }

        private void CheckArrival(double now)
        {
            // No arrival checks while escaping a hazard or before the body shape is known.
            if (!IsCalling || !caller || !shapeValid || evading) return;
            if (!WithinArrivalDistance()) { arrivalReason = "outside-radius"; return; }
            if (now < nextArrivalProbe) return;
            // Without search budget the probe retries after 0.1 s; otherwise it runs at most once
            // per second.
            if (!MountPlacement.TryTakeSearchBudget()) { nextArrivalProbe = now + 0.1; arrivalReason = "probe-budget"; return; }
            nextArrivalProbe = now + 1.0;
            // TrySameSurface fills arrivalReason. The call completes only when mount and caller
            // share a reachable surface, not on distance alone.
            if (!MountPlacement.TrySameSurface(transform.position, caller.transform.position,
                shape, transform, out arrivalReason)) return;
            // The caller is saved first because SetGuardHere clears it.
            Player arrivalCaller = caller;
            SetGuardHere();
            status = "arrived";
            Message(arrivalCaller, state.Character.GetHoverName() + " $saga_mount_arrived");
            Log("arrived", true);
        }

        /// <summary>
        /// Stall detector. While heading to the caller or home and not fighting, attacking or
        /// staggering, it measures progress from a checkpoint and teleports the mount when none is
        /// made within the configured window.
        /// </summary>
        private void ObserveRecovery(double now)
        {
            bool expecting = (IsCalling && caller) || returning;
            Character target = ai.GetTargetCreature();
            if (!expecting || (target && !target.IsDead()) || state.Character.InAttack() || state.Character.IsStaggering())
            { observing = false; return; }
            // The first observation only sets the checkpoint and the progress time.
            if (!observing) { observing = true; checkpoint = transform.position; lastProgress = now; return; }
            // Progress means moving at least max(0.75 m, half the body radius) from the
            // checkpoint; a radius of 2.4 needs 1.2 m.
            if (Vector3.Distance(checkpoint, transform.position) >= Mathf.Max(0.75f, shape.Radius * 0.5f))
            { checkpoint = transform.position; lastProgress = now; return; }
            double window = IsCalling ? MountSettings.CallRescueSeconds : MountSettings.GuardRescueSeconds;
            // A rescue needs a full window without progress, an expired cooldown and a search
            // budget slot.
            if (now - lastProgress < window || now < nextRescue || !MountPlacement.TryTakeSearchBudget()) return;
            nextRescue = now + MountSettings.RescueCooldownSeconds;
            // The flag is persisted before the attempt, so the cooldown holds even if ownership
            // moves mid-rescue.
            state.Data.Set(RescueWaitingKey, true);
            Vector3 destination;
            bool found = IsCalling && caller
                ? MountPlacement.TryRecoverNear(caller, state.Character, out destination, out recoveryReason, out recoveryCandidates)
                : MountPlacement.TryRecoverHome(state.Character, state.Home, out destination, out recoveryReason, out recoveryCandidates);
            // CanAct is re-checked because the search may take time, and placement is committed
            // only for a found destination.
            bool moved = found && CanAct(state) && MountPlacement.TakePosition(state.Character, destination);
            if (found && !moved) recoveryReason = "commit-rejected";
            observing = false;
            probeUntil = 0;
            if (moved)
            {
                ResetCallPace("recovered");
                // The caller is saved because SetGuardHere, run after a call rescue, clears it. A
                // guard-mode rescue just stops returning.
                Player rescued = caller;
                if (IsCalling) SetGuardHere(); else returning = false;
                evading = hasEscape = false;
                status = "recovered";
                if (rescued) Message(rescued, state.Character.GetHoverName() + " $saga_mount_rescued");
            }
            else
            {
                status = "recovery-no-safe-place";
                if (caller) Message(caller, state.Character.GetHoverName() + " $saga_mount_stuck");
            }
            Log("recovery", moved);
            WolfPlugin.Log?.LogInfo($"TORVITOR_MOUNT_RECOVERY id={state.Character.GetZDOID()} success={moved} reason={recoveryReason} candidates={recoveryCandidates}/{MountPlacement.PlacementCandidates} callSearchRadius={MountPlacement.CallRecoveryRadius}m maxCorridorSamples={MountPlacement.RecoveryCorridorSamplesMaximum} destination={destination}");
        }

        private void AfterTick(float dt)
        {
            using (WolfPerf.Scope _ = WolfPerf.Measure())
            {
            // Steering applies only when acting, with a known shape, and with either a home or a
            // call; otherwise the native AI moves alone.
            if (!CanAct(state) || !shapeValid || (!state.HasHome && !IsCalling)) { ResetCallPace("inactive"); return; }
            // Attack and stagger animations keep native control of movement.
            if (state.Character.InAttack() || state.Character.IsStaggering()) { ResetCallPace("attack-or-stagger"); return; }
            if (evading)
            {
                ResetCallPace("hazard-escape");
                // With no escape goal the mount stays put instead of wandering further into the
                // hazard.
                if (!hasEscape) { ai.StopMoving(); return; }
                Vector3 direction = escapeGoal - transform.position;
                direction.y = 0;
                // Within 0.4 m of the goal (0.16 squared) the mount stops.
                if (direction.sqrMagnitude < 0.16f) { ai.StopMoving(); return; }
                // escapeSteering tells ProtectStep, which runs inside MoveTowards, to check
                // direction only instead of running its hazard probes.
                escapeSteering = true;
                try { ai.MoveTowards(direction.normalized, true); }
                finally { escapeSteering = false; }
                return;
            }
            Character target = ai.GetTargetCreature();
            // A live target that passes EvaluateTarget leaves movement to native combat.
            if (target && !target.IsDead() && TargetAllowed(target)) { ResetCallPace("combat"); return; }
            if (IsCalling && caller)
            {
                // Inside the arrival radius the mount waits so CheckArrival can confirm the shared
                // surface.
                if (WithinArrivalDistance()) { ResetCallPace("arrival-check"); ai.StopMoving(); status = "checking-arrival"; return; }
                callRunRequested = NextCallRunRequest(
                    callRunRequested, Vector3.Distance(transform.position, caller.transform.position));
                callPaceStatus = callRunRequested ? "native-run" : "native-walk";
                callPaceResetReason = "none";
                status = "coming";
                // Moves toward the caller's current position with a 1.5 m stop distance and the
                // hysteresis run flag.
                MoveTo(ai, dt, caller.transform.position, 1.5f, callRunRequested);
            }
            else
            {
                ResetCallPace("not-calling");
                // Return trips always walk.
                if (returning) { status = "returning"; MoveTo(ai, dt, state.Home, 1.5f, false); }
            }
            }
        }

        /// <summary>
        /// Pure pace rule. Starting at walk, 15 m stays walk and 25 m starts running; a later 15 m
        /// keeps running, and 11 m returns to walk. NaN, infinite or negative distances walk.
        /// </summary>
        internal static bool NextCallRunRequest(bool previouslyRunning, float distance)
        {
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f) return false;
            if (distance > CallRunStartDistance) return true;
            if (distance < CallWalkResumeDistance) return false;
            return previouslyRunning;
        }

        /// <summary>
        /// Clears the run request and records why, for Diagnostics.
        /// </summary>
        private void ResetCallPace(string reason)
        { callRunRequested = false; callPaceStatus = "none"; callPaceResetReason = reason; }

        /// <summary>
        /// Ends any call and makes the current spot the home and native patrol point. The pace
        /// reset runs even when the mount cannot act; everything after the CanAct check requires
        /// it.
        /// </summary>
        private void SetGuardHere()
        {
            ResetCallPace("call-ended");
            if (!CanAct(state)) return;
            state.ClearCall(); state.SetHome(transform.position); caller = null; observedCall = 0;
            returning = observing = driving = false;
            ai.StopMoving(); state.Character.StopMovement(); ai.SetFollowTarget(null);
            state.Data.Set(ZDOVars.s_follow, string.Empty);
            nativeHome = state.Home; SetPatrol(ai, nativeHome); ai.ResetRandomMovement();
        }

        /// <summary>
        /// Saves native ranges once per capture and then clamps them every tick. Detection is
        /// capped at GuardDetectRange, alert range is set to GuardChaseRange, chase distance
        /// becomes 0 and wandering is limited to GuardRadius.
        /// </summary>
        private void CaptureAndLimitRanges()
        {
            if (!captured)
            {
                originalView = ai.m_viewRange; originalHear = ai.m_hearRange; originalAlert = ai.m_alertRange;
                originalChase = ai.m_maxChaseDistance; originalWander = ai.m_randomMoveRange;
                captured = true;
                // A far-off sentinel makes BeforeTick push the real home into the native patrol
                // point right away.
                nativeHome = new Vector3(float.MaxValue, 0, 0);
            }
            ai.m_viewRange = Mathf.Min(originalView, MountSettings.GuardDetectRange);
            ai.m_hearRange = Mathf.Min(originalHear, MountSettings.GuardDetectRange);
            ai.m_alertRange = MountSettings.GuardChaseRange;
            ai.m_maxChaseDistance = 0;
            ai.m_randomMoveRange = MountSettings.GuardRadius;
        }

        /// <summary>
        /// Puts back the saved ranges only if they were captured and the AI still exists; otherwise
        /// only the pace resets.
        /// </summary>
        private void RestoreRanges()
        {
            ResetCallPace("inactive");
            if (!captured || !ai) return;
            ai.m_viewRange = originalView; ai.m_hearRange = originalHear; ai.m_alertRange = originalAlert;
            ai.m_maxChaseDistance = originalChase; ai.m_randomMoveRange = originalWander;
            captured = false;
        }

        internal bool TargetAllowed(Character target)
        {
            string ignored;
            return EvaluateTarget(target, out ignored);
        }

        /// <summary>
        /// Decides whether the mount may fight a target. Targets within max(3 m, footprint radius
        /// plus 1.5 m) are always allowed; a footprint of 2 gives 3.5 m. Otherwise both the target
        /// and the mount must be within GuardChaseRange of the anchor, which is the defense origin
        /// during a call and home otherwise.
        /// </summary>
        private bool EvaluateTarget(Character target, out string reason)
        {
            if (!target) { reason = "target-missing"; return false; }
            if (target.IsDead()) { reason = "target-dead"; return false; }
            if (!state || !state.Character) { reason = "mount-unavailable"; return false; }
            if (MountPlacement.DistanceXZ(transform.position, target.transform.position) <=
                Mathf.Max(3f, shape.FootprintRadius + 1.5f)) { reason = "nearby-defense"; return true; }
            Vector3 anchor = IsCalling ? defenseOrigin : state.Home;
            if (MountPlacement.DistanceXZ(anchor, target.transform.position) > MountSettings.GuardChaseRange)
            { reason = IsCalling ? "target-outside-call-defense" : "target-outside-home"; return false; }
            if (MountPlacement.DistanceXZ(anchor, transform.position) > MountSettings.GuardChaseRange)
            { reason = IsCalling ? "mount-outside-call-defense" : "mount-outside-home"; return false; }
            reason = IsCalling ? "call-defense" : "home-pursuit";
            return true;
        }

        /// <summary>
        /// Runs after native target selection each tick. It tracks target changes by reference,
        /// records releases, acquisitions and drops, and clears a disallowed target directly in the
        /// native field.
        /// </summary>
        private void LimitTarget()
        {
            if (!CanAct(state)) return;
            Character target = Target(ai);
            bool targetChanged = !ReferenceEquals(target, defenseTarget);
            if (targetChanged)
            {
                // A previous target that became null is reported as a release, as dead or as
                // natively cleared.
                if (!target && !ReferenceEquals(defenseTarget, null))
                    RecordTargetEvent("released", defenseTarget && defenseTarget.IsDead() ? "target-dead" : "native-cleared", defenseTarget);
                defenseTarget = target;
                // Every target change, including to none, moves the defense anchor to the current
                // spot.
                defenseOrigin = transform.position;
            }
            if (!target) return;
            string reason;
            if (!EvaluateTarget(target, out reason))
            {
                RecordTargetEvent("dropped", reason, target);
                Target(ai) = null;
                defenseTarget = null;
            }
            else if (targetChanged) RecordTargetEvent("acquired", reason, target);
        }

        /// <summary>
        /// Seconds since a timestamp, or -1 if the event never happened.
        /// </summary>
        private static double Age(double at)
        {
            return at < 0 ? -1 : Math.Max(0, Now - at);
        }

        private string DescribeTarget(Character target)
        {
            // Distance snapshot for logs: position, horizontal and 3D distances to home and
            // anchor, and the configured ranges.
            if (!target || !state) return "targetId=none";
            Vector3 mountPosition = transform.position;
            Vector3 targetPosition = target.transform.position;
            Vector3 activeAnchor = IsCalling ? defenseOrigin : state.Home;
            return System.FormattableString.Invariant($"targetId={target.GetZDOID()} prefab={Utils.GetPrefabName(target.gameObject)} targetPos=({targetPosition.x:F2},{targetPosition.y:F2},{targetPosition.z:F2}) separationXZ={MountPlacement.DistanceXZ(mountPosition, targetPosition):F2} targetHomeXZ={MountPlacement.DistanceXZ(state.Home, targetPosition):F2} targetHome3D={Vector3.Distance(state.Home, targetPosition):F2} mountHomeXZ={MountPlacement.DistanceXZ(state.Home, mountPosition):F2} anchor={(IsCalling ? "call-defense" : "home")} targetAnchorXZ={MountPlacement.DistanceXZ(activeAnchor, targetPosition):F2} mountAnchorXZ={MountPlacement.DistanceXZ(activeAnchor, mountPosition):F2} detection={MountSettings.GuardDetectRange:F1} chase={MountSettings.GuardChaseRange:F1}");
        }

        /// <summary>
        /// Rate-limited target log. An identical event for the same target inside the 2 s window is
        /// only counted. A different event inside the window updates the last-event fields but is
        /// also only counted. The next logged line reports and resets the count.
        /// </summary>
        private void RecordTargetEvent(string action, string reason, Character target)
        {
            double now = Now;
            if (now < nextTargetLog && ReferenceEquals(target, lastEventTarget) &&
                action == lastEventAction && reason == lastEventReason)
            {
                suppressedTargetEvents++;
                return;
            }
            lastEventTarget = target;
            lastEventAction = action;
            lastEventReason = reason;
            // A destroyed target cannot be described, so the last description taken from a live
            // target is reused.
            string details = target ? DescribeTarget(target) : trackedTargetDescription;
            if (target) trackedTargetDescription = details;
            lastTargetEvent = "action=" + action + " reason=" + reason + " " + details;
            lastTargetEventAt = now;
            // Releases and drops are also kept separately, so a later acquire does not hide the
            // last drop.
            if (action != "acquired") { lastTargetDrop = lastTargetEvent; lastTargetDropAt = now; }
            if (now < nextTargetLog)
            {
                suppressedTargetEvents++;
                return;
            }
            nextTargetLog = now + 2.0;
            WolfPlugin.Log?.LogInfo($"TORVITOR_MOUNT_TARGET id={state.Character.GetZDOID()} {lastTargetEvent} alerted={ai.IsAlerted()} suppressed={suppressedTargetEvents}");
            suppressedTargetEvents = 0;
        }

        /// <summary>
        /// Runs after native MoveTowards and reads the direction the character will actually move.
        /// When the move is not allowed, it zeroes the move direction and keeps the creature in
        /// place for that step.
        /// </summary>
        private void ProtectStep(Vector3 requested)
        {
            using (WolfPerf.Scope _ = WolfPerf.Measure())
            {
            if (!CanAct(state) || !shapeValid) return;
            Vector3 actual = ActualDirection(state.Character);
            actual.y = 0;
            if (!WolfState.IsFinite(actual) || actual.sqrMagnitude < 0.0001f) return;
            actual.Normalize();
            // Boundary applies when guarding, or during a call only while a defense target exists.
            // Once the mount is at or beyond GuardChaseRange from the anchor, any step with a
            // positive dot against the outward offset is stopped.
            if (!evading && (!IsCalling || defenseTarget))
            {
                Vector3 anchor = IsCalling ? defenseOrigin : state.Home;
                Vector3 offset = transform.position - anchor;
                offset.y = 0;
                if (offset.magnitude >= MountSettings.GuardChaseRange && Vector3.Dot(offset, actual) > 0)
                { state.Character.SetMoveDir(Vector3.zero); status = "defense-boundary"; return; }
            }
            if (!MountSettings.AvoidHazards) return;
            // During escape steering, the step is kept only if it stays within about 11 degrees of
            // the requested direction (cosine 0.98).
            if (escapeSteering)
            {
                requested.y = 0;
                if (requested.sqrMagnitude < 0.0001f || Vector3.Dot(actual, requested.normalized) < 0.98f)
                    state.Character.SetMoveDir(Vector3.zero);
                return;
            }
            double now = Now;
            Vector3 position = transform.position;
            // The cached probe result is reused unless 0.1 s passed, the mount moved over 0.2 m
            // (0.04 squared) or the direction turned more than about 5.7 degrees (cosine 0.995).
            if (now >= probeUntil || (position - lastProbePosition).sqrMagnitude > 0.04f ||
                Vector3.Dot(actual, lastProbeDirection) < 0.995f)
            {
                probeUntil = now + 0.1;
                lastProbePosition = position;
                lastProbeDirection = actual;
                probeSafe = SafeStep(position, actual);
            }
            if (!probeSafe)
            {
                state.Character.SetMoveDir(Vector3.zero);
                status = "hazard-edge";
            }
            }
        }

        /// <summary>
        /// Probes three points along the step at one, two and three thirds of the probe distance.
        /// The distance is the footprint radius plus 0.8, clamped to 1 to 5 m; a footprint of 1.5
        /// gives samples at about 0.77, 1.53 and 2.3 m. Only points in the Ashlands, on its ocean
        /// gradient, or near danger are checked further.
        /// </summary>
        private bool SafeStep(Vector3 from, Vector3 direction)
        {
            float probeDistance = Mathf.Clamp(shape.FootprintRadius + 0.8f, 1f, 5f);
            Vector3 feet = shape.Feet(from);
            for (int i = 1; i <= 3; i++)
            {
                Vector3 sample = feet + direction * probeDistance * (i / 3f);
                if (WorldGenerator.GetAshlandsOceanGradient(sample) > 0 ||
                    WorldGenerator.IsAshlands(sample.x, sample.z) ||
                    MountPlacement.Dangerous(sample, shape.FootprintRadius + 1.5f))
                {
                    RaycastHit hit;
                    // The sample is projected onto floor found within 1.8 m below a point 0.6 m
                    // up. Failing that, it is set just under a reported water surface, or onto
                    // floor found by a 50 m cast. The tighter radius then decides whether the step
                    // is unsafe.
                    if (Physics.Raycast(sample + Vector3.up * 0.6f, Vector3.down,
                        out hit, 1.8f, StepFloorMask, QueryTriggerInteraction.Ignore)) sample.y = hit.point.y;
                    else
                    {
                        float liquidLevel = Floating.GetLiquidLevel(sample, 1f, LiquidType.Water);
                        if (liquidLevel > -9999f) sample.y = Mathf.Min(sample.y, liquidLevel - 0.05f);
                        else if (Physics.Raycast(sample + Vector3.up * 0.6f, Vector3.down,
                            out hit, 50f, StepFloorMask, QueryTriggerInteraction.Ignore)) sample.y = hit.point.y;
                    }
                    if (MountPlacement.Dangerous(sample, shape.FootprintRadius + 0.1f)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Linear scan of loaded players; returns null when the id is not present.
        /// </summary>
        private static Player ResolvePlayer(long id)
        {
            foreach (Player player in Player.GetAllPlayers()) if (player && player.GetPlayerID() == id) return player;
            return null;
        }

        private static void Message(Player player, string text)
        {
            if (player) player.Message(MessageHud.MessageType.Center, text);
        }

        private void Log(string action, bool success)
        {
            WolfPlugin.Log?.LogInfo($"TORVITOR_MOUNT_MOVE action={action} success={success} id={state.Character.GetZDOID()} status={status} home={state.Home}");
        }

        private void OnDestroy() { RestoreRanges(); }

        /// <summary>
        /// Wraps the native monster update. The prefix passes the brain to the postfix through
        /// __state. When evading, it replaces the monster update with the base update so targeting
        /// and combat do not override escape steering. Disabled or unready mounts get their ranges
        /// back and run natively.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MountTick
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result, out MountBrain __state)
            {
                __state = null;
                if (!MountSettings.Enabled)
                {
                    __instance.GetComponent<MountBrain>()?.RestoreRanges();
                    return true;
                }
                MountState mount = __instance.GetComponent<MountState>();
                if (!mount)
                {
                    return true;
                }
                if (!mount.Ready)
                {
                    __instance.GetComponent<MountBrain>()?.RestoreRanges();
                    return true;
                }
                __state = Ensure(mount);
                __state.BeforeTick();
                if (!CanAct(mount) || !__state.evading) return true;
                __result = UpdateBase(__instance, dt);
                return false;
            }
            /// <summary>
            /// AfterTick runs after the native update so its movement orders are issued last in the
            /// frame.
            /// </summary>
            private static void Postfix(MonsterAI __instance, float dt, MountBrain __state)
            {
                if (__state) __state.AfterTick(dt);
                MountAwareness.AfterNativeUpdate(__instance, dt);
            }
        }
        /// <summary>
        /// While calling or returning, native patrol is switched off only for the duration of
        /// UpdateTarget. The postfix or finalizer turns it back on, the finalizer even if the call
        /// throws. LimitTarget then filters whatever target was chosen.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class ShortDefense
        {
            private static void Prefix(MonsterAI __instance, out bool __state)
            {
                MountBrain brain = __instance.GetComponent<MountBrain>();
                __state = brain && CanAct(brain.state) && (brain.IsCalling || brain.returning) &&
                    NativePatrol(__instance);
                if (__state) NativePatrol(__instance) = false;
            }
            private static void Postfix(MonsterAI __instance, bool __state)
            {
                if (__state) NativePatrol(__instance) = true;
                __instance.GetComponent<MountBrain>()?.LimitTarget();
            }
            private static void Finalizer(MonsterAI __instance, bool __state)
            {
                if (__state) NativePatrol(__instance) = true;
            }
        }
        /// <summary>
        /// Native follow and idle movement are skipped while the brain drives, so they cannot pull
        /// the mount off course.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "Follow")]
        private static class NativeFollow
        {
            private static bool Prefix(BaseAI __instance) { return !SuppressLeisure(__instance); }
        }
        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        private static class NativeIdle
        {
            private static bool Prefix(BaseAI __instance) { return !SuppressLeisure(__instance); }
        }
        [HarmonyPatch(typeof(BaseAI), "RandomMovement")]
        private static class NativeWander
        {
            /// <summary>
            /// While driving, random movement is skipped entirely; otherwise wandering is
            /// re-centred on home.
            /// </summary>
            private static bool Prefix(BaseAI __instance, ref Vector3 centerPoint)
            {
                MountBrain brain = __instance.GetComponent<MountBrain>();
                if (!brain || !CanAct(brain.state) || !brain.state.HasHome) return true;
                if (brain.driving) return false;
                centerPoint = brain.state.Home;
                return true;
            }
        }
        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static class NativeFood
        {
            /// <summary>
            /// While driving, the native consume step reports false and never runs.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (!SuppressLeisure(__instance)) return true;
                __result = false;
                return false;
            }
        }
        /// <summary>
        /// True when a brain exists, may act, and is currently driving; driving is set in
        /// BeforeTick from evading, calling or returning.
        /// </summary>
        private static bool SuppressLeisure(BaseAI instance)
        {
            MountBrain brain = instance.GetComponent<MountBrain>();
            return brain && CanAct(brain.state) && brain.driving;
        }
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        private static class HazardStep
        {
            /// <summary>
            /// Runs last among postfixes so it sees the move direction after any other patch has
            /// changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(BaseAI __instance, Vector3 dir)
            {
                __instance.GetComponent<MountBrain>()?.ProtectStep(dir);
            }
        }
        /// <summary>
        /// Signatures mirror the private BaseAI methods bound above, with the instance as the first
        /// parameter.
        /// </summary>
        private delegate bool MoveToDelegate(BaseAI ai, float dt, Vector3 point, float distance, bool run);
        private delegate bool BaseUpdateDelegate(BaseAI ai, float dt);
    }
}
