// Stand-in for the FeedingTrough plug-in: it adds a trough piece (registered with the game's
// prefabs, so the game's spawn command can place it) and, before a creature's own search for food,
// lets a hungry tamed creature eat from the nearest trough that holds food it eats.
using BepInEx;
using HarmonyLib;

namespace FeedingTrough
{
    [BepInPlugin("com.Azura.feedingtrough", "FeedingTrough", "1.0.0")]
    public class FeedingTroughPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(FeedingTroughPlugin).Assembly);
            Localization.instance.AddWord("English", "piece_feedingtrough", "Feeding trough");
        }

        private void OnDestroy() => harmony?.UnpatchSelf();

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterTrough
        {
            private static void Postfix(ZNetScene __instance) => __instance.m_prefabs.Add(Auge.Prefab());
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static class EatFromTrough
        {
            /// <summary>A meal at a trough takes the creature's turn; otherwise the game's own search runs.</summary>
            private static bool Prefix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
            {
                if (!Repas.Occuper(__instance, humanoid, dt)) return true;
                __result = true;
                return false;
            }
        }
    }
}
