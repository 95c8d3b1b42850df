/*
 * Lets a player open storage attached to a mount's saddle, either with a dedicated open key while
 * hovering the saddle or through the saddle's own interaction, and rewrites the saddle's hover
 * text to show that key. A Harmony postfix on Player.UpdateHover feeds ReadInput. ReadInput and
 * Interact both open through OpenOnce, which shares one frame counter so a single frame opens the
 * container at most once.
 */
using HarmonyLib;
using UnityEngine;

namespace TorviTor;

internal static class MountSaddleInput {
  /// <summary>
  /// Starts at -1 so that frame 0 is not treated as already opened.
  /// </summary>
  private static int lastOpenFrame = -1;

  internal static bool OpenPressed() => MountStorage.OpenKeyPressed();

  internal static void ReadInput(Player player) {
    if (!MountStorage.Enabled || !WolfPlugin.CanReadEscortInput(player) || !OpenPressed())
      return;
    // Holding Use, attacking or dodging cancels the shortcut, so the open key does not fire
    // alongside a normal interaction.
    if (player.InAttack() || player.InDodge() || ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
      return;
    GameObject hover = player.GetHoverObject();
    Sadle saddle = hover ? hover.GetComponentInParent<Interactable>() as Sadle : null;
    if (saddle && MountState.IsMount(saddle.GetCharacter()))
      OpenOnce(saddle, player);
  }

  private static void OpenOnce(Sadle saddle, Player player) {
    // ReadInput and Interact can both reach this in the same frame; without this guard the
    // container would be opened twice.
    if (lastOpenFrame == Time.frameCount) return;
    lastOpenFrame = Time.frameCount;
    Open(saddle, player);
  }

  /// <summary>
  /// A modifier of KeyCode 0 turns removal off entirely; otherwise the modifier and Use must be
  /// held together.
  /// </summary>
  internal static bool RemovalRequested(KeyCode modifier) => (int)modifier != 0 &&
      Input.GetKey(modifier) && (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"));

  /// <summary>
  /// Returning true lets the game's own saddle interaction run, while false suppresses it and
  /// leaves the outcome in result.
  /// </summary>
  internal static bool Interact(Sadle saddle, Humanoid character, bool repeat, bool removalRequested, ref bool alt, ref bool result) {
    if (!MountSettings.Enabled || !saddle || character is not Player player || !MountState.IsMount(saddle.GetCharacter()))
      return true;
    if (removalRequested) {
      alt = true;
      if (repeat)
        return true;
      MountState state = MountState.For(saddle.GetCharacter());
      // Removal is refused while storage is busy or still holds items.
      if (state && (MountStorage.Busy(state.Zdo) || MountStorage.HasItems(state.Zdo))) {
        player.Message(MessageHud.MessageType.Center, "$saga_saddle_empty");
        result = false;
        return false;
      }
      return true;
    }
    // Without alt the original interaction runs; with alt it is suppressed, and a non-repeat press
    // of the open key opens storage.
    if (!alt)
      return true;
    result = false;
    if (repeat)
      return false;
    if (OpenPressed() && WolfPlugin.CanReadEscortInput(player))
      OpenOnce(saddle, player);
    return false;
  }

  internal static void Open(Sadle saddle, Player player) {
    MountState state = MountState.For(saddle.GetCharacter());
    if (!MountStorage.CanAccess(state, player)) {
      player.Message(MessageHud.MessageType.Center, "$saga_saddle_dismount");
      return;
    }
    MountStorage.Cargo cargo = MountStorage.Ensure(state);
    if (cargo == null || cargo.Faulted) {
      player.Message(MessageHud.MessageType.Center, "$saga_saddle_unavailable");
      return;
    }
    // Extraction-only storage still opens, with a warning first.
    if (cargo.ExtractionOnly)
      player.Message(MessageHud.MessageType.Center, "$saga_saddle_overflow");
    cargo.Container.Interact(player, false, false);
  }

  internal static string RewriteHover(string text, string removeLabel, string removalLine) {
    if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(removeLabel)) return text;
    int offset = text.LastIndexOf(removeLabel, System.StringComparison.Ordinal);
    if (offset < 0) return text;
    // The last match of the label becomes "Alforjas" and removalLine is appended, so "[E] Remove"
    // becomes "[E] Alforjas" followed by removalLine.
    return text.Substring(0, offset) + "Alforjas" +
        text.Substring(offset + removeLabel.Length) + removalLine;
  }

  internal static void Hover(Sadle saddle, KeyCode modifier, ref string result) {
    if (!MountSettings.Enabled || !saddle || !MountState.IsMount(saddle.GetCharacter())) return;
    string removeLabel = Localization.instance.Localize("$hud_saddle_remove");
    string removalLine = (int)modifier == 0 ? "" :
        Localization.instance.Localize("\n[<color=yellow><b>" + modifier + " + $KEY_Use</b></color>] $hud_saddle_remove");
    // A main key of 0 means no binding, so the fixed "Sin asignar" text is shown instead.
    string openLabel = (int)MountStorage.OpenKey.MainKey == 0 ? "Sin asignar" : MountStorage.OpenKey.ToString();
    result = RewriteHoverBinding(result, removeLabel, openLabel, removalLine);
  }

  internal static string RewriteHoverBinding(string text, string removeLabel, string openLabel, string removalLine) {
    if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(removeLabel)) return text;
    int offset = text.LastIndexOf(removeLabel, System.StringComparison.Ordinal);
    if (offset < 0) return text;
    // The whole line holding the label is replaced, from the preceding newline to the next one. If
    // the label is on the first line, there is no preceding newline and the text is returned
    // unchanged.
    int lineStart = text.LastIndexOf('\n', offset);
    if (lineStart < 0) return text;
    int lineEnd = text.IndexOf('\n', offset);
    return text.Substring(0, lineStart) + "\n[<color=yellow><b>" + openLabel + "</b></color>] Alforjas" +
        (lineEnd < 0 ? "" : text.Substring(lineEnd)) + removalLine;
  }

  [HarmonyPatch(typeof(Player), "UpdateHover")]
  private static class InputPatch {
    private static void Postfix(Player __instance) {
      ReadInput(__instance);
    }
  }
}
