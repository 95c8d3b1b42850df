// Stand-in for the InventoryActions plug-in: one key sorts the container open in the inventory
// window; another asks the owner of each eligible container nearby for it, then deposits the
// player's items that container already holds and sorts it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace InventoryActions
{
    [BepInPlugin("sighsorry.InventoryActions", "InventoryActions", "1.0.0")]
    public class InventoryActionsPlugin : BaseUnityPlugin
    {
        public const KeyCode SortKey = KeyCode.O;
        public const KeyCode DepositKey = KeyCode.P;
        /// <summary>How far from the player a container takes deposits.</summary>
        private const float Range = 10f;
        private const string RequestRpc = "InventoryActions_RequestAreaOwnership";
        private const string ResponseRpc = "InventoryActions_AreaOwnershipResponse";
        private static readonly List<Container> Containers = new List<Container>();
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(InventoryActionsPlugin).Assembly);
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            Containers.Clear();
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            if (Input.GetKeyDown(SortKey) && InventoryGui.IsVisible())
            {
                Container open = Current(InventoryGui.instance);
                if (open && CanMutateContainerDirectly(open, true)) SortContainerInventory(open);
            }
            if (!Input.GetKeyDown(DepositKey)) return;
            Containers.RemoveAll(container => !container);
            foreach (Container container in Containers.ToArray())
            {
                if (Vector3.Distance(container.transform.position, player.transform.position) > Range || !IsAreaContainerEligible(container)) continue;
                ZPackage request = new ZPackage();
                request.Write(player.GetPlayerID());
                View(container).InvokeRPC(RequestRpc, request);
            }
        }

        /// <summary>Remembers a container for the area actions and listens for its ownership RPCs.</summary>
        public static void RegisterContainer(Container container)
        {
            ZNetView view = View(container);
            if (!view || !view.IsValid() || Containers.Contains(container)) return;
            Containers.Add(container);
            view.Register<ZPackage>(RequestRpc, (sender, request) => RPC_RequestAreaOwnership(container, sender, request));
            view.Register<bool>(ResponseRpc, (sender, granted) => AreaOwnershipResponse(container, granted));
        }

        /// <summary>This client owns the container's data, and (for the open container) has it open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanMutateContainerDirectly(Container container, bool open) =>
            container && View(container) && View(container).IsOwner() && (!open || InventoryGui.IsVisible() && Current(InventoryGui.instance) == container);

        /// <summary>A live container the local player may open and nobody has open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsAreaContainerEligible(Container container) =>
            container && View(container) && View(container).IsValid() && !container.IsInUse() &&
            Player.m_localPlayer && container.CheckAccess(Player.m_localPlayer.GetPlayerID());

        /// <summary>Orders the items by name, fullest stack first, row by row; returns how many moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int SortContainerInventory(Container container)
        {
            Inventory inventory = container.GetInventory();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            List<ItemDrop.ItemData> sorted = items.OrderBy(item => item.m_shared.m_name).ThenByDescending(item => item.m_stack).ToList();
            int moved = 0;
            for (int i = 0; i < sorted.Count; i++)
            {
                Vector2i slot = new Vector2i(i % inventory.GetWidth(), i / inventory.GetWidth());
                if (sorted[i].m_gridPos.x != slot.x || sorted[i].m_gridPos.y != slot.y) moved++;
                sorted[i].m_gridPos = slot;
            }
            items.Clear();
            items.AddRange(sorted);
            if (moved > 0) container.Save();
            return moved;
        }

        /// <summary>On the owner: hands the container's data to the asking peer when it may use it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RPC_RequestAreaOwnership(Container container, long sender, ZPackage request)
        {
            ZNetView view = View(container);
            if (!view.IsOwner()) return;
            bool granted = !container.IsInUse() && container.CheckAccess(request.ReadLong());
            if (granted) view.GetZDO().SetOwner(sender);
            view.InvokeRPC(sender, ResponseRpc, granted);
        }

        private static void AreaOwnershipResponse(Container container, bool granted)
        {
            Player player = Player.m_localPlayer;
            if (!granted || !player || !CanMutateContainerDirectly(container, false)) return;
            container.GetInventory().StackAll(player.GetInventory());
            SortContainerInventory(container);
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class RegisterOnAwake
        {
            private static void Postfix(Container __instance) => RegisterContainer(__instance);
        }
    }
}
