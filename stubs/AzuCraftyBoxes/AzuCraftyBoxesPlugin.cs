// Stand-in for the AzuCraftyBoxes plug-in, which lets a player craft with the items in the
// containers near them: its entry, its range setting, and its patches that add the game's
// containers to its list and count and take their items when the player crafts.
using System.Runtime.CompilerServices;
using AzuCraftyBoxes.Util.Functions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.28")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        /// <summary>How far from the player a container's items can be used.</summary>
        public static ConfigEntry<float> mRange;
        /// <summary>Whether players pull items from containers at all.</summary>
        public static ConfigEntry<bool> mPullItems;
        private Harmony harmony;

        private void Awake()
        {
            mRange = Config.Bind("General", "Container Range", 20f, "How far from the player a container's items can be used.");
            mPullItems = Config.Bind("General", "Pull Items", true, "Crafting uses the items of the containers nearby.");
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(AzuCraftyBoxesPlugin).Assembly);
        }

        private void OnDestroy() => harmony?.UnpatchSelf();
    }
}

namespace AzuCraftyBoxes.Patches
{
    /// <summary>A container that wakes up joins the list.</summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class ContainerAwakePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Container __instance) => Boxes.AddContainer(__instance);
    }

    /// <summary>A container whose items were loaded is in the list.</summary>
    public static class ContainerLoadPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Container __instance) => Boxes.AddContainer(__instance);
    }

    /// <summary>A container registered again is in the list.</summary>
    public static class RegisterUpdateCrafty
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Container __instance) => Boxes.AddContainer(__instance);
    }

    /// <summary>A container left marked in use by a window no longer open is freed.</summary>
    public static class ContainerClearStuckInUsePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Container __instance) => __instance.SetInUse(false);
    }

    /// <summary>Crafting checks the player's ingredients with those of the containers nearby.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    public static class PlayerHaveRequirementsPatchRBoolInt
    {
        private static void Postfix(Player __instance, Recipe piece, int amount, ref bool __result)
        {
            if (!__result) __result = HaveRequirementItems(__instance, piece, amount);
        }

        /// <summary>The ingredients for amount crafts are in the player's inventory and the containers nearby, each chest keeping one of each back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HaveRequirementItems(Player player, Recipe piece, int amount)
        {
            var nearby = Boxes.Nearby(player);
            foreach (Piece.Requirement resource in piece.m_resources)
            {
                if (!resource.m_resItem) continue;
                string name = resource.m_resItem.m_itemData.m_shared.m_name;
                int have = player.GetInventory().CountItems(name);
                foreach (IContainers.IContainer container in nearby) have += Boxes.CheckAndDecrement(container.ItemCount(name));
                if (have < resource.m_amount * amount) return false;
            }
            return true;
        }
    }

    /// <summary>Paying for a craft takes what the player's inventory lacks from the containers nearby first.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    public static class PlayerConsumeResourcesPatch
    {
        private static void Prefix(Player __instance, Piece.Requirement[] requirements, int multiplier) =>
            MiscFunctions.ConsumeResourcesFromContainers(__instance, requirements, multiplier);
    }
}
