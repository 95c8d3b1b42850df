/*
 * Tracks state for summoned trolls and keeps ownership, expiry, home position, maximum health and
 * quality in the creature's networked ZDO, so the values travel with the object rather than living
 * only in this component. For attaches the component on demand, and a static list of live
 * instances is exposed through All. Capture claims a troll for an owner and opens a 30-second
 * pending window. Approve then writes birth time, expiry, maximum health and the schema marker
 * that makes Registered true, and applies health and allegiance. Two Harmony prefixes stop the
 * game from resetting a registered troll's maximum health and stop it from regenerating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace TorviTor;

internal sealed class TrollState: MonoBehaviour
{
    internal static readonly int PrefabHash = "Troll_Summoned".GetStableHashCode();
    internal const string SchemaKey = "sagacompanions.troll.schema";
    internal const string ExpiresKey = "sagacompanions.troll.expires";
    internal const string HomeKey = "sagacompanions.troll.home";
    internal const string HealthKey = "sagacompanions.troll.maxhealth";
    internal const string QualityKey = "sagacompanions.troll.quality";
    internal const string TokenKey = "sagacompanions.troll.token";
    internal const string PendingUntilKey = "sagacompanions.troll.pendinguntil";
    internal const string SpawnGroundPendingKey = "sagacompanions.troll.spawnGroundPending";
    internal const string StaffIdKey = "sagacompanions.troll.staffId";
    internal const string StaffCooldownKey = "sagacompanions.troll.staffCooldownUTC";
    /// <summary>
    /// Instances add themselves in Awake and remove themselves in OnDestroy, so the list holds only
    /// live components.
    /// </summary>
    private static readonly List<TrollState> States = new();
    internal static IReadOnlyList<TrollState> All => States;
    internal double NextSpawnSurfaceAttempt;
    internal Character Character { get; private set; } = null!;
    internal MonsterAI AI { get; private set; } = null!;
    internal ZNetView View { get; private set; } = null!;
    internal ZDO? Data => View != null && View.IsValid() ? View.GetZDO() : null;
    /// <summary>
    /// An owner of 0 means unclaimed: Capture refuses 0, and Registered treats 0 as not registered.
    /// </summary>
    internal long OwnerId => Data?.GetLong("sagacompanions.summon.owner", 0L) ?? 0L;
    internal bool IsOwner => View && View.IsValid() && View.IsOwner();
    /// <summary>
    /// Only Approve writes a schema value of 1, so a troll that has been captured but not yet
    /// approved is not Registered.
    /// </summary>
    internal bool Registered => Data != null && OwnerId != 0L && Data.GetInt(SchemaKey, 0) == 1;
    internal bool Ready => Registered && TrollSettings.Active && Character && !Character.IsDead() && WolfState.Now < Expires;
    /// <summary>
    /// Expiry is stored as whole milliseconds and converted to seconds to compare with
    /// WolfState.Now. For example, 90500 becomes 90.5.
    /// </summary>
    internal double Expires => (Data?.GetLong(ExpiresKey, 0L) ?? 0L) / 1000.0;
    /// <summary>
    /// Falls back to the current position when there is no ZDO or no stored home.
    /// </summary>
    internal Vector3 Home => Data?.GetVec3(HomeKey, transform.position) ?? transform.position;

    internal static bool IsTroll(Character? character)
    {
        return character != null && WolfState.PrefabName(character.gameObject) == "Troll_Summoned";
    }

    internal static TrollState? For(Character? character)
    {
        if (!IsTroll(character)) return null;
        return character!.GetComponent<TrollState>() ?? character.gameObject.AddComponent<TrollState>();
    }

    private void Awake()
    {
        Character = GetComponent<Character>();
        AI = GetComponent<MonsterAI>();
        View = GetComponent<ZNetView>();
        States.Add(this);
    }

    private void OnDestroy()
    {
        States.Remove(this);
    }

    internal bool Capture(long owner, float skill, int quality, string token)
    {
        // Only the authoritative peer can capture, and an already registered troll is rejected, so
        // a claimed troll cannot be taken over by another owner.
        if (!IsOwner || Data == null || owner == 0L || !WolfState.IsFinite(transform.position) || Registered)
            return false;
        Data.Set("sagacompanions.summon.owner", owner);
        Data.Set("sagacompanions.summon.bloodmagic", Mathf.Clamp(skill, 0f, 100f));
        Data.Set(QualityKey, Mathf.Clamp(quality, 1, 100));
        Data.Set(TokenKey, token ?? "");
        // The deadline is stored in milliseconds. For example, with Now at 100 s, the stored value
        // is 130000.
        Data.Set(PendingUntilKey, (long)((WolfState.Now + 30.0) * 1000.0));
        Data.Set(HomeKey, transform.position);
        Data.Set(SpawnGroundPendingKey, true);
        Character.m_faction = Character.Faction.Players;
        if (AI)
        {
            AI.m_attackPlayerObjects = false;
            if (AI.GetFollowTarget()) AI.SetFollowTarget(null);
        }
        return true;
    }

    internal bool Approve(long born, long expires, float maximum)
    {
        // The checks reject an expiry that is not after birth, a missing owner, and a maximum
        // health that is NaN, infinite or not positive.
        if (!IsOwner || Data == null || OwnerId == 0L || born <= 0L || expires <= born || !Finite(maximum) || maximum <= 0f)
            return false;
        // This is read before SchemaKey is written, so only the first approval restores full
        // health. Later approvals keep the current health fraction.
        var firstApproval = !Registered;
        Data.Set("sagacompanions.summon.born", born);
        Data.Set(ExpiresKey, expires);
        Data.Set(HealthKey, maximum);
        Data.Set(SchemaKey, 1);
        ApplyHealth(firstApproval);
        ApplyAllegiance();
        TrollBrain.Ensure(this);
        return true;
    }

    internal void ApplyAllegiance()
    {
        if (!Registered || !Character) return;
        Character.m_faction = Character.Faction.Players;
        if (AI)
        {
            AI.m_attackPlayerObjects = false;
            if (AI.GetFollowTarget()) AI.SetFollowTarget(null);
        }
    }

    internal void PlayExpiryEffects(bool expiryConfirmed)
    {
        // Unless the caller confirms expiry, the effects wait until Now reaches Expires. The ZDO
        // flag makes them play at most once per troll.
        if (!IsOwner || !Registered || !Character || Character.IsDead() || Character.GetHealth() <= 0f ||
            !expiryConfirmed && WolfState.Now < Expires ||
            Data!.GetBool("sagacompanions.troll.expiryShown", false)) return;
        Data.Set("sagacompanions.troll.expiryShown", true);
        // The troll's own death effects are used as the visual cue for expiry.
        Character.m_deathEffects.Create(transform.position, transform.rotation, transform, 1f, -1, default(ZDOID));
        Log("expired-death-effects");
    }

    internal void ApplyHealth(bool newSpawn = false)
    {
        if (!Registered || !IsOwner || !Character || Character.IsDead()) return;
        var desired = Data!.GetFloat(HealthKey, 0f);
        var current = Character.GetMaxHealth();
        if (!Finite(desired) || desired <= 0f || !Finite(current) || current <= 0f) return;
        // The health fraction is preserved across the change. For example, 300 of 600 is 0.5, so a
        // new maximum of 900 leaves health at 450.
        var fraction = newSpawn ? 1f : Mathf.Clamp01(Character.GetHealth() / current);
        // No change is made when the maximum already matches, except on a new spawn, which still
        // forces full health.
        if (Mathf.Approximately(current, desired) && !newSpawn) return;
        Character.SetMaxHealth(desired);
        Character.SetHealth(desired * fraction);
    }

    internal void Log(string reason)
    {
        WolfPlugin.Log?.LogInfo(FormattableString.Invariant($"SAGACOMPANIONS_TROLL reason={reason} id={Data?.m_uid.ToString() ?? "none"} owner={OwnerId} authority={IsOwner} registered={Registered} quality={Data?.GetInt(QualityKey, 1)} bloodMagic={Data?.GetFloat("sagacompanions.summon.bloodmagic", 0f):0.##} health={(Character ? Character.GetHealth() : 0f):0.##}/{(Character ? Character.GetMaxHealth() : 0f):0.##} remaining={Math.Max(0.0, Expires - WolfState.Now):0.##}s position={transform.position} home={Home} groundCheckPending={Data?.GetBool(SpawnGroundPendingKey, false)} guard={TrollSettings.GuardRadius:0.##} detection={TrollSettings.DetectionRadius:0.##} chase={TrollSettings.ChaseRadius:0.##}"));
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    private static class PreserveHealth
    {
        /// <summary>
        /// Returning false skips the game's own max-health setup for registered trolls on the
        /// owning peer. Everything else runs the original method.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (!IsTroll(__instance)) return true;
            var state = For(__instance)!;
            if (!state.Registered || !state.IsOwner) return true;
            state.ApplyHealth(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration")]
    private static class NoRegeneration
    {
        /// <summary>
        /// Returning false suppresses regeneration only for registered trolls. Creatures without
        /// this component regenerate normally.
        /// </summary>
        private static bool Prefix(BaseAI __instance)
        {
            var state = __instance.GetComponent<TrollState>();
            return state == null || !state.Registered;
        }
    }

    /// <summary>
    /// Rejects NaN and both infinities, which would otherwise get past the positive-value checks on
    /// health.
    /// </summary>
    private static bool Finite(float n)
    {
        return !float.IsNaN(n) && !float.IsInfinity(n);
    }
}
