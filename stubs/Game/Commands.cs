// Stand-in for the game's cheat console commands a player uses here: spawn, tame, setkey, raiseskill and goto, valid after devcommands (plain, for building and running the plug-in here).
using System.Globalization;
using UnityEngine;

public partial class Terminal
{
    private static bool AddGameCommands()
    {
        // spawn, tame, setkey, raiseskill and goto are all registered with isCheat: true, so they
        // only run after devcommands.
        new ConsoleCommand("spawn", "[prefab] [amount] [level] - spawns in front of you", Spawn, isCheat: true);
        new ConsoleCommand("tame", "tames all creatures nearby", args =>
        {
            foreach (Character creature in Character.GetAllCharacters().ToArray())
                if (creature.TryGetComponent(out Tameable tameable) && Vector3.Distance(creature.transform.position, Player.m_localPlayer.transform.position) < 20f) tameable.Tame();
        }, isCheat: true);
        new ConsoleCommand("setkey", "[name] - sets a global key", args =>
        {
            if (args.Length < 2) return;
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, isCheat: true);
        new ConsoleCommand("raiseskill", "[skill] [amount] - raises a skill", args =>
        {
            if (args.Length < 3 || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)) return;
            Player.m_localPlayer.GetSkills().CheatRaiseSkill(args[1], amount);
            args.Context.AddString("Raised " + args[1] + " to " + Player.m_localPlayer.GetSkills().GetSkillLevel(System.Enum.TryParse(args[1], true, out Skills.SkillType skill) ? skill : Skills.SkillType.None));
        }, isCheat: true);
        new ConsoleCommand("goto", "[x,z] - teleports you there", args =>
        {
            if (args.Length < 3 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return;
            Player.m_localPlayer.TeleportTo(new Vector3(x, 0f, z), Player.m_localPlayer.transform.rotation, true);
        }, isCheat: true);
        return true;
    }

    /// <summary>Spawns the prefab 2 m in front of the local player (an item at hand height, as one stack of
    /// the amount), at the level given.</summary>
    private static void Spawn(ConsoleEventArgs args)
    {
        GameObject prefab = args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (!prefab)
        {
            args.Context.AddString("Missing object " + (args.Length > 1 ? args[1] : ""));
            return;
        }
        int amount = args.Length > 2 && int.TryParse(args[2], out int a) ? a : 1;
        int level = args.Length > 3 && int.TryParse(args[3], out int l) ? l : 1;
        Transform player = Player.m_localPlayer.transform;
        ItemDrop item = prefab.GetComponent<ItemDrop>();
        for (int i = 0; i < (item ? 1 : amount); i++)
        {
            Vector3 at = player.position + player.forward * 2f + (item ? Vector3.up : Vector3.zero) + player.right * i;
            GameObject spawned = Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.forward));
            if (item) spawned.GetComponent<ItemDrop>().m_itemData.m_stack = Mathf.Min(amount, item.m_itemData.m_shared.m_maxStackSize);
            if (level > 1 && spawned.TryGetComponent(out Character character)) character.SetLevel(level);
        }
        args.Context.AddString("Spawning object " + args[1]);
    }
}
