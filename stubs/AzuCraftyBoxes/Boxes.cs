// Stand-in for AzuCraftyBoxes' containers: its list of the game's containers, the wrapper it reads
// and takes items through, the filters that pick the containers a player may use, and the counts
// that keep one item back in each chest.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Patches;
using AzuCraftyBoxes.Util;
using UnityEngine;

namespace AzuCraftyBoxes.IContainers
{
    /// <summary>A container the add-on counts and takes items from.</summary>
    public interface IContainer
    {
        int ItemCount(string name);
        Inventory GetInventory();
        /// <summary>Takes up to available of the named item towards remaining; returns what is still needed.</summary>
        int ProcessContainerInventory(string name, int remaining, int available);
    }

    public static class IContainerExtensions
    {
        /// <summary>Whether the container holds at least minimum of the named item; count is what it holds.</summary>
        public static bool ContainsItem(this IContainer container, string name, int minimum, out int count)
        {
            count = container.ItemCount(name);
            return count >= minimum;
        }
    }

    /// <summary>One of the game's containers.</summary>
    public class VanillaContainer : IContainer
    {
        private readonly Container _container;

        public VanillaContainer(Container container) => _container = container;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ItemCount(string name) => _container.GetInventory().CountItems(name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Inventory GetInventory() => _container.GetInventory();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ProcessContainerInventory(string name, int remaining, int available)
        {
            int taken = Math.Min(remaining, available);
            if (taken <= 0) return remaining;
            RemoveItem(name, taken);
            Save();
            return remaining - taken;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveItem(string name, int amount) => _container.GetInventory().RemoveItem(name, amount);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() => _container.Save();
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class Boxes
    {
        private static readonly List<Container> Containers = new List<Container>();

        /// <summary>Item counts by name.</summary>
        public class Tally
        {
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
            public int Count(string name) => Counts.TryGetValue(name, out int count) ? count : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddContainer(Container container)
        {
            if (!Containers.Contains(container)) Containers.Add(container);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveContainer(Container container) => Containers.Remove(container);

        /// <summary>A chest keeps one of each item back: what of count may be used.</summary>
        public static int CheckAndDecrement(int count) => Math.Max(0, count - 1);

        /// <summary>The listed containers within range of the player that they may pull from; the
        /// local player's are also the crafting screen's bank.</summary>
        public static List<IContainer> Nearby(Player player)
        {
            var found = new List<IContainer>();
            if (!player.IsPullingAllowed()) return found;
            foreach (Container container in Containers)
                if (container && container.IsCraftyContainer() && !MiscFunctions.ShouldSkipContainer(container) && MiscFunctions.HasAccessToContainer(container)
                    && CraftyToggle.PullModeAllows(container.GetComponentInParent<ZNetView>(), true, player.GetPlayerID())
                    && Vector3.Distance(container.transform.position, player.transform.position) <= AzuCraftyBoxesPlugin.mRange.Value)
                    found.Add(new VanillaContainer(container));
            if (player == Player.m_localPlayer) UiItemBank._containers = found;
            return found;
        }

        /// <summary>Counts each item of the containers, each keeping one of each back; returns the total.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int TallyAny(List<IContainer> containers, out Tally tally)
        {
            tally = new Tally();
            int total = 0;
            foreach (IContainer container in containers)
                foreach (string name in container.GetInventory().GetAllItems().Select(item => item.m_shared.m_name).Distinct().ToList())
                {
                    int count = CheckAndDecrement(container.ItemCount(name));
                    tally.Counts[name] = tally.Count(name) + count;
                    total += count;
                }
            return total;
        }

        /// <summary>The same, of the containers while the local player may pull from them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int TallyPullable(List<IContainer> containers, out Tally tally) =>
            TallyAny(Player.m_localPlayer.IsPullingAllowed() ? containers : new List<IContainer>(), out tally);
    }

    public static class MiscFunctions
    {
        /// <summary>A container someone has open is left alone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldSkipContainer(Container container) => container.IsInUse();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasAccessToContainer(Container container) =>
            Player.m_localPlayer && container.CheckAccess(Player.m_localPlayer.GetPlayerID());

        /// <summary>What of the named item a building piece's requirements may take from the container.</summary>
        public static int ProcessRequirements(IContainer container, string name) =>
            container.ContainsItem(name, 1, out int count) ? Boxes.CheckAndDecrement(count) : 0;

        /// <summary>Takes from the containers nearby what the player's inventory lacks of the requirements.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ConsumeResourcesFromContainers(Player player, Piece.Requirement[] requirements, int multiplier)
        {
            var nearby = Boxes.Nearby(player);
            foreach (Piece.Requirement resource in requirements)
            {
                if (!resource.m_resItem) continue;
                string name = resource.m_resItem.m_itemData.m_shared.m_name;
                int remaining = resource.m_amount * multiplier - player.GetInventory().CountItems(name);
                foreach (IContainer container in nearby)
                    if (remaining > 0) remaining = container.ProcessContainerInventory(name, remaining, Boxes.CheckAndDecrement(container.ItemCount(name)));
            }
        }
    }

    /// <summary>The crafting screen's totals: the local player's items and those of the containers last found around them.</summary>
    public static class UiItemBank
    {
        internal static List<IContainer> _containers = new List<IContainer>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetTotalAnyQuality(string name)
        {
            Boxes.TallyPullable(_containers, out Boxes.Tally tally);
            return Player.m_localPlayer.GetInventory().CountItems(name) + tally.Count(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetTotalAtQuality(string name, int quality)
        {
            int total = Player.m_localPlayer.GetInventory().CountItems(name, quality);
            foreach (IContainer container in _containers) total += Boxes.CheckAndDecrement(container.GetInventory().CountItems(name, quality));
            return total;
        }
    }
}

namespace AzuCraftyBoxes.Util
{
    public static class PlayerPullingExtensions
    {
        public static bool IsPullingAllowed(this Player player) => player && AzuCraftyBoxesPlugin.mPullItems.Value;
    }
}

namespace AzuCraftyBoxes.Patches
{
    public static class ContainerExtensions
    {
        /// <summary>An awake container, with its inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCraftyContainer(this Container container) => container.GetInventory() != null;
    }

    public static class CraftyToggle
    {
        /// <summary>Whether the player pulls from the container: the pull mode they set on it, else the default.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PullModeAllows(ZNetView nview, bool fallback, long playerId) =>
            nview && nview.GetZDO() != null ? nview.GetZDO().GetBool("AzuCraftyBoxes_pull_" + playerId, fallback) : fallback;
    }
}
