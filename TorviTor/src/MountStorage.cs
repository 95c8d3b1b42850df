/*
 * Gives a bound, saddled mount a hidden Container child whose items live as a byte array on the
 * mount's ZDO instead of in ordinary container data. Ensure builds that container, and Cargo.Load
 * and Cargo.Save move items between the ZDO bytes and the live Inventory. Harmony prefixes send
 * Container save, load, access, default-item and open/stack/take-all RPC handling for registered
 * bags to these methods. A lease time and peer uid on the ZDO keep one peer in the bags at a time,
 * and Tick renews the lease each second while the local GUI has them open. Deposit patches refuse
 * new items into a faulted, resized or over-capacity bag, and death and saddle-removal patches
 * drop or protect the stored items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

internal static class MountStorage {
    /// <summary>
    /// ZDO key for the serialized inventory bytes, read by Read and written by Cargo.Save and
    /// DropOnDeath.
    /// </summary>
    internal const string ItemsKey = "torvitor_cargo_v1";
    /// <summary>
    /// Lease expiry in the same tick scale as Now. Busy compares against it, and Authorize and Tick
    /// push it eight seconds ahead.
    /// </summary>
    internal const string LeaseKey = "torvitor_cargo_until";
    /// <summary>
    /// Network uid of the peer holding the lease. LocalValid compares it with ZNet.GetUID().
    /// </summary>
    internal const string PeerKey = "torvitor_cargo_peer";
    /// <summary>
    /// Set once the cargo has been dropped on death; CanAccess then refuses and DropOnDeath returns
    /// immediately.
    /// </summary>
    internal const string DroppedKey = "torvitor_cargo_dropped";
    /// <summary>
    /// Every saddlebag container mapped to its Cargo; membership in this map is how each patch
    /// tells a saddlebag from an ordinary container.
    /// </summary>
    private static readonly Dictionary<Container, Cargo> Bags = new();
    /// <summary>
    /// Reverse map from the live Inventory to its Cargo, filled by Cargo.Load, because the
    /// Inventory patches only receive the inventory.
    /// </summary>
    private static readonly Dictionary<Inventory, Cargo> Inventories = new();
    /// <summary>
    /// Characters whose death was postponed, with the realtime at which Tick retries OnDeath.
    /// </summary>
    private static readonly Dictionary<Character, float> PendingDeaths = new();
    /// <summary>
    /// Reflection accessors for private game members; Width and Height let Read and Load resize an
    /// Inventory in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> Current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    private static readonly Action<InventoryGui> Close = AccessTools.MethodDelegate<Action<InventoryGui>>(AccessTools.Method(typeof(InventoryGui), "CloseContainer"));
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
    private static readonly AccessTools.FieldRef<Inventory, int> Width = AccessTools.FieldRefAccess<Inventory, int>("m_width");
    private static readonly AccessTools.FieldRef<Inventory, int> Height = AccessTools.FieldRefAccess<Inventory, int>("m_height");
    private static ConfigEntry<bool>? enabled;
    private static ConfigEntry<bool>? respectTeleport;
    private static ConfigEntry<KeyCode>? modifier;
    private static ConfigEntry<int>? slots;
    private static ConfigEntry<KeyboardShortcut>? openKey;
    /// <summary>
    /// Cleared when the external crafting assembly has an unexpected shape, which turns Enabled off
    /// for the whole session.
    /// </summary>
    private static bool compatibilityReady = true;
    private static float nextTick;
    /// <summary>
    /// A config entry that is not yet bound counts as enabled.
    /// </summary>
    internal static bool Enabled => compatibilityReady && MountSettings.Enabled && (enabled?.Value ?? true);
    /// <summary>
    /// Defaults to 4 slots before Initialize binds the entry, always passed through
    /// MountStorageLayout.Clamp.
    /// </summary>
    internal static int Capacity => MountStorageLayout.Clamp(slots?.Value ?? 4);
    internal static KeyboardShortcut OpenKey => openKey?.Value ?? new(KeyCode.Q);
    internal static bool OpenKeyPressed() => CompanionShortcuts.Pressed(openKey, true);

    /// <summary>
    /// Finds a loaded assembly by name and returns without patching if it is absent. Each of the
    /// four listed Postfix(Container) methods gets ExcludePrivateCargo as a prefix, and
    /// AddContainer gets AllowCraftingCargo. Any lookup failure throws into the catch, which
    /// disables saddlebags rather than running with a partial patch set.
    /// </summary>
    internal static void InitializeCompatibility(Harmony harmony) {
        var crafty = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AzuCraftyBoxes");
        if (crafty == null)
            return;
        try {
            foreach (var name in new[] { "RegisterUpdateCrafty", "ContainerAwakePatch", "ContainerLoadPatch", "ContainerClearStuckInUsePatch" }) {
                var method = AccessTools.Method(crafty.GetType("AzuCraftyBoxes.Patches." + name), "Postfix", [typeof(Container)]);
                // Only a void Postfix taking a Container is accepted; any other shape counts as an
                // unsupported interface.
                if (method == null || method.ReturnType != typeof(void))
                    throw new MissingMethodException(name);
                harmony.Patch(method, prefix: new(typeof(MountStorage), nameof(ExcludePrivateCargo)));
            }
            MountCraftingCompatibility.Initialize(crafty);
            var addContainer = AccessTools.Method(crafty.GetType("AzuCraftyBoxes.Util.Functions.Boxes"), "AddContainer", [typeof(Container)]);
            if (addContainer == null) throw new MissingMethodException("AddContainer");
            harmony.Patch(addContainer, prefix: new(typeof(MountStorage), nameof(AllowCraftingCargo)));
            WolfPlugin.Log?.LogInfo("TORVITOR_CARGO_COMPAT AzuCraftyBoxes: native chest RPCs excluded; authenticated crafting adapter=" + MountCraftingCompatibility.Ready);
        } catch (Exception ex) {
            compatibilityReady = false;
            WolfPlugin.Log?.LogError($"TORVITOR_CARGO_COMPAT saddlebags disabled; unsupported AzuCraftyBoxes interface: {ex.Message}");
        }
    }

    /// <summary>
    /// A Harmony prefix returning false skips the patched method. That happens only for a live
    /// container registered in Bags; destroyed or unknown containers run normally.
    /// </summary>
    private static bool ExcludePrivateCargo(Container __0) => !__0 || !Bags.ContainsKey(__0);
    /// <summary>
    /// Like ExcludePrivateCargo, but a saddlebag passes once the crafting adapter reports Ready.
    /// </summary>
    private static bool AllowCraftingCargo(Container __0) => !__0 || !Bags.ContainsKey(__0) || MountCraftingCompatibility.Ready;
    /// <summary>
    /// Uses network time when ZNet exists, otherwise UTC ticks, so lease values written and
    /// compared on one machine share a scale.
    /// </summary>
    internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
    internal static void Initialize(ConfigFile config) {
        enabled = config.Bind("Alforjas", "Enabled", true,
            new ConfigDescription("Permite acceder al inventario de una montura vinculada con silla. Desactivar conserva los objetos guardados y no elimina sus restricciones de transporte.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // AcceptableValueRange limits the slot count to 1 through MountStorageLayout.Maximum in
        // the config UI.
        slots = config.Bind("Alforjas", "Slots", 4,
            new ConfigDescription("Capacidad en casillas. Al reducirla, los objetos sobrantes siguen visibles y se pueden retirar; se bloquean nuevos depósitos hasta vaciar el excedente y cerrar las alforjas.", new AcceptableValueRange<int>(1, MountStorageLayout.Maximum), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        respectTeleport = config.Bind("Alforjas", "RespectTeleportRestrictions", true,
            new ConfigDescription("El cuerno respeta las reglas del mundo para objetos no teletransportables. También protege la carga guardada si se desactivan las alforjas.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        modifier = config.Bind("Teclas locales", "MountStorageModifier", KeyCode.LeftAlt, "Mantén esta tecla y Usar para retirar la silla vacía: Alt izquierdo + E por defecto.");
        openKey = config.Bind("Teclas locales", "MountStorageOpen", new KeyboardShortcut(KeyCode.Q), "Abre las alforjas al mirar la silla de tu montura. No cambia el renombrado al mirar el cuerpo del animal. Usar (E) sigue reservado para montar.");
    }

    /// <summary>
    /// Inventory.Save writes the format version as the first int, and Read relies on that.
    /// </summary>
    internal static byte[] Serialize(Inventory inventory) {
        ZPackage package = new();
        inventory.Save(package);
        return package.GetArray();
    }

    /// <summary>
    /// Returns a validated inventory or throws InvalidOperationException, never partial data.
    /// HasItems and CanTransport treat a throw as "has items" or "unverified", and Cargo.Load
    /// treats it as a fault.
    /// </summary>
    internal static Inventory Read(ZDO data) {
        (int Width, int Height) layout = MountStorageLayout.Dimensions(Capacity, 0);
        Inventory inventory = new("Alforjas", null, layout.Width, layout.Height);
        byte[]? bytes = data?.GetByteArray(ItemsKey, null!);
        // A null ZDO or a missing or empty array gives an empty inventory sized for the current
        // Capacity.
        if (bytes is not { Length: > 0 }) return inventory;
        // Rejects arrays over 1 MiB before any parsing.
        if (bytes.Length > 1024 * 1024) throw new InvalidOperationException("Carga demasiado grande");
        ZPackage packed = new(bytes);
        int version = packed.ReadInt();
        // The newest version this build writes is found by serializing an empty inventory and
        // reading its leading int. Saved data below 108 or above that is refused.
        int maxVersion = new ZPackage(Serialize(inventory)).ReadInt();
        if (version < 108 || version > maxVersion)
            throw new InvalidOperationException("Version de inventario no compatible");
        // The stored item count follows the version and is bounded by Maximum before the full
        // load.
        int expected = packed.ReadUShort();
        if (expected > MountStorageLayout.Maximum) throw new InvalidOperationException("Mas de diez casillas guardadas");
        // The grid is widened to Maximum by Maximum while loading, so every saved position fits
        // regardless of the current Capacity.
        Width.Invoke(inventory) = Height.Invoke(inventory) = MountStorageLayout.Maximum;
        inventory.Load(new(bytes));
        // Fewer loaded items than the stored count means one failed to load. The whole read is
        // refused so a shortened list is never handed on.
        if (inventory.NrOfItems() != expected)
            throw new InvalidOperationException("Falta un objeto o su mod de origen");
        // Each item needs a drop prefab, a positive stack, an in-range position and a cell of its
        // own; HashSet.Add returning false catches two items on one cell.
        HashSet<Vector2i> used = [];
        foreach (var item in inventory.GetAllItems())
            if (item is null || !item.m_dropPrefab || item.m_stack <= 0 ||
                item.m_gridPos.x < 0 || item.m_gridPos.x >= MountStorageLayout.Maximum || item.m_gridPos.y < 0 || item.m_gridPos.y >= MountStorageLayout.Maximum ||
                !used.Add(item.m_gridPos)) throw new InvalidOperationException("Inventario no valido");
        // The final grid depends on both Capacity and the real item count. Arrange returns one new
        // position per item in the same index order as items.
        layout = MountStorageLayout.Dimensions(Capacity, expected);
        var items = inventory.GetAllItems();
        var positions = MountStorageLayout.Arrange(Capacity, items.Select(i => (i.m_gridPos.x, i.m_gridPos.y)).ToArray());
        for (int i = 0; i < items.Count; ++i) items[i].m_gridPos = new(positions[i].Column, positions[i].Row);
        Width.Invoke(inventory) = layout.Width;
        Height.Invoke(inventory) = layout.Height;
        return inventory;
    }

    /// <summary>
    /// A null ZDO is never busy; otherwise the bag is busy while the lease lies in the future.
    /// </summary>
    internal static bool Busy(ZDO data) => data is not null && data.GetLong(LeaseKey) > Now;
    internal static bool HasItems(ZDO data) {
        // Unreadable data counts as having items, so callers protect it instead of discarding it.
        try { return Read(data).NrOfItems() != 0; } catch { return true; }
    }
    /// <summary>
    /// The reason is a localization token. A busy bag blocks every transport. Only horn transport
    /// with the teleport rule on reads the cargo: empty or teleportable passes, forbidden items
    /// give "restricted", and unreadable data gives "unverified" and refuses.
    /// </summary>
    internal static bool CanTransport(ZDO data, bool horn, out string reason) {
        reason = "";
        if (Busy(data)) { reason = "$saga_cargo_busy"; return false; }
        if (!horn || !(respectTeleport?.Value ?? true)) return true;
        try {
            var inventory = Read(data);
            if (inventory.NrOfItems() == 0 || inventory.IsTeleportable()) return true;
            reason = "$saga_cargo_restricted";
        } catch { reason = "$saga_cargo_unverified"; }
        return false;
    }

    /// <summary>
    /// Besides the global switches, the player must be alive, not teleporting or riding, and the
    /// mount's owner. The mount must be bound, not dropped, riderless and not being called, and
    /// within 6 units.
    /// </summary>
    internal static bool CanAccess(MountState? state, Player? player) =>
        Enabled && WolfBlessingProgress.ConfigurationReady && state && state.Ready && player && !player.IsDead() && !player.IsTeleporting() && !player.IsRiding() &&
        state.OwnerId == player.GetPlayerID() && state.Zdo.GetBool("torvitor_mount_bound") && !state.Zdo.GetBool(DroppedKey) &&
        !MountState.HasRider(state.Zdo) && state.CallingPlayerId == 0L && Vector3.Distance(state.transform.position, player.transform.position) <= 6f;

    /// <summary>
    /// Returns an existing bag by scanning Bags before the Enabled check, so bags already built
    /// survive disabling. A new one is built only for an enabled, ready, bound mount that has no
    /// Container anywhere below it, inactive children included.
    /// </summary>
    internal static Cargo? Ensure(MountState state) {
        if (!state || state.Zdo is null || !MountState.IsMount(state.Character)) return null;
        foreach (Cargo existing in Bags.Values) if (existing.State == state) return existing;
        if (!Enabled || !state.Ready || !state.Zdo.GetBool("torvitor_mount_bound")) return null;
        if (state.GetComponentInChildren<Container>(true)) return null;
        var holder = new GameObject("TorviTor Alforjas");
        // The holder stays inactive while fields are set, so Unity runs the Container's Awake only
        // at SetActive(true), after configuration.
        holder.SetActive(false);
        holder.transform.SetParent(state.transform, false);
        var container = holder.AddComponent<Container>();
        (int Width, int Height) boxLayout = MountStorageLayout.Dimensions(Capacity, 0);
        container.m_name = "Alforjas";
        container.m_width = boxLayout.Width; container.m_height = boxLayout.Height;
        // The override makes the container use the mount's ZNetView, which is why Forget
        // unregisters the container RPC names from State.View.
        container.m_rootObjectOverride = state.View;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = false;
        container.m_autoDestroyEmpty = false;
        container.m_defaultItems = new();
        container.m_openEffects = new(); container.m_closeEffects = new();
        Cargo bag = new() { Container = container, State = state };
        // Registered in Bags before activation, so any Container call made during Awake already
        // hits the saddlebag patches.
        Bags[container] = bag;
        holder.AddComponent<MountCargoLifetime>().Container = container;
        holder.SetActive(true);
        bag.Load(force: true);
        MountCraftingCompatibility.Register(bag);
        return bag;
    }

    /// <summary>
    /// Prefix for the request RPCs; returning false drops the request. Non-bags pass. The handler
    /// must own the mount, the player object must belong to the requesting peer, and CanAccess must
    /// hold. A live lease held by another peer refuses, and a reload that faults refuses. With
    /// acquire, the caller takes an eight-second lease.
    /// </summary>
    internal static bool Authorize(Container container, long peer, long playerId, bool acquire) {
        if (!Bags.TryGetValue(container, out Cargo? bag)) return true;
        Player? player = Player.GetPlayer(playerId);
        if (!bag.State || !bag.State.IsOwner || !player || player.GetOwner() != peer || !CanAccess(bag.State, player)) return false;
        if (Busy(bag.Data) && bag.Data.GetLong(PeerKey) != peer) return false;
        bag.Load(force: true);
        if (bag.Faulted) return false;
        if (acquire) {
            bag.Data.Set(PeerKey, peer);
            bag.Data.Set(LeaseKey, Now + TimeSpan.FromSeconds(8).Ticks);
            // Force-sending the ZDO makes the new peer and lease reach other peers without waiting
            // for the normal sync.
            if (ZNet.instance) ZDOMan.instance?.ForceSendZDO(bag.Data.m_uid);
        }
        return true;
    }

    private static bool IsLocalOpen(Container container) => InventoryGui.instance && Current.Invoke(InventoryGui.instance) == container;
    internal static bool IsManaged(Container container) => container && Bags.ContainsKey(container);
    internal static bool CanUseOpenInventory(Container container) =>
        container && Bags.TryGetValue(container, out Cargo bag) && IsLocalOpen(container) && LocalValid(bag) && Busy(bag.Data);

    /// <summary>
    /// Beyond CanAccess, the local peer must be the recorded lease holder.
    /// </summary>
    private static bool LocalValid(Cargo bag) => bag.State && bag.State.IsOwner && !bag.Faulted &&
                                                TorviTor.MountStorage.CanAccess(bag.State, Player.m_localPlayer) && bag.Data.GetLong(PeerKey) == ZNet.GetUID();
    /// <summary>
    /// Runs on the peer receiving an RPC response. It passes only when the local peer holds a live
    /// lease, and it reloads so the GUI shows the current ZDO contents.
    /// </summary>
    internal static bool PrepareResponse(Container container) {
        if (!Bags.TryGetValue(container, out Cargo bag)) return true;
        if (!bag.State || !bag.State.IsOwner || !CanAccess(bag.State, Player.m_localPlayer) ||
            bag.Data.GetLong(PeerKey) != ZNet.GetUID() || !Busy(bag.Data)) return false;
        bag.Load(force: true);
        return !bag.Faulted;
    }

    /// <summary>
    /// Closes the inventory GUI when the open bag loses local validity or its capacity setting
    /// changed. It runs on every GUI update through GuiPatch and on each Tick.
    /// </summary>
    private static void CheckGui() {
        InventoryGui? gui = InventoryGui.instance;
        if (gui && Current.Invoke(gui) is Container container && container && Bags.TryGetValue(container, out Cargo bag) && (!LocalValid(bag) || bag.CapacityChanged))
            Close.Invoke(gui);
    }

    /// <summary>
    /// Works at most once per realtime second. A due pending death is retried only while this peer
    /// owns the character. The retried OnDeath passes through DeathPatch again, which clears the
    /// entry or pushes it five seconds later.
    /// </summary>
    internal static void Tick() {
        if (Time.realtimeSinceStartup < nextTick) return;
        nextTick = Time.realtimeSinceStartup + 1f;
        CheckGui();
        foreach (KeyValuePair<Character, float> pending in PendingDeaths.ToArray()) {
            if (!pending.Key) PendingDeaths.Remove(pending.Key);
            else if (Time.realtimeSinceStartup >= pending.Value) {
                ZNetView view = pending.Key.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) PendingDeaths.Remove(pending.Key);
                else pending.Key.OnDeath();
            }
        }
        // Iterates a snapshot because Forget removes entries.
        foreach (KeyValuePair<Container, Cargo> pair in Bags.ToArray()) {
            Cargo bag = pair.Value;
            if (!pair.Key || !bag.State || bag.Data is null) { Forget(pair.Key); continue; }
            // A bag not open locally reloads after a capacity change, or when its grid can be
            // compacted and it is not faulted.
            if (!IsLocalOpen(pair.Key) && (bag.CapacityChanged || (!bag.Faulted && bag.CanCompact))) bag.Load(force: true);
            // Each one-second tick moves the eight-second lease forward while the bag is
            // legitimately open here. Otherwise the owner releases in-use and clears the peer once
            // the lease has lapsed.
            if (IsLocalOpen(pair.Key) && LocalValid(bag)) bag.Data.Set(LeaseKey, Now + TimeSpan.FromSeconds(8).Ticks);
            else if (bag.State.IsOwner && !Busy(bag.Data)) { pair.Key.SetInUse(false); bag.Data.Set(PeerKey, 0L); }
        }
    }

    /// <summary>
    /// Returns true when death may proceed: not a mount, not owned here, or already emptied. It
    /// closes and reloads the bag first, and a faulted load postpones death instead of dropping
    /// unknown contents.
    /// </summary>
    internal static bool DropOnDeath(Character? character) {
        MountState? state = character ? MountState.For(character) : null;
        if (!state || !state.IsOwner || state.Zdo.GetBool(DroppedKey)) return true;
        Cargo? cargo = Ensure(state);
        try {
            if (cargo is not null && IsLocalOpen(cargo.Container)) Close.Invoke(InventoryGui.instance);
            if (cargo is not null) {
                cargo.Container.SetInUse(false);
                cargo.Load(force: true);
                if (cargo.Faulted) return false;
            }
            Inventory inventory = cargo?.Inventory ?? Read(state.Zdo);
            // Works over a snapshot. After each successful drop the item is removed and the ZDO
            // rewritten, so a failure partway leaves only undropped items saved and a retry does
            // not duplicate the rest.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray()) {
                if (!ItemDrop.DropItem(item, item.m_stack, character.transform.position + Vector3.up * 0.5f, Quaternion.identity))
                    return false;
                inventory.RemoveItem(item);
                state.Zdo.Set(ItemsKey, Serialize(inventory));
            }
            state.Zdo.Set(DroppedKey, true);
            state.Zdo.Set(LeaseKey, 0L);
            state.Zdo.Set(PeerKey, 0L);
            WolfPlugin.Log?.LogInfo($"TORVITOR_CARGO_DEATH id={state.Zdo.m_uid} emptied=True");
            return true;
        } catch (Exception ex) {
            // Logs only while the character is not yet pending, so retries from Tick do not repeat
            // the error.
            if (!PendingDeaths.ContainsKey(character))
                WolfPlugin.Log?.LogError($"TORVITOR_CARGO death postponed to preserve remaining items: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Undoes Ensure's registrations and closes the local GUI, but leaves the holder GameObject in
    /// place; Shutdown destroys it.
    /// </summary>
    internal static void Forget(Container? container) {
        if (container is null || !Bags.TryGetValue(container, out Cargo? bag)) return;
        MountCraftingCompatibility.Unregister(container);
        if (bag.TrackedInventory is not null) Inventories.Remove(bag.TrackedInventory);
        if (IsLocalOpen(container)) Close.Invoke(InventoryGui.instance);
        if (bag.State && bag.State.View)
            foreach (var rpc in new[] { "RPC_RequestOpen", "RPC_OpenResponse", "RPC_RequestStack", "RPC_StackResponse", "RPC_RequestTakeAll", "RPC_TakeAllResponse", "RPC_Discovered" })
                bag.State.View.Unregister(rpc);
        Bags.Remove(container);
    }

    /// <summary>
    /// Forgets and destroys every live bag, then clears all static state so a later session starts
    /// with an immediate tick.
    /// </summary>
    internal static void Shutdown() {
        foreach (Container container in Bags.Keys.ToArray()) if (container) { Forget(container); UnityEngine.Object.Destroy(container.gameObject); }
        Bags.Clear(); Inventories.Clear(); PendingDeaths.Clear(); nextTick = 0f;
    }
    internal static void LogDiagnostics() {
        WolfPlugin.Log?.LogInfo($"TORVITOR_CARGO_COMPAT craftyReady={MountCraftingCompatibility.Ready} craftyRange={MountCraftingCompatibility.Range:0.0} craftySites={MountCraftingCompatibility.RewrittenSites} inventoryActions={MountInventoryActionsCompatibility.Status}");
        foreach (Cargo bag in Bags.Values) if (bag.State && bag.Data is not null)
            WolfPlugin.Log?.LogInfo($"TORVITOR_CARGO id={bag.Data.m_uid} slots={bag.Inventory?.NrOfItems() ?? -1}/{Capacity} grid={bag.Inventory?.GetWidth()}x{bag.Inventory?.GetHeight()} extractionOnly={bag.ExtractionOnly} owner={bag.State.OwnerId} authority={bag.State.IsOwner} busy={Busy(bag.Data)} fault={bag.Faulted}");
    }

    /// <summary>
    /// Untracked inventories always accept. A bag in the middle of Loading accepts so Load can
    /// refill it. Otherwise a faulted, resized or extraction-only bag refuses.
    /// </summary>
    internal static bool AcceptsDeposit(Inventory? inventory) => inventory is null || !Inventories.TryGetValue(inventory, out Cargo? bag) ||
        bag.Loading || (!bag.Faulted && !bag.CapacityChanged && !bag.ExtractionOnly);
    internal static bool CanDrop(Inventory? destination, Inventory? source, ItemDrop.ItemData? item, int amount, Vector2i position) {
        if (destination is null || item is null) return true;
        ItemDrop.ItemData? destinationItem = destination.GetItemAt(position.x, position.y);
        // Dropping an item on its own cell only rearranges; it is not a deposit.
        if (destinationItem == item) return true; // Adjusting Saddlebags' visual layout is not a deposit.
        if (!AcceptsDeposit(destination)) return false;
        // A whole stack dropped onto an item it cannot merge with (different name, different
        // quality on a multi-quality item, or unstackable) counts as a swap. The destination item
        // then goes to the source, so the source must accept deposits too.
        bool movesFromSource = destinationItem is not null && item.m_stack == amount
            && (destinationItem.m_shared.m_name != item.m_shared.m_name
                || (item.m_shared.m_maxQuality > 1 && destinationItem.m_quality != item.m_quality)
                || destinationItem.m_shared.m_maxStackSize == 1);
        return !movesFromSource || AcceptsDeposit(source);
    }

    /// <summary>
    /// Per-bag state linking a Container, its mount and the ZDO, with the bookkeeping Load needs to
    /// skip unchanged data.
    /// </summary>
    internal sealed class Cargo {
        internal Container Container = null!;
        internal MountState State = null!;
        internal Inventory? TrackedInventory;
        internal ZDO? Data => State ? State.Zdo : null;
        internal Inventory? Inventory => Container ? Container.GetInventory() : null;
        /// <summary>
        /// True while Load replaces items; deposit checks let items in and Save returns early.
        /// </summary>
        internal bool Loading;
        internal bool Faulted;
        /// <summary>
        /// Starts at uint.MaxValue so the first revision comparison always differs.
        /// </summary>
        internal uint Revision = uint.MaxValue;
        private bool initialized;
        private int appliedCapacity;
        internal bool CapacityChanged => appliedCapacity != Capacity;
        internal bool ExtractionOnly => Inventory is not null && !MountStorageLayout.DepositsAllowed(Capacity, Inventory.GetWidth(), Inventory.GetHeight(), Inventory.NrOfItems());
        /// <summary>
        /// True when the items fit Capacity but the grid area differs. Example: capacity 4 with a
        /// 3x2 grid holding 3 items gives 3 &lt;= 4 and 6 != 4, so a reload rebuilds the grid.
        /// </summary>
        internal bool CanCompact => Inventory is not null && Inventory.NrOfItems() <= Capacity && Inventory.GetWidth() * Inventory.GetHeight() != Capacity;
        private byte[]? lastBytes;

        /// <summary>
        /// Returns true only when items were replaced. Without force it skips while the GUI is
        /// open, or when no compaction is needed and the revision is unchanged. Identical bytes, by
        /// reference or content, also skip once initialized. A failed parse marks the bag Faulted,
        /// logs once, leaves the ZDO bytes untouched, and records the revision so no retry happens
        /// until the data changes or a forced load.
        /// </summary>
        internal bool Load(bool force = false) {
            ZDO? data = Data;
            if (data is null || Inventory is null || Loading) return false;
            TrackedInventory = Inventory;
            Inventories[TrackedInventory] = this;
            bool guiOpen = IsLocalOpen(Container);
            // A capacity change closes the open GUI first, so the grid is never resized under it.
            if (guiOpen && CapacityChanged) { Close.Invoke(InventoryGui.instance); guiOpen = false; }
            bool compactionNeeded = CapacityChanged || (!Faulted && !guiOpen && CanCompact);
            if (!force && (guiOpen || (!compactionNeeded && Revision == data.DataRevision))) return false;
            byte[]? bytes = data.GetByteArray(ItemsKey, null!);
            if (initialized && !compactionNeeded
                && (bytes == lastBytes || (bytes is not null && lastBytes is not null && bytes.AsSpan().SequenceEqual(lastBytes)))) {
                Revision = data.DataRevision; return false;
            }
            try {
                Inventory parsed = Read(data);
                // Loading stays true through Changed, so any Save reached from it returns early
                // instead of writing the freshly read data back.
                Loading = true;
                Width.Invoke(Inventory) = Container.m_width = parsed.GetWidth(); Height.Invoke(Inventory) = Container.m_height = parsed.GetHeight();
                Inventory.RemoveAll();
                // Items go straight into the list, so the AddItem deposit patches never see them.
                Inventory.GetAllItems().AddRange(parsed.GetAllItems());
                Changed.Invoke(Inventory, false, false);
                Revision = data.DataRevision; Faulted = false; initialized = true; lastBytes = bytes; appliedCapacity = Capacity;
                return true;
            } catch (Exception ex) {
                if (!Faulted) WolfPlugin.Log?.LogError($"TORVITOR_CARGO load refused; saved data preserved: {ex.Message}");
                Faulted = true; initialized = true; lastBytes = bytes; appliedCapacity = Capacity; Revision = data.DataRevision;
                return false;
            } finally { Loading = false; }
        }

        /// <summary>
        /// Only the mount's owner writes, and never while faulted or loading. Recording the
        /// revision makes Load treat this write as already current.
        /// </summary>
        internal void Save() {
            if (Loading || Faulted || !State || !State.IsOwner || Inventory is null) return;
            lastBytes = Serialize(Inventory);
            Data.Set(ItemsKey, lastBytes);
            initialized = true; Revision = Data.DataRevision;
            if (ZNet.instance) ZDOMan.instance?.ForceSendZDO(Data.m_uid);
        }
    }

    /// <summary>
    /// Runs first; returning false with a false result cancels a grid drop that CanDrop refuses.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem)), HarmonyPriority(Priority.First)]
    private static class GridDepositPatch {
        private static bool Prefix(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData? __1,
                                   int __2, Vector2i __3, ref bool __result) {
            if (CanDrop(__instance.GetInventory(), __0, __1, __2, __3)) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch]
    private static class DepositPatch {
        /// <summary>
        /// Covers every bool-returning AddItem and CanAddItem overload declared on Inventory.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(
            static m => (m.Name == nameof(Inventory.AddItem) || m.Name == nameof(Inventory.CanAddItem)) && m.ReturnType == typeof(bool));
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Inventory __instance, ref bool __result) {
            if (AcceptsDeposit(__instance)) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch]
    private static class DepositItemPatch {
        /// <summary>
        /// The ItemData-returning AddItem overloads report a refusal as null.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(
            static m => m.Name == nameof(Inventory.AddItem) && m.ReturnType == typeof(ItemDrop.ItemData));
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Inventory __instance, ref ItemDrop.ItemData? __result) {
            if (AcceptsDeposit(__instance)) return true;
            __result = null; return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    private static class SavePatch {
        /// <summary>
        /// Replaces the game's container save with Cargo.Save for saddlebags.
        /// </summary>
        private static bool Prefix(Container __instance) {
            if (!Bags.TryGetValue(__instance, out Cargo? bag)) return true;
            bag.Save(); return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    private static class LoadPatch {
        private static bool Prefix(Container __instance, ref bool __result) {
            if (!Bags.TryGetValue(__instance, out Cargo? bag)) return true;
            // Game-triggered loads are never forced, so an open GUI or an unchanged revision keeps
            // the current items.
            __result = bag.Load(force: false); return false;
        }
    }

    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    private static class NoDefaults {
        /// <summary>
        /// Saddlebags never receive default items.
        /// </summary>
        private static bool Prefix(Container __instance) => !Bags.ContainsKey(__instance);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    private static class AccessPatch {
        private static bool Prefix(Container __instance, long playerID, ref bool __result) {
            if (!Bags.TryGetValue(__instance, out Cargo? bag)) return true;
            // Only the mount's recorded owner passes the access check.
            __result = bag.State && bag.State.OwnerId == playerID; return false;
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    private static class OpenPatch {
        /// <summary>
        /// Every request RPC goes through Authorize and takes or renews the lease for the
        /// requesting peer.
        /// </summary>
        private static bool Prefix(Container __instance, long uid, long playerID) => Authorize(__instance, uid, playerID, true);
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
    private static class StackPatch {
        private static bool Prefix(Container __instance, long uid, long playerID) => Authorize(__instance, uid, playerID, true);
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
    private static class TakePatch {
        private static bool Prefix(Container __instance, long uid, long playerID) => Authorize(__instance, uid, playerID, true);
    }

    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    private static class OpenResponsePatch { private static bool Prefix(Container __instance) => PrepareResponse(__instance); }

    [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
    private static class StackResponsePatch { private static bool Prefix(Container __instance) => PrepareResponse(__instance); }

    [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
    private static class TakeResponsePatch { private static bool Prefix(Container __instance) => PrepareResponse(__instance); }

    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class UsePatch {
        /// <summary>
        /// When the locally open bag is released, the owner clears the lease and peer at once
        /// instead of waiting up to eight seconds for expiry.
        /// </summary>
        private static void Postfix(Container __instance, bool inUse) {
            if (!inUse && Bags.TryGetValue(__instance, out Cargo? bag) && bag.State && bag.State.IsOwner && IsLocalOpen(__instance))
            { bag.Data.Set(LeaseKey, 0L); bag.Data.Set(PeerKey, 0L); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static class GuiPatch { private static void Prefix() => CheckGui(); }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPriority(Priority.First)]
    private static class DeathPatch {
        /// <summary>
        /// Skips the game's OnDeath until the cargo has been dropped, retrying five seconds later
        /// from Tick.
        /// </summary>
        private static bool Prefix(Character __instance) {
            bool complete = DropOnDeath(__instance);
            if (complete) PendingDeaths.Remove(__instance);
            else PendingDeaths[__instance] = Time.realtimeSinceStartup + 5f;
            return complete;
        }
    }

    [HarmonyPatch(typeof(Sadle), "RPC_RemoveSaddle"), HarmonyPriority(Priority.First)]
    private static class PreserveCargoPatch {
        private static bool Prefix(Sadle __instance) {
            ZNetView? view = __instance.GetCharacter()?.GetComponent<ZNetView>();
            // Saddle removal runs normally for unsupported or invalid mounts. On a supported mount
            // it is allowed only when the bag is not busy and holds no items; unreadable cargo
            // counts as items.
            return !view || !view.IsValid() || !MountState.IsSupportedZdo(view.GetZDO()) ||
                   (!Busy(view.GetZDO()) && !HasItems(view.GetZDO()));
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact)), HarmonyPriority(Priority.First)]
    private static class InteractPatch {
        /// <summary>
        /// MountSaddleInput decides the interaction, with removal requested through the modifier
        /// key, defaulting to left Alt.
        /// </summary>
        private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, ref bool alt, ref bool __result)
            => MountSaddleInput.Interact(__instance, character, repeat,
                MountSaddleInput.RemovalRequested(modifier?.Value ?? KeyCode.LeftAlt), ref alt, ref __result);
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
    private static class HoverPatch {
        private static void Postfix(Sadle __instance, ref string __result)
            => MountSaddleInput.Hover(__instance, modifier?.Value ?? KeyCode.LeftAlt, ref __result);
    }
}
