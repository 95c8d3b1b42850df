/*
 * Adds wolf meat to the consume list of wolf monster AIs placed in a scene while the global and
 * diet settings are both on, and gives back the native list when either is off or the component is
 * disabled or destroyed. Harmony patches attach the component when a MonsterAI wakes and re-check
 * it just before each consume update, and Update re-checks once per second. The overlay swaps the
 * list; Restore also drops a current wolf meat target that the native diet would not accept.
 * Initialize and RestoreAll switch every live instance on or off through the shared Instances set.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor;

// Puts wolf meat into an adult wolf's diet while the setting is on and restores the native list otherwise.
public sealed class WolfNutrition : MonoBehaviour
{
    /// <summary>
    /// Apply returns the list to install in m_consumeItems, and Restore returns the list to put
    /// back.
    /// </summary>
    private readonly DietOverlay<ItemDrop> diet = new();
    /// <summary>
    /// Accessor for the AI's private current food target, so Restore can clear it.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> NativeFoodTarget =
        AccessTools.FieldRefAccess<MonsterAI, ItemDrop>("m_consumeTarget");
    private MonsterAI ai;
    /// <summary>
    /// Cached per ObjectDB instance; a different database forces a fresh lookup in GetWolfMeat.
    /// </summary>
    private static ObjectDB cachedDatabase;
    private static ItemDrop cachedMeat;
    private float nextRefresh;
    /// <summary>
    /// While set, Ensure adds no components and Synchronize only restores, until Initialize clears
    /// it.
    /// </summary>
    private static bool shuttingDown;
    private static readonly HashSet<WolfNutrition> Instances = [];

    internal static void Initialize()
    {
        shuttingDown = false;
        cachedDatabase = null;
        cachedMeat = null;
        foreach (WolfNutrition nutrition in Instances)
            if (nutrition)
            {
                nutrition.enabled = true;
                // Zeroing the timer makes each instance re-apply on its next Update instead of
                // waiting up to a second.
                nutrition.nextRefresh = 0f;
            }
    }

    internal static void RestoreAll()
    {
        // Set before restoring so a patch firing meanwhile cannot apply the diet again.
        shuttingDown = true;
        foreach (WolfNutrition nutrition in Instances)
            if (nutrition)
            {
                nutrition.Restore();
                nutrition.enabled = false;
            }
        cachedDatabase = null;
        cachedMeat = null;
    }

    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    private static class AddDietComponent
    {
        private static void Postfix(MonsterAI __instance) => Ensure(__instance);
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    private static class PrepareDietBeforeEating
    {
        /// <summary>
        /// Runs first, and ahead of the named patch owner's prefixes, so the list is already in
        /// place when consume logic reads it.
        /// </summary>
        [HarmonyPriority(Priority.First), HarmonyBefore("com.modder.feedingtrough")]
        private static void Prefix(MonsterAI __instance) => Ensure(__instance);
    }

    /// <summary>
    /// The valid-scene check leaves out prefab assets that are not in a loaded scene; the prefab
    /// name must equal "Wolf" exactly.
    /// </summary>
    private static bool IsAdultWolf(MonsterAI candidate) =>
        candidate && candidate.gameObject.scene.IsValid() &&
        Utils.GetPrefabName(candidate.gameObject) == "Wolf";

    internal static void Ensure(MonsterAI candidate)
    {
        if (shuttingDown || !IsAdultWolf(candidate)) return;
        WolfNutrition nutrition = candidate.GetComponent<WolfNutrition>();
        if (!nutrition) nutrition = candidate.gameObject.AddComponent<WolfNutrition>();
        nutrition.Synchronize();
    }

    private void Awake()
    {
        ai = GetComponent<MonsterAI>();
        Instances.Add(this);
        Synchronize();
    }

    private void Update()
    {
        // Uses unscaled time, so a paused game or a changed time scale does not stop the
        // one-second re-check.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 1f;
        Synchronize();
    }

    private void OnDestroy()
    {
        Restore();
        Instances.Remove(this);
    }

    private void OnDisable() => Restore();

    private void Synchronize()
    {
        if (!ai) return;
        // The isActiveAndEnabled test matters because Ensure can call this on a disabled
        // component.
        if (shuttingDown || !isActiveAndEnabled ||
            !Settings.Enabled || !Settings.WolfMeatDietEnabled || !IsAdultWolf(ai))
        {
            Restore();
            return;
        }

        ItemDrop replacement = GetWolfMeat();
        // With no ObjectDB or no WolfMeat prefab yet, the current list stays as it is and Update
        // tries again a second later.
        if (!replacement) return;
        ai.m_consumeItems = diet.Apply(ai.m_consumeItems, replacement, IsWolfMeat);
    }

    private void Restore()
    {
        if (!ai) return;
        List<ItemDrop> current = ai.m_consumeItems;
        List<ItemDrop> original = diet.Restore(current);
        ai.m_consumeItems = original;
        // Drop a wolf meat target that the restored diet no longer accepts.
        if (ReferenceEquals(current, original) || !IsWolfMeat(NativeFoodTarget(ai))) return;
        // If the restored list is null, a wolf meat target is always cleared.
        if (original is not null)
            for (int i = 0; i < original.Count; i++)
                if (IsWolfMeat(original[i])) return;
        NativeFoodTarget(ai) = null;
    }

    private static ItemDrop GetWolfMeat()
    {
        ObjectDB database = ObjectDB.instance;
        if (!database) return null;
        // Also looks up again when the cached ItemDrop was destroyed, which Unity's bool check
        // reports as false.
        if (!ReferenceEquals(database, cachedDatabase) || !cachedMeat)
        {
            cachedDatabase = database;
            GameObject prefab = database.GetItemPrefab("WolfMeat");
            cachedMeat = prefab ? prefab.GetComponent<ItemDrop>() : null;
        }
        return cachedMeat;
    }

    private static bool IsWolfMeat(ItemDrop item) =>
        item && Utils.GetPrefabName(item.gameObject) == "WolfMeat";
}
