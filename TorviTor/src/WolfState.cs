/*
 * Attaches to tamed wolves and cubs, keeps a static list of live instances, and stores each wolf's
 * home, mode, commander, order times and manual target in its networked data so every peer reads
 * the same values. Awake registers the instance, hooks the command RPC and adds a WolfBrain.
 * Update retries that RPC hook and runs a one-time initialization that seeds state from the
 * vanilla patrol and follow data, then writes schema 1. SetGuard and SetFollow apply orders on the
 * owner and mirror them into the vanilla AI. Snapshot and Inherit carry a cub's name to its grown
 * adult, and WolfSwimGeometry plans short water steps under a fixed budget of physics queries.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    /// <summary>
    /// Per-wolf state kept on the ZDO under "torvitor_" keys, so every peer reads the same values.
    /// Setters write only on the owner and are ignored on other peers.
    /// </summary>
    public sealed class WolfState : MonoBehaviour
    {
        internal const string Prefix = "torvitor_";
        /// <summary>
        /// Schema 0 means the wolf is not yet initialized. EnsureInitialized and Inherit write 1,
        /// and Ready requires exactly 1, so every order is refused until one of them has run.
        /// </summary>
        private const string SchemaKey = "torvitor_schema";
        private static readonly List<WolfState> Wolves = new();
        /// <summary>
        /// A read-only wrapper over the same list, so All sees each add and remove without letting
        /// callers change the registry.
        /// </summary>
        private static readonly IReadOnlyList<WolfState> ReadOnlyWolves = Wolves.AsReadOnly();
        /// <summary>
        /// Looked up by reflection and may be null; every call goes through ?.Invoke, so a missing
        /// method just skips the patrol-point update.
        /// </summary>
        private static readonly MethodInfo? SetPatrol = AccessTools.Method(typeof(BaseAI), "SetPatrolPoint",
            new[] { typeof(Vector3) });
        /// <summary>
        /// Prevents registering the RPC handler twice, and tells OnDestroy whether there is a
        /// handler to unregister.
        /// </summary>
        private bool registeredRpc;

        public static IReadOnlyList<WolfState> All => ReadOnlyWolves;
        public Character Character { get; private set; } = null!;
        public MonsterAI AI { get; private set; } = null!;
        public ZNetView View { get; private set; } = null!;
        public bool IsCub { get; private set; }
        public bool IsOwner => View && View.IsValid() && View.IsOwner();
        public ZDO? Data => View && View.IsValid() ? View.GetZDO() : null;
        /// <summary>
        /// Needs the mod enabled, the AI clock network ready, and a tamed, living character whose
        /// schema key is exactly 1.
        /// </summary>
        public bool Ready => Settings.Enabled && WolfAiClockNetwork.Ready && Character && Character.IsTamed() &&
            !Character.IsDead() && Data is not null && Data.GetInt(SchemaKey, 0) == 1;
        /// <summary>
        /// Uses network time when a ZNet instance exists, otherwise Unity's local Time.time.
        /// </summary>
        public static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// Cubs never store a home and always report their current position. An adult with no
        /// stored key also reads its current position.
        /// </summary>
        public Vector3 Home { get => IsCub || Data is null ? transform.position :
                Data.GetVec3(Prefix + "home", transform.position);
            // Non-finite vectors are dropped, so NaN or Infinity never reach the stored home.
            set { if (!IsCub && IsOwner && IsFinite(value)) Data!.Set(Prefix + "home", value); } }
        public WolfMode Mode { get { int value = Data?.GetInt(Prefix + "mode", 0) ?? 0;
                // Any stored value outside 0..3 reads as Active; for example, a stored 7 gives
                // Active. The setter writes only values defined in WolfMode.
                return value is < 0 or > 3 ? WolfMode.Active : (WolfMode)value; }
            set { if (IsOwner && System.Enum.IsDefined(typeof(WolfMode), value)) Data!.Set(Prefix + "mode", (int)value); } }
        /// <summary>
        /// 0 means no commander, and CanControl treats it as unclaimed.
        /// </summary>
        public long CommanderId { get => Data?.GetLong(Prefix + "commander", 0) ?? 0;
            set { if (IsOwner) Data!.Set(Prefix + "commander", value); } }
        /// <summary>
        /// These times are stored as whole milliseconds in a long; see ReadTime and WriteTime.
        /// </summary>
        public double LastOrderAt { get => ReadTime("order_at"); set => WriteTime("order_at", value); }
        public double NoAggroUntil { get => ReadTime("no_aggro.real"); set => WriteTime("no_aggro.real", value); }
        public double ManualUntil { get => ReadTime("manual_until.real"); set => WriteTime("manual_until.real", value); }
        public ZDOID ManualTarget { get => Data?.GetZDOID(Prefix + "manual_target") ?? ZDOID.None;
            set { if (IsOwner) Data!.Set(Prefix + "manual_target", value); } }

        /// <summary>
        /// Returns null for anything that is not a wolf or cub. Otherwise it returns the existing
        /// component or adds one, so calling For is enough to attach state to a wolf.
        /// </summary>
        public static WolfState? For(Character? character)
        {
            if (!character || !IsWolf(character)) return null;
            return character!.GetComponent<WolfState>() ?? character.gameObject.AddComponent<WolfState>();
        }

        public static bool IsWolf(Character? character)
        {
            if (!character) return false;
            // Matches on the prefab name with the clone suffix removed, so only the adult and the
            // cub prefabs count.
            string name = PrefabName(character!.gameObject);
            return name is "Wolf" or "Wolf_cub";
        }

        /// <summary>
        /// Cuts at the first '(' and trims trailing spaces: "Wolf_cub(Clone)" becomes "Wolf_cub"
        /// and "Wolf (1)" becomes "Wolf". A null or destroyed object gives an empty string.
        /// </summary>
        internal static string PrefabName(GameObject? obj)
        {
            if (!obj) return string.Empty;
            string name = obj!.name;
            int suffix = name.IndexOf('(');
            return suffix < 0 ? name : name[..suffix].TrimEnd();
        }

        private void Awake()
        {
            Character = GetComponent<Character>();
            AI = GetComponent<MonsterAI>();
            View = GetComponent<ZNetView>();
            IsCub = PrefabName(gameObject) == "Wolf_cub";
            Wolves.Add(this);
            // The view may not be valid yet during Awake, in which case registration is skipped
            // here and retried from Update.
            RegisterCommands();
            // Adds a WolfBrain only when the object has none.
            if (!GetComponent<WolfBrain>()) gameObject.AddComponent<WolfBrain>();
        }

        private void Update()
        {
            // Retry until registration succeeds.
            RegisterCommands();
            // After the schema key is set, this returns early at its guards and changes nothing.
            EnsureInitialized();
        }

        private void OnDestroy()
        {
            Wolves.Remove(this);
            // Unregisters only a handler this instance actually registered.
            if (registeredRpc && View) View.Unregister(WolfCommands.CommandRpc);
        }

        private void RegisterCommands()
        {
            if (registeredRpc || !View || !View.IsValid()) return;
            // The handler captures this instance, so commands that arrive on this view are handled
            // with this wolf's state.
            View.Register<ZPackage>(WolfCommands.CommandRpc, (sender, package) =>
                WolfCommands.Receive(this, sender, package));
            registeredRpc = true;
        }

        /// <summary>
        /// Runs only on the owner of a tamed, living wolf whose schema key is still 0. The setters
        /// used here check only ownership, not Ready, so they write even before the schema exists.
        /// </summary>
        internal void EnsureInitialized()
        {
            if (!Settings.Enabled || !IsOwner || !Character || !Character.IsTamed() || Character.IsDead()) return;
            if ((Data?.GetInt(SchemaKey, 0) ?? 0) != 0) return;
            Vector3 home = transform.position;
            // For an adult on a vanilla patrol, a finite patrol point becomes home instead of the
            // current position.
            bool vanillaPatrol = Data?.GetBool(ZDOVars.s_patrol) ?? false;
            if (!IsCub && vanillaPatrol)
            {
                Vector3 point = Data!.GetVec3(ZDOVars.s_patrolPoint, home);
                if (IsFinite(point)) home = point;
            }

            Home = home;
            Mode = WolfMode.Active;
            CommanderId = 0;
            // The commander is taken first from the AI's current follow target, when that target
            // is a Player.
            Player? commander = !IsCub && AI && AI.GetFollowTarget() ? AI.GetFollowTarget().GetComponent<Player>() : null;
            if (!commander && !IsCub && Data is not null)
            {
                // Otherwise the vanilla follow name is matched against all players and must match
                // exactly one. If two players share the name, matches is 2 and no commander is
                // set.
                string name = Data.GetString(ZDOVars.s_follow, string.Empty);
                if (!string.IsNullOrEmpty(name))
                {
                    int matches = 0;
                    foreach (Player player in Player.GetAllPlayers())
                        if (player && player.GetPlayerName() == name) { commander = player; matches++; }
                    if (matches != 1) commander = null;
                }
            }
            // With a commander the wolf starts in Follow; without one it stays Active with
            // commander 0.
            if (commander)
            {
                CommanderId = commander!.GetPlayerID();
                Mode = WolfMode.Follow;
            }
            LastOrderAt = Now;
            ManualTarget = ZDOID.None;
            ManualUntil = 0;
            // The schema key is written after every field, so Ready only turns true once the state
            // is complete.
            Data!.Set(SchemaKey, 1);
        }

        /// <summary>
        /// Cubs and player ID 0 are never allowed. In a stationed mode, as defined by WolfPolicy,
        /// any player may give orders; otherwise only an unclaimed wolf or the current commander
        /// can be ordered.
        /// </summary>
        public bool CanControl(Player player) => !IsCub && player && player.GetPlayerID() != 0 &&
            (WolfPolicy.IsStationed(Mode) || CommanderId == 0 || CommanderId == player.GetPlayerID());
        public bool Follows(Player player) => !IsCub && player && CommanderId == player.GetPlayerID() &&
            Mode is WolfMode.Follow or WolfMode.Regroup;

        /// <summary>
        /// Sets the home, switches to Active and clears any manual order. It then suppresses aggro
        /// for the configured seconds, releases the vanilla AI's follow target and points its
        /// patrol at the spot.
        /// </summary>
        public void SetGuard(Vector3 point)
        {
            if (IsCub || !Ready || !IsOwner || !IsFinite(point)) return;
            Home = point;
            Mode = WolfMode.Active;
            ClearManualOrder();
            LastOrderAt = Now;
            // Aggro suppression is measured on WolfAiClock, while LastOrderAt uses Now, so the two
            // values are on different clocks.
            NoAggroUntil = WolfAiClock.Now + Settings.OrderSuppressionSeconds;
            if (AI)
            {
                AI.SetFollowTarget(null);
                SetPatrol?.Invoke(AI, new object[] { point });
            }
            // Blanks the vanilla follow name so it no longer names a player.
            Data!.Set(ZDOVars.s_follow, string.Empty);
        }

        public void SetFollow(Player player, bool regroup = false)
        {
            // CanControl refuses a player when another player commands the wolf in a non-stationed
            // mode.
            if (IsCub || !Ready || !IsOwner || !player || !CanControl(player)) return;
            CommanderId = player.GetPlayerID();
            Mode = regroup ? WolfMode.Regroup : WolfMode.Follow;
            ClearManualOrder();
            LastOrderAt = Now;
            NoAggroUntil = WolfAiClock.Now + Settings.OrderSuppressionSeconds;
            if (AI)
            {
                // Resets the vanilla patrol point before following, so the AI is not tied to the
                // old guard spot.
                AI.ResetPatrolPoint();
                AI.SetFollowTarget(player.gameObject);
            }
            // Stores the player name in the vanilla follow field, the same field EnsureInitialized
            // reads to resolve a commander.
            Data!.Set(ZDOVars.s_follow, player.GetPlayerName());
        }

        internal void ClearManualOrder()
        {
            ManualTarget = ZDOID.None;
            ManualUntil = 0;
        }

        internal WolfSnapshot? Snapshot()
        {
            // Initializes first, so an owner whose state was never seeded can still produce a
            // snapshot. Returns null unless the wolf is Ready.
            EnsureInitialized();
            if (!Ready) return null;
            return new WolfSnapshot
            {
                Name = Data!.GetString(ZDOVars.s_tamedName, string.Empty),
                NameAuthor = Data.GetString(ZDOVars.s_tamedNameAuthor, string.Empty)
            };
        }

        /// <summary>
        /// Resets the receiving wolf to Active at its current position with no commander, and
        /// writes schema 1 directly. The name and author are copied only when growingUp is set and
        /// the name is non-empty. Aggro suppression is set only if the clock network is ready.
        /// </summary>
        internal void Inherit(WolfSnapshot? snapshot, bool growingUp)
        {
            if (snapshot is null || !IsOwner || !Character.IsTamed()) return;
            // The Home setter ignores cubs, so for a cub this write is dropped.
            Home = transform.position;
            CommanderId = 0;
            Mode = WolfMode.Active;
            LastOrderAt = Now;
            if (WolfAiClockNetwork.Ready) NoAggroUntil = WolfAiClock.Now + Settings.OrderSuppressionSeconds;
            ClearManualOrder();
            Data!.Set(SchemaKey, 1);
            Data.Set(ZDOVars.s_follow, string.Empty);
            if (growingUp && !string.IsNullOrEmpty(snapshot.Name))
            {
                Data.Set(ZDOVars.s_tamedName, snapshot.Name!);
                Data.Set(ZDOVars.s_tamedNameAuthor, snapshot.NameAuthor ?? string.Empty);
            }
            if (!IsCub && AI)
            {
                AI.SetFollowTarget(null);
                SetPatrol?.Invoke(AI, new object[] { Home });
            }
        }

        /// <summary>
        /// Rejects NaN or ±Infinity in any component.
        /// </summary>
        internal static bool IsFinite(Vector3 value)
            => Finite(value.x) && Finite(value.y) && Finite(value.z);

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Converts stored milliseconds to seconds; for example, 12345 reads as 12.345. A missing
        /// key reads as 0.
        /// </summary>
        private double ReadTime(string key) => (Data?.GetLong(Prefix + key, 0) ?? 0) / 1000.0;

        /// <summary>
        /// Drops writes from non-owners and values that are NaN, infinite, negative, or at least
        /// 9.223372036854776e15 seconds, since multiplying such a value by 1000 would exceed the
        /// long range. For example, 1.5 is stored as 1500, and fractions of a millisecond are
        /// truncated.
        /// </summary>
        private void WriteTime(string key, double value)
        {
            if (!IsOwner || double.IsNaN(value) || double.IsInfinity(value) || value < 0 ||
                value >= 9.223372036854776e15) return;
            Data!.Set(Prefix + key, (long)(value * 1000.0));
        }
    }

    internal sealed class WolfSnapshot
    {
        internal string? Name;
        internal string? NameAuthor;
    }

    /// <summary>
    /// Plans one swim step of at most Reach (3 m), sampled every 0.5 m with at most 0.42 m of
    /// height change per sample. Water height, tar height and segment safety come from delegates
    /// supplied by the caller.
    /// </summary>
    internal static class WolfSwimGeometry
    {
        internal const float Reach = 3f, SampleSpacing = 0.5f, MaximumRise = 0.42f, Skin = 0.15f;
        internal const int MaximumPhysicsQueries = 100;
        /// <summary>
        /// Heading offsets in degrees, tried in order: straight ahead, then ±35, then ±70.
        /// </summary>
        private static readonly float[] Headings = { 0f, 35f, -35f, 70f, -70f };
        /// <summary>
        /// A single straight probe that never starts from dry ground and discards the reason.
        /// </summary>
        internal static bool TryStep(Vector3 from, Vector3 toward, float radius, float height,
            float swimDepth, int solidMask, System.Func<Vector3, float> water, System.Func<Vector3, float> tar,
            System.Func<Vector3, Vector3, bool> safeSegment, out Vector3 step)
        { return TryDirect(from, toward, radius, height, swimDepth, solidMask, water, tar, safeSegment,
              false, out step, out _); }
        /// <summary>
        /// Tries each heading in turn, all sharing one budget of 100 physics queries. Accepts the
        /// first probe whose flat progress along the original heading is at least Skin.
        /// </summary>
        internal static bool TryTraverse(Vector3 from, Vector3 toward, float radius, float height,
            float swimDepth, int solidMask, System.Func<Vector3, float> water, System.Func<Vector3, float> tar,
            System.Func<Vector3, Vector3, bool> safeSegment, bool allowDryStart, out Vector3 step,
            out string reason)
        {
            step = from;
            if (!ValidInput(from, toward, radius, height, swimDepth, water, tar, safeSegment,
                out Vector3 heading, out float span)) { reason = "invalid-span"; return false; }
            int budget = MaximumPhysicsQueries;
            string firstReason = "blocked";
            for (int i = 0; i < Headings.Length; i++)
            {
                Vector3 candidate = Quaternion.AngleAxis(Headings[i], Vector3.up) * heading;
                // Skips rotated headings whose forward component is too short. With span 3, ±70
                // gives 0.342×3 ≈ 1.03 and is tried; with span 0.3 it gives about 0.10, which is
                // under 0.15, so it is skipped, while ±35 gives about 0.25 and is kept.
                if (Vector3.Dot(candidate * span, heading) < Skin) continue;
                if (Probe(from, candidate, span, radius, height, swimDepth, solidMask, water, tar,
                    safeSegment, allowDryStart, ref budget, out Vector3 next, out string detail))
                {
                    Vector3 progress = next - from;
                    progress.y = 0f;
                    if (Vector3.Dot(progress, heading) >= Skin)
                    {
                        step = next;
                        // A side heading is tagged with its angle, for example "side-35:swim" or
                        // "side--70:entry".
                        reason = i == 0 ? detail : "side-" + ((int)Headings[i]) + ":" + detail;
                        return true;
                    }
                    continue;
                }
                // Only the straight-ahead failure is reported in the final reason.
                if (i is 0) firstReason = detail;
                // Nothing at the current point can become water, so do not
                // spend the remaining query budget on every side heading.
                if (i is 0 && detail == "water-not-reached" || budget < 4) break;
            }
            reason = "blocked:" + firstReason;
            return false;
        }
        /// <summary>
        /// A straight probe only, with its own fresh budget of 100 queries.
        /// </summary>
        internal static bool TryDirect(Vector3 from, Vector3 toward, float radius, float height,
            float swimDepth, int solidMask, System.Func<Vector3, float> water, System.Func<Vector3, float> tar,
            System.Func<Vector3, Vector3, bool> safeSegment, bool allowDryStart,
            out Vector3 step, out string reason)
        {
            step = from;
            if (!ValidInput(from, toward, radius, height, swimDepth, water, tar, safeSegment,
                out Vector3 direction, out float span))
            { reason = "invalid-span"; return false; }
            int budget = MaximumPhysicsQueries;
            return Probe(from, direction, span, radius, height, swimDepth, solidMask, water, tar,
                safeSegment, allowDryStart, ref budget, out step, out reason);
        }
        private static bool ValidInput(Vector3 from, Vector3 toward, float radius, float height,
            float swimDepth, System.Func<Vector3, float> water, System.Func<Vector3, float> tar,
            System.Func<Vector3, Vector3, bool> safeSegment,
            out Vector3 direction, out float span)
        {
            // The direction is flattened to horizontal and the span capped at 3 m. Normalizing
            // happens only after the checks, so a near-zero direction is rejected by span < Skin
            // before it is normalized.
            direction = toward - from; direction.y = 0f;
            span = Mathf.Min(direction.magnitude, Reach);
            if (!WolfState.IsFinite(from) || !WolfState.IsFinite(toward) || !Finite(radius) || !Finite(height) ||
                !Finite(swimDepth) || radius <= 0f || height <= 0f || swimDepth < 0f || span < Skin ||
                water is null || tar is null || safeSegment is null) return false;
            direction.Normalize();
            return true;
        }
        private static bool Probe(Vector3 from, Vector3 direction, float span, float radius,
            float height, float swimDepth, int solidMask, System.Func<Vector3, float> water,
            System.Func<Vector3, float> tar, System.Func<Vector3, Vector3, bool> safeSegment,
            bool allowDryStart, ref int budget, out Vector3 step, out string reason)
        {
            step = from; reason = "no-water";
            float initialWater = water(from); if (!Finite(initialWater)) return false;
            // A positive startDepth means the start point is below the water surface. Entering
            // means standing more than 0.2 m above the water. The probe fails if the start is
            // deeper than swimDepth + 1.5 m, or if it is entering and a dry start is not allowed.
            float startDepth = initialWater - from.y;
            bool enters = startDepth < -0.2f;
            if (startDepth > swimDepth + 1.5f ||
                enters && !allowDryStart) return false;
            // Example: span 3 gives 6 strides of 0.5 m, and span 1.2 gives 3 strides of 0.4 m.
            int samples = Mathf.CeilToInt(span / SampleSpacing);
            Vector3 stride = direction * (span / samples);
            if (enters)
            {
                bool reaches = false;
                // When entering, some sample k must have water at least from.y − 0.42k + 0.02. At
                // k = 2 that means water no lower than from.y − 0.82.
                for (int sample = 1; sample <= samples; sample++)
                {
                    float sampledWater = water(from + stride * sample);
                    if (Finite(sampledWater) &&
                        sampledWater >= from.y - MaximumRise * sample + 0.02f)
                    { reaches = true; break; }
                }
                if (!reaches) { reason = "water-out-of-reach"; return false; }
            }
            // The body follows the water surface lowered by targetDepth. That is swimDepth when
            // entering, otherwise the current depth clamped to at least 0.
            float targetDepth = enters ? swimDepth : Mathf.Max(startDepth, 0f);
            // A swimming start already counts as having seen water when the water is at most 0.2 m
            // below the feet.
            bool sawWater = !enters && initialWater >= from.y - 0.2f;
            Vector3 bodyBottom = Vector3.up * (radius + Skin);
            // The capsule spans from radius+Skin to max(2r, height)−r+Skin above the feet. For r =
            // 0.5 and h = 1.2 that is 0.65 to 0.85.
            Vector3 bodyTop = Vector3.up * (Mathf.Max(radius * 2f, height) - radius + Skin);
            // Each physics query spends one unit of budget; the check runs before the decrement.
            if (budget-- <= 0) { reason = "probe-budget"; return false; }
            if (Physics.CheckCapsule(from + bodyBottom, from + bodyTop, radius, solidMask,
                QueryTriggerInteraction.Ignore)) { reason = "start-clearance"; return false; }
            // The start is a hazard if tar is within 0.04 m of the feet or above them, or if
            // safeSegment rejects the zero-length segment at the start.
            if (tar(from) >= from.y - 0.04f ||
                !safeSegment(from, from)) { reason = "start-hazard"; return false; }
            if (enters)
            {
                if (budget-- <= 0) { reason = "probe-budget"; return false; }
                // Entering needs solid ground that is not a rigidbody under the start: a 0.9 m ray
                // cast from 0.45 m up, a normal with y ≥ 0.65, and a hit within 0.3 m of the feet.
                if (!Physics.Raycast(from + Vector3.up * 0.45f, Vector3.down, out RaycastHit support,
                    0.9f, solidMask, QueryTriggerInteraction.Ignore) || support.rigidbody ||
                    support.normal.y < 0.65f || Mathf.Abs(support.point.y - from.y) > 0.3f)
                { reason = "unsupported-entry"; return false; }
            }
            Vector3 previous = from, next = from; bool reached = false;
            for (int sample = 0; sample < samples; sample++)
            {
                // Each sample spends up to 3 queries (a ray, a capsule check and a sweep), so the
                // walk stops when fewer than 3 remain.
                if (budget < 3) { reason = "probe-budget"; return false; }
                Vector3 candidate = previous + stride;
                float sampleWater = water(candidate); if (!Finite(sampleWater)) { reason = "invalid-water"; return false; }
                float surface = sampleWater - targetDepth;
                budget--;
                bool hasSurface;
                RaycastHit hit;
                // Ground counts only if it is at or above the target swim level; otherwise the
                // body floats at the water height minus targetDepth.
                hasSurface = Physics.Raycast(candidate + Vector3.up * 0.45f, Vector3.down, out hit, 1.4f,
                    solidMask, QueryTriggerInteraction.Ignore) && hit.point.y >= surface;
                if (hasSurface)
                {
                    if (hit.rigidbody || hit.normal.y < 0.65f) { reason = "steep-bank"; return false; }
                }
                candidate.y = hasSurface ? hit.point.y : surface;
                // Height change between samples is capped at MaximumRise, whether the step follows
                // ground or water.
                if (Mathf.Abs(candidate.y - previous.y) > MaximumRise)
                { reason = "bank-height"; return false; }
                if (tar(candidate) >= candidate.y - 0.04f ||
                    !safeSegment(previous, candidate)) { reason = "hazard"; return false; }
                budget--;
                Vector3 candidateBottom = candidate + bodyBottom, candidateTop = candidate + bodyTop;
                if (Physics.CheckCapsule(candidateBottom, candidateTop, radius,
                    solidMask, QueryTriggerInteraction.Ignore))
                { reason = "body-clearance"; return false; }
                // The sweep from the previous point to the candidate catches obstacles between
                // samples that the capsule check at each point would miss.
                Vector3 sweepVector = candidate - previous;
                budget--;
                if (Physics.CapsuleCast(previous + bodyBottom, previous + bodyTop,
                    radius, sweepVector.normalized, sweepVector.magnitude, solidMask,
                    QueryTriggerInteraction.Ignore)) { reason = "blocked-sweep"; return false; }
                // Water is counted as seen once it is more than 0.02 m above the candidate.
                previous = candidate; next = candidate; sawWater |= sampleWater > candidate.y + 0.02f;
                // Reaching the shore ends the walk early: water has been seen, and the candidate
                // stands on ground at or above the water level.
                if (sawWater && hasSurface && sampleWater <= candidate.y) { reached = true; break; }
            }
            // A walk that is free of collisions but never meets water still fails.
            if (!sawWater) { reason = "water-not-reached"; return false; }
            step = next; reason = reached ? "shore" : enters ? "entry" : "swim"; return true;
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
