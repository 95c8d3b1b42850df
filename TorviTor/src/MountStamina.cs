/*
 * Raises a saddle's native stamina regeneration while the local player rides it. A Harmony prefix
 * scales m_staminaRegen and m_staminaRegenHungry just for the span of Sadle.UpdateStamina, and the
 * postfix and finalizer put the originals back. The multiplier stays 1, and nothing changes,
 * unless the local player controls and owns the saddle, is its recorded user, and the mount state
 * is ready. A set of scaled saddles keeps one saddle from being scaled twice at once.
 */
using System;using System.Collections.Generic;using HarmonyLib;using UnityEngine;using TorviTor.Core;
namespace TorviTor
{
    internal static class MountStamina
    {
        /// <summary>
        /// Accessor for Sadle's non-public m_nview field.
        /// </summary>
        static readonly AccessTools.FieldRef<Sadle,ZNetView>View=AccessTools.FieldRefAccess<Sadle,ZNetView>("m_nview");
        static readonly HashSet<Sadle>Scopes=new HashSet<Sadle>();
        static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);

        internal static float CurrentMultiplier(Sadle saddle)
        {
            // Every failed check returns 1, which Begin treats as "leave rates untouched".
            var player=Player.m_localPlayer;if(!MountSettings.Enabled||saddle==null||player==null||!ReferenceEquals(player.GetDoodadController(),saddle)||player.IsDead())return 1f;
            var saddleView=View(saddle);var playerView=player.GetComponent<ZNetView>();
            if(saddleView==null||!saddleView.IsValid()||!saddleView.IsOwner()||playerView==null||!playerView.IsValid()||!playerView.IsOwner())return 1f;
            // The ZDO's user must equal the local player's user id, so a passenger or stale rider
            // gets no bonus.
            long rider=saddleView.GetZDO().GetLong(ZDOVars.s_user,0);if(rider==0||rider!=player.GetZDOID().UserID||!WolfBlessingProgress.ConfigurationReady)return 1f;
            // The saddle must be the one on this mount's own Tameable.
            var character=saddle.GetCharacter();var mount=character!=null?character.GetComponent<MountState>():null;if(mount==null||!mount.Ready||mount.Tameable==null||mount.Tameable.m_saddle!=saddle)return 1f;
            var skills=player.GetSkills();if(skills==null)return 1f;
            return MountStaminaPolicy.Multiplier(skills.GetSkillFactor(Skills.SkillType.Ride),MountSettings.RidingRegenBonusAt100);
        }
        internal static RateScope Begin(Sadle saddle,float dt)
        {
            // A saddle already in Scopes is skipped, so re-entry cannot multiply an already scaled
            // rate.
            if(saddle==null||!Finite(dt)||dt<=0f||Scopes.Contains(saddle))return default;
            float multiplier=CurrentMultiplier(saddle);if(multiplier<=1f||!Finite(saddle.m_staminaRegen)||!Finite(saddle.m_staminaRegenHungry)||saddle.m_staminaRegen<0f||saddle.m_staminaRegenHungry<0f)return default;
            // For example, a base regen of 2 with a multiplier of 1.5 gives UpdateStamina 3 for
            // this call.
            float fed=saddle.m_staminaRegen*multiplier,hungry=saddle.m_staminaRegenHungry*multiplier;if(!Finite(fed)||!Finite(hungry))return default;
            // Originals are saved before being overwritten so Restore can write them back.
            var scope=new RateScope{Applied=true,Fed=saddle.m_staminaRegen,Hungry=saddle.m_staminaRegenHungry};Scopes.Add(saddle);saddle.m_staminaRegen=fed;saddle.m_staminaRegenHungry=hungry;
            return scope;
        }
        /// <summary>
        /// Clearing Applied makes a second Restore do nothing; the scope entry is removed even if
        /// the saddle is gone.
        /// </summary>
        internal static void Restore(Sadle saddle,ref RateScope scope){if(!scope.Applied)return;scope.Applied=false;Scopes.Remove(saddle);if(saddle==null)return;saddle.m_staminaRegen=scope.Fed;saddle.m_staminaRegenHungry=scope.Hungry;}
        internal static string Describe(MountState state)
        {
            var saddle=state!=null&&state.Tameable!=null?state.Tameable.m_saddle:null;
            return $"staminaRegenMultiplier={CurrentMultiplier(saddle):F3} regenBonusAt100={MountSettings.RidingRegenBonusAt100:F1} regenRiderAuthority={saddle!=null && ReferenceEquals(Player.m_localPlayer?.GetDoodadController(),saddle)}";
        }
        internal static void LogDiagnostics()
        {
            var player=Player.m_localPlayer;var saddle=player!=null?player.GetDoodadController() as Sadle:null;float m=CurrentMultiplier(saddle);
            // Stamina and maximum print as -1 when not mounted.
            WolfPlugin.Log?.LogInfo($"TORVITOR_MOUNT_STAMINA mounted={saddle!=null} multiplier={m:F3} bonusAt100={MountSettings.RidingRegenBonusAt100:F1} stamina={(saddle!=null?saddle.GetStamina():-1):F2} maximum={(saddle!=null?saddle.GetMaxStamina():-1):F2} source=current-authoritative-rider");
        }
        /// <summary>
        /// The default value has Applied false, meaning there is nothing to restore.
        /// </summary>
        internal struct RateScope
        {
            internal bool Applied;internal float Fed;internal float Hungry;
        }

        [HarmonyPatch(typeof(Sadle),"UpdateStamina")]
        private static class NativeRegeneration
        {
            /// <summary>
            /// Restore clears Applied through the ref, so after a successful Postfix the finalizer
            /// does nothing. If UpdateStamina throws, the finalizer restores the rates and passes
            /// the exception on.
            /// </summary>
            private static void Prefix(Sadle __instance,float dt,out RateScope __state)=>__state=Begin(__instance,dt);private static void Postfix(Sadle __instance,ref RateScope __state)=>Restore(__instance,ref __state);private static Exception Finalizer(Sadle __instance,ref RateScope __state,Exception __exception){Restore(__instance,ref __state);return __exception;}
        }
    }
}
