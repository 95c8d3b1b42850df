/*
 * Turns a MonsterAI that has a TrollState into a guard tied to its Home. It targets hostiles
 * inside the detection and chase radii, heads back when it strays without a target, and moves away
 * from fire, lava and boiling water. On every AI update TickPatch calls Prepare. Prepare overrides
 * the AI's ranges and saves the originals first, senses targets about every 0.75 s and checks
 * hazards once per second. While driving is set, only BaseAI's update runs and After steers the
 * troll. TargetPatch forces the chosen target into the AI, BoundaryPatch blocks outward or
 * hazardous steps, and AggressionPatch records attackers. When inactive, Restore returns the saved
 * ranges.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

internal sealed class TrollBrain : MonoBehaviour
{
    /// <summary>
    /// Delegate shapes for private BaseAI methods that are called directly on a given instance.
    /// </summary>
    private delegate bool MoveDelegate(BaseAI ai, float dt, Vector3 target, float stopDistance, bool run);
    private delegate bool UpdateDelegate(BaseAI ai, float dt);
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTarget =
        AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
    private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnown =
        AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
    private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAt =
        AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
    private static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensed =
        AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
    private static readonly MoveDelegate Move = AccessTools.MethodDelegate<MoveDelegate>(
        AccessTools.Method(typeof(BaseAI), "MoveTo"));
    /// <summary>
    /// Bound with virtual dispatch off, so the call runs BaseAI.UpdateAI itself rather than the
    /// MonsterAI override, which skips MonsterAI's own targeting and movement while driving.
    /// </summary>
    private static readonly UpdateDelegate UpdateBase = AccessTools.MethodDelegate<UpdateDelegate>(
        AccessTools.Method(typeof(BaseAI), "UpdateAI", [typeof(float)]), null, false);
    private static readonly Action<BaseAI, Vector3> SetPatrol =
        AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
            AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", [typeof(Vector3)]));
    private static readonly Action<BaseAI, bool> Alert =
        AccessTools.MethodDelegate<Action<BaseAI, bool>>(
            AccessTools.Method(typeof(BaseAI), "SetAlerted"));

    private TrollState? state;
    private Character? selected, aggressor;
    /// <summary>
    /// Times are WolfState.Now seconds: nextSense, nextHazard and nextStep throttle work,
    /// alertUntil holds the alert, and escapeUntil limits how long one escape point is used.
    /// </summary>
    private double nextSense, nextHazard, nextStep, alertUntil, escapeUntil;
    private bool configured, driving, evading, hasEscape, returning;
    private int escapeCursor;
    private Vector3 escape, stepAt, stepDirection;
    private bool stepSafe;
    /// <summary>
    /// Captured once when configured becomes true, and written back by Restore.
    /// </summary>
    private float originalView, originalHear, originalAlert, originalChase, originalWander;
    /// <summary>
    /// Only the owning peer with a ready state and an AI drives the troll.
    /// </summary>
    private bool Active => state && state.Ready && state.IsOwner && state.AI;
    internal string Diagnostic =>
        $"trollActivity={(evading ? "hazard" : selected ? "combat" : returning ? "return" : "native-patrol")} target={(selected ? selected.GetZDOID().ToString() : "none")} alerted={state && state.AI && state.AI.IsAlerted()} rescue=excluded";

    internal static TrollBrain? Ensure(TrollState? state)
    {
        if (!state) return null;
        // Reuses an existing component and always rebinds it to the given state.
        TrollBrain brain = state.GetComponent<TrollBrain>() ?? state.gameObject.AddComponent<TrollBrain>();
        brain.state = state;
        return brain;
    }

    internal void ResetSpawnPatrol()
    {
        if (!state || !state.AI) return;
        SetPatrol(state.AI, state.Home);
        state.AI.ResetRandomMovement();
    }

    /// <summary>
    /// Returns false when inactive, after restoring the saved ranges, so the native MonsterAI
    /// update runs unchanged.
    /// </summary>
    private bool Prepare()
    {
        if (!Active)
        {
            Restore();
            return false;
        }
        MonsterAI ai = state!.AI!;
        if (!configured)
        {
            originalView = ai.m_viewRange;
            originalHear = ai.m_hearRange;
            originalAlert = ai.m_alertRange;
            originalChase = ai.m_maxChaseDistance;
            originalWander = ai.m_randomMoveRange;
            SetPatrol(ai, state.Home);
            ai.ResetRandomMovement();
            configured = true;
        }
        ai.m_viewRange = TrollSettings.DetectionRadius;
        ai.m_hearRange = TrollSettings.DetectionRadius;
        ai.m_alertRange = TrollSettings.ChaseRadius;
        // Distance from Home is enforced by the ChaseRadius checks in Eligible and Allows.
        ai.m_maxChaseDistance = 0F;
        ai.m_randomMoveRange = TrollSettings.GuardRadius;
        ai.m_attackPlayerObjects = false;
        if (ai.GetFollowTarget()) ai.SetFollowTarget(null);
        StaticTarget(ai) = null;
        double now = WolfState.Now;
        // Losing a target keeps the troll alerted for at least 5 more seconds.
        if (selected && !Eligible(selected, true))
        {
            selected = null;
            alertUntil = Math.Max(alertUntil, now + 5D);
        }
        if (!selected && ai.GetTargetCreature() is { } native && Eligible(native, true))
            selected = native;
        if (now >= nextSense)
        {
            // The instance id modulo 11 spreads sense passes across trolls: an id of 23 gives 1,
            // so the next pass comes 0.763 s later.
            nextSense = now + 0.75D + Math.Abs(GetInstanceID() % 11) * 0.013D;
            Sense(now);
        }
        if (now >= nextHazard)
        {
            nextHazard = now + 1D;
            bool danger = TrollSettings.AvoidHazards && Dangerous(transform.position);
            // The troll is evading while it stands in danger, or while an unexpired escape point
            // is still more than 2 m away.
            evading = danger || (hasEscape && now < escapeUntil &&
                MountPlacement.DistanceXZ(transform.position, escape) > 2F);
            // A new escape point is searched only when none is active or the last one expired, and
            // only if the shared search budget allows it. The point is kept only if it lies within
            // ChaseRadius of Home, and it is used for 4 s.
            if (danger && (!hasEscape || now >= escapeUntil) && MountPlacement.TryTakeSearchBudget())
            {
                hasEscape = MountPlacement.TryEscape(state.Character!, ref escapeCursor, out escape) &&
                    MountPlacement.DistanceXZ(state.Home, escape) <= TrollSettings.ChaseRadius;
                escapeUntil = now + 4D;
            }
            if (!evading)
            {
                hasEscape = false;
                escapeCursor = 0;
            }
        }
        float homeDistance = MountPlacement.DistanceXZ(transform.position, state.Home);
        // Hysteresis: returning starts beyond GuardRadius and continues until within 3 m of Home.
        // With GuardRadius 10, the troll turns back at 11 m and keeps walking home until 3 m away.
        returning = !selected && (homeDistance > TrollSettings.GuardRadius || (returning && homeDistance > 3F));
        driving = evading || returning;
        if (selected || evading || now < alertUntil) Alert(ai, true);
        return true;
    }

    private void Restore()
    {
        if (!configured || !state || !state.AI) return;
        MonsterAI ai = state.AI;
        ai.m_viewRange = originalView;
        ai.m_hearRange = originalHear;
        ai.m_alertRange = originalAlert;
        ai.m_maxChaseDistance = originalChase;
        ai.m_randomMoveRange = originalWander;
        configured = false;
    }

    /// <summary>
    /// Both the target and the troll must stay within ChaseRadius of Home, the troll with 0.25 m of
    /// slack; acquired skips the detection-range check for targets that are already chosen.
    /// </summary>
    internal bool Eligible(Character? target, bool acquired)
    {
        if (!Active || !target || target == state!.Character || target.IsDead() ||
            target.m_aiSkipTarget || TrollDamage.IsAlly(target)) return false;
        if (!TrollDamage.Hostile(state.Character!, target)) return false;
        float targetHome = MountPlacement.DistanceXZ(state.Home, target.transform.position);
        float trollHome = MountPlacement.DistanceXZ(state.Home, transform.position);
        if (targetHome > TrollSettings.ChaseRadius || trollHome > TrollSettings.ChaseRadius + 0.25F)
            return false;
        return acquired || Vector3.Distance(transform.position, target.transform.position) <=
            TrollSettings.DetectionRadius;
    }

    /// <summary>
    /// Priority goes to a recent attacker, then the current target, then the nearest eligible
    /// creature the AI can sense; squared distances avoid a square root.
    /// </summary>
    private void Sense(double now)
    {
        if (aggressor && now < alertUntil && Eligible(aggressor, true))
        {
            selected = aggressor;
            return;
        }
        if (selected && Eligible(selected, true)) return;
        selected = null;
        float best = TrollSettings.DetectionRadius * TrollSettings.DetectionRadius;
        List<Character> all = Character.GetAllCharacters();
        for (int i = 0; i < all.Count; i++)
        {
            Character? character = all[i];
            if (!character) continue;
            float distance = (character.transform.position - transform.position).sqrMagnitude;
            if (distance < best && Eligible(character, false) && state!.AI!.CanSenseTarget(character))
            {
                selected = character;
                best = distance;
            }
        }
        if (selected) alertUntil = Math.Max(alertUntil, now + 5D);
    }

    /// <summary>
    /// Overwrites the AI's own targeting result: the last known position follows the target every
    /// update, and an attacker counts as heard while the alert lasts.
    /// </summary>
    private void ApplyTarget(ref bool hear, ref bool see)
    {
        if (!Active) return;
        if (selected && !Eligible(selected, true)) selected = null;
        Target(state!.AI!) = selected;
        StaticTarget(state.AI!) = null;
        hear = see = false;
        if (selected)
        {
            LastKnown(state.AI!) = selected.transform.position;
            BeenAt(state.AI!) = false;
            SinceSensed(state.AI!) = 0F;
            hear = state.AI!.CanHearTarget(selected) || (selected == aggressor && WolfState.Now < alertUntil);
            see = state.AI!.CanSeeTarget(selected);
            Alert(state.AI!, true);
        }
        else if (evading || WolfState.Now < alertUntil)
        {
            Alert(state.AI!, true);
        }
    }

    /// <summary>
    /// Moves only while driving, never mid-attack or while staggering; an evading troll with no
    /// escape point stands still.
    /// </summary>
    private void After(float dt)
    {
        if (!Active || !driving || state!.Character!.InAttack() || state.Character.IsStaggering()) return;
        if (evading)
        {
            if (hasEscape) Move(state.AI!, dt, escape, 2F, true);
            else state.AI!.StopMoving();
            Alert(state.AI!, true);
        }
        else
        {
            Move(state.AI!, dt, state.Home, 3F, true);
        }
    }

    /// <summary>
    /// The radius is clamped to 0.5 to 4, and standing in liquid hazards counts as danger unless
    /// the troll tolerates fire.
    /// </summary>
    private bool Dangerous(Vector3 position)
    {
        float radius = Mathf.Clamp(state!.Character!.GetRadius(), 0.5F, 4F);
        if (!state.Character.m_tolerateFire &&
            WolfLiquidHazards.IsExposed(state.Character)) return true;
        return DangerousAt(position, radius);
    }

    /// <summary>
    /// Fire-immune characters ignore burning areas. The cheap bounds distance rules out far
    /// colliders before ClosestPoint is computed, and the probe point is raised 0.35 above the
    /// given position.
    /// </summary>
    private bool DangerousAt(Vector3 position, float radius)
    {
        if (!state!.Character!.m_tolerateFire)
        {
            if (WolfLiquidHazards.IsBoilingWater(position) || WolfLiquidHazards.LavaAtPoint(position))
                return true;
        }
        if (state.Character.m_damageModifiers.m_fire == HitData.DamageModifier.Immune) return false;
        List<EffectArea> areas = EffectArea.GetAllAreas();
        Vector3 center = position + Vector3.up * 0.35F;
        for (int i = 0; i < areas.Count; i++)
        {
            EffectArea? area = areas[i];
            if (!area || !area.isActiveAndEnabled || area.m_playerOnly ||
                (area.m_type & EffectArea.Type.Burning) == 0) continue;
            var collider = area.GetComponent<Collider>();
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            if (collider.bounds.SqrDistance(center) > radius * radius) continue;
            if ((collider.ClosestPoint(center) - center).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Blocks steps that lead outward once the troll is at its limit (positive dot product), and
    /// steps into a hazard probed radius plus 0.8 ahead, for example 1.8 m for radius 1.
    /// </summary>
    private bool Allows(Vector3 direction)
    {
        if (!Active || !WolfState.IsFinite(direction)) return true;
        direction.y = 0F;
        if (direction.sqrMagnitude < 0.001F) return true;
        direction.Normalize();
        Vector3 offset = transform.position - state!.Home;
        offset.y = 0F;
        float limit = selected || evading ? TrollSettings.ChaseRadius : TrollSettings.GuardRadius;
        if (offset.magnitude >= limit && Vector3.Dot(offset, direction) > 0F) return false;
        // The hazard probe is skipped when avoidance is off, while following an escape point, or
        // for a fire-tolerant and fire-immune troll.
        if (!TrollSettings.AvoidHazards || (evading && hasEscape) ||
            (state.Character!.m_tolerateFire &&
             state.Character.m_damageModifiers.m_fire == HitData.DamageModifier.Immune))
            return true;
        double now = WolfState.Now;
        // Reuses the last probe for 0.25 s while the troll is within 0.5 m of it and the direction
        // is within about 11.5 degrees (dot above 0.98).
        if (now < nextStep && (transform.position - stepAt).sqrMagnitude < 0.25 &&
            Vector3.Dot(stepDirection, direction) > 0.98F) return stepSafe;
        nextStep = now + 0.25D;
        stepAt = transform.position;
        stepDirection = direction;
        float radius = Mathf.Clamp(state.Character.GetRadius(), 0.5F, 4F);
        stepSafe = !DangerousAt(stepAt + direction * (radius + 0.8F), radius);
        if (!stepSafe) Alert(state.AI!, true);
        return stepSafe;
    }

    /// <summary>
    /// An attacker keeps the troll alerted for 8 s, and a zero nextSense forces a sense pass on the
    /// next Prepare.
    /// </summary>
    private void Attacked(Character? attacker)
    {
        if (!Active || !attacker || TrollDamage.IsAlly(attacker)) return;
        aggressor = attacker;
        alertUntil = WolfState.Now + 8D;
        nextSense = 0D;
        Alert(state!.AI!, true);
        if (Eligible(attacker, true)) selected = attacker;
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class TickPatch
    {
        /// <summary>
        /// The native update runs unless Prepare says the troll is driving; __state hands the brain
        /// to the postfix.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result, out TrollBrain? __state)
        {
            __state = __instance.GetComponent<TrollBrain>();
            if (!__state || !__state.Prepare() || !__state.driving) return true;
            __result = UpdateBase(__instance, dt);
            return false;
        }

        private static void Postfix(float dt, bool __result, TrollBrain? __state)
        {
            // After is called after both paths, but it acts only when driving.
            if (__result && __state) __state.After(dt);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    private static class TargetPatch
    {
        /// <summary>
        /// Runs after MonsterAI's own target update, so the brain's choice wins.
        /// </summary>
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            => __instance.GetComponent<TrollBrain>()?.ApplyTarget(ref canHearTarget, ref canSeeTarget);
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards), [typeof(Vector3), typeof(bool)])]
    private static class BoundaryPatch
    {
        /// <summary>
        /// A rejected direction stops the AI instead of moving it.
        /// </summary>
        private static bool Prefix(BaseAI __instance, Vector3 dir)
        {
            TrollBrain? brain = __instance.GetComponent<TrollBrain>();
            if (!brain || brain.Allows(dir)) return true;
            __instance.StopMoving();
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class AggressionPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            TrollBrain? brain = __instance.GetComponent<TrollBrain>();
            // hit can be null, so the attacker is read only when a hit is present.
            if (brain && hit != null) brain.Attacked(hit.GetAttacker());
        }
    }
}
