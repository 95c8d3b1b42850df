// Stand-in for the other counts AzuCraftyBoxes makes of a container's items, for the game's
// cooking stations, fires, smelters, shield generators, turrets, piece requirements and hover
// texts, and for the Epic Loot plug-in: each what of the named item one container lets a player use,
// keeping one back. The stand-in game has none of those, so they are not installed.
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Util.Functions;

namespace AzuCraftyBoxes.Patches
{
    public static class CookingStationOnAddFuelSwitchPatch
    {
        public static int Prefix(IContainer container, string fuel) => Boxes.CheckAndDecrement(container.ItemCount(fuel));
    }

    public static class CookingStationFindCookableItemPatch
    {
        public static int Postfix(IContainer container, string item) =>
            container.ContainsItem(item, 1, out int count) ? Boxes.CheckAndDecrement(count) : 0;
    }

    public static class SearchContainersAsWell
    {
        public static int Postfix(IContainer container, string item) => Boxes.CheckAndDecrement(container.ItemCount(item));
    }

    public static class FireplaceInteractPatch
    {
        public static int Prefix(IContainer container, string fuel) => Boxes.CheckAndDecrement(container.ItemCount(fuel));
    }

    public static class FireplaceGetHoverTextPatch
    {
        public static int Postfix(IContainer container, string fuel) => Boxes.CheckAndDecrement(container.ItemCount(fuel));
    }

    public static class PlayerHaveRequirementsPatch
    {
        public static int Postfix(IContainer container, string resource) =>
            container.ContainsItem(resource, 1, out int count) ? Boxes.CheckAndDecrement(count) : 0;
    }

    public static class HaveRequirementsPatch2
    {
        public static int Postfix(IContainer container, string resource) => Boxes.CheckAndDecrement(container.ItemCount(resource));
    }

    public static class CheckNearbyForOneIngredientItems
    {
        public static int Postfix(IContainer container, string ingredient) =>
            container.ContainsItem(ingredient, 1, out int count) ? Boxes.CheckAndDecrement(count) : 0;
    }

    public static class OverrideHoverTextSg
    {
        public static int UpdateAddFuelSwitchHoverText(IContainer container, string fuel) => Boxes.CheckAndDecrement(container.ItemCount(fuel));
    }

    public static class ShieldGeneratorOnAddFuelPatch
    {
        public static int Prefix(IContainer container, string fuel) => Boxes.CheckAndDecrement(container.ItemCount(fuel));
    }

    public static class OverrideHoverText
    {
        public static int GetItemCountInInventoryAndContainers(IContainer container, string item) => Boxes.CheckAndDecrement(container.ItemCount(item));
    }

    public static class SmelterOnAddOrePatch
    {
        public static int Prefix(IContainer container, string ore) => Boxes.CheckAndDecrement(container.ItemCount(ore));
    }

    public static class SmelterOnAddFuelPatch
    {
        public static int Prefix(IContainer container, string fuel) => Boxes.CheckAndDecrement(container.ItemCount(fuel));
    }

    public static class Turret_UseItem_Patch
    {
        public static int Prefix(IContainer container, string ammo) => Boxes.CheckAndDecrement(container.ItemCount(ammo));
    }

    public static class TurretGetHoverTextPatch
    {
        public static int Postfix(IContainer container, string ammo) => Boxes.CheckAndDecrement(container.ItemCount(ammo));
    }
}

namespace AzuCraftyBoxes.Compatibility
{
    public static class EpicLootCompat
    {
        public static int CountItem(IContainer container, string item) => Boxes.CheckAndDecrement(container.ItemCount(item));

        /// <summary>Takes up to amount of the item from the container; returns what is still needed.</summary>
        public static int RemoveItem(IContainer container, string item, int amount) =>
            container.ProcessContainerInventory(item, amount, Boxes.CheckAndDecrement(container.ItemCount(item)));
    }
}
