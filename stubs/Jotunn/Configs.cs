// Stand-in for Jotunn's item configuration (plain, for building and running the plug-in here).
namespace Jotunn.Configs
{
    /// <summary>How a custom item is crafted: station, station level and ingredients.</summary>
    public class ItemConfig
    {
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    /// <summary>One crafting ingredient: an item prefab name and an amount.</summary>
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
    }
}
