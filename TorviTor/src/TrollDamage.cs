/*
 * Decides whom summoned trolls fight and stops trolls and the staff's area effects from hurting
 * allies. A postfix on IsEnemy replaces the result whenever either side is a controlled troll. A
 * prefix on Aoe.OnHit skips allies for protected area effects, and prefixes on Damage and
 * RPC_Damage drop troll hits on allies. Recent keeps a troll's id for a grace period so its hits
 * are still recognized after it is gone, and Tick prunes entries that have expired.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

internal static class TrollDamage
{
    private static readonly AccessTools.FieldRef<Aoe, Character> AoeOwner =
        AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
    /// <summary>
    /// Maps each troll's id to the WolfState.Now time until which its hits still count as troll
    /// hits. Expired is a scratch list, because the dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly Dictionary<ZDOID, double> Recent = new Dictionary<ZDOID, double>();
    private static readonly List<ZDOID> Expired = new List<ZDOID>();

    internal static void Remember(TrollState state)
    {
        // The grace period lasts until the later of now plus 60 and Expires plus 60, for example
        // now at 100 and Expires at 130 gives 190. Only trolls with data and a nonzero owner are
        // remembered.
        if (state && state.Data != null && state.OwnerId != 0)
            Recent[state.Data.m_uid] = Math.Max(WolfState.Now + 60.0, state.Expires + 60.0);
    }

    internal static void Tick()
    {
        Expired.Clear();
        foreach (KeyValuePair<ZDOID, double> pair in Recent)
            if (pair.Value <= WolfState.Now)
                Expired.Add(pair.Key);
        foreach (ZDOID id in Expired)
            Recent.Remove(id);
    }

    internal static void Reset()
    {
        Recent.Clear();
        Expired.Clear();
    }

    internal static bool IsAlly(Character character)
    {
        if (!character)
            return false;
        return character.IsPlayer() || character.IsTamed() ||
            character.GetFaction() == Character.Faction.Players;
    }

    /// <summary>
    /// Never hostile toward itself, allies, the dead, skipped targets, training dummies, or
    /// characters without AI. Non-passive characters are always hostile. Passive ones, meaning
    /// AnimalAI, the listed prefabs or an unaggravated Dverger, are hostile only when
    /// HostileToPassive is set or they are aggressive. Aggressive means the character is
    /// aggravated, or its monster AI is targeting an ally.
    /// </summary>
    internal static bool Hostile(Character troll, Character other)
    {
        if (!troll || !other || ReferenceEquals(troll, other) || IsAlly(other) ||
            other.IsDead() || other.m_aiSkipTarget ||
            other.GetFaction() == Character.Faction.TrainingDummy)
            return false;
        BaseAI ai = other.GetBaseAI();
        if (!ai)
            return false;
        Character target = ai is MonsterAI monster ? monster.GetTargetCreature() : null;
        bool aggressive = target && IsAlly(target) || ai.IsAggravated();
        string prefab = WolfState.PrefabName(other.gameObject);
        bool passive = ai is AnimalAI ||
                prefab == "Deer" ||
                prefab == "Hare" ||
                prefab == "Hen" ||
                prefab == "Chicken" ||
                other.GetFaction() == Character.Faction.Dverger &&
                !ai.IsAggravated();
        return (!passive || TamedHostility.HostileToPassive) | aggressive;
    }

    /// <summary>
    /// A troll counts as controlled only when its valid network object stores a nonzero owner and a
    /// non-empty token.
    /// </summary>
    private static bool Controlled(Character character)
    {
        if (!TrollState.IsTroll(character))
            return false;
        ZNetView view = character.GetComponent<ZNetView>();
        return view && view.IsValid() &&
            view.GetZDO().GetLong("sagacompanions.summon.owner", 0L) != 0L &&
            !string.IsNullOrEmpty(view.GetZDO().GetString("sagacompanions.troll.token", ""));
    }

    internal static bool IsTrollHit(HitData hit)
    {
        if (hit == null || hit.m_attacker.IsNone())
            return false;
        if (Controlled(hit.GetAttacker()))
            return true;
        // Without a loaded attacker, the attacker's stored network data is checked for the troll
        // prefab, an owner and a token. Failing that, the Recent grace window decides.
        ZDO zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
        return zdo != null &&
            zdo.GetPrefab() == TrollState.PrefabHash &&
            zdo.GetLong("sagacompanions.summon.owner", 0L) != 0L &&
            zdo.GetString("sagacompanions.troll.token", "").Length != 0 ||
            Recent.TryGetValue(hit.m_attacker, out double until) &&
            WolfState.Now < until;
    }

    internal static bool IsProtectedAoe(Aoe aoe)
    {
        if (!aoe)
            return false;
        Character owner = AoeOwner(aoe);
        if (Controlled(owner))
            return true;
        // A player-owned area effect also counts as protected when the feature is on and its
        // prefab is the staff's effect.
        return TrollSettings.Active &&
            owner is Player &&
            WolfState.PrefabName(aoe.gameObject) == "staff_redtroll_aoe";
    }

    /// <summary>
    /// A null target is not an ally, so it is always allowed.
    /// </summary>
    internal static bool AllowAoeCharacter(Aoe aoe, Character target) =>
        !IsProtectedAoe(aoe) || !IsAlly(target);

    [HarmonyPatch(typeof(BaseAI), "IsEnemy",
        typeof(Character), typeof(Character))]
    private static class RelationshipPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // The first argument is checked first, so if both are controlled trolls, a decides the
            // result.
            if (Controlled(a))
                __result = Hostile(a, b);
            else if (Controlled(b))
                __result = Hostile(b, a);
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    private static class AoeAllyPatch
    {
        private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
        {
            if (!collider)
                return true;
            Character target = collider.GetComponentInParent<Character>();
            if (AllowAoeCharacter(__instance, target))
                return true;
            // Skips the original and reports that nothing was hit.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class DirectAllyPatch
    {
        /// <summary>
        /// The original damage runs unless the target is an ally and the hit came from a troll.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit) =>
            !IsAlly(__instance) || !IsTrollHit(hit);
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class ReceivedAllyPatch
    {
        private static bool Prefix(Character __instance, HitData hit) =>
            !IsAlly(__instance) || !IsTrollHit(hit);
    }
}
