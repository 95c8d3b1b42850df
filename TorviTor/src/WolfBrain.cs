/*
 * Takes over combat targeting, movement, eating and stuck-recovery for tamed wolves that this
 * client owns, by patching the game's monster and animal AI with Harmony. Each tick, the
 * MonsterAI.UpdateAI prefix runs BeforeUpdate, which does hazard checks, ownership handover, order
 * changes, return and retreat decisions and threat scanning. It then lets the native update run,
 * or calls only the base update while a hazard is being escaped. The postfix runs AfterUpdate,
 * which steers, gates food, detects stalled pursuit and places the wolf elsewhere when it is
 * stuck. Other patches filter native target, food-search, MoveTo and MoveTowards results and
 * record attackers into alarm keys that nearby wolves read. State that must survive an ownership
 * change is mirrored into the wolf's ZDO and read back when authority is gained, and rescue
 * searches share one slot per frame through a static queue.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using TorviTor.Core;
using Object = UnityEngine.Object;

namespace TorviTor;

/// <summary>
/// One instance lives on each wolf object; every instance field describes that wolf only, while
/// RescueQueue and lastRescueFrame are static and shared by all wolves on this client.
/// </summary>
public sealed class WolfBrain : MonoBehaviour
{
    /// <summary>
    /// Signature for calling BaseAI.SetAlerted through AccessTools, so alert state can be forced
    /// without going through MonsterAI logic.
    /// </summary>
    private delegate void AlertDelegate(BaseAI ai, bool value);
    /// <summary>
    /// Signature for the BaseAI.UpdateAI call that replaces the MonsterAI or AnimalAI tick while a
    /// hazard escape is active.
    /// </summary>
    private delegate bool BaseUpdateDelegate(BaseAI ai, float dt);
    /// <summary>
    /// Signature matching BaseAI.MoveTo; simple-guard retreat and return use it to drive the native
    /// pathfinder directly.
    /// </summary>
    private delegate bool MoveToDelegate(BaseAI ai, float dt, Vector3 point, float distance, bool run);
    /// <summary>
    /// Field references into private MonsterAI state; assigning through them changes what the
    /// native AI believes it is chasing, so ApplyTarget and the hazard code can overwrite native
    /// choices each tick.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTarget = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
    private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnownPosition = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
    private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAtPosition = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
    private static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensed = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
    /// <summary>
    /// The native consume target; it is cleared here whenever a meal is rejected, a hazard begins
    /// or a food trip requires a return.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> FoodTarget = AccessTools.FieldRefAccess<MonsterAI, ItemDrop>("m_consumeTarget");
    private static readonly MoveToDelegate MoveTo = AccessTools.MethodDelegate<MoveToDelegate>(AccessTools.Method(typeof(BaseAI), "MoveTo"));
    private static readonly AlertDelegate SetAlerted = AccessTools.MethodDelegate<AlertDelegate>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));
    /// <summary>
    /// The final false argument makes the delegate call BaseAI.UpdateAI non-virtually, so the
    /// MonsterAI and AnimalAI overrides (targeting, consuming) are skipped while the base movement
    /// bookkeeping still runs.
    /// </summary>
    private static readonly BaseUpdateDelegate UpdateBase = AccessTools.MethodDelegate<BaseUpdateDelegate>(AccessTools.Method(typeof(BaseAI), nameof(BaseAI.UpdateAI), new[] { typeof(float) }), null, false);
    /// <summary>
    /// The character's actual move direction after native steering; GuardHazardMovement reads it
    /// instead of the requested direction because native avoidance may have changed it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Vector3> ActualMoveDirection = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    /// <summary>
    /// Layers hit by the floor raycasts in SafeLiquidStep when finding the surface under a probe
    /// point.
    /// </summary>
    private static readonly int HazardFloorMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
    /// <summary>
    /// Shared FIFO of rescue tickets; only the wolf whose ticket is at the head may run a placement
    /// slice, and at most one slice runs per frame.
    /// </summary>
    private static readonly Queue<RescueTicket> RescueQueue = new();
    /// <summary>
    /// The native path list; CommitSimpleGuardFoodRoute scans it for the first point outside the
    /// guard radius.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> NativeFoodPath = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
    /// <summary>
    /// Calls BaseAI.SetPatrolPoint so native random movement centres on the guard home.
    /// </summary>
    private static readonly System.Action<BaseAI, Vector3> NativeGuardHome = AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), nameof(BaseAI.SetPatrolPoint), new[] { typeof(Vector3) }));
    /// <summary>
    /// Native countdown before the next random-move target; PrepareNativeGuardPatrol picks a new
    /// wander range only when it has reached zero.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, float> NativeWanderTimer = AccessTools.FieldRefAccess<BaseAI, float>("m_randomMoveUpdateTimer");

    /// <summary>
    /// Wraps every MonsterAI tick: BeforeUpdate always runs first, and AfterUpdate runs afterwards
    /// even when the prefix skipped the original, because Harmony postfixes still run in that case.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class MonsterTick
    {
        /// <summary>
        /// Objects without a WolfBrain are left untouched. During hazard evasion the monster logic
        /// is skipped and the base update's return value is passed back as the method result.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain) return true;
            brain.BeforeUpdate(dt);
            if (!brain.avoidingHazard) return true;
            __result = UpdateBase(__instance, dt);
            return false;
        }

        /// <summary>
        /// Runs after either the native tick or the substituted base tick, so hazard steering and
        /// custom movement always come after native movement requests in the same frame.
        /// </summary>
        private static void Postfix(MonsterAI __instance, float dt)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain) brain.AfterUpdate(dt);
        }
    }

    /// <summary>
    /// The alert keys are written by RememberAttacker on a damaged player or owned tamed wolf.
    /// ReadAlarm takes its time window from the separate literal key "torvitor.alert.until.real"
    /// and reads the target and notification time from these.
    /// </summary>
    internal const string AlertTargetKey = "torvitor.alert.target";
    internal const string AlertUntilKey = "torvitor.alert.until";
    internal const string AlertAtKey = "torvitor.alert.at";
    /// <summary>
    /// Keys ending in ".real" hold WolfAiClock times in milliseconds, while AlertAtKey,
    /// AlertUntilKey and BlockAtKey hold WolfState.Now milliseconds; a reader must divide by 1000
    /// and compare against the matching clock.
    /// </summary>
    private const string RetreatKey = "torvitor.retreat";
    private const string ReturningKey = "torvitor.returning";
    private const string ReturnCooldownKey = "torvitor.return.cooldown.real";
    /// <summary>
    /// Mirrors selected as a ZDOID so a new owner can find the engaged target; when it names
    /// something that no longer resolves, the new owner starts a combat handoff.
    /// </summary>
    private const string EngagedTargetKey = "torvitor.engaged";
    private const string LocalDefenseKey = "torvitor.defending.local";
    private const string RescueCooldownKey = "torvitor.rescue.cooldown.real";
    private const string GuardFoodReturnKey = "torvitor.food.return";
    /// <summary>
    /// Component references resolved in Awake; when the object has no BaseAI, movement and hazards
    /// stay null and most paths bail out early.
    /// </summary>
    private WolfState state;
    private BaseAI ai;
    private WolfMovement movement;
    private WolfHazards hazards;
    /// <summary>
    /// Recomputed at the start of every tick by UpdateHazard; while true the native monster logic
    /// is bypassed and AfterUpdateMovement only steers toward the hazard exit.
    /// </summary>
    private bool avoidingHazard;
    private Vector3 hazardDestination;
    /// <summary>
    /// Per-frame cache for Eligible: a target that passed the hazard test at an identical position
    /// in the same frame is not probed again.
    /// </summary>
    private Character safeTarget;
    private Vector3 safeTargetPosition;
    private ZDOID lastUnsafeTarget = ZDOID.None;
    /// <summary>
    /// Retry windows keyed by target ZDOID after a target stood somewhere dangerous; during the
    /// window the target is only eligible when within native weapon reach.
    /// </summary>
    private readonly HazardTargetRetries<ZDOID> hazardRetries = new();
    private int safeTargetFrame = -1;
    /// <summary>
    /// The food Object (a dropped item or a trough) that the current guard food trip is
    /// approaching; it is cleared once the trip stops approaching.
    /// </summary>
    private Object guardFoodTarget;
    private Tameable tameable;
    private double nextFoodDiagnostic;
    private Player leader;
    /// <summary>
    /// stuck watches return, escort and guard movement for rescue; combatStuck watches pursuit
    /// progress toward the selected target and is reset on every selection change.
    /// </summary>
    private readonly StuckTracker stuck = new();
    private readonly StuckTracker combatStuck = new();
    private readonly FoodAttemptPolicy foodAttempts = new();
    private readonly GuardFoodTripPolicy guardFoodTrip = new();
    private readonly RescueSettings rescueSettings = new();
    /// <summary>
    /// The combat target chosen here rather than by the native AI; ApplyTarget copies it into
    /// MonsterAI every target update.
    /// </summary>
    private Character selected;
    /// <summary>
    /// Instance id of the mount supporting the leader, or 0; escortSupportKnown is false until the
    /// first escort tick, so the first observation never counts as a change.
    /// </summary>
    private int escortSupportId;
    private bool escortSupportKnown;
    private Vector3 destination, anchor, lastThreatPosition;
    /// <summary>
    /// nextSense, returnCooldownUntil, rescueAfter and ownerOrOrderSince use WolfAiClock;
    /// lastSample uses WolfState.Now to detect that clock going backwards; lastOrder mirrors
    /// state.LastOrderAt so order changes are spotted by inequality.
    /// </summary>
    private double nextSense, returnCooldownUntil, rescueAfter, lastOrder = -1, lastSample, ownerOrOrderSince;
    /// <summary>
    /// blockedTargetUntil uses WolfAiClock, blockedTargetAt uses WolfState.Now so it can be
    /// compared with alarm notification times.
    /// </summary>
    private double blockedTargetUntil, blockedTargetAt;
    private readonly List<Character> candidates = new();
    private readonly List<ThreatCandidate> candidateFacts = new();
    /// <summary>
    /// Rebuilt on each GatherAggressors call: bit 2 means the attacker hit this wolf, bit 4 the
    /// leader, bit 1 another nearby player or wolf; aggressionTimes keeps the latest notification
    /// time per attacker.
    /// </summary>
    private readonly Dictionary<ZDOID, int> aggressors = new();
    private readonly Dictionary<ZDOID, double> aggressionTimes = new();
    private readonly CombatContext context = new();
    private bool blockedAllowsDefense;
    public string Activity { get; private set; } = "Guardia";
    private bool localDefense;
    /// <summary>
    /// Scope flags: nativeFoodEvaluation is true only during MonsterAI.UpdateConsumeItem and
    /// troughFoodEvaluation only between BeginTroughFood and EndTroughFood; the MoveTo and
    /// MoveTowards patches intercept movement only inside these scopes.
    /// </summary>
    private bool nativeFoodEvaluation;
    private bool troughFoodEvaluation;
    private bool steeringFood;
    /// <summary>
    /// Set by RejectFood and reset each tick; postfixes use it to force a false eating result even
    /// if the native code reported success later in the same tick.
    /// </summary>
    private bool foodRejectedThisTick;
    private bool foodWaterTravel;
    private ZDOID blockedTarget = ZDOID.None;
    private string blockedReason = "none", lastCombatReason = "unobserved", lastRejectedReasonCombat = "none";
    private ZDOID lastRejectedCombat = ZDOID.None;
    private string lastDrive = "native", rescueStatus = "idle", rescueLastFailure = "none";
    /// <summary>
    /// hadAuthority records whether the previous Active call passed, so Active can run one-time
    /// setup when ownership is gained and teardown when it is lost.
    /// </summary>
    private bool hadAuthority, returning, retreating, changedDefaults, defaultsCaptured;
    private bool nativeHazardAvoiding, nativeEating;
    private double rescueLastAttemptAt;
    /// <summary>
    /// Sense and avoidance values from Awake; BeforeUpdate overwrites them each tick and
    /// RestoreDefaults puts them back when the brain stops running.
    /// </summary>
    private float originalView, originalHearing, originalAngle;
    private bool originalAvoidFire, originalAvoidWater, originalAvoidLava;

    private const string CombatAlertUntilKey = "torvitor.combat.alert-until.real";
    private bool pendingCombatHandoff;
    /// <summary>
    /// combatAlertUntil is the in-memory awareness deadline; savedCombatAlertUntil is the last
    /// value written to the ZDO, so writes happen only when the deadline moves by a second or more.
    /// </summary>
    private double combatAlertUntil;
    private double savedCombatAlertUntil;
    private const string BlockTargetKey = "torvitor.combat.block.target";
    private const string BlockUntilKey = "torvitor.combat.block.until.real";
    private const string BlockAtKey = "torvitor.combat.block.at";
    private const string BlockDefenseKey = "torvitor.combat.block.defense";
    private const string BlockReasonKey = "torvitor.combat.block.reason";
    private const string BlockFreshHitKey = "torvitor.combat.block.new-hit";
    /// <summary>
    /// Set once per block when a new hit from the blocked attacker is reported by NotifyNearbyHit;
    /// it lets a blocked target become eligible again for defence.
    /// </summary>
    private bool blockedFreshHit;
    private double nextRejectedCombatLog;

    /// <summary>
    /// groundMeal tracks the currently observed ground-food attempt; the traced fields snapshot
    /// item and wolf positions for the TORVITOR_MEAL log lines.
    /// </summary>
    private readonly GroundMealAttempt groundMeal = new();
    private ItemDrop tracedDrop;
    private Vector3 tracedItemPosition, tracedWolfPosition, tracedHome;
    private string tracedWolf;
    private string tracedItem = "none", groundOutcome = "none", groundReason = "", groundSearch = "unobserved";
    private string lastRejectedReason;
    private double groundSearchAt, nextCandidateReport, groundEventAt;
    private float groundSearchRadius;
    /// <summary>
    /// observedReturnSequence holds the groundMeal.Sequence already linked to a return trace, so
    /// one meal starts at most one ordinary food-return trace.
    /// </summary>
    private int lastRejectedId, groundObserver, observedReturnSequence;
    private FoodReturnTrace foodReturnTrace;
    /// <summary>
    /// True only in the tick in which BeforeUpdate began an ordinary guard return with no target
    /// and no food trip; AfterUpdate reads it to correlate a recent meal with the return.
    /// </summary>
    private bool ordinaryReturnBeganThisTick;

    /// <summary>
    /// Captures the native sense and avoidance settings once, before BeforeUpdate starts
    /// overwriting them.
    /// </summary>
    private void Awake()
    {
        state = GetComponent<WolfState>();
        ai = GetComponent<BaseAI>();
        tameable = GetComponent<Tameable>();
        if (!ai) return;
        movement = new WolfMovement(state, ai);
        hazards = new WolfHazards(state, ai);
        // Seeds a threat position one unit ahead, so a retreat before any threat is seen still has
        // a non-zero direction away from it.
        lastThreatPosition = transform.position + transform.forward;
        originalView = ai.m_viewRange;
        originalHearing = ai.m_hearRange;
        originalAngle = ai.m_viewAngle;
        originalAvoidFire = ai.m_avoidFire;
        originalAvoidWater = ai.m_avoidWater;
        originalAvoidLava = ai.m_avoidLava;
        defaultsCaptured = true;
    }

    /// <summary>
    /// Releases the rescue queue ticket, closes diagnostics and restores native AI settings, so a
    /// disabled brain leaves the AI in its captured state.
    /// </summary>
    private void OnDisable()
    {
        CancelRescueSearch();
        EndLocalFoodDiagnostics("fin de la observación local");
        hazards?.Reset();
        avoidingHazard = false;
        RestoreDefaults();
    }

    /// <summary>
    /// The order matters: the meal trace is closed first so its final outcome is logged before the
    /// return trace and the meal counters are cleared.
    /// </summary>
    private void EndLocalFoodDiagnostics(string reason)
    {
        TraceGroundFoodObservationEnded(reason);
        ClearFoodReturnDiagnostics(reason);
        ResetGroundFoodDiagnostics();
    }

    /// <summary>
    /// Decides each tick whether the wolf is escaping a hazard and, on entry, drops combat and food
    /// goals. Returns true while evading, which makes BeforeUpdate skip everything else and makes
    /// the monster prefix run only the base update.
    /// </summary>
    private bool UpdateHazard()
    {
        bool wasAvoiding = avoidingHazard;
        Vector3 previousDestination = hazardDestination;
        // Evasion is only attempted for a live, owned, ready wolf that is not ridden, riding or on
        // a ship; in those cases the native vehicle or rider logic keeps control.
        var canEvade = Settings.Enabled && Settings.AvoidHazards && state && state.Ready
            && state.IsOwner && state.Character && !state.Character.IsDead()
            && !state.Character.HaveRider() && !state.Character.IsRiding()
            && !state.Character.GetStandingOnShip() && !state.Character.IsAttachedToShip();
        // hazards.Update also writes hazardDestination; the short-circuit leaves the destination
        // untouched when evasion is not allowed.
        avoidingHazard = canEvade && hazards != null && hazards.Update(WolfState.Now, out hazardDestination);
        if (!canEvade) hazards?.Reset();
        // Movement planning restarts when evasion starts or stops, or when the exit point changes
        // or moves by more than half a metre, so stale routes toward the old goal are dropped.
        if (avoidingHazard != wasAvoiding || avoidingHazard && (hazards.DestinationChanged
            || Vector3.Distance(previousDestination, hazardDestination) > 0.5f))
            movement?.Reset();
        if (!avoidingHazard)
        {
            // Leaving a hazard forces an immediate threat scan on the next normal tick instead of
            // waiting out the sense interval.
            if (wasAvoiding) nextSense = 0;
            return false;
        }
        // Entry-only work: the current target and any food item or trough being approached are put
        // under a block, so the wolf does not walk straight back into the hazard after escaping.
        if (!wasAvoiding)
        {
            TraceGroundFoodAbandoned("evasión de peligro");
            if (selected) BlockCombatTarget("hazard", true);
            if (state.AI && FoodTarget(state.AI))
                foodAttempts.Block(FoodTarget(state.AI).GetInstanceID(), WolfState.Now);
            if (state.AI && WolfFeedingTrough.TryGetTarget(state.AI, out var trough, out _))
                foodAttempts.Block(trough.GetInstanceID(), WolfState.Now);
        }
        // Called every evasion tick, not just on entry, so any target picked up by other code
        // during evasion is released again.
        ChangeSelection(null, false, "hazard");
        // A pending guard food trip cannot survive evasion; Interrupt plus Sync also clears the
        // persisted return flag.
        if (hadAuthority && guardFoodTrip.Pending)
        {
            // A hazard abandons the pending food trip.
            guardFoodTrip.Interrupt();
            guardFoodTarget = null;
            SyncGuardFoodTrip();
        }
        // Native creature, static and consume targets are wiped so the base update cannot steer
        // toward them.
        if (state.AI)
        {
            Target(state.AI) = null;
            StaticTarget(state.AI) = null;
            FoodTarget(state.AI) = null;
        }
        // The ZDO is written only when it still names a target, to avoid repeated writes on every
        // evasion tick.
        if (!state.Data.GetZDOID(EngagedTargetKey).IsNone()) state.Data.Set(EngagedTargetKey, ZDOID.None);
        // The wolf stays alerted and extends its awareness window while escaping, so it resumes
        // combat posture after leaving the hazard.
        SetAlerted(ai, true);
        RememberCombatAwareness(WolfAiClock.Now);
        nativeEating = false;
        stuck.Reset(); combatStuck.Reset(); foodAttempts.ResetAttempt();
        // The activity label tells apart an escape with a known exit from one still searching for
        // an exit.
        Activity = hazards.HasDestination ? "Saliendo del peligro" : "Peligro: buscando salida";
        return true;
    }

    /// <summary>
    /// Runs after the base update during evasion and drives the wolf itself toward the next
    /// steering point from WolfHazards.
    /// </summary>
    private void SteerHazard(float dt)
    {
        if (!avoidingHazard || !state || !state.Ready || !state.IsOwner || !ai) return;
        // Attacks and staggers are not interrupted; steering resumes on a later tick.
        if (state.Character.InAttack() || state.Character.IsStaggering()) return;
        movement.SetNativeMovement(false);
        // With no usable exit the wolf stands still rather than wandering inside the hazard.
        if (!hazards.HasDestination || !Finite(hazardDestination)) { ai.StopMoving(); return; }
        if (hazards.TryGetSteeringPoint(out Vector3 point))
        {
            // The flag tells GuardHazardMovement, which runs as a MoveTowards postfix, to apply
            // escape-corridor rules instead of the liquid-edge probe; try/finally clears it even
            // if MoveTowards throws.
            hazardEscapeSteering = true;
            try { ai.MoveTowards((point - transform.position).normalized, true); }
            finally { hazardEscapeSteering = false; }
        }
        else ai.StopMoving();
    }

    private void RestoreDefaults()
    {
        RestoreSimpleGuardMovement();
        // Settings are only written back when Awake captured them and BeforeUpdate has changed
        // them since the last restore.
        if (!ai || !defaultsCaptured || !changedDefaults) return;
        ai.m_viewRange = originalView;
        ai.m_hearRange = originalHearing;
        ai.m_viewAngle = originalAngle;
        ai.m_avoidFire = originalAvoidFire;
        ai.m_avoidWater = originalAvoidWater;
        ai.m_avoidLava = originalAvoidLava;
        changedDefaults = false;
    }

    /// <summary>
    /// Gate for all brain behaviour, called many times per tick. It also performs the ownership
    /// transitions: teardown when the gate closes after having been open, and rehydration from the
    /// ZDO when it opens.
    /// </summary>
    private bool Active()
    {
        if (!state) state = GetComponent<WolfState>();
        // Requires the mod to be enabled and a ready, owned, adult, living wolf; cubs and
        // non-owned copies are left to native AI.
        if (!(Settings.Enabled && state && state.Ready && state.IsOwner && !state.IsCub && state.Character && !state.Character.IsDead()))
        {
            ResetSimpleGuardRecovery();
            CancelRescueSearch();
            UpdateGuardWaterExit(WolfState.Now, false, false);
            // Teardown only runs once per loss of authority, because hadAuthority is cleared right
            // after.
            if (hadAuthority) EndLocalFoodDiagnostics("fin de la simulación local del lobo");
            if (hadAuthority)
            {
                stuck.Reset(); combatStuck.Reset(); foodAttempts.ResetAttempt(); movement.Reset();
                selected = null; localDefense = false; returning = retreating = false;
                guardFoodTrip.Reset(); guardFoodTarget = null;
            }
            hadAuthority = false;
            RestoreDefaults();
            return false;
        }
        // First tick with authority: persisted decisions are read back so control continues where
        // the previous owner stopped.
        if (!hadAuthority)
        {
            // Hazard retry windows and probe caches are per-owner memory and start empty.
            hazardRetries.Clear();
            safeTarget = null; lastUnsafeTarget = ZDOID.None; hazardProbeUntil = hazardBlockedUntil = 0;
            escortSupportKnown = false;
            WolfAiTimers.PrepareOwner(state.Data);
            ownerOrOrderSince = WolfAiClock.Now; nextSense = 0; movement.Reset();
            lastOrder = state.LastOrderAt;
            returning = state.Data.GetBool(ReturningKey);
            retreating = state.Data.GetBool(RetreatKey);
            // Stored values are WolfAiClock milliseconds; dividing by 1000 gives seconds
            // comparable with WolfAiClock.Now.
            returnCooldownUntil = state.Data.GetLong(ReturnCooldownKey) / 1000d;
            rescueAfter = state.Data.GetLong(RescueCooldownKey) / 1000d;
            RestoreRecoveryBackoff();
            RestoreSimpleGuardRecovery();
            rescueStatus = "owner-grace"; rescueLastFailure = "none"; rescueLastAttemptAt = 0;
            // The engaged target is resolved by ZDOID; an id that no longer resolves, or resolves
            // to a dead character, triggers the handoff logic in BeforeUpdate.
            var engaged = ZNetScene.instance ? ZNetScene.instance.FindInstance(state.Data.GetZDOID(EngagedTargetKey)) : null;
            selected = engaged ? engaged.GetComponent<Character>() : null;
            pendingCombatHandoff = !state.Data.GetZDOID(EngagedTargetKey).IsNone()
                && (!selected || selected.IsDead());
            RestoreCombatAwareness();
            // Local defence is restored only together with a live resolved target, never on its
            // own.
            localDefense = selected && state.Data.GetBool(LocalDefenseKey);
            RestoreCombatBlock();
            // A food-trip return carries over only for stationed modes; the trip itself is
            // restored without its item, so guardFoodTarget starts null.
            guardFoodTrip.Restore(WolfPolicy.IsStationed(state.Mode)
                && state.Data.GetBool(GuardFoodReturnKey));
            if (guardFoodTrip.Pending)
                RestoreFoodReturnDiagnostics();
            guardFoodTarget = null;
            // With a trip pending, the native consume target is cleared so the new owner does not
            // resume eating the previous item.
            if (guardFoodTrip.Pending && state.AI) FoodTarget(state.AI) = null;
            stuck.Reset(); combatStuck.Reset(); foodAttempts.ResetAttempt();
            hadAuthority = true;
        }
        return true;
    }

    /// <summary>
    /// Main decision pass before the native MonsterAI tick: handles hazard and authority gates,
    /// reacts to new orders, updates leader and anchor, decides return and retreat, scans threats
    /// and sets the activity label.
    /// </summary>
    private void BeforeUpdate(float dt)
    {
        // Cleared first so it reflects only this tick, even when the method returns early.
        ordinaryReturnBeganThisTick = false;
        // Hazard evasion takes precedence over authority checks and every other decision.
        if (UpdateHazard()) return;
        if (!Active()) return;
        // Per-tick flags that native patches set during the coming native tick and that
        // AfterUpdate reads.
        nativeHazardAvoiding = false;
        nativeEating = false;
        foodRejectedThisTick = false;
        foodWaterTravel = false;
        double now = WolfAiClock.Now;
        double elapsed = WolfState.Now;
        // If the WolfState clock went backwards, rescue searches, water-exit timing and movement
        // plans based on the old clock are discarded.
        if (elapsed < lastSample)
        {
            CancelRescueSearch();
            UpdateGuardWaterExit(elapsed, false, false);
            movement.Reset();
        }
        lastSample = elapsed;
        // Senses and avoidance are overwritten every tick; for example a DetectionRadius of 30
        // gives both view and hearing 30 metres with a full 360-degree view. changedDefaults lets
        // RestoreDefaults undo this later.
        ai.m_viewRange = Settings.DetectionRadius;
        ai.m_hearRange = Settings.DetectionRadius;
        ai.m_viewAngle = 360;
        ai.m_avoidFire = true;
        ai.m_avoidWater = true;
        ai.m_avoidLava = true;
        changedDefaults = true;

        // A new order resets targeting, food, returns, recovery backoff and combat blocks, and
        // starts the rescue grace period from now.
        if (lastOrder != state.LastOrderAt)
        {
            ResetSimpleGuardRecovery();
            CancelRescueSearch();
            UpdateGuardWaterExit(elapsed, false, false);
            lastOrder = state.LastOrderAt;
            ownerOrOrderSince = now;
            // false resets the backoff fully, so rescueAfter becomes now and a stuck wolf may be
            // rescued as soon as the grace period allows.
            ResetRecoveryBackoff(now, false);
            nextSense = 0;
            rescueLastFailure = "none"; rescueLastAttemptAt = 0;
            movement.Reset();
            ChangeSelection(null, false, "new-order");
            pendingCombatHandoff = false;
            TraceGroundFoodAbandoned("nueva orden");
            MarkGroundMealReturnObserved();
            if (state.AI) FoodTarget(state.AI) = null;
            WolfFeedingTrough.ClearTarget(state.AI);
            ResetGuardFoodTrip();
            returning = false;
            returnCooldownUntil = 0;
            state.Data.Set(ReturnCooldownKey, 0L);
            stuck.Reset();
            combatStuck.Reset();
            foodAttempts.ResetAttempt();
            ClearCombatBlock();
        }

        // Keeps native patrol settings in line with the current mode before leader and anchor are
        // computed.
        SyncSimpleGuardMovement();
        // The leader is found by player id each tick; a dead or absent commander gives null, which
        // makes non-stationed wolves head home.
        leader = FindLeader(state.CommanderId);
        bool stationed = WolfPolicy.IsStationed(state.Mode);
        // Only escort ticks with a live leader report a supporting mount; stationed ticks pass
        // escort=false so the mount memory is forgotten.
        RefreshEscortSupport(!stationed && leader ? WolfEscortAnchor.SupportingMount(leader) : null,
            !stationed && leader);
        // Anchor is the home for stationed modes or when the leader is missing, otherwise the
        // escort anchor computed around the leader.
        anchor = stationed || !leader ? state.Home : WolfEscortAnchor.Position(leader);
        if (state.AI) state.AI.SetFollowTarget(!stationed && leader ? leader.gameObject : null);
        // Retreat uses two thresholds: UpdateRetreat receives the current flag and both FleeHealth
        // and RecoverHealth, and cubs never retreat.
        retreating = Settings.RetreatEnabled && !state.IsCub && WolfPolicy.UpdateRetreat(retreating,
            state.Character.GetHealthPercentage(), Settings.FleeHealth, Settings.RecoverHealth);

        // A target that ended, or an engaged ZDO target that no longer resolves, is replaced in
        // the same tick by a fresh scan before any return decision, so the wolf can switch to the
        // next threat instead of heading home.
        if (pendingCombatHandoff || (!state.Data.GetZDOID(EngagedTargetKey).IsNone()
            && (!selected || selected.IsDead())))
        {
            ChangeSelection(null, false, "target-ended"); pendingCombatHandoff = false;
            UpdateContext(now);
            ScanThreats(now, state.Mode == WolfMode.Escort && leader ? ResolveAttackMark(now) : null);
            TraceCombat("handoff", selected, selected ? "next-threat-before-return" : "no-replacement");
        }

        // Horizontal distance only; height differences are handled separately through ElevationGap
        // and the 2-metre checks.
        float distanceFromWolfAnchor = HorizontalDistance(transform.position, anchor);
        bool wasReturning = returning;
        bool hasEngagedTarget = selected && !selected.IsDead();
        // A manual attack mark is honoured only in escort mode with a leader, and only on ticks
        // when a scan is due.
        Character manual = state.Mode == WolfMode.Escort && leader && now >= nextSense
            ? ResolveAttackMark(now) : null;
        // Run before the return decision so a trip that now requires a return can set returning
        // first.
        ObserveGuardFoodTrip(hasEngagedTarget);
        // True when the wolf still holds a reachable meal; such a meal suppresses elevation and
        // water returns below.
        bool retainsMeal = HasRetainedMealForTravel();
        if (stationed)
        {
            // While a food excursion is approaching its item, the ordinary
            // guard-area return is not reevaluated.
            bool foodTripMayExtendGuardArea = guardFoodTrip.Approaching && !hasEngagedTarget;
            // Otherwise the policy decides using the wolf's distance from home and, when engaged,
            // the target's distance from home, against GuardRadius and GuardChaseRadius.
            if (!foodTripMayExtendGuardArea)
            returning = WolfPolicy.UpdateGuardReturn(returning, distanceFromWolfAnchor, hasEngagedTarget,
                hasEngagedTarget ? HorizontalDistance(selected.transform.position, state.Home) : 0f,
                Settings.GuardRadius, Settings.GuardChaseRadius, 3f);
            // An ongoing return is kept while the wolf is still two or more metres above or below
            // the anchor, even if the policy considered it arrived.
            if (wasReturning && Mathf.Abs(transform.position.y - anchor.y) >= 2)
                returning = true;
            // Without a valid patrol and with nothing else to do, a height gap of at least
            // ElevationGap from home starts a return.
            if (!UseSimpleGuard && !hasEngagedTarget && !foodTripMayExtendGuardArea
                && !retainsMeal && !movement.HasValidGuardPatrol
                && Mathf.Abs(transform.position.y - anchor.y) >= Settings.ElevationGap)
                returning = true;
            // Water exit is eligible only when the home point sits above the water surface (the
            // liquid level is more than 5 cm below it); being in water then starts the exit and
            // forces a return.
            UpdateGuardWaterExit(elapsed, !UseSimpleGuard && !hasEngagedTarget && !foodTripMayExtendGuardArea
                    && !retainsMeal
                    && Floating.GetLiquidLevel(anchor, 1, LiquidType.Water) < anchor.y - 0.05f,
                state.Character.InWater());
            if (guardWaterExit) returning = true;
        }
        else
        {
            UpdateGuardWaterExit(elapsed, false, false);
            // The boundary check uses the engaged target when there is one and otherwise the
            // manual mark.
            Character chaseSubject = leader && hasEngagedTarget ? selected : manual;
            var boundary = WolfPolicy.CheckEscortBoundary(Point(transform.position), Point(anchor),
                chaseSubject ? Point(chaseSubject.transform.position) : null,
                Settings.EscortLeashRadius, Settings.ElevationGap, EscortTargetRadius(chaseSubject));
            // A wolf outside the boundary that holds a meal and is still horizontally inside the
            // leash radius is allowed to finish eating instead of being recalled.
            bool foodReturnInsideLeash = boundary == EscortBoundary.WolfFar && retainsMeal
                && HorizontalDistance(transform.position, anchor) <= Settings.EscortLeashRadius;
            if (boundary != EscortBoundary.Stay && !foodReturnInsideLeash) returning = true;
            // When the prey is too far from the leader the chase ends for good: the target is
            // dropped and any manual attack order is cleared.
            if (boundary is EscortBoundary.TargetFar or EscortBoundary.WolfFarAndTargetFar)
            {
                TraceChaseBoundary(chaseSubject, boundary.ToString());
                ChangeSelection(null, false, boundary.ToString()); manual = null;
                if (!state.ManualTarget.IsNone()) state.ClearManualOrder();
            }
            // An escort return ends inside the arrival radius and with less than 2 metres of
            // height difference.
            if (returning && Vector3.Distance(transform.position, anchor) <= movement.EscortArrivalRadius(elapsed)
                && Mathf.Abs(transform.position.y - anchor.y) < 2) returning = false;
        }

        // Transition handling runs once per change of returning, not every tick.
        if (returning != wasReturning)
        {
            // Only a guard return that starts without combat and without a food trip counts as
            // ordinary for food-return diagnostics.
            ordinaryReturnBeganThisTick = returning && stationed && !hasEngagedTarget
                && !guardFoodTrip.Pending;
            if (!returning && foodReturnTrace?.Ordinary == true)
                FinishFoodReturnDiagnostics("arrived", "llegada al hogar en regreso ordinario");
            movement.Reset();
            // Finishing a guard return starts a pause before the next automatic return; for
            // example now=100 and ReturnCooldownSeconds=5 store 105000 in the ZDO.
            if (wasReturning && stationed)
            {
                returnCooldownUntil = now + Settings.ReturnCooldownSeconds;
                state.Data.Set(ReturnCooldownKey, (long)(returnCooldownUntil * 1000));
            }
            TraceCombat("return", selected, returning ? "return-started" : "arrived");
        }
        if (selected) lastThreatPosition = selected.transform.position;
        // Flags are written only when they differ from the ZDO, so unchanged ticks cause no
        // network writes.
        if (state.Data.GetBool(ReturningKey) != returning) state.Data.Set(ReturningKey, returning);
        if (state.Data.GetBool(RetreatKey) != retreating) state.Data.Set(RetreatKey, retreating);
        // A regroup order turns into escort once the wolf is inside the arrival radius and within
        // 2 metres of the anchor height.
        if (state.Mode == WolfMode.Regroup && leader && Vector3.Distance(transform.position, anchor) <= movement.EscortArrivalRadius(elapsed) && Mathf.Abs(transform.position.y - anchor.y) < 2) state.Mode = WolfMode.Escort;
        UpdateContext(now);
        // The threat scan is throttled by nextSense; ScanThreats sets the next time.
        if (now >= nextSense) ScanThreats(now, manual);
        ValidateSelection();
        // Water avoidance is off while fighting, returning, retreating or keeping a meal. An
        // escort turns it on only when out of water, not regrouping, with a leader moving at most
        // 0.5 m/s (squared speed 0.25) and within arrival plus wander radius of the anchor;
        // stationed wolves keep it on otherwise.
        ai.m_avoidWater = !(selected && !retreating && (!returning || localDefense)) &&
            !returning && !retreating &&
            !retainsMeal && (!stationed && leader
                ? !state.Character.InWater() && state.Mode != WolfMode.Regroup
                    && leader.GetVelocity().sqrMagnitude <= 0.25f
                    && HorizontalDistance(transform.position, anchor)
                        <= movement.EscortArrivalRadius(elapsed) + Settings.EscortWanderRadius
                : true);
        // Keeps the engaged key in line with selected, so a new owner can restore the target.
        ZDOID desiredEngaged = selected ? selected.GetZDOID() : ZDOID.None;
        if (state.Data.GetZDOID(EngagedTargetKey) != desiredEngaged)
            state.Data.Set(EngagedTargetKey, desiredEngaged);
        // While fighting, movement is left to the native combat AI rather than to custom steering.
        if (selected && !retreating && (!returning || localDefense))
            movement.SetNativeMovement(true);
        // The label follows priority: retreat, regroup, close defence, return, defending, then the
        // idle mode label.
        if (retreating) { Activity = "Retirada por heridas"; return; }
        if (state.Mode == WolfMode.Regroup) { Activity = "Reagrupando"; return; }
        if (selected && localDefense) { Activity = "Defensa cercana"; return; }
        if (returning) { Activity = guardFoodTrip.Pending ? "Regresando tras buscar comida" : "Regresando"; return; }
        if (selected) { Activity = "Defendiendo"; return; }
        Activity = stationed ? "Guardia" : leader ? "Escolta" : "Esperando al dueño";
    }

    /// <summary>
    /// Copies per-tick facts into the shared CombatContext that WolfPolicy evaluates; it must run
    /// before any eligibility check in the same tick.
    /// </summary>
    private void UpdateContext(double now)
    {
        context.Mode = state.Mode;
        context.Now = now;
        context.SuppressUntil = state.NoAggroUntil;
        // An escort without a leader counts as returning home, so policy treats it like a wolf
        // heading back.
        context.IsReturningHome = returning || (!WolfPolicy.IsStationed(state.Mode) && !leader);
        context.IsRetreating = retreating;
        context.IgnoreWildlife = Settings.IgnoreWildlife;
        context.HuntDeer = Settings.HuntDeer;
        context.GuardRadius = Settings.GuardRadius;
        context.GuardChaseRadius = Settings.GuardChaseRadius;
        context.ReturnCooldownUntil = returnCooldownUntil;
        context.FollowLeashRadius = Settings.ChaseRadius;
        context.ManualAttackRadius = Settings.AttackCommandRange;
        context.DetectionRadius = Settings.DetectionRadius;
        context.AssistRadius = Settings.AssistRadius;
        // Distance from home is horizontal while distance from the leader anchor is full 3D;
        // policy checks compare them with different radii.
        context.WolfDistanceFromAnchor = HorizontalDistance(transform.position, state.Home);
        context.WolfDistanceFromLeader = Vector3.Distance(transform.position, anchor);
    }

    /// <summary>
    /// Returns the marked target only while the order window is open and the target is a live,
    /// untamed non-player; otherwise null.
    /// </summary>
    private Character ResolveAttackMark(double now)
    {
        if (now >= state.ManualUntil || !ZNetScene.instance) return null;
        var marked = ZNetScene.instance.FindInstance(state.ManualTarget);
        var target = marked ? marked.GetComponent<Character>() : null;
        return target && !target.IsDead() && !target.IsTamed() && !target.IsPlayer() ? target : null;
    }

    /// <summary>
    /// Chooses the combat target for this scan: retreat, regroup, suppression and a missing leader
    /// all release the target, then a valid manual mark wins, and otherwise all nearby characters
    /// are filtered and WolfPolicy picks one.
    /// </summary>
    private void SelectTarget(double now, Character manual)
    {
        // During retreat the target is released, but the alarm attacker's position is still
        // tracked so ChooseDestination can flee away from it.
        if (retreating)
        {
            ChangeSelection(null, false, "low-health-retreat");
            var retainedThreat = ZNetScene.instance ? ZNetScene.instance.FindInstance(state.Data.GetZDOID(AlertTargetKey)) : null;
            if (retainedThreat) lastThreatPosition = retainedThreat.transform.position;
            return;
        }
        // No targeting while regrouping, during an order-suppression window, or when an escort has
        // lost its leader; the reason string records which of these applied.
        if (state.Mode == WolfMode.Regroup || now < state.NoAggroUntil
            || (!WolfPolicy.IsStationed(state.Mode) && !leader))
        {
            ChangeSelection(null, false, state.Mode == WolfMode.Regroup ? "regroup-order"
                : !leader && !WolfPolicy.IsStationed(state.Mode) ? "leader-unavailable" : "order-suppression");
            return;
        }
        // Alarm masks must be gathered first because the facts built below read them.
        GatherAggressors(now);
        if (manual)
        {
            // The manual mark is treated as detected, non-wildlife and current, so only range and
            // safety limits can refuse it.
            var manualFacts = BuildFacts(manual, true);
            manualFacts.IsWildlife = false;
            manualFacts.IsCurrentTarget = true;
            manualFacts.IsDetected = true;
            if (Eligible(manual, manualFacts, out _))
            {
                SelectSafeTarget(manual, WolfPolicy.RequiresLocalDefense(context, manualFacts), "manual-order");
                return;
            }
        }
        // The two lists run in parallel: SelectThreat returns an index into candidateFacts, which
        // selects the same index in candidates.
        candidates.Clear(); candidateFacts.Clear();
        string manualReason = null;
        // One scan radius serves both roles; for example detection 30 and assist 40 scan 40
        // metres.
        float radius = Mathf.Max(Settings.DetectionRadius, Settings.AssistRadius);
        Vector3 origin = transform.position;
        var all = Character.GetAllCharacters();
        for (int i = 0; i < all.Count; i++)
        {
            var candidate = all[i];
            if (!candidate || candidate == state.Character || candidate.IsPlayer() || candidate.IsTamed() || candidate.IsDead()) continue;
            // The current target is always evaluated regardless of distance, so its rejection
            // reason is recorded.
            if (candidate != selected && (candidate.transform.position - origin).sqrMagnitude > radius * radius) continue;
            string prefab = Utils.GetPrefabName(candidate.gameObject);
            // When deer hunting is off, deer and hares are skipped without building facts unless
            // they are the current or manual target, an aggressor, or the target under an active
            // navigation block.
            if (!context.HuntDeer && (prefab == "Deer" || prefab == "Hare")
                && candidate != selected && candidate != manual
                && (candidate.GetZDOID() != blockedTarget || WolfAiClock.Now >= blockedTargetUntil)
                && !aggressors.ContainsKey(candidate.GetZDOID())) continue;
            var facts = FactsForPrefab(candidate, false, prefab);
            // Defensive threats close enough refresh combat awareness even when they are not
            // eligible.
            ObserveCombatThreat(now, facts);
            if (!Eligible(candidate, facts, out string terrainBlock))
            {
                // If the current target fails, its reason is kept for the release message when
                // nothing else is selected.
                if (candidate == selected) manualReason = terrainBlock ?? RejectionReason(candidate, facts);
                // Only rejections involving a defensive threat or a navigation block are traced,
                // to keep the log focused.
                if (WolfPolicy.HasDefensiveThreat(facts) || facts.NavigationBlocked)
                    TraceRejectedThreat(candidate, facts, terrainBlock);
                continue;
            }
            candidates.Add(candidate); candidateFacts.Add(facts);
        }
        // A negative index means no candidate qualified.
        int selectedIndex = WolfPolicy.SelectThreat(context, candidateFacts);
        if (selectedIndex >= 0)
        {
            // The reason says why the target was taken: a local-defence target is labelled as an
            // active threat to someone protected or as an aggressor, otherwise as an ordinary
            // threat.
            SelectSafeTarget(candidates[selectedIndex],
                WolfPolicy.RequiresLocalDefense(context, candidateFacts[selectedIndex]),
                WolfPolicy.RequiresLocalDefense(context, candidateFacts[selectedIndex])
                    ? candidateFacts[selectedIndex].ThreateningProtected
                        ? "nearby-active-threat" : "nearby-aggressor" : "threat-selected");
            return;
        }
        // When nothing is chosen, the release reason prefers the recorded rejection of the current
        // target.
        ChangeSelection(null, false, manualReason ?? (selected
            ? RejectionReason(selected, BuildFacts(selected, false)) : "no-eligible-target"));
    }

    /// <summary>
    /// Rebuilds the attacker map from alarm keys on this wolf, the leader, other living players
    /// within AssistRadius and other ready wolves within AssistRadius.
    /// </summary>
    private void GatherAggressors(double now)
    {
        aggressors.Clear(); aggressionTimes.Clear();
        Vector3 origin = transform.position;
        float radiusSquared = Settings.AssistRadius * Settings.AssistRadius;
        // Masks: 2 for this wolf, 4 for the leader and 1 for nearby players and wolves;
        // FactsForPrefab maps them to AttackedSelf, AttackedOwner and AttackedPack.
        ReadAlarm(state.View, 2, now);
        if (leader) ReadAlarm(leader.GetComponent<ZNetView>(), 4, now);
        var players = Player.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            // The leader was already read with mask 4 and is skipped here so it does not also
            // count as pack.
            if (!player || player == leader || player.IsDead()) continue;
            if ((origin - player.transform.position).sqrMagnitude > radiusSquared) continue;
            ReadAlarm(player.GetComponent<ZNetView>(), 1, now);
        }
        var wolves = WolfState.All;
        for (int i = 0; i < wolves.Count; i++)
        {
            var wolf = wolves[i];
            if (!wolf || wolf == state || (origin - wolf.transform.position).sqrMagnitude > radiusSquared || !wolf.Ready) continue;
            ReadAlarm(wolf.View, 1, now);
        }
    }

    private void ReadAlarm(ZNetView view, int mask, double now)
    {
        // Accepts an alarm only when its deadline is still ahead and no further than AlertSeconds
        // plus 5 seconds away. For example now=100 and AlertSeconds=10 accept until values from
        // just over 100000 up to 115000; stale or far-future values are ignored.
        if (!view || !view.IsValid()) return;
        var zdo = view.GetZDO();
        long until = zdo.GetLong("torvitor.alert.until.real", 0);
        if (until <= now * 1000 || until > (now + Settings.AlertSeconds + 5) * 1000) return;
        var uid = zdo.GetZDOID(AlertTargetKey);
        if (uid.IsNone()) return;
        // Masks from several sources combine with OR, so an attacker that hit both the wolf and
        // the leader carries 6.
        aggressors.TryGetValue(uid, out int existing);
        aggressors[uid] = existing | mask;
        // Notification times are in WolfState seconds; future values are ignored and the latest
        // accepted time per attacker is kept.
        double notifiedAt = zdo.GetLong(AlertAtKey) / 1000d;
        if (notifiedAt > 0 && notifiedAt <= WolfState.Now
            && (!aggressionTimes.TryGetValue(uid, out double priorAt) || notifiedAt > priorAt))
            aggressionTimes[uid] = notifiedAt;
    }

    private ThreatCandidate BuildFacts(Character target, bool manual)
    {
        return FactsForPrefab(target, manual, Utils.GetPrefabName(target.gameObject));
    }

    /// <summary>
    /// Builds the ThreatCandidate record that WolfPolicy evaluates: alarm masks, block state,
    /// hostility, wildlife status and three distances (wolf, home horizontally, anchor).
    /// </summary>
    private ThreatCandidate FactsForPrefab(Character target, bool manual, string prefab)
    {
        aggressors.TryGetValue(target.GetZDOID(), out int attackMask);
        aggressionTimes.TryGetValue(target.GetZDOID(), out double notifiedAt);
        // The target counts as navigation-blocked only while the block deadline on WolfAiClock has
        // not passed.
        bool navigationBlocked = target.GetZDOID() == blockedTarget
            && WolfAiClock.Now < blockedTargetUntil;
        BaseAI targetAi = target.GetBaseAI();
        bool wildlife = targetAi is AnimalAI;
        // Wildlife is anything driven by AnimalAI plus a fixed list of prefabs, even when those
        // run other AI.
        wildlife |= prefab is "Deer" or "Hare" or "Hen" or "Chicken";
        // NewAggressionAfterBlock needs a defence-allowing block and either a fresh hit or an
        // alarm notified after the block began; manual evaluation treats the target as detected
        // without a sense check.
        return new ThreatCandidate { IsAlive = !target.IsDead(), IsTamed = target.IsTamed(),
            IsHostile = BaseAI.IsEnemy(state.Character, target), IsWildlife = wildlife,
            IsDeer = prefab == "Deer", IsHare = prefab == "Hare", IsCurrentTarget = target == selected,
            IsManualTarget = IsActiveAttackMark(target),
            IsLocalDefenseTarget = localDefense && target == selected,
            NavigationBlocked = navigationBlocked,
            NewAggressionAfterBlock = blockedAllowsDefense && (blockedFreshHit || notifiedAt > blockedTargetAt),
            IsDetected = manual ? true : ai.CanSenseTarget(target), AttackedSelf = (attackMask & 2) != 0,
            AttackedPack = (attackMask & 1) != 0, AttackedOwner = (attackMask & 4) != 0, ThreateningProtected = !wildlife && ThreatensProtected(targetAi),
            DistanceFromWolf = Vector3.Distance(transform.position, target.transform.position),
            DistanceFromAnchor = HorizontalDistance(state.Home, target.transform.position),
            DistanceFromLeader = Vector3.Distance(anchor, target.transform.position) };
    }

    private void SelectSafeTarget(Character target, bool defense, string reason)
    {
        // With hazard avoidance on, the chosen target's position is cached for the rest of the
        // frame so the next Eligible call skips the hazard test.
        if (Settings.AvoidHazards) RememberSafeTarget(target, target.transform.position);
        ChangeSelection(target, defense, reason);
    }

    private void RememberSafeTarget(Character target, Vector3 position)
    {
        safeTarget = target;
        safeTargetPosition = position;
        safeTargetFrame = Time.frameCount;
    }

    /// <summary>
    /// Eligibility runs policy checks first, then hazard checks on the target position, unless the
    /// same target at the same position already passed in this frame.
    /// </summary>
    private bool Eligible(Character target, ThreatCandidate facts, out string terrainReason)
    {
        terrainReason = null;
        // Players, tamed creatures and targets marked m_aiSkipTarget are never eligible, whatever
        // the policy says.
        if (!target || target.IsPlayer() || target.IsTamed() || target.m_aiSkipTarget
            || !WolfPolicy.CanEngage(context, facts)) return false;
        if (!Settings.AvoidHazards) return true;
        Vector3 position = target.transform.position;
        if (safeTargetFrame == Time.frameCount && safeTarget == target
            && safeTargetPosition.Equals(position)) return true;
        double now = WolfAiClock.Now;
        var uid = target.GetZDOID();
        // A target in its retry window is refused unless it is within native reach, computed from
        // distance, its radius and the current weapon's AI attack range (0 without a weapon).
        bool retrying = hazardRetries.Remaining(uid, now) > 0;
        if (retrying && !HazardTargetRetries<ZDOID>.WithinNativeReach(facts.DistanceFromWolf,
            target.GetRadius(), (state.Character as Humanoid)?.GetCurrentWeapon()?.m_shared.m_aiAttackRange ?? 0f))
        {
            terrainReason = "hazard-retry";
            return false;
        }
        // A target standing on dangerous ground opens a retry window and is refused; if it is the
        // current target, combat awareness stays active.
        if (WolfHazards.IsDangerous(position, state.Character.GetRadius()))
        {
            if (safeTarget == target) safeTarget = null;
            hazardRetries.Reject(uid, now); lastUnsafeTarget = uid;
            if (target == selected) RememberCombatAwareness(now);
            terrainReason = "dangerous-target-position";
            return false;
        }
        // A safe position ends any retry window early.
        if (retrying) hazardRetries.Clear(uid);
        if (target == selected) RememberSafeTarget(target, position);
        return true;
    }

    private void ValidateSelection()
    {
        // Called before the native target is applied, so a target that became invalid is dropped
        // before the native AI acts on it.
        if (!selected) return;
        var facts = BuildFacts(selected, true);
        // An active manual mark is never treated as wildlife, matching how SelectTarget evaluates
        // the mark.
        if (WolfAiClock.Now < state.ManualUntil && selected.GetZDOID() == state.ManualTarget)
            facts.IsWildlife = false;
        // Cubs never keep a target.
        if (!Eligible(selected, facts, out string terrainBlock) || state.IsCub)
        {
            ChangeSelection(null, false, terrainBlock
                ?? (!state.IsCub ? RejectionReason(selected, facts) : "cub")); return;
        }
        // A target that now needs local defence upgrades the selection instead of being replaced.
        if (WolfPolicy.RequiresLocalDefense(context, facts) && !localDefense)
            ChangeSelection(selected, true, "nearby-aggressor");
    }

    /// <summary>
    /// Picks where the wolf should walk when not fighting, in priority: a stationed return goes
    /// home, retreat, escort return or regroup, an orphaned escort goes home, escort follow, and
    /// otherwise guard patrol.
    /// </summary>
    private Vector3 ChooseDestination(double now, bool stationed)
    {
        using var perf = WolfPerf.Measure();
        if (returning && stationed) return anchor;
        if (retreating)
        {
            // Retreat moves away from the last threat as seen from the anchor, in the horizontal
            // plane; when the threat sits on the anchor the wolf backs away from its facing.
            var away = anchor - lastThreatPosition; away.y = 0;
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            // Example: GuardRadius 10 gives a guard retreat point 6.5 metres from home;
            // EscortLeashRadius 20 gives min(7, 8) = 7 metres from the escort anchor.
            float distance = stationed ? Mathf.Max(1, Settings.GuardRadius * 0.65f)
                : Mathf.Min(7, Settings.EscortLeashRadius * 0.4f);
            return anchor + away.normalized * distance;
        }
        if (!stationed && leader && (returning || state.Mode == WolfMode.Regroup))
            return movement.EscortDestination(now, leader, true);
        if (returning || (!leader && !stationed)) return anchor;
        if (!stationed) return movement.EscortDestination(now, leader, false);
        // HoldPosition asks for a guard point without patrol wandering.
        var guard = movement.GuardDestination(now, anchor, state.Mode == WolfMode.HoldPosition);
        // The patrol activity label reflects whether a route exists, a search is deferred, the
        // wolf is pausing, or on an excursion.
        if (state.Mode != WolfMode.HoldPosition && Settings.PatrolRadius > 0)
            Activity = movement.NoPatrolRoute ? "Buscando ruta de paseo"
                : movement.PatrolSearchDeferred ? "Esperando búsqueda de paseo"
                : movement.Paused ? "Vigilando" : movement.Excursion ? "Explorando la zona" : "Paseando";
        return guard;
    }

    private void ApplyTarget(ref bool canHear, ref bool canSee)
    {
        // Runs as a postfix of MonsterAI.UpdateTarget and overwrites the native target with the
        // brain's selection, so the native AI only ever fights what the brain chose.
        if (!Active() || !state.AI) return;
        var monster = state.AI;
        ValidateSelection();
        // The static target is always cleared; the brain only deals with creatures.
        Target(monster) = selected;
        StaticTarget(monster) = null;
        if (selected)
        {
            // Refreshing last-known position and sense time keeps the native AI from giving up on
            // the target.
            LastKnownPosition(monster) = selected.transform.position;
            BeenAtPosition(monster) = false;
            SinceSensed(monster) = 0;
            canSee = ai.CanSeeTarget(selected);
            var selectedId = selected.GetZDOID();
            // The target counts as heard when actually heard, when it is an alarm aggressor, or
            // while it is the active manual mark.
            canHear = ai.CanHearTarget(selected) || aggressors.ContainsKey(selectedId)
                || (WolfAiClock.Now < state.ManualUntil && state.ManualTarget == selectedId);
            // Without a target, alertness follows the combat-awareness window instead of being
            // dropped right away.
            SetAlerted(ai, true);
            RememberCombatAwareness(WolfAiClock.Now);
        }
        else { canSee = false; canHear = false; SetAlerted(ai, CombatAwarenessActive(WolfAiClock.Now)); }
    }

    private void AfterUpdate(float dt)
    {
        AfterUpdateMovement(dt);
        // A meal may be linked to a return even when no ordinary return began, if combat, retreat
        // or hazards interrupt after a meal whose sequence was not observed yet.
        bool observeUnassignedMeal = (foodReturnTrace?.Ordinary == true
            || groundMeal.Sequence != observedReturnSequence)
            && (selected || retreating || avoidingHazard || nativeHazardAvoiding);
        // Ordinary-return correlation runs only on the owning client when a return just began, or
        // when an interrupt must mark the meal as handled.
        if (hadAuthority && ordinaryReturnBeganThisTick || observeUnassignedMeal)
            ObserveOrdinaryFoodReturn();
        // Speed sampling continues for as long as a return trace exists.
        if (foodReturnTrace != null) ObserveFoodReturnDrive(dt);
    }

    private void AfterUpdateMovement(float dt)
    {
        // The drive label records which branch moved the wolf this tick, for diagnostics and for
        // ObserveFoodReturnDrive.
        lastDrive = "native";
        // During hazard evasion only escape steering runs, and rescue tracking is suspended so
        // time spent escaping is not counted as being stuck.
        if (avoidingHazard)
        {
            ResetSimpleGuardRecovery();
            CancelRescueSearch();
            lastDrive = "hazard";
            // stuck is reset without resetting combatStuck, because the target was already
            // released in UpdateHazard.
            stuck.Reset(); SteerHazard(dt); return;
        }
        if (!Active()) return;
        // The trip is observed again after the native tick, which may have dropped or changed the
        // food target.
        ObserveGuardFoodTrip(selected && !selected.IsDead());
        // When the native AI avoided fire or the wolf stands in lava, native movement is left in
        // charge and stuck timers restart.
        if (nativeHazardAvoiding || state.Character.InLava())
        {
            ResetSimpleGuardRecovery();
            CancelRescueSearch();
            movement.SetNativeMovement(true); stuck.Reset(); combatStuck.Reset();
            Activity = "Evitando peligro";
            return;
        }
        // No custom steering during attacks and staggers; all stuck and food-attempt timers
        // restart so they do not count this time.
        if (state.Character.InAttack() || state.Character.IsStaggering())
        {
            ResetSimpleGuardRecovery();
            CancelRescueSearch();
            stuck.Reset(); combatStuck.Reset(); foodAttempts.ResetAttempt();
            return;
        }
        // Pursuit branch: while fighting, native movement chases; this only checks for lack of
        // progress toward the target and may swim toward it.
        if (selected && !retreating && (!returning || localDefense) && state.Mode != WolfMode.Regroup)
        {
            CancelRescueSearch();
            ResetRecoveryBackoff(WolfAiClock.Now, true);
            ResetSimpleGuardRecovery();
            foodAttempts.ResetAttempt();
            // The progress check stops once the wolf is near the target; for example radii 0.5 and
            // 0.8 give 2.3, raised to the 3-metre minimum.
            rescueSettings.MinDistance = Mathf.Max(3.0f, state.Character.GetRadius() + selected.GetRadius() + 1.0f);
            rescueSettings.StuckSeconds = Settings.RescueDelay; rescueSettings.ProgressMeters = 0.6f;
            // Observation starts only after RescueGrace has passed since the last order or
            // ownership change.
            var result = combatStuck.Observe(WolfAiClock.Now, Point(transform.position), Point(selected.transform.position),
                true, false, ownerOrOrderSince + Settings.RescueGrace, rescueSettings);
            stuck.Reset();
            // Before the threshold, an out-of-reach target may be approached through a water step
            // when not using simple guard movement.
            if (result != RescueAssessment.Threshold)
            {
                if (!UseSimpleGuard && HorizontalDistance(transform.position, selected.transform.position) > rescueSettings.MinDistance
                    && movement.TryWaterStep(WolfState.Now, selected.transform.position, out var pursuitStep))
                {
                    destination = pursuitStep;
                    lastDrive = "swim-pursuit";
                    ai.MoveTowards((pursuitStep - transform.position).normalized, true);
                }
                return;
            }
            // When pursuit makes no progress for the threshold time, the target is blocked
            // (defence allowed), released, and the wolf heads back to its anchor.
            BlockCombatTarget("pursuit-no-progress", true);
            ChangeSelection(null, false, "pursuit-no-progress"); Target(state.AI) = null; combatStuck.Reset();
            returning = true; state.Data.Set(ReturningKey, true); destination = anchor;
        }
        else combatStuck.Reset();
        // A consume target kept from the native tick is checked again with the current state and
        // dropped if now refused.
        var preservedTarget = state.AI ? FoodTarget(state.AI) : null;
        if (preservedTarget && !CanEat(preservedTarget, out string preservedRejection))
        {
            TraceGroundFoodRejected(preservedTarget, preservedRejection);
            FoodTarget(state.AI) = null;
            nativeEating = false;
        }
        // While eating is accepted, the wolf is left to native food movement (or the native guard
        // drive); while retreating, eating wins even during a return.
        if (nativeEating && !foodRejectedThisTick && (retreating || (!returning && state.Mode != WolfMode.Regroup)))
        {
            ResetSimpleGuardRecovery();
            CancelRescueSearch();
            stuck.Reset(); movement.SetNativeMovement(UseSimpleGuard);
            lastDrive = UseSimpleGuard ? "guard-native-food" : foodWaterTravel ? "swim-food" : "food";
            Activity = "Comiendo";
            return;
        }
        // Outside an active meal, attempt timers reset so the next meal starts fresh.
        if (!nativeEating) foodAttempts.ResetAttempt();
        // Stationed adults use native patrol and recovery instead of the custom route steering
        // below.
        if (UseSimpleGuard) { AfterSimpleGuardMovement(dt); return; }
        movement.SetNativeMovement(false);
        bool stationed = WolfPolicy.IsStationed(state.Mode);
        bool escort = !stationed && leader;
        destination = ChooseDestination(WolfState.Now, stationed);
        // A dry patrol goal is walked on land; water steps are then only used when the wolf is
        // already in water.
        bool dryPatrolDestination = !returning && !retreating && state.Mode != WolfMode.Regroup && movement.DryPatrol;
        bool waterStep = false;
        Vector3 waterDestination = destination;
        // Escort water steps follow the leader; returns, retreats and wet guard goals use a step
        // toward the chosen destination.
        if (escort && !retreating && (!dryPatrolDestination || state.Character.InWater()))
            waterStep = movement.TryEscortWaterStep(WolfState.Now, leader, out waterDestination);
        else if (returning || retreating || (stationed && !dryPatrolDestination))
            waterStep = movement.TryWaterStep(WolfState.Now, destination, out waterDestination);
        if (waterStep) destination = waterDestination;
        // A non-finite destination stops all driving and rescue tracking for this tick.
        if (!Finite(destination)) { CancelRescueSearch(); stuck.Reset(); return; }

        // The destination is tested with the wolf's own radius as clearance.
        bool dangerousDestination = Settings.AvoidHazards &&
            WolfHazards.IsDangerous(destination, state.Character.GetRadius());
        // A route is needed beyond 0.9 m horizontally (0.25 m for a water step) or more than 0.65
        // m of height difference off water.
        bool routeNeeded = HorizontalDistance(transform.position, destination) >
            (waterStep ? 0.25f : 0.9f) ||
            (!waterStep && Mathf.Abs(transform.position.y - destination.y) > 0.65f);
        // An escort falls behind when outside arrival plus wander radius plus 1.5 m of the anchor,
        // or beyond the elevation gap; catching up forces a run and makes rescue eligible.
        bool catchUpNeeded = escort && EscortRecoveryPolicy.NeedsCatchUp(Point(transform.position),
            Point(anchor), movement.EscortArrivalRadius(WolfState.Now) + Settings.EscortWanderRadius + 1.5f,
            Settings.ElevationGap);
        // The wolf stops rather than walk onto a dangerous destination.
        if (dangerousDestination)
        {
            lastDrive = "stop-danger";
            ai.StopMoving(); Activity = "Destino bloqueado por peligro";
        }
        else if (routeNeeded)
        {
            Vector3 approach = destination;
            // Water steps are used directly; otherwise a safe approach point must be found, and
            // its absence means stopping with a deferred or no-route label.
            if (waterStep || movement.TryGetSafeApproach(destination, out approach,
                    out _, dryPatrolDestination))
            {
                Vector3 steeringDirection = approach - transform.position;
                // Running is used for catching up, returning, retreating and regrouping; ordinary
                // patrol and follow walk.
                bool run = catchUpNeeded || returning || retreating || state.Mode == WolfMode.Regroup;
                lastDrive = waterStep ? "swim-return" : run ? "route-run" : "route-walk";
                ai.MoveTowards(steeringDirection.normalized, run);
            }
            else { lastDrive = movement.RouteDeferred ? "stop-deferred" : "stop-no-route"; ai.StopMoving();
                Activity = movement.RouteDeferred ? "Esperando ruta" : "Buscando ruta segura"; }
        }
        else { lastDrive = "stop-arrived"; ai.StopMoving(); }

        // A guard patrol needs rescue when its goal is dangerous, no route exists, or it has to
        // move but is neither pausing nor waiting on a deferred route search.
        bool recoverGuardPatrol = stationed && !returning && state.Mode == WolfMode.Guard && Settings.PatrolRadius > 0
            && !guardFoodTrip.Pending
            && (dangerousDestination || movement.NoPatrolRoute || (routeNeeded && !movement.Paused && !movement.RouteDeferred));
        bool guardWaterRecovery = stationed && guardWaterExit;
        // Rescue is only considered for return, regroup, catch-up, patrol recovery or water exit,
        // while not fighting, retreating, ridden or on a ship; an escort additionally needs a
        // leader who is not teleporting or on a ship.
        bool eligible = (returning || state.Mode == WolfMode.Regroup || catchUpNeeded
            || recoverGuardPatrol || guardWaterRecovery)
            && (routeNeeded || catchUpNeeded || recoverGuardPatrol || guardWaterRecovery) && !selected && !retreating && !state.Character.HaveRider()
            && !state.Character.GetStandingOnShip() && (stationed || (escort &&
            (!leader.IsTeleporting() && !leader.GetStandingOnShip())));
        // Stuck observation restarts whenever rescue is disabled or not eligible.
        if (!Settings.RescueEnabled || !eligible) { CancelRescueSearch(); stuck.Reset(); rescueStatus = "inactive"; return; }
        double now = WolfAiClock.Now;
        Vector3 center = WolfPolicy.IsStationed(state.Mode) || !leader ? state.Home : WolfEscortAnchor.Position(leader);
        // With a large height gap to the centre, the rescue minimum distance drops to at most 2 m,
        // so a wolf stuck just below or above its home can still be rescued.
        rescueSettings.MinDistance = Mathf.Abs(transform.position.y - center.y) >= Settings.ElevationGap
            ? Mathf.Min(2, Settings.RescueMinDistance) : Settings.RescueMinDistance;
        rescueSettings.StuckSeconds = Settings.RescueDelay; rescueSettings.ProgressMeters = 0.6f;
        double orderGraceUntil = ownerOrOrderSince + Settings.RescueGrace;
        // Escort, guard and other modes use separate stuck-tracker rules; guard observation is
        // told whether patrol or water recovery forces it.
        var detection = escort ? stuck.ObserveEscort(now, Point(transform.position), Point(center), true, false, orderGraceUntil, rescueSettings)
            : stationed ? stuck.ObserveGuard(now, Point(transform.position), Point(center), true, false,
                orderGraceUntil, rescueSettings, recoverGuardPatrol || guardWaterRecovery)
            : stuck.Observe(now, Point(transform.position), Point(center), true, false, orderGraceUntil, rescueSettings);
        // The assessment name becomes the rescue status shown in diagnostics.
        rescueStatus = detection.ToString();
        // Progress toward the centre, or a change in failure context, clears the failure backoff.
        RefreshRecoveryBackoff(now, center, detection == RescueAssessment.Making);
        if (detection != RescueAssessment.Threshold) { CancelRescueSearch(); return; }
        // A new search waits for rescueAfter; a search already in progress keeps advancing.
        if (!rescueSearchPending && now < rescueAfter) { CancelRescueSearch(); return; }
        AdvanceRescueSearch(now, center, recoverGuardPatrol);
    }

    /// <summary>
    /// Remembers which mount, if any, supports the leader; a change restarts movement and rescue
    /// observation.
    /// </summary>
    private void RefreshEscortSupport(Character support, bool escort)
    {
        // Zero stands for no supporting mount, or for a non-escort tick.
        int supportId = escort && support ? support.GetInstanceID() : 0;
        if (escort && escortSupportKnown && supportId != escortSupportId)
        {
            // Entering, exiting or replacing a mount starts a fresh
            // movement/rescue observation from the current position.
            stuck.Reset(); CancelRescueSearch(); movement?.Reset();
            rescueStatus = "support-changed";
        }
        escortSupportId = supportId;
        escortSupportKnown = escort;
    }

    private float PlanarSpeed()
    {
        var velocity = state.Character.GetVelocity();
        // Horizontal speed only, so falling or climbing does not count as movement.
        return Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
    }

    /// <summary>
    /// Diagnostic suffix for status displays; owner-only parts appear only on the owning client,
    /// and escort movement details only for owned escorts with a leader.
    /// </summary>
    internal string EscortDiagnostic =>
        $" foodTrip={(state && state.IsOwner ? guardFoodTrip.Phase.ToString() : "remote")}"
        + $" foodReturnDue={(state && state.Data != null && state.Data.GetBool(GuardFoodReturnKey))}"
        + $" foodTripTarget={(guardFoodTarget ? guardFoodTarget.name : "none")}"
        + (state && state.IsOwner && !state.IsCub ? CombatDiagnostic : string.Empty)
        + (state && state.IsOwner ? HazardDiagnostic : string.Empty)
        + (state && state.IsOwner && !state.IsCub ? GroundFoodDiagnostic : string.Empty)
        + (state && state.IsOwner && !state.IsCub && WolfPolicy.IsStationed(state.Mode)
            ? FoodReturnSnapshot : string.Empty)
        + (movement != null && leader && state.IsOwner && !WolfPolicy.IsStationed(state.Mode) ? $" leaderPos={leader.transform.position} walkGoal={destination}"
            + $" drive={lastDrive} speedXZ={PlanarSpeed():0.00}m/s"
            + $" rescue={rescueStatus} rescueRetryIn={Math.Max(0.0, rescueAfter - WolfAiClock.Now):0.0}s{RescueDiagnostic}{RecoveryRetryDiagnostic}"
            + EscortChaseDiagnostic() + WolfEscortAnchor.Diagnostic(leader) : string.Empty);

    /// <summary>
    /// Formatted with the invariant culture so numbers use a dot regardless of locale.
    /// </summary>
    private string RescueDiagnostic =>
        FormattableString.Invariant($" rescueNoProgress={stuck.NoProgressSeconds(WolfAiClock.Now):0.00}s rescueNetTravel={stuck.TravelSinceProgress(Point(transform.position)):0.00}m rescueSourceLimit={RescueSourceLimit:0.#}m rescueVerticalLimit={RescueVerticalLimit:0.#}m rescueLastFailure={rescueLastFailure} rescueAttemptAge={(rescueLastAttemptAt > 0 ? Math.Max(0.0, WolfAiClock.Now - rescueLastAttemptAt) : -1.0):0.00}s patrolNoRoute={movement.NoPatrolRoute} patrolSearchDeferred={movement.PatrolSearchDeferred} swimming={state.Character.IsSwimming()} waterRoute={movement.WaterStatus} dryPatrol={movement.DryPatrol} dryRoute={movement.DryRouteStatus} avoidWater={ai.m_avoidWater} inWater={state.Character.InWater()} waterExit={guardWaterExit} rescueSearch=\"{(rescueSearchPending ? rescueSearch.Summary : lastRescueSearchSummary)}\"");

    private string EscortChaseDiagnostic()
    {
        var prey = state.ManualTarget;
        // The target's distance is measured to the leader anchor, the same distance the escort
        // chase limit uses.
        string targetDistance = selected ? FormattableString.Invariant(
            $"{Vector3.Distance(selected.transform.position, WolfEscortAnchor.Position(leader)):0.00}m") : "none";
        return FormattableString.Invariant($" swimming={state.Character.IsSwimming()} inWater={state.Character.InWater()} wolfToLeader={Vector3.Distance(transform.position, WolfEscortAnchor.Position(leader)):0.00}m targetToLeader={targetDistance} mark={prey} manualRemaining={Math.Max(0.0, state.ManualUntil - WolfAiClock.Now):0.00}s chaseLimit={EscortTargetRadius(selected):0.##}m attackRange={Settings.AttackCommandRange:0.##}m recallRange={Settings.CommandRange:0.##}m");
    }

    private bool IsActiveAttackMark(Character target)
    {
        // The mark counts only while its order window is open and the ids match.
        return target && WolfAiClock.Now < state.ManualUntil
            && target.GetZDOID() == state.ManualTarget;
    }

    private float EscortTargetRadius(Character target)
    {
        // A marked target may be chased up to AttackCommandRange; anything else only up to
        // ChaseRadius.
        return IsActiveAttackMark(target) ? Settings.AttackCommandRange : Settings.ChaseRadius;
    }

    private void TraceChaseBoundary(Character prey, string reason)
    {
        if (!leader) return;
        string name = prey ? WolfState.PrefabName(prey.gameObject) : "unknown";
        string targetDistance = prey ? FormattableString.Invariant(
            $"{Vector3.Distance(prey.transform.position, WolfEscortAnchor.Position(leader)):0.00}m") : "unknown";
        // Logged when an escort chase ends at the boundary; with no prey resolved, the manual mark
        // id is logged instead.
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"TORVITOR_CHASE_END wolf={state.Character.GetZDOID()} target={(prey ? prey.GetZDOID() : state.ManualTarget)} prey={name} reason={reason} targetToLeader={targetDistance} wolfToLeader={Vector3.Distance(transform.position, WolfEscortAnchor.Position(leader)):0.00}m limit={EscortTargetRadius(prey):0.##}m manual={IsActiveAttackMark(prey)} swimming={state.Character.IsSwimming()}"));
    }

    private static Player FindLeader(long playerId)
    {
        // Id 0 means no commander.
        if (playerId == 0) return null;
        var players = Player.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
            if (players[i] && !players[i].IsDead() && players[i].GetPlayerID() == playerId) return players[i];
        return null;
    }

    /// <summary>
    /// Converts to the engine-independent point type used by the policy and stuck trackers.
    /// </summary>
    private static WorldPoint Point(Vector3 p) { return new WorldPoint(p.x, p.y, p.z); }
    /// <summary>
    /// Ignores height; vertical limits are checked separately where needed.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.y = 0; b.y = 0; return Vector3.Distance(a, b);
    }
    /// <summary>
    /// Guards steering against NaN or infinite components.
    /// </summary>
    private static bool Finite(Vector3 v) { return !(float.IsNaN(v.x) || float.IsInfinity(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.z)); }

    private bool CanEat(ItemDrop food)
    {
        return CanEat(food, out _);
    }

    private bool IsGroundFoodCandidate(ItemDrop food)
    {
        // Also logs the rejection, throttled in TraceGroundFoodRejected.
        if (CanEat(food, out string rejection)) return true;
        TraceGroundFoodRejected(food, rejection);
        return false;
    }

    private bool CanEat(ItemDrop food, out string reason)
    {
        // A null item is evaluated at the wolf's position, so only state-based reasons can reject
        // it.
        return CanEatDestination(food, food ? food.transform.position : transform.position, out reason);
    }

    private bool CanEatDestination(Object food, Vector3 point)
    {
        return CanEatDestination(food, point, out _);
    }

    private bool CanEatDestination(Object food, Vector3 point, out string reason)
    {
        // A null reason means allowed.
        reason = FoodDenialReason(food, point);
        return reason == null;
    }

    /// <summary>
    /// Returns the first reason the wolf may not eat food at this point, or null. State reasons
    /// come first and apply even to null food, which is how BeginTroughFood checks the wolf's state
    /// alone.
    /// </summary>
    private string FoodDenialReason(Object food, Vector3 point)
    {
        if (avoidingHazard) return "evasión de peligro";
        if (!retreating && state.Mode == WolfMode.Regroup) return "orden de reagruparse";
        if (selected && !retreating) return "objetivo de combate";
        if (!retreating && (returning || guardFoodTrip.ReturnRequired)) return "regreso en curso";
        // With no food object, the state checks above are the only ones.
        if (!food) return null;
        if (!Finite(point)) return "posición de comida inválida";
        // Submerged ground items that cannot be reached within consume range are refused; troughs
        // skip this test.
        if (!troughFoodEvaluation && food is ItemDrop retrievableDrop
            && WolfFoodReach.IsInaccessible(state.Character, retrievableDrop,
                state.AI ? state.AI.m_consumeRange : 0, out _))
            return "comida sumergida inaccesible";
        // The hazard test uses the navigation clearance, which is the clearance also used for
        // walking.
        if (Settings.AvoidHazards && WolfHazards.IsDangerous(
            point, WolfHazards.NavigationClearance(state.Character))) return "peligro junto a la comida";
        // Once the wolf is within consume range of a ground item, any earlier attempt block is
        // lifted so it can try again right there.
        if (!troughFoodEvaluation && food is ItemDrop && state.AI
            && Vector3.Distance(transform.position, point) < state.AI.m_consumeRange)
            foodAttempts.ClearBlock(food.GetInstanceID());
        // A blocked attempt stays refused until the FoodAttemptPolicy block ends.
        if (foodAttempts.IsBlocked(food.GetInstanceID(), WolfState.Now)) return "intento aplazado";
        if (retreating)
        {
            // While retreating, only food within immediate reach is allowed,
            // and never while a detected hostile is close by.
            if (!state.AI || Vector3.Distance(transform.position, point) > state.AI.m_consumeRange)
                return "retirada por heridas, comida fuera de alcance inmediato";
            // Any detected hostile non-wildlife creature within 6 metres also forbids eating while
            // retreating.
            var characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                var candidate = characters[i];
                if (!candidate || candidate.IsPlayer() || candidate.IsTamed() || candidate.IsDead()) continue;
                if (Vector3.Distance(transform.position, candidate.transform.position) > 6) continue;
                var facts = BuildFacts(candidate, false);
                if (facts.IsHostile && !facts.IsWildlife && facts.IsDetected)
                    return "amenaza cercana durante la retirada";
            }
            // An in-reach meal with no close threat is allowed while retreating, even outside
            // guard or leash limits.
            return null;
        }
        // Escorts may eat anything within the leash radius of the anchor, measured horizontally.
        if (!WolfPolicy.IsStationed(state.Mode))
            return HorizontalDistance(point, anchor) <= Settings.EscortLeashRadius
                ? null : "fuera del alcance de la escolta";
        if (selected) return "objetivo de combate";
        // A guard that is already outside its radius without a pending trip may not start eating.
        if (!guardFoodTrip.Pending && HorizontalDistance(transform.position, state.Home) > Settings.GuardRadius)
            return "guardián ya fuera de su territorio";
        float foodHomeDistance = HorizontalDistance(point, state.Home);
        // The trip policy decides whether this food may be chosen given its distance from home and
        // the guard and search radii.
        if (guardFoodTrip.CanSelect(food.GetInstanceID(), foodHomeDistance,
            Settings.GuardRadius, Settings.GroundFoodSearchRadius))
            return null;
        // Otherwise the refusal is either a bound violation or the existence of another trip.
        if (!GuardFoodTripPolicy.WithinBounds(foodHomeDistance,
            Settings.GuardRadius, Settings.GroundFoodSearchRadius))
            return "fuera del límite de la salida por comida";
        return "otra salida de comida en curso";
    }

    private void SyncGuardFoodTrip()
    {
        // The ZDO flag is written only on change and only by the owner.
        if (state && state.IsOwner && state.Data != null
            && state.Data.GetBool(GuardFoodReturnKey) != guardFoodTrip.Pending)
            state.Data.Set(GuardFoodReturnKey, guardFoodTrip.Pending);
    }

    private void ResetGuardFoodTrip()
    {
        ClearFoodReturnDiagnostics("cambio de orden o modo");
        // Used for order changes: diagnostics end, the trip clears and the flag is persisted.
        guardFoodTrip.Reset(); guardFoodTarget = null; SyncGuardFoodTrip();
    }

    private bool RetainsGuardFoodTarget(out Vector3 point)
    {
        point = transform.position;
        // A trip keeps its target only while the wolf is still hungry (when it has a Tameable) and
        // the native consume target or the trough target is still the same object.
        if (!guardFoodTarget || (tameable && !tameable.IsHungry())) return false;
        var current = state.AI ? FoodTarget(state.AI) : null;
        if (current && current == guardFoodTarget)
        {
            point = current.transform.position;
            return true;
        }
        return state.AI && WolfFeedingTrough.TryGetTarget(state.AI, out var trough, out point)
            && trough == guardFoodTarget;
    }

    private bool HasRetainedMealForTravel()
    {
        // A meal counts as retained only while the wolf is hungry and in none of the return,
        // retreat, combat, hazard or regroup states.
        if (!state.AI || returning || retreating || selected
            || avoidingHazard || nativeHazardAvoiding || state.Mode == WolfMode.Regroup
            || (tameable && !tameable.IsHungry())) return false;
        var ordinaryFood = FoodTarget(state.AI);
        if (ordinaryFood && CanEatDestination(ordinaryFood, ordinaryFood.transform.position)) return true;
        return WolfFeedingTrough.TryGetTarget(state.AI, out var trough, out var point)
            && CanEatDestination(trough, point);
    }

    private void ObserveGuardFoodTrip(bool hasCombatTarget)
    {
        // Per-tick update of a pending guard food trip: decides whether it is still approaching,
        // needs a return or has ended at home.
        if (!guardFoodTrip.Pending) return;
        // Leaving stationed modes cancels the trip.
        if (!WolfPolicy.IsStationed(state.Mode)) { TraceGroundFoodAbandoned("cambio de modo"); ResetGuardFoodTrip(); return; }
        var retained = RetainsGuardFoodTarget(out var current);
        float distanceFromAnchor = HorizontalDistance(transform.position, state.Home);
        // Both the wolf and the retained food point must stay inside the trip bounds; when nothing
        // is retained, the food point is the wolf's own position.
        bool withinBounds = GuardFoodTripPolicy.WithinBounds(distanceFromAnchor,
            Settings.GuardRadius, Settings.GroundFoodSearchRadius) && GuardFoodTripPolicy.WithinBounds(HorizontalDistance(current, state.Home),
            Settings.GuardRadius, Settings.GroundFoodSearchRadius);
        bool wasApproaching = guardFoodTrip.Approaching;
        // Arrival home means within 3 m horizontally and less than 2 m vertically; combat,
        // retreat, hazards or an active return count as interruptions.
        guardFoodTrip.Observe(WolfState.Now, retained, withinBounds, hasCombatTarget || retreating
            || avoidingHazard || nativeHazardAvoiding || returning,
            distanceFromAnchor <= 3 && Mathf.Abs(transform.position.y - state.Home.y) < 2);
        // Ground items get an abandoned meal trace with a reason from
        // DescribeFoodTripInterruption.
        if (wasApproaching && !guardFoodTrip.Approaching && guardFoodTarget is ItemDrop)
            TraceGroundFoodAbandoned(DescribeFoodTripInterruption(retained,
                withinBounds, hasCombatTarget));
        if (!guardFoodTrip.Approaching) guardFoodTarget = null;
        // When the trip needs a return, the food target is dropped (except while retreating) and,
        // with no other reason to move, a return is started and persisted.
        if (guardFoodTrip.ReturnRequired)
        {
            if (!retreating)
            {
                if (state.AI) FoodTarget(state.AI) = null;
                nativeEating = false;
            }
            if (!hasCombatTarget && !retreating && !returning)
            {
                returning = true; movement.Reset(); state.Data.Set(ReturningKey, true);
            }
        }
        // When the trip finished this tick, the return trace closes as arrived and the cleared
        // flag is persisted.
        if (!guardFoodTrip.Pending)
        {
            FinishFoodReturnDiagnostics("arrived", "dentro de la zona de llegada al hogar");
            SyncGuardFoodTrip();
        }
    }

    private bool CommitGuardFoodTrip(Object food, Vector3 point, Vector3 approach)
    {
        // Trips only apply to stationed wolves that are not retreating; any other case is accepted
        // without a trip.
        if (!WolfPolicy.IsStationed(state.Mode) || retreating) return true;
        float approachDistance = HorizontalDistance(approach, state.Home);
        // The approach point itself must lie within the trip bounds around home.
        if (!GuardFoodTripPolicy.WithinBounds(approachDistance,
            Settings.GuardRadius, Settings.GroundFoodSearchRadius)) return false;
        bool wasPending = guardFoodTrip.Pending;
        // Begin receives whether the approach leaves the guard radius; refusal means the food may
        // not be pursued.
        if (!food || !guardFoodTrip.Begin(food.GetInstanceID(), WolfState.Now,
            HorizontalDistance(point, state.Home), Settings.GuardRadius,
            Settings.GroundFoodSearchRadius, approachDistance > Settings.GuardRadius)) return false;
        if (guardFoodTrip.Approaching) guardFoodTarget = food;
        // The first commit of a trip starts a food-return trace labelled by ground meal or trough.
        if (!wasPending && guardFoodTrip.Pending)
        {
            if (food is ItemDrop)
                MarkGroundMealReturnObserved();
            BeginFoodReturnDiagnostics(food is ItemDrop
                ? GroundFoodLabel
                : $"item={food.name} itemId={food.GetInstanceID()} source=trough");
            SyncGuardFoodTrip();
        }
        return true;
    }

    /// <summary>
    /// Food patches ask whether the brain currently controls this wolf.
    /// </summary>
    internal bool ControlsFood => Active();

    internal bool BeginTroughFood()
    {
        // Opens the trough scope, in which the MoveTo and MoveTowards patches steer to the trough;
        // the result checks only state-based reasons.
        troughFoodEvaluation = true;
        return CanEatDestination(null, transform.position);
    }

    internal void EndTroughFood(ref bool result)
    {
        troughFoodEvaluation = false;
        // A rejection during the trough evaluation overrides a positive result.
        if (foodRejectedThisTick) result = false;
        nativeEating = result;
    }

    internal void ClearTroughFoodScope() { troughFoodEvaluation = false; }

    internal bool CanUseTrough(Object trough, Vector3 eatingPoint)
    {
        // The trough is refused on the same grounds as any food, first.
        if (!CanEatDestination(trough, eatingPoint)) return false;
        if (UseSimpleGuard) return true;
        // Within consume range (at least 0.5 m) the trough is usable without a route.
        if (Vector3.Distance(transform.position, eatingPoint) <= Mathf.Max(0.5f, state.AI.m_consumeRange))
            return true;
        if (movement.TryGetSafeApproach(eatingPoint, out _, out _, false)) return true;
        // A route search still in progress is accepted instead of counted as a failure.
        if (movement.RouteDeferred) return true;
        // With no safe route, the trough is blocked for a while and the decision logged.
        foodAttempts.Block(trough.GetInstanceID(), WolfState.Now);
        LogFoodDecision(trough, "sin ruta segura");
        return false;
    }

    internal bool CanFinishTroughMeal(Object trough, Vector3 eatingPoint)
    {
        if (!CanEatDestination(trough, eatingPoint)) return false;
        // Simple guards rely on native movement: progress is observed, then the trip is committed
        // with the eating point as approach.
        if (UseSimpleGuard)
            return ObserveSimpleGuardFood(trough, eatingPoint,
                Mathf.Max(0.5f, state.AI.m_consumeRange), out _) && CommitGuardFoodTrip(trough, eatingPoint, eatingPoint);
        float distance = 0;
        var steeringPoint = eatingPoint;
        // Arrival either means within consume range or means that a safe approach exists; the
        // approach point and path distance come from TryGetSafeApproach.
        bool arrived = Vector3.Distance(transform.position, eatingPoint) <=
            Mathf.Max(0.5f, state.AI.m_consumeRange) ||
            movement.TryGetSafeApproach(eatingPoint, out steeringPoint, out distance, false);
        // A deferred route gets a limited wait before the trough is rejected.
        if (!arrived && movement.RouteDeferred) return MayWaitForFoodRoute(trough);
        // The attempt policy judges progress along the route distance; only Advanced keeps the
        // meal going.
        var route = foodAttempts.Observe(trough.GetInstanceID(), WolfState.Now, distance, arrived);
        if (route == FoodAttemptResult.Advanced)
        {
            if (CommitGuardFoodTrip(trough, eatingPoint, steeringPoint)) return true;
            RejectFood(trough, "salida de comida fuera del limite");
            return false;
        }
        RejectFood(trough, arrived ? "no pudo completar la comida" : "sin ruta segura");
        return false;
    }

    private bool TryFoodTarget(out Object food, out Vector3 point)
    {
        // Inside the trough scope the trough target comes first; otherwise the native consume item
        // is used.
        if (troughFoodEvaluation && WolfFeedingTrough.TryGetTarget(state.AI, out food, out point))
            return true;
        var drop = state.AI ? FoodTarget(state.AI) : null;
        food = drop;
        point = drop ? drop.transform.position : transform.position;
        return drop;
    }

    /// <summary>
    /// Central refusal path: traces, blocks the item, clears the native target, flags this tick,
    /// interrupts any food trip and resets movement.
    /// </summary>
    private void RejectFood(Object food, string reason)
    {
        TraceGroundFoodRejected(food, reason);
        if (food) foodAttempts.Block(food.GetInstanceID(), WolfState.Now);
        if (state.AI && FoodTarget(state.AI) == food) FoodTarget(state.AI) = null;
        nativeEating = false;
        foodRejectedThisTick = true;
        // Observing the trip right after Interrupt applies the return and ends tracing within the
        // same tick.
        if (guardFoodTrip.Pending)
        {
            guardFoodTrip.Interrupt();
            ObserveGuardFoodTrip(selected && !selected.IsDead());
        }
        // Movement resets so no route toward the refused item survives.
        movement.Reset();
        Activity = "Comida aplazada: " + reason;
        LogFoodDecision(food, reason);
    }

    private bool MayWaitForFoodRoute(Object food)
    {
        // A route search may be waited for until the attempt policy stops reporting Advanced.
        if (foodAttempts.ObserveDeferred(food.GetInstanceID(), WolfState.Now) ==
            FoodAttemptResult.Advanced) return true;
        RejectFood(food, "tiempo de espera de ruta agotado");
        return false;
    }

    private void LogFoodDecision(Object food, string reason)
    {
        double now = WolfState.Now;
        // At most one food log line per 5 seconds per wolf.
        if (!food || now < nextFoodDiagnostic) return;
        nextFoodDiagnostic = now + 5;
        WolfPlugin.Log.LogInfo($"TORVITOR_FOOD wolf={state.Character.GetZDOID()} name={state.Data.GetString(ZDOVars.s_tamedName)} food={food.name} id={food.GetInstanceID()} deferred={reason}");
    }

    /// <summary>
    /// Decides whether a food MoveTo or MoveTowards may proceed and which direction to steer; every
    /// refusal goes through RejectFood.
    /// </summary>
    private bool PrepareFoodApproach(Object food, Vector3 point, float range,
        out Vector3 direction, out bool arrived)
    {
        direction = Vector3.zero; arrived = false;
        // Simple guards only track progress here; native movement drives them.
        if (UseSimpleGuard) return ObserveSimpleGuardFood(food, point, range, out arrived);
        if (!food) { RejectFood(food, "objetivo desaparecido"); return false; }
        if (!CanEatDestination(food, point, out string rejection))
        {
            RejectFood(food, rejection);
            return false;
        }
        // Arrival uses the caller's range, for example the native MoveTo distance or 0.15 for a
        // trough close approach.
        arrived = Vector3.Distance(transform.position, point) <= range;
        Vector3 steeringPoint = point; float distance = 0f; bool approachAllowed = arrived;
        foodWaterTravel = false;
        // Loose ground items may use a food approach that can cross water; troughs use a safe dry
        // approach.
        if (!arrived) approachAllowed = !troughFoodEvaluation && food is ItemDrop
                ? movement.TryGetFoodApproach(point, out steeringPoint, out distance, out foodWaterTravel)
                : movement.TryGetSafeApproach(point, out steeringPoint, out distance, false);
        // A deferred route search is waited for instead of counting as a
        // failed attempt.
        if (!approachAllowed && movement.RouteDeferred) { MayWaitForFoodRoute(food); return false; }
        // Only Advanced continues; each other outcome maps to its rejection label.
        switch (foodAttempts.Observe(food.GetInstanceID(), WolfState.Now, distance, approachAllowed))
        {
            case FoodAttemptResult.Advanced:
                // The trip must be accepted at the approach point, which may be outside the guard
                // radius during an excursion.
                if (!CommitGuardFoodTrip(food, point, steeringPoint))
                { RejectFood(food, "salida de comida fuera del limite"); return false; }
                direction = (steeringPoint - transform.position).normalized;
                movement.SetNativeMovement(false);
                return true;
            case FoodAttemptResult.Dry: rejection = "sin ruta segura"; break;
            case FoodAttemptResult.Expired: rejection = "tiempo de intento agotado"; break;
            case FoodAttemptResult.Deferred: rejection = "intento aplazado"; break;
            default: rejection = "sin avance"; break;
        }
        RejectFood(food, rejection);
        return false;
    }

    /// <summary>
    /// Returning false from these prefixes suppresses native following, idling and random
    /// wandering, so the brain's own steering is the only leisure movement.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
    private static class ReplaceFollowMovement
    {
        private static bool Prefix(BaseAI __instance) { return AllowVanillaLeisure(__instance); }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement))]
    private static class ReplaceIdleMovement
    {
        private static bool Prefix(BaseAI __instance) { return AllowVanillaLeisure(__instance); }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.RandomMovement))]
    private static class ReplaceRandomMovement
    {
        /// <summary>
        /// Native wandering is allowed only when the brain is inactive, fighting, or in simple
        /// guard leisure; in the latter case it centres on home with a chosen range.
        /// </summary>
        private static bool Prefix(BaseAI __instance, ref Vector3 centerPoint)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || !brain.Active()) return true;
            if (brain.AllowSimpleGuardLeisure) brain.PrepareNativeGuardPatrol(ref centerPoint);
            return brain.selected || brain.AllowSimpleGuardLeisure;
        }
    }

    /// <summary>
    /// Allows native leisure for objects with no brain or an inactive one, while fighting, and for
    /// simple guard leisure.
    /// </summary>
    private static bool AllowVanillaLeisure(BaseAI instance)
    {
        var brain = instance.GetComponent<WolfBrain>();
        return !brain || !brain.Active() || brain.selected || brain.AllowSimpleGuardLeisure;
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    private static class RespectEating
    {
        /// <summary>
        /// Opens the native food scope and refuses food before native code moves toward it; a
        /// refusal skips the native method and reports no eating.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || !brain.Active()) return true;
            // The flag is cleared in both the postfix and the finalizer, so an exception cannot
            // leave it set.
            brain.nativeFoodEvaluation = true;
            var food = FoodTarget(__instance);
            if (!brain.CanEat(food, out string rejection))
            {
                brain.TraceGroundFoodRejected(food, rejection);
                FoodTarget(__instance) = null; __result = false; return false;
            }
            return true;
        }

        /// <summary>
        /// Last priority lets this postfix see the final result from other patches before adjusting
        /// it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MonsterAI __instance, ref bool __result)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain) return;
            brain.nativeFoodEvaluation = false;
            if (!brain.Active()) return;
            // A rejection inside the native tick forces not-eating even if native code reported
            // success.
            if (brain.foodRejectedThisTick) __result = false;
            brain.nativeEating = __result;
            brain.ReconcileGroundFood(FoodTarget(__instance));
            // When eating succeeded and no food or trough target remains, the attempt timer resets
            // for the next meal.
            if (__result && !FoodTarget(__instance)
                && !WolfFeedingTrough.TryGetTarget(__instance, out _, out _))
                brain.foodAttempts.ResetAttempt();
        }

        /// <summary>
        /// Runs even when the native method throws, clearing the scope flag.
        /// </summary>
        private static void Finalizer(MonsterAI __instance)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain) brain.nativeFoodEvaluation = false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.FindClosestConsumableItem))]
    private static class FilterFoodDestination
    {
        /// <summary>
        /// Replaces the native search radius with GroundFoodSearchRadius. Outside a pending trip,
        /// WolfFoodSelection.TryFindClosest runs with callbacks that trace submerged items and
        /// apply IsGroundFoodCandidate, and its return value decides whether the native search
        /// still runs.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref float maxRange,
            ref ItemDrop __result, out bool __state)
        {
            __state = false;
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || !brain.Active()) return true;
            maxRange = Settings.GroundFoodSearchRadius;
            if (!(brain.guardFoodTrip.Pending && !brain.retreating))
                return !WolfFoodSelection.TryFindClosest(__instance, maxRange, out __result,
                    item => brain.TraceGroundFoodRejected(item, "comida sumergida inaccesible"),
                    item => brain.IsGroundFoodCandidate(item));
            // During a trip only the trip's own item may be returned, and only while still edible;
            // __state marks this path for the postfix.
            __state = true;
            var active = FoodTarget(__instance);
            __result = active && brain.guardFoodTrip.IsTarget(active.GetInstanceID())
                && brain.CanEat(active) ? active : null;
            return false;
        }

        /// <summary>
        /// Whatever the search produced is checked once more, and the search outcome is recorded
        /// for diagnostics.
        /// </summary>
        private static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result, bool __state)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || !brain.Active()) return;
            if (__result && !brain.CanEat(__result, out string rejection)) { brain.TraceGroundFoodRejected(__result, rejection); brain.RecordGroundSearch(__state ? "retained_rejected" : "candidate_rejected", maxRange); __result = null; return; }
            brain.RecordGroundSearch(__state ? "retained_check" : __result ? "candidate_found" : "empty", maxRange);
        }
    }

    /// <summary>
    /// Passed from the MoveTo prefix to its postfix when native movement was allowed to run for a
    /// simple guard.
    /// </summary>
    private struct NativeFoodMoveState
    {
        internal Object Food;
        internal bool Enabled;
        internal bool Loose;
    }

    /// <summary>
    /// Inside a food scope, food MoveTo calls are checked and, for non-simple-guard wolves,
    /// replaced with the brain's own steering.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
    private static class SafeFoodMoveTo
    {
        private static bool Prefix(BaseAI __instance, Vector3 point, float dist, bool run, ref bool __result, out NativeFoodMoveState __state)
        {
            __state = default;
            var brain = __instance.GetComponent<WolfBrain>();
            // Ordinary movement outside food scopes is left untouched.
            if (!brain || (!brain.nativeFoodEvaluation && !brain.troughFoodEvaluation) || !brain.Active()) return true;
            if (!brain.TryFoodTarget(out var food, out var foodPoint)) return true;
            // Selecting a ground item starts or continues its meal trace.
            if (!brain.troughFoodEvaluation && food is ItemDrop selectedItem)
                brain.TraceGroundFoodSelected(selectedItem);
            // The default result is not arrived, for every early return below.
            __result = false;
            if (!brain.PrepareFoodApproach(food, point, dist, out var direction, out bool arrived))
            { __instance.StopMoving(); return false; }
            // Simple guards let native MoveTo run and judge its outcome in the postfix.
            if (brain.UseSimpleGuard)
            {
                __state = new NativeFoodMoveState { Food = food, Enabled = true,
                    Loose = !brain.troughFoodEvaluation && food is ItemDrop };
                return true;
            }
            // Otherwise the native pathfinder is skipped; arrival stops the wolf, and travel uses
            // the prepared direction.
            __result = arrived;
            if (arrived) __instance.StopMoving();
            else
            {
                // Marks steering as the brain's own, so SafeTroughCloseApproach lets this
                // MoveTowards pass unchanged.
                brain.steeringFood = true;
                bool savedAvoidWater = __instance.m_avoidWater;
                try
                {
                    // Water avoidance is lifted only for this call when the approach crosses
                    // water, and such travel always runs.
                    if (brain.foodWaterTravel) __instance.m_avoidWater = false;
                    __instance.MoveTowards(direction, run || brain.foodWaterTravel);
                }
                finally
                {
                    // The finally block restores avoidance and the flag even if MoveTowards
                    // throws.
                    __instance.m_avoidWater = savedAvoidWater;
                    brain.steeringFood = false;
                }
            }
            return false;
        }

        private static void Postfix(BaseAI __instance, Vector3 point, float dist,
            ref bool __result, NativeFoodMoveState __state)
        {
            // Only calls marked in the prefix are judged here.
            if (!__state.Enabled) return;
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || !brain.Active()) { __result = false; return; }
            // Missing food or an earlier rejection in this tick stops the wolf.
            if (brain.foodRejectedThisTick || !__state.Food)
            { __instance.StopMoving(); __result = false; return; }
            // For a loose item, native MoveTo reporting arrival while still farther than the
            // requested distance means native routing did not reach it, so the item is refused.
            if (__state.Loose && __result && Vector3.Distance(__instance.transform.position, point) > dist)
            {
                brain.RejectFood(__state.Food, "sin ruta nativa hasta la comida");
                __instance.StopMoving(); __result = false; return;
            }
            // Arrival commits the trip at the food point; travel commits using the first native
            // path point outside the guard radius.
            if (!(__result ? brain.CommitGuardFoodTrip(__state.Food, point, point)
                : brain.CommitSimpleGuardFoodRoute(__state.Food, point)))
            { __instance.StopMoving(); __result = false; }
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
    private static class MeasureNativeGuardMove
    {
        /// <summary>
        /// Counts and times native MoveTo calls for simple guards only while performance recording
        /// is on.
        /// </summary>
        private static void Prefix(BaseAI __instance, out WolfPerf.Scope __state)
        {
            __state = default;
            if (!WolfPerf.IsRecording) return;
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || !brain.hadAuthority || !brain.UseSimpleGuard || !brain.state.IsOwner) return;
            __state = WolfPerf.Measure();
            WolfPerf.CountNativeGuardMove();
        }

        /// <summary>
        /// The default scope is disposed when nothing was measured.
        /// </summary>
        private static void Finalizer(WolfPerf.Scope __state)
        {
            __state.Dispose();
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
    private static class SafeTroughCloseApproach
    {
        /// <summary>
        /// Inside the trough scope, direct MoveTowards calls near the trough are checked and
        /// redirected to a safe direction; the brain's own steering passes untouched.
        /// </summary>
        private static bool Prefix(BaseAI __instance, ref Vector3 dir)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || brain.steeringFood || !brain.troughFoodEvaluation || !brain.Active()) return true;
            if (!brain.TryFoodTarget(out var food, out var point)) return true;
            // Simple guards keep native direction when progress and the trip check pass; otherwise
            // they stop.
            if (brain.UseSimpleGuard)
            {
                if (brain.ObserveSimpleGuardFood(food, point, 0.15f, out bool nativeArrived)
                    && brain.CommitGuardFoodTrip(food, point, point)) return true;
                __instance.StopMoving(); return false;
            }
            // Only a non-arrived approach keeps moving, along the safe direction; arrival or
            // refusal stops the wolf.
            if (brain.PrepareFoodApproach(food, point, 0.15f, out var safeDirection, out bool arrived)
                && !arrived) { dir = safeDirection; return true; }
            __instance.StopMoving(); return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    private static class FilterTarget
    {
        /// <summary>
        /// After native target selection the brain's choice overwrites it.
        /// </summary>
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain) brain.ApplyTarget(ref canHearTarget, ref canSeeTarget);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "AvoidFire")]
    private static class RespectFireAvoidance
    {
        /// <summary>
        /// A successful native fire avoidance marks this tick so AfterUpdateMovement leaves control
        /// to native movement.
        /// </summary>
        private static void Postfix(BaseAI __instance, bool __result)
        {
            if (!__result) return;
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain) brain.nativeHazardAvoiding = true;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class RememberAttacker
    {
        /// <summary>
        /// Health before damage is kept so the postfix can tell whether the hit actually hurt.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
        {
            __state = __instance.GetHealth();
        }

        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            // Only real health loss on a player or a tamed wolf raises an alarm.
            if (!Settings.Enabled || !__instance || __instance.GetHealth() >= __state
                || (!__instance.IsPlayer() && (!WolfState.IsWolf(__instance) || !__instance.IsTamed())))
                return;
            var view = __instance.GetComponent<ZNetView>();
            // Only the owner of the victim writes alarm keys.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            var attacker = hit.GetAttacker();
            // Players and tamed attackers never become alarm targets.
            if (!attacker || attacker.IsPlayer() || attacker.IsTamed()) return;
            var zdo = view.GetZDO();
            zdo.Set(AlertTargetKey, attacker.GetZDOID());
            // The alarm stores target, deadline and time on WolfState seconds; the real-time
            // deadline that ReadAlarm checks is only written once WolfAiClockNetwork is ready.
            zdo.Set(AlertUntilKey, (long)((WolfState.Now + Settings.AlertSeconds) * 1000));
            zdo.Set(AlertAtKey, (long)(WolfState.Now * 1000));
            if (WolfAiClockNetwork.Ready) zdo.Set("torvitor.alert.until.real",
                (long)((WolfAiClock.Now + Settings.AlertSeconds) * 1000));
            // Nearby wolves are told so a blocked target that hits again can become eligible for
            // defence.
            WolfBrain.NotifyNearbyHit(__instance, attacker);
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain && view.IsOwner())
            {
                // A damaged wolf rescans on its next tick.
                brain.nextSense = 0;
                brain.TraceCombat("hit", attacker, "received-damage",
                    FormattableString.Invariant($"healthBefore={__state:0.###} healthAfter={__instance.GetHealth():0.###}"));
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem), new[] { typeof(ItemDrop) })]
    private static class GroundBiteCallback
    {
        // Called before a tamed wolf consumes an item, letting the meal trace record a confirmed
        // bite.
        private static void Prefix(Tameable __instance, ItemDrop __0)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain) brain.TraceGroundFoodConsumed(__0);
        }
    }

    [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
    private static class AnimalHazardTick
    {
        /// <summary>
        /// On an AnimalAI wolf only hazard evasion applies: UpdateHazard runs without the Active
        /// gate, and while evading only the base update runs.
        /// </summary>
        private static bool Prefix(AnimalAI __instance, float dt, ref bool __result)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (!brain || !brain.UpdateHazard()) return true;
            __result = UpdateBase(__instance, dt);
            return false;
        }

        /// <summary>
        /// Hazard steering follows the base update, as in the monster postfix.
        /// </summary>
        private static void Postfix(AnimalAI __instance, float dt)
        {
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain && brain.avoidingHazard) brain.SteerHazard(dt);
        }
    }

    /// <summary>
    /// Diagnostic state for one return after a meal; Ordinary tells apart a return correlated by
    /// time from a food-trip return.
    /// </summary>
    private sealed class FoodReturnTrace
    {
        public readonly string Identity;
        public readonly bool Ordinary;
        /// <summary>
        /// Started is set with the first logged line; later lines are samples.
        /// </summary>
        public bool Started;
        public bool Rescued;
        public int SamplesLogged;
        /// <summary>
        /// NextSample is measured in active seconds of the speed tracker, not wall time.
        /// </summary>
        public double NextSample;
        public readonly FoodReturnSpeed Speed = new();

        public FoodReturnTrace(string identity, bool ordinary)
        {
            Identity = identity;
            Ordinary = ordinary;
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
    private static class ProtectLiquidEdge
    {
        /// <summary>
        /// Last priority: the postfix sees the move direction after other patches and can zero it
        /// at a liquid edge.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(BaseAI __instance, Vector3 dir)
        {
            if (!Settings.Enabled || !Settings.AvoidHazards) return;
            var brain = __instance.GetComponent<WolfBrain>();
            if (brain) brain.GuardHazardMovement(dir);
        }
    }

    private void ScanThreats(double now, Character manual)
    {
        using var perf = WolfPerf.MeasureThreatScan();
        // The first scan after a reset is jittered by instance id between 0.25 and 0.499 s so
        // wolves do not all scan in one frame; for example id 1234 gives 0.484 s, and later scans
        // are 0.5 s apart.
        nextSense = now + (nextSense == 0 ? 0.25 + (uint)GetInstanceID() % 250u * 0.001 : 0.5);
        SelectTarget(now, manual);
        // Having a target after the scan extends the awareness window.
        if (selected) RememberCombatAwareness(now);
    }

    /// <summary>
    /// Tells whether an enemy is threatening this wolf, its leader, or a player or tamed wolf
    /// within AssistRadius.
    /// </summary>
    private bool ThreatensProtected(BaseAI enemy)
    {
        if (!enemy) return false;
        var view = enemy.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        // Without ownership the enemy's target is not read here; being alerted with any target
        // counts as a threat.
        if (!view.IsOwner()) return enemy.IsAlerted() && enemy.HaveTarget();
        var victim = enemy.GetTargetCreature();
        if (!victim || victim.IsDead()) return false;
        // Threats to the wolf or its leader count at any distance.
        if (victim == state.Character || victim == leader) return true;
        if ((victim.transform.position - transform.position).sqrMagnitude > Settings.AssistRadius * Settings.AssistRadius)
            return false;
        return victim.IsPlayer() || victim.IsTamed() && WolfState.IsWolf(victim);
    }

    private void ObserveCombatThreat(double now, ThreatCandidate facts)
    {
        // Only defensive threats inside both the assist and the detection radius refresh
        // awareness.
        if (WolfPolicy.HasDefensiveThreat(facts)
            && facts.DistanceFromWolf <= Mathf.Min(Settings.AssistRadius, Settings.DetectionRadius))
            RememberCombatAwareness(now);
    }

    private void RememberCombatAwareness(double now)
    {
        combatAlertUntil = now + Settings.AlertSeconds;
        // The owner persists the deadline only when it grows by at least a second; for example
        // with AlertSeconds 10 and a saved 110, calls before now=101 do not write.
        if (state && state.IsOwner && combatAlertUntil >= savedCombatAlertUntil + 1)
        {
            savedCombatAlertUntil = combatAlertUntil;
            state.Data.Set(CombatAlertUntilKey, (long)(combatAlertUntil * 1000));
        }
    }

    private bool CombatAwarenessActive(double now)
    {
        // The upper bound rejects deadlines more than AlertSeconds plus 1 ahead, for example
        // values restored from a different clock.
        return now < combatAlertUntil && combatAlertUntil <= now + Settings.AlertSeconds + 1;
    }

    private void RestoreCombatAwareness()
    {
        combatAlertUntil = state.Data.GetLong(CombatAlertUntilKey) / 1000d;
        // A persisted deadline outside the valid window is discarded on restore.
        if (!CombatAwarenessActive(WolfAiClock.Now)) combatAlertUntil = 0;
        savedCombatAlertUntil = combatAlertUntil;
    }

    /// <summary>
    /// Combat diagnostic suffix; for stationed wolves it also shows either native simple-guard
    /// recovery or custom rescue status.
    /// </summary>
    private string CombatDiagnostic
    {
        get
        {
            double now = WolfAiClock.Now;
            var zdo = state.Data;
            string prey = selected ? WolfState.PrefabName(selected.gameObject) : "none";
            return FormattableString.Invariant($" target={(selected ? selected.GetZDOID() : ZDOID.None)} prey={prey} alerted={ai.IsAlerted()} returning={returning} retreating={retreating} localDefense={localDefense} returnPause={Math.Max(0.0, returnCooldownUntil - now):0.00}s orderPause={Math.Max(0.0, state.NoAggroUntil - now):0.00}s blockedTarget={blockedTarget} blockedFor={Math.Max(0.0, blockedTargetUntil - now):0.00}s blockedReason={blockedReason} alarmTarget={zdo.GetZDOID(AlertTargetKey)} alarmFor={Math.Max(0.0, zdo.GetLong("torvitor.alert.until.real") / 1000d - now):0.00}s lastCombatReason={lastCombatReason} rejectedTarget={lastRejectedCombat} rejectedReason={lastRejectedReasonCombat}")
                + FormattableString.Invariant($" combatAlertFor={Math.Max(0.0, combatAlertUntil - now):0.00}s")
                + $" blockedAllowsDefense={blockedAllowsDefense} blockedFreshHit={blockedFreshHit}"
                + (WolfPolicy.IsStationed(state.Mode)
                    ? UseSimpleGuard
                        ? FormattableString.Invariant($" walkGoal={destination} drive={lastDrive} speedXZ={PlanarSpeed():0.00}m/s guardMovement=native guardStuckSeconds={Settings.GuardRescueDelay:0.0} guardCooldownSeconds={Settings.GuardRescueCooldown:0.0}") + SimpleGuardRecoveryDiagnostic
                        : FormattableString.Invariant($" walkGoal={destination} rescue={rescueStatus} rescueRetryIn={Math.Max(0.0, rescueAfter - now):0.00}s") + RescueDiagnostic + RecoveryRetryDiagnostic
                    : string.Empty);
        }
    }

    /// <summary>
    /// Single point for changing the target; it persists the engaged id and the defence flag and
    /// logs the change.
    /// </summary>
    private void ChangeSelection(Character target, bool defense, string reason)
    {
        if (!target) defense = false;
        // Nothing changes when target, defence mode and the persisted id already match.
        if (ReferenceEquals(selected, target) && localDefense == defense
            && (!state || !state.IsOwner
                || state.Data.GetZDOID(EngagedTargetKey) == (target ? target.GetZDOID() : ZDOID.None)))
            return;
        var previous = selected;
        // Releasing a target that was set but is now destroyed or dead sets a handoff flag, so the
        // next tick scans for a replacement.
        if (!target && !ReferenceEquals(previous, null) && (!previous || previous.IsDead()))
            pendingCombatHandoff = true;
        var previousId = previous ? previous.GetZDOID() : ZDOID.None;
        selected = target;
        localDefense = defense;
        lastCombatReason = reason;
        // Pursuit stuck tracking always restarts on a change of target.
        combatStuck.Reset();
        if (state && state.IsOwner)
        {
            state.Data.Set(EngagedTargetKey, target ? target.GetZDOID() : ZDOID.None);
            state.Data.Set(LocalDefenseKey, defense);
        }
        TraceCombat(target ? "acquired" : "released", target ? target : previous, reason, $"previous={previousId}");
    }

    /// <summary>
    /// Blocks the current target for WolfAiTimers.BlockSeconds; allowDefense lets a new aggression
    /// by it lift the block.
    /// </summary>
    private void BlockCombatTarget(string reason, bool allowDefense)
    {
        if (!selected) return;
        blockedTarget = selected.GetZDOID();
        // The start time uses WolfState seconds so it can be compared with alarm notification
        // times; the deadline uses WolfAiClock.
        blockedTargetAt = WolfState.Now;
        blockedTargetUntil = WolfAiClock.Now + WolfAiTimers.BlockSeconds;
        blockedAllowsDefense = allowDefense;
        blockedFreshHit = false;
        blockedReason = reason;
        if (state && state.IsOwner)
        {
            var zdo = state.Data;
            zdo.Set(BlockTargetKey, blockedTarget);
            zdo.Set(BlockAtKey, (long)(blockedTargetAt * 1000));
            zdo.Set(BlockUntilKey, (long)(blockedTargetUntil * 1000));
            zdo.Set(BlockDefenseKey, allowDefense);
            zdo.Set(BlockFreshHitKey, false);
            zdo.Set(BlockReasonKey, reason);
        }
        TraceCombat("blocked", selected, reason);
    }

    /// <summary>
    /// Reads the block from the ZDO; also used by NotifyNearbyHit to refresh a wolf's view before
    /// updating it.
    /// </summary>
    private void RestoreCombatBlock()
    {
        var zdo = state.Data;
        blockedTarget = zdo.GetZDOID(BlockTargetKey);
        blockedTargetAt = zdo.GetLong(BlockAtKey) / 1000d;
        blockedTargetUntil = zdo.GetLong(BlockUntilKey) / 1000d;
        blockedAllowsDefense = zdo.GetBool(BlockDefenseKey);
        blockedFreshHit = zdo.GetBool(BlockFreshHitKey);
        blockedReason = zdo.GetString(BlockReasonKey, "none");
    }

    private void ClearCombatBlock()
    {
        blockedTarget = ZDOID.None;
        blockedTargetAt = blockedTargetUntil = 0;
        blockedReason = "none";
        blockedAllowsDefense = false;
        blockedFreshHit = false;
        if (state && state.IsOwner)
        {
            state.Data.Set(BlockTargetKey, ZDOID.None);
            state.Data.Set(BlockUntilKey, 0L);
            state.Data.Set(BlockAtKey, 0L);
            state.Data.Set(BlockReasonKey, "none");
            state.Data.Set(BlockDefenseKey, false);
            state.Data.Set(BlockFreshHitKey, false);
        }
    }

    /// <summary>
    /// For each owned adult wolf within AssistRadius of the victim whose active defence-allowing
    /// block names this attacker, the fresh-hit flag is set once, in memory and in the ZDO.
    /// </summary>
    private static void NotifyNearbyHit(Character victim, Character attacker)
    {
        float radiusSquared = Settings.AssistRadius * Settings.AssistRadius;
        foreach (var wolf in WolfState.All)
        {
            if (!wolf || !wolf.IsOwner || !wolf.Ready || wolf.IsCub) continue;
            if ((wolf.transform.position - victim.transform.position).sqrMagnitude > radiusSquared) continue;
            var brain = wolf.GetComponent<WolfBrain>();
            if (!brain) continue;
            brain.RestoreCombatBlock();
            if (brain.blockedAllowsDefense && brain.blockedTarget == attacker.GetZDOID()
                && WolfAiClock.Now < brain.blockedTargetUntil && !brain.blockedFreshHit)
            {
                brain.blockedFreshHit = true;
                wolf.Data.Set(BlockFreshHitKey, true);
            }
        }
    }

    private void TraceCombat(string action, Character target, string reason, string details = null)
    {
        if (!state || !state.IsOwner || !state.Character) return;
        double now = WolfAiClock.Now;
        // Quotes and line breaks in the tamed name are replaced so the log line stays on one line.
        string name = state.Data.GetString(ZDOVars.s_tamedName).Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
        string prey = target ? WolfState.PrefabName(target.gameObject) : "none";
        string distance = target ? FormattableString.Invariant(
            $"{Vector3.Distance(transform.position, target.transform.position):0.00}") : "none";
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"TORVITOR_COMBAT event={action} time={WolfState.Now:0.000} wolf={state.Character.GetZDOID()} name=\"{name}\" mode={state.Mode} target={(target ? target.GetZDOID() : ZDOID.None)} prey={prey} reason={reason} distance={distance} localDefense={localDefense} returning={returning} retreating={retreating} returnPause={Math.Max(0.0, returnCooldownUntil - now):0.00}s blockedTarget={blockedTarget} blockedFor={Math.Max(0.0, blockedTargetUntil - now):0.00}s position={transform.position} {details}"));
    }

    private void TraceRejectedThreat(Character target, ThreatCandidate facts, string terrainReason)
    {
        lastRejectedCombat = target.GetZDOID();
        lastRejectedReasonCombat = terrainReason ?? RejectionReason(target, facts);
        double now = WolfAiClock.Now;
        // Rejections are always recorded for diagnostics but logged at most once every 3 seconds.
        if (now < nextRejectedCombatLog) return;
        nextRejectedCombatLog = now + 3;
        TraceCombat("rejected", target, lastRejectedReasonCombat);
    }

    /// <summary>
    /// Explains a refused target by replaying checks in a fixed order; the first match is the
    /// reason.
    /// </summary>
    private string RejectionReason(Character target, ThreatCandidate facts)
    {
        if (!target || !facts.IsAlive) return "target-gone-or-dead";
        if (target.IsPlayer() || facts.IsTamed) return "protected-target";
        if (target.m_aiSkipTarget) return "native-skip-target";
        if (retreating) return "low-health-retreat";
        if (state.Mode == WolfMode.Regroup) return "regroup-order";
        if (WolfAiClock.Now < state.NoAggroUntil) return "order-suppression";
        if (!WolfPolicy.IsStationed(state.Mode) && !leader) return "leader-unavailable";
        // A navigation-blocked target stays refused until a new aggression after the block.
        if (facts.NavigationBlocked && !facts.NewAggressionAfterBlock)
            return blockedAllowsDefense ? "blocked-awaiting-new-aggression" : "hazard-block";
        // Local-defence targets need an active defensive threat within assist and detection range.
        if (WolfPolicy.RequiresLocalDefense(context, facts))
        {
            if (!WolfPolicy.HasDefensiveThreat(facts))
                return localDefense ? "local-alarm-expired" : "automatic-return-without-aggression";
            if (facts.DistanceFromWolf > Mathf.Min(Settings.AssistRadius, Settings.DetectionRadius))
                return "aggressor-outside-assistance";
        }
        // Guards refuse targets beyond GuardChaseRadius from home, or local-defence targets when
        // the wolf itself is beyond that radius.
        if (WolfPolicy.IsStationed(state.Mode)
            && (facts.DistanceFromAnchor > Settings.GuardChaseRadius
                || WolfPolicy.RequiresLocalDefense(context, facts) && context.WolfDistanceFromAnchor > Settings.GuardChaseRadius))
            return "guard-chase-limit";
        // Escorts refuse targets beyond the escort target radius from the leader; manual and
        // defence targets are also refused when the wolf itself is that far.
        if (!WolfPolicy.IsStationed(state.Mode)
            && (facts.DistanceFromLeader > WolfPolicy.EscortTargetRadius(context, facts)
                || (facts.IsManualTarget || WolfPolicy.RequiresLocalDefense(context, facts))
                    && context.WolfDistanceFromLeader > WolfPolicy.EscortTargetRadius(context, facts)))
            return facts.IsManualTarget ? "manual-attack-limit" : "escort-chase-limit";
        // Non-current targets must be within the detection radius.
        if (!facts.IsCurrentTarget && facts.DistanceFromWolf > Settings.DetectionRadius) return "outside-detection";
        if (!facts.IsHostile && !facts.AttackedSelf && !facts.AttackedOwner && !facts.AttackedPack) return "not-hostile";
        if (!facts.IsDetected && !facts.AttackedSelf && !facts.AttackedOwner && !facts.AttackedPack) return "not-sensed";
        return "candidate-ineligible";
    }

    /// <summary>
    /// Meal tracing happens only while the owning client controls the wolf.
    /// </summary>
    private bool TracesGroundMeals => hadAuthority && state && state.IsOwner;

    private string FoodWolfIdentity =>
        $"wolf={state.Character.GetZDOID()} name={state.Data.GetString(ZDOVars.s_tamedName)}";

    /// <summary>
    /// attempt is 0 when no item is tracked.
    /// </summary>
    private string GroundFoodLabel =>
        $"item={tracedItem} itemId={groundMeal.Target} attempt={(groundMeal.Target == 0 ? 0 : groundMeal.Sequence)} observerId={groundObserver}";

    private void MarkGroundMealReturnObserved()
    {
        observedReturnSequence = groundMeal.Sequence;
    }

    /// <summary>
    /// Hands the most recent finished meal to a return trace at most once, and only within 10
    /// seconds of its outcome; ended observations are excluded.
    /// </summary>
    private bool TryTakeRecentGroundMeal(out string label)
    {
        label = null;
        if (groundMeal.Target == 0 || groundMeal.Active || groundOutcome == "observation_ended"
            || observedReturnSequence == groundMeal.Sequence) return false;
        double age = WolfState.Now - groundEventAt;
        // A negative age means the clock went back, and such a meal is ignored.
        if (age < 0 || age > 10) return false;
        MarkGroundMealReturnObserved();
        label = FormattableString.Invariant($"{GroundFoodLabel} lastOutcome={groundOutcome} eventAge={age:0.00}s");
        return true;
    }

    /// <summary>
    /// Ground-food diagnostic suffix; empty when not tracing.
    /// </summary>
    private string GroundFoodDiagnostic
    {
        get
        {
            if (!TracesGroundMeals) return string.Empty;
            string search = groundSearch == "unobserved" ? groundSearch : FormattableString.Invariant(
                $"{groundSearch} groundSearchRadius={groundSearchRadius:0.#}m groundSearchAge={Math.Max(0.0, WolfState.Now - groundSearchAt):0.0}s");
            return FormattableString.Invariant($" hungry={(tameable && tameable.IsHungry())} groundSearch={search} groundSearchInterval={(state.AI ? state.AI.m_consumeSearchInterval : 0f):0.0}s foodRoute={(UseSimpleGuard ? "native-simple" : movement.FoodApproachStatus)} groundMeal={groundOutcome} {GroundFoodLabel} groundReason=\"{groundReason}\"");
        }
    }

    private void RecordGroundSearch(string result, float radius)
    {
        if (!TracesGroundMeals) return;
        groundSearch = result;
        groundSearchAt = WolfState.Now;
        groundSearchRadius = radius;
    }

    /// <summary>
    /// Starts tracing a newly chosen ground item; reselecting the item already traced does nothing.
    /// </summary>
    private void TraceGroundFoodSelected(ItemDrop food)
    {
        if (groundMeal.Active && ReferenceEquals(tracedDrop, food)) return;
        if (!food || !TracesGroundMeals) return;
        // A different item ends the previous trace as abandoned.
        if (groundMeal.Active) TraceGroundFoodAbandoned("la IA eligió otra pieza");
        // Only when groundMeal accepts the new id are positions and identity snapshotted and the
        // selection logged.
        if (!groundMeal.Select(food.GetInstanceID())) return;
        tracedDrop = food;
        tracedWolf = FoodWolfIdentity;
        groundObserver = GetInstanceID();
        tracedItem = WolfState.PrefabName(food.gameObject);
        tracedHome = state.Home;
        tracedItemPosition = food.transform.position;
        tracedWolfPosition = transform.position;
        WriteGroundMeal("selected", string.Empty);
    }

    /// <summary>
    /// After the native consume tick, a traced item that is gone or no longer the target ends the
    /// trace with a matching reason.
    /// </summary>
    private void ReconcileGroundFood(ItemDrop current)
    {
        if (!groundMeal.Active || ReferenceEquals(tracedDrop, current) && tracedDrop) return;
        TraceGroundFoodAbandoned(!tracedDrop ? "la pieza ya no está disponible"
            : current ? "la IA cambió de objetivo de comida" : "la IA soltó el objetivo sin bocado confirmado");
    }

    /// <summary>
    /// A refusal of the traced item ends its trace; other ground items get a candidate log
    /// throttled to once per 30 seconds for the same id and reason.
    /// </summary>
    private void TraceGroundFoodRejected(Object food, string reason)
    {
        if (groundMeal.Active && ReferenceEquals(tracedDrop, food))
        {
            TraceGroundFoodAbandoned(reason);
            return;
        }
        if (!(food is ItemDrop drop) || !drop || !TracesGroundMeals) return;
        double now = WolfState.Now;
        int id = drop.GetInstanceID();
        if (lastRejectedId == id && lastRejectedReason == reason && now < nextCandidateReport) return;
        lastRejectedId = id;
        lastRejectedReason = reason;
        nextCandidateReport = now + 30;
        Vector3 position = drop.transform.position;
        // Also logs water depth and whether the item is unreachable underwater.
        bool unreachable = WolfFoodReach.IsInaccessible(state.Character, drop,
            state.AI ? state.AI.m_consumeRange : 0f, out float depth);
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"TORVITOR_MEAL event=candidate_rejected {FoodWolfIdentity} source=ground item={WolfState.PrefabName(drop.gameObject)} itemId={id} time={now:0.00} distanceToItem={Vector3.Distance(transform.position, position):0.00}m itemHomeXZ={HorizontalDistance(position, state.Home):0.00}m itemPos={position} waterDepth={depth:0.00}m submergedUnreachable={unreachable} reason=\"{reason}\""));
    }

    private void TraceGroundFoodConsumed(ItemDrop food)
    {
        // Only a bite during native food evaluation on the current consume target, which is also
        // the traced item, counts as a confirmed meal.
        if (!nativeFoodEvaluation || troughFoodEvaluation || !TracesGroundMeals
            || ReferenceEquals(food, null) || !ReferenceEquals(food, FoodTarget(state.AI))) return;
        if (!groundMeal.Active || !ReferenceEquals(food, tracedDrop)) return;
        FinishGroundMeal("consumed", "bocado confirmado");
    }

    private void TraceGroundFoodAbandoned(string reason)
    {
        FinishGroundMeal("abandoned", reason);
    }

    private void TraceGroundFoodObservationEnded(string reason)
    {
        FinishGroundMeal("observation_ended", reason);
    }

    /// <summary>
    /// Writes an outcome only when groundMeal.End accepts the tracked target; the last item
    /// position is refreshed if the item still exists.
    /// </summary>
    private void FinishGroundMeal(string outcome, string reason)
    {
        if (!groundMeal.End(groundMeal.Target)) return;
        if (tracedDrop) tracedItemPosition = tracedDrop.transform.position;
        WriteGroundMeal(outcome, reason);
        tracedDrop = null;
    }

    private void WriteGroundMeal(string outcome, string reason)
    {
        groundOutcome = outcome;
        groundReason = reason;
        groundEventAt = WolfState.Now;
        // The wolf position is refreshed only while the component and transform still exist.
        if (this && transform) tracedWolfPosition = transform.position;
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"TORVITOR_MEAL event={outcome} {tracedWolf} source=ground {GroundFoodLabel} time={groundEventAt:0.00} wolfPos={tracedWolfPosition} lastItemPos={tracedItemPosition} distanceToItem={Vector3.Distance(tracedWolfPosition, tracedItemPosition):0.00}m wolfHomeXZ={HorizontalDistance(tracedWolfPosition, tracedHome):0.00}m itemHomeXZ={HorizontalDistance(tracedItemPosition, tracedHome):0.00}m reason=\"{reason}\""));
    }

    /// <summary>
    /// Clears tracing counters; the observed-return sequence is not reset.
    /// </summary>
    private void ResetGroundFoodDiagnostics()
    {
        groundMeal.Reset();
        tracedDrop = null;
        tracedItem = "none";
        groundOutcome = "none";
        groundReason = string.Empty;
        groundSearch = "unobserved";
        groundSearchRadius = 0f;
        lastRejectedId = 0;
        groundObserver = 0;
    }

    /// <summary>
    /// Reasons are checked in priority order, so a combat target is reported even if bounds were
    /// also exceeded.
    /// </summary>
    private string DescribeFoodTripInterruption(bool retained, bool withinBounds, bool hasCombatTarget)
    {
        if (hasCombatTarget) return "amenaza adquirida";
        if (retreating) return "retirada por heridas";
        if (avoidingHazard || nativeHazardAvoiding) return "evitando peligro";
        if (returning) return "regreso al hogar ya activo";
        if (!withinBounds) return "fuera del limite de la excursion";
        if (!retained)
        {
            if (tameable && !tameable.IsHungry()) return "fin del hambre sin bocado observado de esta pieza";
            if (!guardFoodTarget) return "la pieza ya no esta disponible";
            return "objetivo de comida ya no retenido";
        }
        return "plazo o reloj de la excursion";
    }

    internal string FoodReturnSnapshot
    {
        get
        {
            if (!state || !state.IsOwner || !state.Character || !WolfPolicy.IsStationed(state.Mode)) return string.Empty;
            // Shows whether the current return is from a food trip, an ordinary return, or none.
            string kind = guardFoodTrip.ReturnRequired ? "food" : returning ? "ordinary" : "none";
            return FormattableString.Invariant(
                $" returnKind={kind} homeXZ={HorizontalDistance(transform.position, state.Home):0.00}m drive={lastDrive} speedXZ={PlanarSpeed():0.00}m/s");
        }
    }

    /// <summary>
    /// Starting a trace first closes any existing one as ended.
    /// </summary>
    private void BeginFoodReturnDiagnostics(string food, bool ordinary = false)
    {
        ClearFoodReturnDiagnostics("inicio de otro regreso");
        string kind = ordinary ? "ordinary correlation=temporal" : "food correlation=excursion";
        foodReturnTrace = new FoodReturnTrace(FoodWolfIdentity + " returnKind=" + kind + " " + food, ordinary);
    }

    /// <summary>
    /// After an ownership change the item is unknown, so a placeholder label is used.
    /// </summary>
    private void RestoreFoodReturnDiagnostics()
    {
        BeginFoodReturnDiagnostics("item=unknown source=ownership-transfer");
    }

    /// <summary>
    /// Links a meal to an ordinary return, or marks the meal handled when combat, retreat or a
    /// hazard interrupts.
    /// </summary>
    private void ObserveOrdinaryFoodReturn()
    {
        if (selected || retreating || avoidingHazard || nativeHazardAvoiding)
        {
            string reason = selected ? "objetivo de combate" : retreating ? "retirada por heridas" : "evitando peligro";
            // A meal not finished by a trip or current eating is logged as abandoned for the
            // interrupting reason.
            if (!guardFoodTrip.Pending && groundMeal.Active && !nativeEating) TraceGroundFoodAbandoned(reason);
            MarkGroundMealReturnObserved();
            if (foodReturnTrace?.Ordinary == true) ClearFoodReturnDiagnostics(reason);
            return;
        }
        // A trace starts only when an ordinary return began this tick, no trip is pending, no
        // trace exists and a recent meal is available.
        if (ordinaryReturnBeganThisTick && returning && !guardFoodTrip.Pending && foodReturnTrace == null
            && TryTakeRecentGroundMeal(out string label))
            BeginFoodReturnDiagnostics(label, true);
    }

    private void ObserveFoodReturnDrive(float dt)
    {
        var trace = foodReturnTrace;
        // Sampling runs only while the traced return is active and the wolf is not retreating.
        if (trace == null || !trace.Ordinary && !guardFoodTrip.ReturnRequired
            || !returning || retreating || !state.IsOwner) return;
        // Only custom return drive outcomes are sampled; native, food and other drives are
        // ignored.
        if (lastDrive != "route-run" && lastDrive != "stop-no-route" && lastDrive != "stop-deferred"
            && lastDrive != "stop-arrived" && lastDrive != "stop-danger") return;
        float speed = PlanarSpeed();
        trace.Speed.Observe(speed, dt);
        // After the start line, at most 8 samples are logged, each at least 2 active seconds
        // apart.
        if (trace.Started && (trace.SamplesLogged >= 8 || trace.Speed.Seconds < trace.NextSample)) return;
        string kind = trace.Started ? "sample" : "start";
        if (trace.Started) trace.SamplesLogged++;
        trace.Started = true;
        trace.NextSample = trace.Speed.Seconds + 2;
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"TORVITOR_FOOD_RETURN event={kind} {trace.Identity} homeXZ={HorizontalDistance(transform.position, state.Home):0.00}m drive={lastDrive} speedXZ={speed:0.00}m/s activeSeconds={trace.Speed.Seconds:0.00}"));
    }

    private void FinishFoodReturnDiagnostics(string eventName, string reason)
    {
        var trace = foodReturnTrace;
        if (trace == null) return;
        // Speed is reported as unmeasured when no active time has accumulated.
        string speed = trace.Speed.Seconds > 0
            ? FormattableString.Invariant($"meanSpeedXZ={trace.Speed.Mean:0.00}m/s peakSpeedXZ={trace.Speed.Peak:0.00}m/s")
            : "meanSpeedXZ=unmeasured peakSpeedXZ=unmeasured";
        string arrival = eventName == "arrived"
            ? FormattableString.Invariant($" homeXZ={HorizontalDistance(transform.position, state.Home):0.00}m deltaY={transform.position.y - state.Home.y:0.00}m")
            : string.Empty;
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"TORVITOR_FOOD_RETURN event={eventName} {trace.Identity}{arrival} {speed} activeSeconds={trace.Speed.Seconds:0.00} rescued={trace.Rescued} reason={reason}"));
        foodReturnTrace = null;
    }

    private void ClearFoodReturnDiagnostics(string reason)
    {
        FinishFoodReturnDiagnostics("ended", reason);
    }

    /// <summary>
    /// Hazard movement state: the escape flag, a short probe cache keyed by origin and direction,
    /// and counters for diagnostics.
    /// </summary>
    private bool hazardEscapeSteering;
    private double hazardProbeUntil, hazardBlockedUntil;
    private Vector3 hazardProbeOrigin, hazardProbeDirection;
    private bool hazardProbeSafe;
    private int hazardProbeCount;
    private string hazardMoveReason = "none";

    internal string HazardDiagnostic =>
        FormattableString.Invariant($" hazardEvading={avoidingHazard} hazardExit={hazards != null && hazards.HasDestination} hazardMove={hazardMoveReason} hazardBlockedFor={Math.Max(0.0, hazardBlockedUntil - WolfAiClock.Now):0.00}s hazardProbes={hazardProbeCount} hazardRetryTarget={lastUnsafeTarget} hazardRetryFor={hazardRetries.Remaining(lastUnsafeTarget, WolfAiClock.Now):0.00}s");

    /// <summary>
    /// Runs after every MoveTowards on this wolf and zeroes the actual move direction when the next
    /// step would enter a liquid hazard.
    /// </summary>
    internal void GuardHazardMovement(Vector3 requestedDirection)
    {
        if (!Settings.Enabled || !Settings.AvoidHazards || !state || !state.Ready || !state.IsOwner || !ai
            || !state.Character || state.Character.IsDead() || state.Character.HaveRider()
            || state.Character.IsRiding() || state.Character.GetStandingOnShip()
            || state.Character.IsAttachedToShip()) return;
        using var perf = WolfPerf.Measure();
        var character = state.Character;
        // The actual direction after native steering is checked, not the requested one.
        Vector3 direction = ActualMoveDirection(character);
        // Non-finite direction or position stops movement outright.
        if (!Finite(direction) || !Finite(transform.position)) { character.SetMoveDir(Vector3.zero); return; }
        direction.y = 0; if (direction.sqrMagnitude < 0.0001f) return;
        direction.Normalize();
        // During an escape the wolf only moves while facing within about 11.5 degrees of the
        // requested direction (dot 0.98); otherwise it turns in place.
        if (hazardEscapeSteering)
        {
            requestedDirection.y = 0;
            if (requestedDirection.sqrMagnitude < 0.0001f
                || Vector3.Dot(direction, requestedDirection.normalized) < 0.98f)
            { character.SetMoveDir(Vector3.zero); hazardMoveReason = "escape-turn"; return; }
            hazardMoveReason = "escape-corridor";
            return;
        }
        Vector3 origin = transform.position; double now = WolfAiClock.Now;
        // A probe is reused for up to its lifetime while the wolf moved less than 0.2 m (squared
        // 0.04) and the direction is within about 5.7 degrees (dot 0.995).
        bool cachedProbe = now < hazardProbeUntil && (origin - hazardProbeOrigin).sqrMagnitude <= 0.04f
            && Vector3.Dot(direction, hazardProbeDirection) >= 0.995f;
        bool safe = cachedProbe ? hazardProbeSafe :
            SafeLiquidStep(origin, direction, character);
        if (!cachedProbe)
        {
            hazardProbeOrigin = origin; hazardProbeDirection = direction; hazardProbeSafe = safe;
            // A safe result is cached for 0.1 s, an unsafe one for 0.25 s.
            hazardProbeUntil = now + (safe ? 0.1 : 0.25);
        }
        if (safe) return;
        // An unsafe step stops the wolf and keeps it alerted when it has a target or is in its
        // awareness window.
        character.SetMoveDir(Vector3.zero);
        hazardBlockedUntil = now + 0.25; hazardMoveReason = "liquid-edge";
        if (selected) RememberCombatAwareness(now);
        if (selected || CombatAwarenessActive(now)) SetAlerted(ai, true);
    }

    // Samples three points ahead along the movement direction and rejects
    // the step if any of them lies in boiling water or lava.
    private bool SafeLiquidStep(Vector3 from, Vector3 direction, Character character)
    {
        // Probe horizon is radius plus 0.8 clamped to 1.0–1.6 m; a 0.5 m radius gives 1.3 m,
        // probed at about 0.43, 0.87 and 1.3 m ahead.
        float horizon = Mathf.Clamp(character.GetRadius() + 0.8f, 1.0f, 1.6f);
        for (int step = 1; step <= 3; step++)
        {
            Vector3 point = from + direction * (horizon * step / 3f);
            // Only points in Ashlands terrain or its ocean gradient are probed; other points pass.
            if (WorldGenerator.GetAshlandsOceanGradient(point) > 0f
                || WorldGenerator.IsAshlands(point.x, point.z))
            {
                hazardProbeCount++;
                // A floor within 0.45 m above the starting height is taken as the step surface.
                if (Physics.Raycast(point + Vector3.up * 0.45f, Vector3.down,
                    out var shallowFloor, 1.6f, HazardFloorMask,
                    QueryTriggerInteraction.Ignore) && shallowFloor.point.y <= from.y + 0.45f)
                    point.y = shallowFloor.point.y;
                else
                {
                    // Otherwise the point is lowered just below any water surface found, or
                    // dropped onto a floor up to 50 m below; with neither, the step is refused.
                    float level = Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
                    if (level > -9999f) point.y = Mathf.Min(point.y, level - 0.05f);
                    else if (Physics.Raycast(point + Vector3.up * 0.45f, Vector3.down,
                        out var dryFloor, 50f, HazardFloorMask, QueryTriggerInteraction.Ignore))
                        point.y = dryFloor.point.y;
                    else return false;
                }
                // The adjusted point is then tested for boiling water and lava.
                if (WolfLiquidHazards.IsBoilingWater(point) || WolfLiquidHazards.LavaAtPoint(point)) return false;
            }
        }
        return true;
    }

    internal float RescueSourceLimit => RescueSourceLimitFor(state ? state.Mode : default);
    internal static float RescueSourceLimitFor(WolfMode mode)
    {
        return mode is WolfMode.Escort or WolfMode.Regroup ? EscortRescueSourceLimit
            : GuardRescueSourceLimit;
    }
    /// <summary>
    /// A rescue is only attempted when both points are finite, the height difference is at most 30
    /// m and the distance is within the mode's limit (200 m for escort and regroup, 120 m
    /// otherwise).
    /// </summary>
    internal static bool IsWithinRescueSourceRange(WolfMode mode, Vector3 origin, Vector3 center)
    {
        return WolfState.IsFinite(origin) && WolfState.IsFinite(center)
            && Mathf.Abs(center.y - origin.y) <= RescueVerticalLimit
            && Vector3.Distance(center, origin) <= RescueSourceLimitFor(mode);
    }
    internal const float EscortRescueSourceLimit = 200;
    internal const float GuardRescueSourceLimit = 120;
    internal const float RescueVerticalLimit = 30;
    /// <summary>
    /// A ticket object identifies one wolf's place in the shared queue; replacing or clearing the
    /// field makes the old ticket stale.
    /// </summary>
    private sealed class RescueTicket { internal WolfBrain Brain; }
    private RescueTicket rescueTicket;
    private bool rescueSearchPending;
    /// <summary>
    /// Shared by custom rescue and simple guard recovery, so only one placement search of either
    /// kind runs per frame.
    /// </summary>
    private static int lastRescueFrame = -1;
    private readonly WolfRescuePlacement.Search rescueSearch = new();
    private string lastRescueSearchSummary = "none";
    /// <summary>
    /// guardWaterExit keeps a guard returning until it has been out of water for a second;
    /// guardDrySince marks when it left the water.
    /// </summary>
    private bool guardWaterExit;
    private double guardDrySince = -1;
    private const string RescueFailureCountKey = "torvitor.rescue.failures";
    private const string RescueFailurePositionKey = "torvitor.rescue.failurePos";
    private const string RescueFailureAnchorKey = "torvitor.rescue.failureAnchor";
    private const string RescueFailureModeKey = "torvitor.rescue.failureMode";
    private const string RescueFailureOrderKey = "torvitor.rescue.failureOrder";
    /// <summary>
    /// Failure backoff state, persisted so a new owner keeps the retry delay and failure context.
    /// </summary>
    private int rescueFailureStreak;
    private Vector3 rescueFailurePosition, rescueFailureAnchor;
    private WolfMode rescueFailureMode;
    private bool hasRescueFailureContext;
    private double rescueSearchMilliseconds, rescueSearchMaxSliceMilliseconds, rescueRetryDelay;
    private int rescueSearchSlices;
    private string RecoveryRetryDiagnostic =>
        FormattableString.Invariant($" rescueFailures={rescueFailureStreak} rescueDelay={rescueRetryDelay:0.00}s rescueSearchMs={rescueSearchMilliseconds:0.000} rescueSliceMaxMs={rescueSearchMaxSliceMilliseconds:0.000} rescueSlices={rescueSearchSlices}");

    private void RestoreRecoveryBackoff()
    {
        // The streak is clamped to 0–31; missing position, anchor and mode default to the current
        // values.
        rescueFailureStreak = Mathf.Clamp(state.Data.GetInt(RescueFailureCountKey), 0, 31);
        rescueFailurePosition = state.Data.GetVec3(RescueFailurePositionKey, transform.position);
        rescueFailureAnchor = state.Data.GetVec3(RescueFailureAnchorKey, state.Home);
        rescueFailureMode = (WolfMode)state.Data.GetInt(RescueFailureModeKey, (int)state.Mode);
        // Context exists only with a streak and valid persisted values.
        hasRescueFailureContext = rescueFailureStreak > 0
            && WolfState.IsFinite(rescueFailurePosition)
            && WolfState.IsFinite(rescueFailureAnchor)
            && Enum.IsDefined(typeof(WolfMode), rescueFailureMode);
        rescueRetryDelay = RescueRetryPolicy.DelaySeconds(rescueFailureStreak,
            Settings.RescueCooldown, Settings.RescueMaxRetrySeconds);
        rescueSearchMilliseconds = rescueSearchMaxSliceMilliseconds = 0;
        rescueSearchSlices = 0;
        long orderMilliseconds = (long)(state.LastOrderAt * 1000);
        // A failure streak recorded under an older order is discarded at once.
        if (rescueFailureStreak > 0 && state.Data.GetLong(RescueFailureOrderKey, orderMilliseconds) != orderMilliseconds)
            ResetRecoveryBackoff(WolfAiClock.Now, false);
    }

    /// <summary>
    /// With retainBaseDelay false the backoff clears and rescue becomes due now; with true it does
    /// nothing when there is no streak, and otherwise pulls rescueAfter no later than now plus
    /// RescueCooldown.
    /// </summary>
    private void ResetRecoveryBackoff(double now, bool retainBaseDelay = true)
    {
        if (!state.IsOwner || state.Data == null || retainBaseDelay && rescueFailureStreak == 0) return;
        rescueFailureStreak = 0;
        hasRescueFailureContext = false;
        rescueRetryDelay = Settings.RescueCooldown;
        rescueAfter = retainBaseDelay ? Math.Min(rescueAfter, now + Settings.RescueCooldown) : now;
        state.Data.Set(RescueFailureCountKey, 0);
        state.Data.Set(RescueCooldownKey, (long)(rescueAfter * 1000));
    }

    /// <summary>
    /// A failure streak only applies while the wolf is still stuck in the same situation.
    /// </summary>
    private void RefreshRecoveryBackoff(double now, Vector3 center, bool progressing)
    {
        if (rescueFailureStreak == 0 || !hasRescueFailureContext) return;
        // The anchor may move 0.1 m for stationed wolves and 2 m for escorts before the context
        // counts as lost.
        float targetAllowance = WolfPolicy.IsStationed(state.Mode) ? 0.1f : 2.0f;
        // Moving at least max(1.5, ProgressMeters times 3) from the failure spot also counts; with
        // 0.6 that is 1.8 m.
        bool lostContext = rescueFailureMode != state.Mode
            || Vector3.Distance(center, rescueFailureAnchor) > targetAllowance
            || Vector3.Distance(transform.position, rescueFailurePosition)
                >= Math.Max(1.5f, rescueSettings.ProgressMeters * 3);
        if (progressing || lostContext) ResetRecoveryBackoff(now);
    }

    /// <summary>
    /// Tracks whether a guard must keep exiting water: ineligible clears, being wet sets, and a dry
    /// second clears.
    /// </summary>
    private void UpdateGuardWaterExit(double now, bool eligible, bool wet)
    {
        if (!eligible)
        {
            guardWaterExit = false;
            guardDrySince = -1;
            return;
        }
        if (wet)
        {
            guardWaterExit = true;
            guardDrySince = -1;
            return;
        }
        if (!guardWaterExit) return;
        // The dry timer restarts if it was unset or the clock went back.
        if (guardDrySince < 0 || now < guardDrySince) guardDrySince = now;
        if (now - guardDrySince >= 1)
        {
            guardWaterExit = false;
            guardDrySince = -1;
        }
    }

    /// <summary>
    /// Drops the queue ticket and any pending search, keeping its summary for diagnostics.
    /// </summary>
    private void CancelRescueSearch()
    {
        rescueTicket = null;
        if (!rescueSearchPending) return;
        lastRescueSearchSummary = "cancelled:" + rescueSearch.Summary;
        rescueSearch.Reset(); rescueSearchPending = false;
    }

    /// <summary>
    /// Returns true when this wolf may run one rescue search slice now; otherwise the status
    /// becomes queued.
    /// </summary>
    private bool TakeRescueSlice()
    {
        // A FIFO queue shares the one-search-per-frame slot between wolves.
        if (rescueTicket == null)
        {
            // The ticket is created once and kept across frames until served or cancelled.
            rescueTicket = new RescueTicket { Brain = this };
            RescueQueue.Enqueue(rescueTicket);
        }
        // Stale tickets at the head, from destroyed brains or replaced tickets, are removed so
        // they cannot block the queue.
        while (RescueQueue.Count > 0)
        {
            var head = RescueQueue.Peek();
            if (!head.Brain || head.Brain.rescueTicket != head) { RescueQueue.Dequeue(); continue; }
            break;
        }
        // Even at the head, the frame slot may already be taken by another search this frame.
        if (RescueQueue.Count == 0 || RescueQueue.Peek() != rescueTicket || !TryTakeRescueSlice())
        {
            rescueStatus = "queued"; return false;
        }
        RescueQueue.Dequeue(); rescueTicket = null; return true;
    }

    internal static bool TryTakeRescueSlice()
    {
        if (lastRescueFrame == Time.frameCount) return false;
        lastRescueFrame = Time.frameCount; return true;
    }

    /// <summary>
    /// Advances a multi-frame placement search by one slice and applies the result: success resets
    /// backoff and guard returns, failure grows the backoff and persists its context.
    /// </summary>
    private void AdvanceRescueSearch(double now, Vector3 center, bool patrolPending)
    {
        if (!state.IsOwner || state.Data == null) { CancelRescueSearch(); rescueStatus = "authority-changed"; return; }
        // No slice this frame means the search waits in the queue.
        if (!TakeRescueSlice()) return;
        // A new search starts the rescue cooldown at once, so cancelling midway does not allow an
        // immediate retry.
        if (!rescueSearchPending)
        {
            rescueSearch.Reset(); rescueSearchPending = true; rescueSearchMilliseconds = rescueSearchMaxSliceMilliseconds = 0;
            rescueSearchSlices = 0;
            rescueLastAttemptAt = now; rescueAfter = now + Settings.RescueCooldown;
            state.Data.Set(RescueCooldownKey, (long)(rescueAfter * 1000));
        }
        Vector3 origin = transform.position; bool swimming = state.Character.IsSwimming();
        float forwardSpeed = PlanarSpeed(); string drive = lastDrive;
        // Slice time is measured with Stopwatch for diagnostics.
        var attemptStarted = Stopwatch.GetTimestamp();
        var result = TryRescue(center);
        double sliceMilliseconds = (Stopwatch.GetTimestamp() - attemptStarted) * 1000d / Stopwatch.Frequency;
        rescueSearchMilliseconds += sliceMilliseconds;
        rescueSearchMaxSliceMilliseconds = Math.Max(rescueSearchMaxSliceMilliseconds, sliceMilliseconds);
        rescueSearchSlices++;
        // Ownership can change during the slice; the search is then dropped.
        if (!state.IsOwner || state.Data == null)
        {
            CancelRescueSearch();
            rescueStatus = "authority-changed"; return;
        }
        if (result == WolfRescuePlacement.Result.Pending) { rescueStatus = "searching"; return; }
        rescueSearchPending = false;
        lastRescueSearchSummary = rescueSearch.Summary;
        // Success: the streak resets and the next rescue waits a base cooldown.
        if (result == WolfRescuePlacement.Result.Found)
        {
            rescueFailureStreak = 0;
            hasRescueFailureContext = false;
            rescueRetryDelay = Settings.RescueCooldown;
            rescueAfter = now + rescueRetryDelay;
            state.Data.Set(RescueFailureCountKey, 0);
            state.Data.Set(RescueCooldownKey, (long)(rescueAfter * 1000));
            stuck.Reset(); movement.Reset(); guardWaterExit = false; guardDrySince = -1;
            // A stationed wolf rescued without a food trip ends its return and starts the return
            // cooldown; guard mode also accepts its new patrol position.
            if (WolfPolicy.IsStationed(state.Mode) && !guardFoodTrip.Pending)
            {
                returning = false;
                if (state.Mode == WolfMode.Guard) movement.AcceptGuardPlacement(WolfState.Now);
                state.Data.Set(ReturningKey, false);
                returnCooldownUntil = now + Settings.ReturnCooldownSeconds;
                state.Data.Set(ReturnCooldownKey, (long)(returnCooldownUntil * 1000));
                TraceCombat("return", null, "rescued-to-guard-area");
            }
            Activity = "Rescatado"; rescueStatus = "rescued"; rescueLastFailure = "none";
            // A food return that ends in a rescue is marked as rescued.
            if (foodReturnTrace != null && returning)
            {
                foodReturnTrace.Rescued = true;
                lastDrive = "rescue";
            }
            WolfPlugin.Log.LogInfo(FormattableString.Invariant($"TORVITOR_RESCUE id={state.Character.GetZDOID()} time={WolfState.Now:0.000} destination={transform.position} mode={state.Mode} origin={origin} goal={destination} drive={drive} swimming={swimming} speedXZ={forwardSpeed:0.00}m/s anchorDistance={Vector3.Distance(origin, center):0.00}m returning={returning} blockedTarget={blockedTarget} blockedFor={Math.Max(0.0, blockedTargetUntil - now):0.00}s blockedReason={blockedReason} {lastRescueSearchSummary}") + RecoveryRetryDiagnostic);
        }
        else
        {
            // Failure: the streak is capped at 31 and the delay comes from RescueRetryPolicy with
            // the base cooldown and maximum.
            rescueFailureStreak = Math.Min(31, rescueFailureStreak + 1);
            rescueFailurePosition = transform.position;
            rescueFailureAnchor = center;
            rescueFailureMode = state.Mode;
            hasRescueFailureContext = true;
            rescueRetryDelay = RescueRetryPolicy.DelaySeconds(rescueFailureStreak, Settings.RescueCooldown, Settings.RescueMaxRetrySeconds);
            rescueAfter = now + rescueRetryDelay;
            state.Data.Set(RescueFailureCountKey, rescueFailureStreak);
            state.Data.Set(RescueFailurePositionKey, rescueFailurePosition);
            state.Data.Set(RescueFailureAnchorKey, rescueFailureAnchor);
            state.Data.Set(RescueFailureModeKey, (int)rescueFailureMode);
            // The order time is stored so a later owner can tell whether the failure predates the
            // current order.
            state.Data.Set(RescueFailureOrderKey, (long)(state.LastOrderAt * 1000));
            state.Data.Set(RescueCooldownKey, (long)(rescueAfter * 1000));
            rescueLastFailure = rescueStatus;
            string safeName = state.Data.GetString(ZDOVars.s_tamedName).Replace('"', '\'').Replace('\n', ' ').Replace('\r', ' ');
            WolfPlugin.Log.LogInfo(FormattableString.Invariant($"TORVITOR_RESCUE_FAILED id={state.Character.GetZDOID()} name=\"{safeName}\" time={WolfState.Now:0.000} mode={state.Mode} origin={origin} home={center} reason={rescueLastFailure} patrol={patrolPending} drive={drive} swimming={swimming} speedXZ={forwardSpeed:0.00}m/s retryIn={rescueRetryDelay:0.00}s {lastRescueSearchSummary}") + RecoveryRetryDiagnostic);
        }
    }
    /// <summary>
    /// Runs one search step and, when a spot is found, moves the wolf there.
    /// </summary>
    private WolfRescuePlacement.Result TryRescue(Vector3 center)
    {
        using var perf = WolfPerf.Measure();
        if (!state.IsOwner) { rescueStatus = "authority-changed"; return WolfRescuePlacement.Result.Exhausted; }
        // Areas not loaded around the centre, or a wolf too far from it, end the search as
        // exhausted.
        if (!ZNetScene.instance || !ZoneSystem.instance || !ZNetScene.instance.IsAreaReady(center)) { rescueStatus = "area-unavailable"; return WolfRescuePlacement.Result.Exhausted; }
        if (!IsWithinRescueSourceRange(state.Mode, transform.position, center))
        { rescueStatus = "outside-rescue-range"; return WolfRescuePlacement.Result.Exhausted; }
        var result = rescueSearch.Step(state, center, out var destination, out rescueStatus);
        if (result != WolfRescuePlacement.Result.Found) return result;
        if (!state.IsOwner) { rescueStatus = "authority-changed"; return WolfRescuePlacement.Result.Exhausted; }
        state.Character.StopMovement();
        var rigidbody = GetComponent<Rigidbody>();
        // Rigidbody, transform and ZDO position are all set, with velocities zeroed, so physics
        // and other clients agree on the new spot.
        if (rigidbody) { rigidbody.position = destination; rigidbody.linearVelocity = Vector3.zero; rigidbody.angularVelocity = Vector3.zero; }
        transform.position = destination;
        state.Data.SetPosition(destination);
        state.Data.SetRotation(transform.rotation);
        return result;
    }

    /// <summary>
    /// Simple guard version of food progress: the route is assumed to exist and only distance
    /// progress is judged; distance 0 is passed on arrival.
    /// </summary>
    private bool ObserveSimpleGuardFood(Object food, Vector3 point, float range, out bool arrived)
    {
        arrived = false;
        if (!food) { RejectFood(food, "objetivo desaparecido"); return false; }
        if (!CanEatDestination(food, point, out string rejection))
        { RejectFood(food, rejection); return false; }
        float distance = Vector3.Distance(transform.position, point);
        arrived = distance <= range;
        var result = foodAttempts.Observe(food.GetInstanceID(), WolfState.Now, arrived ? 0 : distance, true);
        if (result != FoodAttemptResult.Advanced)
        {
            RejectFood(food, result == FoodAttemptResult.Expired ? "tiempo de intento agotado"
                : result == FoodAttemptResult.Deferred ? "intento aplazado" : "sin avance");
            return false;
        }
        foodWaterTravel = false;
        // Native movement stays in charge for the trip.
        movement.SetNativeMovement(true);
        return true;
    }

    private bool CommitSimpleGuardFoodRoute(Object food, Vector3 point)
    {
        // The first native path point outside the guard radius is used as
        // the approach point for the food trip.
        var committed = point; var route = NativeFoodPath(ai);
        // Without a native path, the food point itself is the approach.
        if (route != null) for (int i = 0; i < route.Count; i++)
            if (HorizontalDistance(route[i], state.Home) > Settings.GuardRadius)
            { committed = route[i]; break; }
        if (CommitGuardFoodTrip(food, point, committed)) return true;
        RejectFood(food, "salida de comida fuera del limite");
        return false;
    }

    /// <summary>
    /// Every stationed adult with a MonsterAI uses native patrol movement.
    /// </summary>
    private bool UseSimpleGuard => state && !state.IsCub && state.AI && WolfPolicy.IsStationed(state.Mode);
    /// <summary>
    /// Native wandering is allowed only for patrolling guards that are idle: no target, return,
    /// retreat, eating or hazard.
    /// </summary>
    private bool AllowSimpleGuardLeisure => UseSimpleGuard && state.Mode == WolfMode.Guard
        && Settings.PatrolRadius > 0 && !selected && !returning && !retreating && !nativeEating && !avoidingHazard;

    /// <summary>
    /// Prepares native patrol around home once, saving the wander range for later restore, and
    /// re-centres it when home moves.
    /// </summary>
    private void SyncSimpleGuardMovement()
    {
        if (!UseSimpleGuard) { RestoreSimpleGuardMovement(); return; }
        if (!simpleGuardPrepared)
        {
            savedWanderRange = ai.m_randomMoveRange;
            simpleGuardPrepared = true;
            simpleGuardHome = state.Home;
            NativeGuardHome(ai, simpleGuardHome);
            ai.ResetRandomMovement();
        }
        else if ((simpleGuardHome - state.Home).sqrMagnitude > 0.0001f)
        {
            // A moved home also moves the native patrol point.
            simpleGuardHome = state.Home;
            NativeGuardHome(ai, simpleGuardHome);
            ai.ResetRandomMovement();
        }
        // Native movement is enabled on every call, not only at setup.
        movement.SetNativeMovement(true);
    }

    private void RestoreSimpleGuardMovement()
    {
        if (!simpleGuardPrepared) return;
        // Restores the saved wander range only when one was saved.
        if (ai) ai.m_randomMoveRange = savedWanderRange;
        simpleGuardPrepared = false;
    }

    /// <summary>
    /// Centres native wandering on home and, whenever the native timer is due, picks a range: 25%
    /// of picks use the excursion radius, capped at GuardRadius. For example patrol 8, excursion 15
    /// and guard 12 give 8 or 12.
    /// </summary>
    private void PrepareNativeGuardPatrol(ref Vector3 center)
    {
        center = state.Home;
        if (NativeWanderTimer(ai) <= 0)
        {
            float near = Settings.PatrolRadius;
            float far = Settings.PatrolExcursionRadius;
            ai.m_randomMoveRange = Mathf.Min(Settings.GuardRadius,
                Mathf.Max(0, UnityEngine.Random.value < 0.25f ? far : near));
        }
    }

    /// <summary>
    /// Drives simple guards with native MoveTo for retreat and return, and otherwise leaves patrol
    /// to native wandering.
    /// </summary>
    private void AfterSimpleGuardMovement(float dt)
    {
        using var perf = WolfPerf.Measure();
        CancelRescueSearch(); stuck.Reset();
        movement.SetNativeMovement(true); destination = state.Home;
        if (retreating)
        {
            destination = ChooseDestination(WolfState.Now, true);
            lastDrive = "guard-native-retreat";
            // Retreat heads for the retreat point with a 1 m arrival distance and no stuck
            // recovery.
            MoveTo(ai, dt, destination, 1, true);
            ResetSimpleGuardRecovery();
            return;
        }
        if (returning)
        {
            lastDrive = "guard-native-return";
            Activity = guardFoodTrip.Pending ? "Regresando tras buscar comida" : "Regresando";
            // Returns run to home with a 2.5 m arrival distance, while recovery watches for lack
            // of progress.
            MoveTo(ai, dt, state.Home, 2.5f, true);
            TickSimpleGuardRecovery(true);
            return;
        }
        TickSimpleGuardRecovery(false);
        lastDrive = "guard-native-patrol";
        // Hold position or a zero patrol radius keeps the guard standing.
        if (state.Mode == WolfMode.HoldPosition || Settings.PatrolRadius <= 0)
        { ai.StopMoving(); Activity = "Vigilando"; return; }
        Activity = "Patrulla nativa";
    }

    private string simpleGuardFailure = "none", simpleGuardStatus = "idle";
    private int simpleGuardCandidates;
    private double simpleGuardSearchMs;
    private readonly SimpleGuardRecoveryPolicy simpleGuardRecovery = new();
    private bool simpleGuardPrepared;
    private float savedWanderRange;
    private Vector3 simpleGuardHome;
    private const string SimpleGuardCooldownKey = "torvitor.guard.rescue.waiting";
    private bool simpleGuardSharedCooldown;
    /// <summary>
    /// Recovery timing uses Stopwatch seconds, independent of both game clocks.
    /// </summary>
    private static double SimpleGuardRecoveryNow =>
        (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    private string SimpleGuardRecoveryDiagnostic =>
        FormattableString.Invariant($" guardRescue={simpleGuardStatus} guardNoProgress={simpleGuardRecovery.NoProgressSeconds(SimpleGuardRecoveryNow):0.0}s guardRetryIn={simpleGuardRecovery.CooldownRemaining(SimpleGuardRecoveryNow):0.0}s guardRescueReason={simpleGuardFailure} guardCandidates={simpleGuardCandidates}/4 guardSearchMs={simpleGuardSearchMs:0.000}");

    /// <summary>
    /// The ZDO flag only says a cooldown was running; the cooldown restarts locally from now.
    /// </summary>
    private void RestoreSimpleGuardRecovery()
    {
        simpleGuardSharedCooldown = state.Data.GetBool(SimpleGuardCooldownKey);
        // RestoreCooldown receives the flag and the full GuardRescueCooldown.
        simpleGuardRecovery.RestoreCooldown(SimpleGuardRecoveryNow,
            simpleGuardSharedCooldown, Settings.GuardRescueCooldown);
        simpleGuardStatus = simpleGuardSharedCooldown ? "owner-cooldown" : "idle";
        simpleGuardFailure = "none"; simpleGuardSearchMs = 0; simpleGuardCandidates = 0;
    }

    private void ResetSimpleGuardRecovery()
    {
        simpleGuardRecovery.ResetObservation();
        simpleGuardStatus = "idle";
    }

    /// <summary>
    /// Stuck recovery for simple guards: once a return makes no progress for GuardRescueDelay, one
    /// placement search runs, followed by a cooldown.
    /// </summary>
    private void TickSimpleGuardRecovery(bool pendingReturn)
    {
        if (!state || !state.Ready || !state.IsOwner || state.IsCub || !WolfPolicy.IsStationed(state.Mode))
        { return; }
        double now = SimpleGuardRecoveryNow;
        // Only a pending return without combat, retreat, hazards, lava, attack, stagger, rider or
        // ship qualifies.
        bool eligible = pendingReturn && Settings.RescueEnabled && !selected && !retreating
            && !avoidingHazard && !nativeHazardAvoiding && !state.Character.InLava()
            && !state.Character.InAttack() && !state.Character.IsStaggering()
            && !state.Character.HaveRider() && !state.Character.GetStandingOnShip();
        var assessment = simpleGuardRecovery.Observe(now, Point(transform.position),
            eligible, Settings.GuardRescueDelay);
        if (assessment == SimpleGuardRecoveryAssessment.NotEligible) return;
        // The shared cooldown flag is cleared in the ZDO once the local cooldown has run out.
        if (simpleGuardSharedCooldown && simpleGuardRecovery.CooldownRemaining(now) <= 0)
        { simpleGuardSharedCooldown = false; state.Data.Set(SimpleGuardCooldownKey, false); }
        simpleGuardStatus = assessment.ToString();
        if (assessment != SimpleGuardRecoveryAssessment.Threshold) return;
        // The frame slot is shared with custom rescues; a taken slot defers to a later frame.
        if (lastRescueFrame == Time.frameCount) { simpleGuardStatus = "deferred"; return; }
        lastRescueFrame = Time.frameCount;
        // The cooldown starts before the search, so a failed search also waits.
        simpleGuardRecovery.Attempted(now, Settings.GuardRescueCooldown);
        simpleGuardSharedCooldown = true;
        state.Data.Set(SimpleGuardCooldownKey, true);
        Vector3 origin = transform.position;
        var started = Stopwatch.GetTimestamp();
        Vector3 destination, home;
        bool ok;
        using (WolfPerf.Measure())
        {
            // The placement may also return an adjusted home.
            ok = WolfSimpleGuardPlacement.TryFind(state, out destination, out home, out simpleGuardFailure, out simpleGuardCandidates);
        }
        simpleGuardSearchMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        if (!state.IsOwner || state.Data == null)
        {
            simpleGuardStatus = "authority-changed"; return;
        }
        Vector3 oldHome = state.Home;
        if (ok)
        {
            // The home is updated only when its height changed.
            if (Mathf.Abs(home.y - oldHome.y) > 0.001f) state.Home = home;
            state.Character.StopMovement();
            var rigidbody = GetComponent<Rigidbody>();
            if (rigidbody) { rigidbody.position = destination; rigidbody.linearVelocity = Vector3.zero; rigidbody.angularVelocity = Vector3.zero; }
            transform.position = destination; state.Data.SetPosition(destination);
            state.Data.SetRotation(transform.rotation);
            stuck.Reset(); combatStuck.Reset(); movement.Reset();
            if (foodReturnTrace != null) { foodReturnTrace.Rescued = true; }
            // Without a pending food trip, a rescue ends the return and starts the return
            // cooldown.
            if (!guardFoodTrip.Pending)
            {
                returning = false;
                state.Data.Set(ReturningKey, false);
                returnCooldownUntil = WolfAiClock.Now + Settings.ReturnCooldownSeconds;
                state.Data.Set(ReturnCooldownKey, (long)(returnCooldownUntil * 1000));
            }
            lastDrive = "guard-rescue"; Activity = "Recuperado"; simpleGuardStatus = "rescued";
            TraceCombat("return", null, "simple-rescue-to-home");
        }
        else simpleGuardStatus = "unavailable";
        // Quotes and line breaks in the name are replaced to keep the log line intact.
        string safeName = state.Data.GetString(ZDOVars.s_tamedName).Replace('"', '\'').Replace('\n', ' ').Replace('\r', ' ');
        WolfPlugin.Log.LogInfo(FormattableString.Invariant($"TORVITOR_GUARD_RESCUE id={state.Character.GetZDOID()} name=\"{safeName}\" time={WolfState.Now:0.000} success={ok} origin={origin} home={state.Home} previousHome={oldHome} homeHeightAdjusted={ok && Mathf.Abs(state.Home.y - oldHome.y) > 0.001f} destination={destination} returning={returning}") + SimpleGuardRecoveryDiagnostic);
    }
}
