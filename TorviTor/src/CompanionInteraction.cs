/*
 * Changes how tamed creatures that carry a ready SummonState react to the interact key, how their
 * hover text reads, and how the game's own unsummon RPC treats them. It also adds a sacrifice
 * action that only the owner can use. On the local client, the Interact prefix detects Alt plus
 * Use and sends the sacrifice RPC, carrying the player's ID, through the summon's network view.
 * ReceiveSacrifice is registered per summon by RegisterSacrifice; it checks ownership, liveness
 * and reach through CommandPolicy, then retires the creature through SummonLimit. Creatures
 * without a ready SummonState fall through to the game's normal behavior.
 */
namespace TorviTor;

using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

internal static class CompanionInteraction
{
    /// <summary>
    /// RegisterSacrifice and the Interact prefix both use this constant, so the sender and the
    /// handler always agree on the RPC name.
    /// </summary>
    private const string SacrificeRpc = "SagaCompanions.Sacrifice.v1";
    /// <summary>
    /// The hover postfix localizes this string and removes it from the text. Replace only finds it
    /// where the hover text holds exactly this localized string, markup included.
    /// </summary>
    private const string PetHint = "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
    /// <summary>
    /// Gives read and write access to the private last-pet timestamp, which lets Pet apply its
    /// one-second cooldown.
    /// </summary>
    private static readonly AccessTools.FieldRef<Tameable, float> LastPetTime =
        AccessTools.FieldRefAccess<Tameable, float>("m_lastPetTime");

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    private static class SummonInteraction
    {
        /// <summary>
        /// Returning true lets the game's Interact run, while returning false skips it and makes
        /// __result the value returned. The sacrifice chord is tested before the alt flag, so a
        /// press that satisfies both counts as a sacrifice.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            SummonState state = __instance.GetComponent<SummonState>();
            if (!state || !state.Ready)
            {
                return true;
            }

            // From here on, this patch handles the summon, and __result stays false unless an
            // action actually takes place.
            __result = false;
            // Held presses, users who are not players, remote players and dead players get no
            // action, and the original Interact is still skipped.
            if (hold || user is not Player player || player != Player.m_localPlayer || player.IsDead())
            {
                return false;
            }

            if (SacrificePressed())
            {
                // Only the owner sends the RPC, and a non-owner who presses the chord gets false
                // and nothing else. The receiver checks ownership again on its side.
                if (player.GetPlayerID() == state.OwnerId)
                {
                    state.View.InvokeRPC(SacrificeRpc, player.GetPlayerID());
                    __result = true;
                }

                return false;
            }

            if (alt)
            {
                // Alt without the sacrifice chord goes to the game's own Interact.
                return true;
            }

            // Only spirit summons can be petted, so a plain Use on any other ready summon returns
            // false.
            if (state.IsSpiritSummon)
            {
                __result = Pet(__instance, player);
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    private static class SummonHover
    {
        /// <summary>
        /// Runs after the hover text is built and edits it in place. Empty text, or a missing local
        /// player or localization, leaves the text untouched.
        /// </summary>
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !Player.m_localPlayer || Localization.instance == null)
            {
                return;
            }

            SummonState state = __instance.GetComponent<SummonState>();
            if (!state || !state.Ready)
            {
                return;
            }

            if (!state.IsSpiritSummon)
            {
                __result = __result.Replace(Localization.instance.Localize(PetHint), "");
            }

            if (state.OwnerId == Player.m_localPlayer.GetPlayerID())
            {
                // The sacrifice hint is shown only to the owner, which matches the check the
                // Interact prefix makes before sending.
                __result += Localization.instance.Localize("\n[<color=yellow><b>Alt + $KEY_Use</b></color>] $saga_sacrifice");
            }
        }
    }

    /// <summary>
    /// Returns true only when the pet actually happens. When orderMessage is set, the order text is
    /// shown even if the cooldown rejects the pet, and the tame text is skipped. For example, a pet
    /// at Time.time 10.0 after a last pet at 9.5 gives 0.5 &lt;= 1, so the method returns false
    /// with no effect.
    /// </summary>
    internal static bool Pet(Tameable tame, Player player, string orderMessage = null)
    {
        if (!tame || !player || player.IsDead())
        {
            return false;
        }

        if (orderMessage != null)
        {
            player.Message(MessageHud.MessageType.Center, tame.GetHoverName() + " " + orderMessage);
        }

        if (Time.time - LastPetTime(tame) <= 1f)
        {
            return false;
        }

        LastPetTime(tame) = Time.time;
        tame.m_petEffect.Create(tame.transform.position, tame.transform.rotation);
        if (Game.instance)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.TameCreaturePet);
        }

        if (orderMessage != null)
        {
            return true;
        }

        // The getter delegate takes priority, and the stored tame text, optionally prefixed by the
        // hover name, is the fallback.
        string text = tame.m_tameTextGetter?.Invoke();
        if (string.IsNullOrEmpty(text))
        {
            text = tame.m_nameBeforeText ? tame.GetHoverName() + " " + tame.m_tameText : tame.m_tameText;
        }

        if (!string.IsNullOrWhiteSpace(text))
        {
            player.Message(MessageHud.MessageType.Center, text);
        }

        return true;
    }

    [HarmonyPatch(typeof(Tameable), "RPC_UnSummon")]
    private static class NativeUnsummon
    {
        /// <summary>
        /// Returning false blocks the game's unsummon. For a ready summon, only a sender that
        /// matches the data owner lets it through, and all other creatures run unchanged.
        /// </summary>
        private static bool Prefix(Tameable __instance, long sender)
        {
            SummonState state = __instance.GetComponent<SummonState>();
            return !state || !state.Ready || sender == state.Data.GetOwner();
        }
    }

    private static bool SacrificePressed()
    {
        // Either Alt key plus the keyboard or gamepad Use button, read at the moment Interact
        // runs.
        return (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
               (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"));
    }

    internal static void RegisterSacrifice(SummonState state)
    {
        // Called once per summon. The closure captures this state, so each view's handler acts on
        // its own summon, and the long payload is the owner ID sent by the Interact prefix.
        state.View.Register<long>(SacrificeRpc, (sender, owner) => ReceiveSacrifice(state, sender, owner));
    }

    private static void ReceiveSacrifice(SummonState state, long sender, long owner)
    {
        // Acts only where state.IsOwner holds and the owner claimed in the payload matches the
        // summon's owner.
        if (!state || !state.Ready || !state.IsOwner || owner != state.OwnerId)
        {
            return;
        }

        Player player = Player.GetPlayer(owner);
        if (!player || player.IsTeleporting())
        {
            return;
        }

        Vector3 eye = player.GetEyePoint();
        CapsuleCollider collider = state.Character.GetCollider();
        // Measures from the player's eye to the nearest point on the creature's capsule, falling
        // back to its center point when there is no collider. This lets a large creature be
        // reached at its edge.
        float distance = Vector3.Distance(eye, collider ? collider.ClosestPoint(eye) : state.Character.GetCenterPoint());
        // The policy gets the claimed owner, the found player's ID, the RPC sender, the owner of
        // the player object, liveness, distance and interact range. A false result drops the
        // request silently.
        if (!CommandPolicy.CanSacrifice(
                state.OwnerId,
                player.GetPlayerID(),
                sender,
                player.GetOwner(),
                !player.IsDead(),
                distance,
                player.m_maxInteractDistance))
        {
            return;
        }

        Tameable tame = state.GetComponent<Tameable>();
        if (!tame)
        {
            return;
        }

        WolfPlugin.Log.LogInfo($"SAGACOMPANIONS_SUMMON_SACRIFICE id={state.Data.m_uid} invoker={owner} species={state.Species}");
        SummonLimit.RetireLoaded(tame);
    }
}
