// Stand-in for the TeleportEverything plug-in, which takes a player's allies along when the player
// teleports: its entry in the mod loader's list, its choice of the allies to carry and its teleport
// that carries them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TeleportEverything
{
    [BepInPlugin("zenox.teleporteverything", "TeleportEverything", "1.2.10")]
    public class TeleportEverythingPlugin : BaseUnityPlugin
    {
        /// <summary>How near the player an ally must stand to be carried, in metres.</summary>
        public const float Range = 10f;
        private readonly Harmony harmony = new Harmony("zenox.teleporteverything");

        private void Awake() => harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TeleportTo)),
            postfix: new HarmonyMethod(typeof(TeleportEverythingPlugin), nameof(CarryAllies)));

        private void OnDestroy() => harmony.UnpatchSelf();

        /// <summary>The living tamed creatures within Range of the position, the player aside; the
        /// stand-in picks them the same way for near and distant teleports.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Character> GetTransportableAllies(Vector3 position, GameObject player, bool distantTeleport) =>
            Character.GetAllCharacters().Where(character => character.gameObject != player && character.IsTamed() &&
                !character.IsDead() && Vector3.Distance(character.transform.position, position) <= Range).ToList();

        /// <summary>An accepted teleport takes the allies along, each keeping its place beside the player.</summary>
        private static void CarryAllies(Player __instance, Vector3 pos, bool distantTeleport, bool __result)
        {
            if (!__result) return;
            Vector3 origin = __instance.transform.position;
            foreach (Character ally in GetTransportableAllies(origin, __instance.gameObject, distantTeleport))
                ally.transform.position = pos + (ally.transform.position - origin);
        }
    }
}
