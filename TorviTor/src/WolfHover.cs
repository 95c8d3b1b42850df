/*
 * A Harmony postfix on Tameable.GetHoverText that runs only when the plugin is enabled and a local
 * player exists. It takes the WolfState on the same object and replaces the vanilla use/pet prompt
 * with a follow or stay prompt, or with a cub notice. It then appends a colored status line.
 */
using HarmonyLib;
using TorviTor.Core;

namespace TorviTor;

/// <summary>
/// Replaces vanilla's pet prompt in the tameable hover text with the wolf's
/// follow or stay action and appends a small distinguishable status label.
/// </summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class WolfHover
{
    private static void Postfix(Tameable __instance, ref string __result)
    {
        if (!Settings.Enabled || !Player.m_localPlayer || string.IsNullOrEmpty(__result))
            return;
        WolfState wolf = __instance.GetComponent<WolfState>();
        if (!wolf || !wolf.Ready)
            return;
        Player player = Player.m_localPlayer;
        // The checks run in order: stay if the wolf follows this player, follow if the player can
        // control it, otherwise a fixed label for a wolf held by someone else.
        string action = wolf.Follows(player) ? "$saga_wolf_pet_stay" : wolf.CanControl(player) ? "$saga_wolf_pet_follow" : "Sigue a otro jugador";

        // This is built the same way as the vanilla prompt so Replace matches it exactly; if the
        // text differs, nothing is replaced.
        string original = Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
        string replacement = wolf.IsCub ? "\nCría: guardará donde se vuelva adulta" : Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
        __result = __result.Replace(original, replacement);
        // Cub status is checked first, then stationed, then regroup; every other mode shows the
        // escort label.
        string status = wolf.IsCub ? "Cría sin puesto asignado" : WolfPolicy.IsStationed(wolf.Mode) ? "Guardia" : wolf.Mode == WolfMode.Regroup ? "Reagrupando" : "Escolta";
        __result += "\n<color=#9ED9E8>SagaCompanions · " + status + "</color>";
    }
}
