/*
 * Builds a craftable horn item by cloning an existing game prefab, putting a model from an
 * embedded asset bundle in place of its visuals, and stripping the stats it inherits. Initialize
 * hooks Register to Jötunn's vanilla-prefabs event. Register checks every bundle asset and the
 * base prefab before building anything; on any failure it destroys the partial clone and releases
 * what was loaded. The static fields hold the bundle, the converted materials, the registered item
 * and the use clip, so ReleaseAssets and Shutdown can undo them, and Accepts/IsHorn let callers
 * recognise both the legacy prefab and the new one.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TorviTor
{
    internal static class CallingHorn
    {
        internal const string PrefabName = "TorviTor_CallingHorn";
        internal const string LegacyPrefabName = "TankardAnniversary";
        /// <summary>
        /// Computed once when the type initializes; Accepts compares these against the hashes of
        /// prefab names.
        /// </summary>
        internal static readonly int PrefabHash = PrefabName.GetStableHashCode();
        internal static readonly int LegacyHash = LegacyPrefabName.GetStableHashCode();
        internal const string BundleResource = "TorviTor.CallingHorn.bundle";
        internal const string VisualPath = "Assets/CallingHorn/Generated/CallingHorn.prefab";
        internal const string ClipPath = "Assets/CallingHorn/Generated/CallingHornUse.anim";
        internal const string IconPath = "Assets/CallingHorn/Generated/CallingHornIcon.png";
        /// <summary>
        /// Every material created in PrepareMaterials is tracked here so ReleaseAssets can destroy
        /// them.
        /// </summary>
        private static readonly List<Material> materials = new List<Material>();
        private static AssetBundle bundle;
        private static CustomItem item;
        /// <summary>
        /// initialized guards the event subscription and attempted guards Register, so a repeated
        /// event never builds a second item, even after a failed try; Shutdown resets both.
        /// </summary>
        private static bool initialized;
        private static bool attempted;
        internal static AnimationClip UseClip { get; private set; }
        /// <summary>
        /// Needs a registered item whose prefab has not been destroyed (Unity's bool check) and a
        /// loaded clip.
        /// </summary>
        internal static bool Ready => item != null && item.ItemPrefab && UseClip;
        /// <summary>
        /// The legacy hash always matches; the new hash matches only while Ready, so after a failed
        /// registration only the legacy prefab is recognised.
        /// </summary>
        internal static bool Accepts(int prefab) => prefab == LegacyHash || (prefab == PrefabHash && Ready);
        /// <summary>
        /// Exact name match, so only the new prefab counts; a null weapon or missing drop prefab
        /// gives false.
        /// </summary>
        internal static bool IsOwn(ItemDrop.ItemData weapon) => weapon?.m_dropPrefab && weapon.m_dropPrefab.name == PrefabName;
        internal static bool IsHorn(ItemDrop.ItemData weapon) => weapon?.m_dropPrefab && Accepts(weapon.m_dropPrefab.name.GetStableHashCode());

        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            // Register needs the legacy prefab from PrefabManager.GetPrefab, so it waits until
            // vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            if (attempted) return;
            attempted = true;
            GameObject prefab = null;
            try
            {
                using Stream stream = typeof(CallingHorn).Assembly.GetManifestResourceStream(BundleResource)
                    ?? throw new InvalidDataException("Falta el paquete del Cuerno de llamada.");
                using MemoryStream memory = new MemoryStream();
                // LoadFromMemory takes a byte array, so the resource stream is copied into memory
                // first.
                stream.CopyTo(memory);
                bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                if (!bundle) throw new InvalidDataException("Paquete del Cuerno de llamada inválido.");
                GameObject source = bundle.LoadAsset<GameObject>(VisualPath);
                AnimationClip clip = bundle.LoadAsset<AnimationClip>(ClipPath);
                Sprite icon = bundle.LoadAsset<Sprite>(IconPath);
                Transform visual = source ? source.transform.Find("attach") : null;
                // The model must have an "attach" child with at least one MeshRenderer and no
                // MonoBehaviour anywhere beneath it, plus an icon and a clip that passes
                // ValidClip.
                if (!visual || visual.GetComponentsInChildren<MeshRenderer>(true).Length == 0 ||
                    visual.GetComponentsInChildren<MonoBehaviour>(true).Length != 0 || !icon || !ValidClip(clip))
                    throw new InvalidDataException("El modelo, icono o gesto del cuerno está incompleto.");

                // The legacy prefab supplies the ItemDrop data to copy and the native shader for
                // the imported materials.
                GameObject legacyPrefab = PrefabManager.Instance.GetPrefab(LegacyPrefabName);
                ItemDrop baseDrop = legacyPrefab ? legacyPrefab.GetComponent<ItemDrop>() : null;
                MeshRenderer nativeRenderer = legacyPrefab ? legacyPrefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (!baseDrop || !nativeRenderer || !nativeRenderer.sharedMaterial || !nativeRenderer.sharedMaterial.shader)
                    throw new InvalidDataException("No está disponible la infraestructura nativa del cuerno.");

                prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, legacyPrefab);
                if (!prefab) throw new InvalidDataException("No se pudo crear el objeto independiente.");
                // Removes the inherited visual and attachment children, so the only "attach" left
                // is the imported model.
                foreach (string redundant in new[] { "attach", "attach_skin", "attach_back", "equipoffset" })
                {
                    Transform child = prefab.transform.Find(redundant);
                    if (child) Object.DestroyImmediate(child.gameObject);
                }
                // Instantiated without keeping world position, then reset so the model sits
                // exactly at the prefab origin.
                GameObject attached = Object.Instantiate(visual.gameObject, prefab.transform, false);
                attached.name = "attach";
                attached.transform.localPosition = Vector3.zero;
                attached.transform.localRotation = Quaternion.identity;
                attached.transform.localScale = Vector3.one;
                PrepareMaterials(attached, nativeRenderer.sharedMaterial);
                AddDropCollider(prefab, attached);

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                drop.m_itemData = baseDrop.m_itemData.Clone();
                // A fresh SharedData gets a shallow copy of the base's public fields, so the edits
                // below change this object rather than the m_shared the clone carried. Reference
                // fields stay shared, which is why the icon array and every EffectList are
                // replaced below.
                ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    field.SetValue(shared, field.GetValue(baseDrop.m_itemData.m_shared));
                drop.m_itemData.m_shared = shared;
                // Points the item back at its own clone, which is what IsOwn checks by name.
                drop.m_itemData.m_dropPrefab = prefab;
                shared.m_name = "$item_torvitor_callinghorn";
                shared.m_description = "$item_torvitor_callinghorn_description";
                shared.m_icons = new[] { icon };
                shared.m_maxStackSize = 1;
                shared.m_maxQuality = 1;
                shared.m_weight = 1f;
                shared.m_useDurability = false;
                shared.m_ammoType = string.Empty;
                // No food values and no status effects of any kind.
                shared.m_food = shared.m_foodStamina = shared.m_foodEitr = shared.m_foodRegen = 0f;
                shared.m_consumeStatusEffect = shared.m_attackStatusEffect = shared.m_equipStatusEffect =
                    shared.m_setStatusEffect = null;
                shared.m_damages = default;
                shared.m_damagesPerLevel = default;
                shared.m_attackForce = 0f;
                // Both attacks become AttackType.None with no animation.
                shared.m_attack = new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = string.Empty };
                shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = string.Empty };
                // Every EffectList field gets a new empty list, so no inherited effects are played
                // and none are shared with the base item.
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (field.FieldType == typeof(EffectList)) field.SetValue(shared, new EffectList());

                // Recipe: workbench at level 2, with 10 FineWood, 2 Bronze and 4 LeatherScraps.
                ItemConfig config = new ItemConfig
                {
                    CraftingStation = "piece_workbench",
                    MinStationLevel = 2,
                    Requirements = new[]
                    {
                        new RequirementConfig("FineWood", 10),
                        new RequirementConfig("Bronze", 2),
                        new RequirementConfig("LeatherScraps", 4)
                    }
                };
                CustomItem crafted = new CustomItem(prefab, false, config);
                AddLocalization();
                if (!ItemManager.Instance.AddItem(crafted)) throw new InvalidDataException("Jötunn rechazó el registro del cuerno.");
                // UseClip and item are set only after AddItem succeeds, so Ready stays false
                // whenever an earlier step throws.
                UseClip = clip;
                item = crafted;
                WolfPlugin.Log?.LogInfo($"TORVITOR_CALLING_HORN ready=True prefab={PrefabName} clip={clip.name} duration={clip.length:F3} events={clip.events.Length}");
            }
            catch (System.Exception ex)
            {
                // Destroys the partial clone; ReleaseAssets then drops the clip, the converted
                // materials and the bundle.
                if (prefab) Object.Destroy(prefab);
                ReleaseAssets();
                WolfPlugin.Log?.LogWarning("TORVITOR_CALLING_HORN ready=False; no se registró el objeto incompleto: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts a humanoid, non-legacy, non-looping clip with no events, lasting 2.6 to 2.8
        /// seconds (2.7 passes, 3.0 fails), whose average speed squared is below 0.0001, meaning it
        /// moves less than 0.01 units per second and stays in place.
        /// </summary>
        internal static bool ValidClip(AnimationClip clip) => clip && clip.humanMotion && !clip.legacy &&
            !clip.isLooping && clip.events.Length == 0 && clip.length >= 2.6f && clip.length <= 2.8f &&
            clip.averageSpeed.sqrMagnitude < 0.0001f;

        private static void PrepareMaterials(GameObject visual, Material native)
        {
            // Maps each imported material to one converted copy, so renderers that share a
            // material also share its conversion; each copy keeps its properties but takes the
            // native shader.
            Dictionary<Material, Material> converted = new Dictionary<Material, Material>();
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                Material[] slots = renderer.sharedMaterials;
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    Material imported = slots[slot];
                    // A null slot throws, and the catch in Register then aborts the whole
                    // registration.
                    if (!imported) throw new InvalidDataException("Material del cuerno ausente.");
                    if (!converted.TryGetValue(imported, out Material material))
                    {
                        material = new Material(imported) { name = "TorviTor " + imported.name, shader = native.shader };
                        converted[imported] = material;
                        materials.Add(material);
                    }
                    slots[slot] = material;
                }
                // The sharedMaterials getter returns an array copy, so the edited array must be
                // assigned back.
                renderer.sharedMaterials = slots;
            }
        }

        private static void AddDropCollider(GameObject root, GameObject visual)
        {
            // Bounds are built in root local space from the eight corners of each mesh's local
            // bounds, passed through the mesh transform to world space and then into root space;
            // corner i=5 (binary 101) uses signs (+1, -1, +1).
            Bounds bounds = default;
            bool found = false;
            foreach (MeshFilter meshFilter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!meshFilter.sharedMesh) continue;
                Bounds mesh = meshFilter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mesh.center + Vector3.Scale(mesh.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 point = root.transform.InverseTransformPoint(meshFilter.transform.TransformPoint(corner));
                    if (!WolfState.IsFinite(point)) throw new InvalidDataException("Geometría del cuerno inválida.");
                    if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                    else bounds.Encapsulate(point);
                }
            }
            // The diagonal must be at most 2 and its square at least 0.0025, which means a
            // diagonal of at least 0.05.
            if (!found || bounds.size.magnitude > 2f || bounds.size.sqrMagnitude < 0.0025f)
                throw new InvalidDataException("Dimensiones del cuerno fuera del contrato.");
            // Removes inherited colliders so the new box is the only one.
            foreach (Collider existing in root.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(existing);
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.center = bounds.center;
            // Each axis is at least 0.025, so a flat mesh with zero thickness still gets a
            // collider 0.025 deep.
            collider.size = Vector3.Max(bounds.size, Vector3.one * 0.025f);
        }

        private static void AddLocalization()
        {
            // AddTranslation takes the language name by ref, hence the local variables.
            var localization = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            localization.AddTranslation(ref english, new Dictionary<string, string>
            {
                ["item_torvitor_callinghorn"] = "Calling Horn",
                ["item_torvitor_callinghorn_description"] = "Call your last registered mount to a safe place nearby. Requires a saddle."
            });
            string spanish = "Spanish";
            localization.AddTranslation(ref spanish, new Dictionary<string, string>
            {
                ["item_torvitor_callinghorn"] = "Cuerno de llamada",
                ["item_torvitor_callinghorn_description"] = "Trae tu última montura registrada a un lugar seguro cercano. Necesita una silla."
            });
        }

        private static void ReleaseAssets()
        {
            UseClip = null;
            foreach (Material material in materials) if (material) Object.Destroy(material);
            materials.Clear();
            // Unload(true) also destroys the objects loaded from the bundle.
            if (bundle) bundle.Unload(true);
            bundle = null;
        }

        internal static void Shutdown()
        {
            // Unsubscribes first so that a late event cannot register the item again during
            // teardown.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            CallingHornAnimation.Reset();
            // The item is removed only while its prefab is still alive.
            if (item != null && item.ItemPrefab) ItemManager.Instance.RemoveItem(item);
            item = null;
            ReleaseAssets();
            // Resetting both flags lets a later Initialize subscribe and register again.
            initialized = attempted = false;
        }
    }
}
