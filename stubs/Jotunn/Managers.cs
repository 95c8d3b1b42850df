// Stand-in for Jotunn's managers (plain, for building and running the plug-in here): prefabs, items,
// localizations and configuration synchronization.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>
    /// Finds the game's prefabs and makes clones of them. OnVanillaPrefabsAvailable is raised by the
    /// host (InvokeOnVanillaPrefabsAvailable) once ZNetScene and ObjectDB hold the game's prefabs, as
    /// Jotunn does when the game has loaded them.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> clones = new Dictionary<string, GameObject>();
        private GameObject container;

        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A clone made here, else the game's prefab of that name (ZNetScene, then ObjectDB), else null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (clones.TryGetValue(name, out GameObject clone) && clone) return clone;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        /// <summary>
        /// Copies baseObject under an inactive container (so the copy's components don't wake up, as
        /// for a prefab) and names it.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!container)
            {
                container = new GameObject("Prefabs");
                container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(baseObject, container.transform, false);
            clone.name = name;
            clones[name] = clone;
            return clone;
        }
    }

    /// <summary>
    /// Custom items: AddItem puts the item's prefab into the game's ObjectDB and ZNetScene (those
    /// that exist at that time), and its recipe (station and ingredients found by prefab name) into
    /// ObjectDB's recipes; RemoveItem takes them out again.
    /// </summary>
    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        private readonly List<CustomItem> items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            if (!customItem.ItemPrefab || !customItem.ItemDrop) return false;
            if (items.Any(item => item.ItemPrefab && item.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            items.Add(customItem);
            if (ObjectDB.instance) ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            if (ObjectDB.instance && customItem.ItemConfig != null) ObjectDB.instance.m_recipes.Add(Recipe(customItem));
            return true;
        }

        private static Recipe Recipe(CustomItem item)
        {
            GameObject station = PrefabManager.Instance.GetPrefab(item.ItemConfig.CraftingStation ?? "");
            return new Recipe
            {
                m_item = item.ItemDrop,
                m_craftingStation = station ? station.GetComponent<CraftingStation>() : null,
                m_minStationLevel = Math.Max(1, item.ItemConfig.MinStationLevel),
                m_resources = (item.ItemConfig.Requirements ?? new RequirementConfig[0]).Select(requirement =>
                {
                    GameObject ingredient = PrefabManager.Instance.GetPrefab(requirement.Item);
                    return new Piece.Requirement { m_resItem = ingredient ? ingredient.GetComponent<ItemDrop>() : null, m_amount = requirement.Amount };
                }).ToArray()
            };
        }

        public CustomItem GetItem(string itemName) => items.FirstOrDefault(item => item.ItemPrefab && item.ItemPrefab.name == itemName);

        public void RemoveItem(CustomItem item)
        {
            items.Remove(item);
            if (ObjectDB.instance) ObjectDB.instance.m_items.Remove(item.ItemPrefab);
            if (ObjectDB.instance) ObjectDB.instance.m_recipes.RemoveAll(recipe => recipe.m_item == item.ItemDrop);
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Remove(item.ItemPrefab);
        }
    }

    /// <summary>Custom translations, fed into the game's Localization.</summary>
    public class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;
    }

    /// <summary>
    /// Applies configuration packets to the admin-only settings of the loaded plug-ins and reports each
    /// synchronization. A packet is: a bool (initial synchronization), an int record count, then per
    /// record four strings: the config file's name (e.g. "GUID.cfg"), section, key, serialized value.
    /// The handlers are coroutines: the host runs them (StartCoroutine or MoveNext) as Jotunn's RPC
    /// does. In the stand-in world every peer is the host, an admin, so every proposal is accepted.
    /// </summary>
    public class SynchronizationManager
    {
        private static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>A proposal from a client, applied on the server.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator ConfigRPC_OnServerReceive(long sender, ZPackage package)
        {
            Apply(package);
            yield break;
        }

        /// <summary>Values sent by the server, applied on a client.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator ConfigRPC_OnClientReceive(long sender, ZPackage package)
        {
            Apply(package);
            yield break;
        }

        private void Apply(ZPackage package)
        {
            using var reader = new BinaryReader(new MemoryStream(package.GetArray()));
            bool initial = reader.ReadBoolean();
            int count = reader.ReadInt32();
            var updated = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                string file = reader.ReadString(), section = reader.ReadString(), key = reader.ReadString(), value = reader.ReadString();
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    if (!info.Instance || Path.GetFileName(info.Instance.Config.ConfigFilePath) != file) continue;
                    ConfigEntryBase entry = info.Instance.Config
                        .FirstOrDefault(pair => pair.Key.Section == section && pair.Key.Key == key).Value;
                    if (entry == null || !IsAdminOnly(entry)) continue;
                    entry.SetSerializedValue(value);
                    updated.Add(info.Metadata.GUID);
                }
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs
            {
                InitialSynchronization = initial,
                UpdatedPluginGUIDs = updated
            });
        }

        /// <summary>Only settings tagged with ConfigurationManager attributes whose IsAdminOnly is true are synchronized.</summary>
        private static bool IsAdminOnly(ConfigEntryBase entry) =>
            entry.Description.Tags.Any(tag => tag != null && tag.GetType().Name == "ConfigurationManagerAttributes"
                && tag.GetType().GetField("IsAdminOnly")?.GetValue(tag) is true);
    }
}
