/*
 * Fills the game's prefab and item registries with the content the plug-in looks up by name, then
 * builds the scene's camera and HUD objects. Build runs in one order: words, the player, wolves
 * and their foods, mounts, animals, enemies, summons and their staffs, pieces and crafting
 * ingredients, and last the scene. Small helpers create each kind of prefab through
 * StandInWorld.Creature or Item or StandInLoop.Prefab, set component fields and register it.
 * Health, Weapon, Staff and Costly return what later steps keep configuring. Build expects
 * ZNetScene.instance to already hold the Player, Wolf, Wolf_cub and TankardAnniversary prefabs,
 * and Localization.instance to exist.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorviTor.Host;

/// <summary>
/// The game's content that the plug-in names, built as the game ships it: creatures with their base
/// health, mounts and saddles, staffs and their summons, foods, pieces, the horn's recipe ingredients,
/// the player's body, the camera and HUDs, and the words the messages use.
/// </summary>
public static class GameContent
{
    /// <summary>Registers the content in the game's prefabs and item database, and sets up the scene's camera and HUDs.</summary>
    public static void Build()
    {
        foreach (var (key, english, spanish) in Words) Word(key, english, spanish);
        var player = ZNetScene.instance.GetPrefab("Player");
        // The player prefab gets 25 base health and, through Body, a humanoid skeleton.
        player.GetComponent<Character>().m_health = 25f;
        Body(player);

        // Wolves eat meat (WolfMeat too, while the plug-in's setting allows it) and bite.
        var foods = new[] { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat" }.Select(Food).ToArray();
        var wolf = ZNetScene.instance.GetPrefab("Wolf");
        // Wolf: 80 health, ForestMonsters, and a bite with a 2 m AI range that Weapon turns into a
        // 2.5 m attack with a 120° angle.
        Health(wolf, 80f, Character.Faction.ForestMonsters, Weapon("Wolf_Bite", 2f, new HitData.DamageTypes { m_slash = 20f }));
        // The filter leaves RawMeat, DeerMeat and NeckTail in the consume lists of both wolf and
        // cub; WolfMeat is registered as an item but not added here.
        wolf.GetComponent<MonsterAI>().m_consumeItems.AddRange(foods.Where(food => food.name != "WolfMeat"));
        var cub = ZNetScene.instance.GetPrefab("Wolf_cub");
        Health(cub, 20f, Character.Faction.ForestMonsters);
        cub.GetComponent<MonsterAI>().m_consumeItems.AddRange(foods.Where(food => food.name != "WolfMeat"));
        // A grown cub becomes the Wolf prefab configured above.
        cub.GetComponent<Growup>().m_grownPrefab = wolf;
        // Only the tankard's item type changes, to one-handed weapon.
        ZNetScene.instance.GetPrefab("TankardAnniversary").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;

        Mount("Lox", 1000f);
        Mount("Asksvin", 400f);
        Mount("Moose", 700f);
        // Animal always adds Character ahead of the given parts: Boar gets MonsterAI and Tameable,
        // Deer and Hen get AnimalAI.
        Animal("Deer", 10f, typeof(AnimalAI));
        Animal("Boar", 10f, typeof(MonsterAI), typeof(Tameable));
        Animal("Hen", 10f, typeof(AnimalAI));
        // Register builds the display token from the lowercased name, here $enemy_greydwarf, which
        // matches a key in Words.
        Health(Register("Greydwarf", typeof(Humanoid), typeof(MonsterAI)), 40f, Character.Faction.ForestMonsters,
            Weapon("Greydwarf_attack", 2f, new HitData.DamageTypes { m_blunt = 10f }));
        Health(Register("Skeleton", typeof(Humanoid), typeof(MonsterAI)), 40f, Character.Faction.Undead,
            Weapon("skeleton_sword", 2f, new HitData.DamageTypes { m_slash = 15f }));

        // The skeleton rolls its own sword; the bow comes from the item database.
        var skeleton = Summon("Skeleton_Friendly", "$enemy_skeleton", 400f);
        // A one-element array: the friendly skeleton's random weapon is a sword with 20 slash and
        // a 2 m AI range.
        skeleton.GetComponent<Humanoid>().m_randomWeapon = [Weapon("skeleton_sword2", 2f, new HitData.DamageTypes { m_slash = 20f })];
        // The bow is only registered here, with a 20 m AI range and its type changed to Bow after
        // Weapon set it to one-handed.
        Weapon("skeleton_bow2", 20f, new HitData.DamageTypes { m_pierce = 20f }).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        Staff("StaffSkeleton", "staff_skeleton_spawn", Skills.SkillType.BloodMagic, skeleton);
        Staff("StaffSpiritCaller", "staff_SpiritCaller_spawn", Skills.SkillType.BloodMagic, Summon("Wolf_spiritcaller", "$enemy_wolf_spirit", 200f));
        Summon("Boar_spiritcaller", "$enemy_boar_spirit", 200f);
        Summon("Moose_spiritcaller", "$enemy_moose_spirit", 200f);
        // The troll is built without Tameable, unlike the creatures from Summon, and is registered
        // before its health and weapon are set.
        var troll = StandInWorld.Register(StandInWorld.Creature("Troll_Summoned", "$enemy_troll", typeof(Humanoid), typeof(MonsterAI)));
        // Health returns the Character, so the death effect is set in the same statement: one
        // effect, the vfx_troll_death prefab.
        Health(troll, 600f, Character.Faction.PlayerSpawned, Weapon("troll_attack", 2.5f, new HitData.DamageTypes { m_blunt = 60f })).m_deathEffects.m_effectPrefabs =
            [new EffectList.EffectData { m_prefab = StandInLoop.Prefab("vfx_troll_death") }];
        // Run speed 4; its club has a 2.5 m AI range and so a 3 m attack range.
        troll.GetComponent<Character>().m_runSpeed = 4f;
        Costly(Staff("StaffRedTroll", "staff_redtroll_spawn", Skills.SkillType.BloodMagic, troll));
        var roots = Weapon("tentaroot_attack", 6f, new HitData.DamageTypes { m_pierce = 20f });
        // Each tentaroot hit carries a new status effect object named Immobilized.
        roots.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect = new StatusEffect { name = "Immobilized" };
        var root = StandInWorld.Register(StandInWorld.Creature("staff_greenroots_tentaroot", "$enemy_tentaroot", typeof(Humanoid), typeof(MonsterAI)));
        // Chained assignment: both m_speed and m_runSpeed of the root are 0, and it fights with
        // the 6 m, 20-pierce roots weapon.
        Health(root, 100f, Character.Faction.Players, roots).m_speed = root.GetComponent<Character>().m_runSpeed = 0f;
        Costly(Staff("StaffGreenRoots", "staff_greenroots_spawn", Skills.SkillType.ElementalMagic, root));
        var shield = StandInLoop.Prefab("staff_shield_aoe");
        shield.AddComponent<ZNetView>();
        // The shield staff's projectile is an Aoe of radius 4 with a ZNetView, not a SpawnAbility.
        shield.AddComponent<Aoe>().m_radius = 4f;
        var staff = StandInWorld.Item("StaffShield");
        staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        // Built by hand rather than through Staff, so the shield staff gets no skill type and
        // calls no summon.
        staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = StandInWorld.Register(shield) };
        StandInWorld.Register(staff);

        var dummy = StandInWorld.Register(StandInWorld.Creature("piece_TrainingDummy", "$piece_trainingdummy", typeof(Character)));
        // The dummy has only a Character: 1000 health, the TrainingDummy faction and both speeds
        // at 0.
        Health(dummy, 1000f, Character.Faction.TrainingDummy).m_speed = dummy.GetComponent<Character>().m_runSpeed = 0f;
        // The Turret is added to the GameObject that Piece returns, after registration.
        Piece("piece_Charred_Balista").AddComponent<Turret>();
        // The calling horn's ingredients, and the workbench it is made at with the chopping block
        // that raises the workbench within 5 m of it a level.
        foreach (var name in new[] { "FineWood", "Bronze", "LeatherScraps" }) Stack(name);
        var workbench = Piece("piece_workbench").AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        // The extension points at the workbench component created on the line above.
        Piece("piece_workbench_ext1").AddComponent<StationExtension>().m_craftingStation = workbench;

        Scene();
    }

    /// <summary>The words of the creatures and of the game's own messages, in English and Spanish.</summary>
    private static readonly (string, string, string)[] Words =
    [
        ("enemy_wolf", "Wolf", "Lobo"), ("enemy_wolfcub", "Wolf cub", "Cachorro de lobo"), ("enemy_lox", "Lox", "Lox"),
        ("enemy_asksvin", "Asksvin", "Asksvin"), ("enemy_moose", "Moose", "Alce"), ("enemy_deer", "Deer", "Ciervo"),
        ("enemy_boar", "Boar", "Jabalí"), ("enemy_hen", "Hen", "Gallina"), ("enemy_greydwarf", "Greydwarf", "Enano gris"),
        ("enemy_skeleton", "Skeleton", "Esqueleto"), ("enemy_wolf_spirit", "Wolf spirit", "Espíritu de lobo"),
        ("enemy_boar_spirit", "Boar spirit", "Espíritu de jabalí"), ("enemy_moose_spirit", "Moose spirit", "Espíritu de alce"),
        ("enemy_troll", "Troll", "Trol"), ("enemy_tentaroot", "Tentaroot", "Raíz tentáculo"), ("piece_trainingdummy", "Training dummy", "Muñeco de práctica"),
        ("hud_tamefollow", "follows you", "te sigue"), ("hud_tamestay", "stays", "se queda"), ("hud_tamedone", "is tamed", "está domado"),
        ("hud_tamelove", "loves you", "te quiere"), ("hud_saddle_ready", "is saddled", "está ensillado"),
        ("hud_saddle_already", "already has a saddle", "ya tiene silla"), ("msg_cantopen", "You can't open this", "No puedes abrir esto"), ("piece_container_open", "Open", "Abrir"),
        ("hud_tame", "Tame", "Domado"), ("hud_wild", "Wild", "Salvaje"), ("hud_tameness", "Taming", "Domando"),
        ("hud_tamehungry", "Hungry", "Hambriento"), ("hud_tamehappy", "Happy", "Contento"), ("hud_pet", "Pet", "Acariciar"),
        ("hud_rename", "Rename", "Renombrar"), ("hud_eitrrequired", "Not enough eitr", "No hay suficiente eitr"),
        ("hud_ride", "Ride", "Montar"), ("hud_saddle_remove", "Remove saddle", "Quitar silla"), ("hud_ready", "Ready", "Listo"),
        ("msg_inuse", "In use", "En uso"), ("msg_missingrequirement", "Missing requirement", "Falta un requisito"),
        ("msg_added", "Added", "Añadido"), ("inventory_pickup", "Pick up", "Recoger"), ("item_saddlelox", "Lox saddle", "Silla de lox"),
        ("item_saddleasksvin", "Asksvin saddle", "Silla de asksvin"), ("item_saddlemoose", "Moose saddle", "Silla de alce"),
        ("item_staffskeleton", "Dead raiser", "Resucitador"), ("item_staffspiritcaller", "Spirit caller", "Llamador de espíritus"),
        ("item_staffredtroll", "Troll staff", "Báculo de trol"), ("item_staffgreenroots", "Staff of the wild", "Báculo salvaje"),
        ("item_staffshield", "Staff of protection", "Báculo de protección"), ("item_tankardanniversary", "Anniversary tankard", "Jarra de aniversario"),
        ("item_wolfmeat", "Wolf meat", "Carne de lobo"), ("item_rawmeat", "Boar meat", "Carne de jabalí"),
        ("item_finewood", "Fine wood", "Madera fina"), ("item_bronze", "Bronze", "Bronce"), ("item_leatherscraps", "Leather scraps", "Retales de cuero"),
    ];

    /// <summary>
    /// Each key is added once for English and once for Spanish.
    /// </summary>
    private static void Word(string key, string english, string spanish)
    {
        Localization.instance.AddWord("English", key, english);
        Localization.instance.AddWord("Spanish", key, spanish);
    }

    /// <summary>
    /// The display token is $enemy_ plus the lowercased name: Lox gives $enemy_lox, Asksvin gives
    /// $enemy_asksvin.
    /// </summary>
    private static GameObject Register(string name, params Type[] parts) =>
        StandInWorld.Register(StandInWorld.Creature(name, "$enemy_" + name.ToLowerInvariant(), parts));

    /// <summary>The creature's base health and faction, and the weapon it fights with.</summary>
    private static Character Health(GameObject prefab, float health, Character.Faction faction, GameObject weapon = null)
    {
        var body = prefab.GetComponent<Character>();
        body.m_health = health;
        body.m_faction = faction;
        // When a weapon is given, the body must be a Humanoid or the cast throws
        // InvalidCastException; the weapon replaces m_defaultItems as a one-element array.
        if (weapon) ((Humanoid)body).m_defaultItems = [weapon];
        return body;
    }

    private static void Animal(string name, float health, params Type[] parts) =>
        Health(Register(name, [typeof(Character), .. parts]), health, Character.Faction.AnimalsVeg);

    /// <summary>A tameable mount: a body with eyes, a saddle child with its seat, and the saddle item it takes.</summary>
    private static void Mount(string name, float health)
    {
        var saddleItem = StandInWorld.Register(StandInWorld.Item("Saddle" + name));
        var mount = Register(name, typeof(Humanoid), typeof(MonsterAI), typeof(Tameable));
        Health(mount, health, Character.Faction.AnimalsVeg);
        // Eyes 1.6 m up and 0.4 m forward of the mount's root.
        Child(mount, "EyePos", new Vector3(0, 1.6f, 0.4f));
        var saddle = Child(mount, "Saddle", new Vector3(0, 1f, 0));
        saddle.layer = mount.layer;
        saddle.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.8f, 1.4f);
        var sadle = saddle.AddComponent<Sadle>();
        // The seat is 0.4 m above the saddle, which is 1 m above the root: 1.4 m in all, the same
        // height the detach offset below subtracts.
        sadle.m_attachPoint = Child(saddle, "attach", new Vector3(0, 0.4f, 0)).transform;
        // Getting off puts the rider back on the ground, 3 m behind the mount.
        sadle.m_detachOffset = new Vector3(0, -1.4f, -3f);
        // View and hear range both become 20 m through one chained assignment.
        mount.GetComponent<MonsterAI>().m_viewRange = mount.GetComponent<MonsterAI>().m_hearRange = 20f;
        var tameable = mount.GetComponent<Tameable>();
        tameable.m_saddle = sadle;
        // The Tameable is tied to the saddle component and to the ItemDrop of the SaddleLox,
        // SaddleAsksvin or SaddleMoose item.
        tameable.m_saddleItem = saddleItem.GetComponent<ItemDrop>();
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        // The child is parented first without keeping its world position, then given a local
        // position, so offsets are relative to the parent.
        child.transform.localPosition = position;
        return child;
    }

    /// <summary>A food item that lies on the ground.</summary>
    private static ItemDrop Food(string name)
    {
        var food = Stack(name);
        // Stack has already given the food a stack size of 50 before it is marked Consumable.
        food.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        return food;
    }

    /// <summary>An item that stacks up to 50.</summary>
    private static ItemDrop Stack(string name)
    {
        var item = StandInWorld.Register(StandInWorld.Item(name)).GetComponent<ItemDrop>();
        item.m_itemData.m_shared.m_maxStackSize = 50;
        return item;
    }

    private static GameObject Weapon(string name, float range, HitData.DamageTypes damage)
    {
        var weapon = StandInWorld.Item(name);
        var shared = weapon.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        // The AI range is the given one, and the attack reaches 0.5 m further with a 120° angle: a
        // range of 2 gives 2.5.
        shared.m_aiAttackRange = range;
        shared.m_damages = damage;
        shared.m_attack = new Attack { m_attackRange = range + 0.5f, m_attackAngle = 120f };
        return StandInWorld.Register(weapon);
    }

    /// <summary>A summon that starts tamed and commandable, and levels its owner's blood magic.</summary>
    private static GameObject Summon(string name, string displayName, float health)
    {
        // Created first and registered last, after health and taming are set; the faction is
        // Players.
        var prefab = StandInWorld.Creature(name, displayName, typeof(Humanoid), typeof(MonsterAI), typeof(Tameable));
        Health(prefab, health, Character.Faction.Players);
        var tame = prefab.GetComponent<Tameable>();
        tame.m_startsTamed = true;
        tame.m_commandable = true;
        // Every summon levels BloodMagic for its owner, whatever skill the calling staff uses.
        tame.m_levelUpOwnerSkill = Skills.SkillType.BloodMagic;
        return StandInWorld.Register(prefab);
    }

    /// <summary>A staff whose attack launches the spawn ability that calls the summon.</summary>
    private static ItemDrop.ItemData.SharedData Staff(string name, string ability, Skills.SkillType skill, params GameObject[] summons)
    {
        var spawn = StandInLoop.Prefab(ability);
        spawn.AddComponent<ZNetView>();
        var spawner = spawn.AddComponent<SpawnAbility>();
        // All given summons become spawn options; each staff here passes one.
        spawner.m_spawnPrefab = summons;
        spawner.m_spawnDelay = 0f;
        // The maximum instance count follows the weapon level, with no spawn delay, and
        // m_copySkill is the staff's skill with a 0.02 random factor.
        spawner.m_setMaxInstancesFromWeaponLevel = true;
        spawner.m_copySkill = skill;
        spawner.m_copySkillToRandomFactor = 0.02f;
        // The spawn ability is registered before the staff whose projectile points at it.
        StandInWorld.Register(spawn);
        var staff = StandInWorld.Item(name);
        var shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        shared.m_skillType = skill;
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = spawn };
        StandInWorld.Register(staff);
        // Returns the staff's shared data so Costly can change its attack afterwards.
        return shared;
    }

    /// <summary>A staff that calls one creature near the caster, at a cost of eitr and health.</summary>
    private static void Costly(ItemDrop.ItemData.SharedData staff)
    {
        // Each cast costs 100 eitr and 50 percent health, and the spawn ability gets a maximum of
        // 1 spawned and a 1 m spawn radius.
        staff.m_attack.m_attackEitr = 100f;
        staff.m_attack.m_attackHealthPercentage = 50f;
        var spawner = staff.m_attack.m_attackProjectile.GetComponent<SpawnAbility>();
        spawner.m_maxSpawned = 1;
        spawner.m_spawnRadius = 1f;
    }

    private static GameObject Piece(string name)
    {
        var piece = StandInLoop.Prefab(name);
        // Pieces go on the piece layer with a 2 m cube collider, a ZNetView and a Piece component.
        piece.layer = LayerMask.NameToLayer("piece");
        piece.AddComponent<ZNetView>();
        piece.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
        piece.AddComponent<Piece>();
        return StandInWorld.Register(piece);
    }

    /// <summary>The player's body: a humanoid skeleton under an animator.</summary>
    private static void Body(GameObject player)
    {
        var visual = Child(player, "Visual", Vector3.zero);
        // Every HumanBodyBones name except the LastBone count marker becomes an empty child of
        // Visual, at its origin.
        var bones = Enum.GetNames(typeof(HumanBodyBones)).Where(bone => bone != "LastBone").ToArray();
        foreach (var bone in bones) Child(visual, bone, Vector3.zero);
        var animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "player" };
        // Each bone is mapped to the human bone of the same name to build the avatar.
        animator.avatar = AvatarBuilder.BuildHumanAvatar(visual, new HumanDescription { human = bones.Select(bone => new HumanBone { boneName = bone, humanName = bone }).ToArray() });
    }

    /// <summary>The camera that follows the player's view, the HUD with its guardian power panel, the
    /// enemy bar template and the hotbar.</summary>
    private static void Scene()
    {
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        var hud = new GameObject("hud", typeof(RectTransform)).AddComponent<Hud>();
        hud.m_rootObject = Node("root", hud.transform);
        // Guardian power panel: a root with an Image icon and TextMeshPro name and cooldown texts.
        hud.m_gpRoot = Node("GuardianPower", hud.transform).GetComponent<RectTransform>();
        hud.m_gpIcon = Node("Icon", hud.m_gpRoot, typeof(Image)).GetComponent<Image>();
        hud.m_gpName = Node("Name", hud.m_gpRoot, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        hud.m_gpCooldown = Node("TimeText", hud.m_gpRoot, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        var enemyHud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
        // Enemy bar template with a name text and fast and slow health bars, deactivated once
        // built.
        var bar = enemyHud.m_baseHud = Node("Hud", enemyHud.transform);
        Node("Name", bar.transform, typeof(TextMeshProUGUI));
        var health = Node("Health", bar.transform);
        Node("health_fast_friendly", health.transform, typeof(GuiBar));
        Node("health_slow", health.transform, typeof(GuiBar));
        bar.SetActive(false);
        new GameObject("HotKeyBar").AddComponent<HotkeyBar>();
    }

    private static GameObject Node(string name, Transform parent, params Type[] parts)
    {
        // RectTransform is always the first component, ahead of the given ones.
        var node = new GameObject(name, [typeof(RectTransform), .. parts]);
        node.transform.SetParent(parent, false);
        return node;
    }
}
