// Stand-in for the game's console and chat: registered console commands, a typed line runs its command, output lines (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>Every registered command by its lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Cheat commands run only while this is on; the "devcommands" command toggles it.</summary>
    public static bool m_cheat;
    private static readonly ConsoleCommand devcommands = new ConsoleCommand("devcommands", "Toggles cheats",
        args => { m_cheat = !m_cheat; args.Context.AddString("Dev commands: " + m_cheat); });
    private static readonly bool gameCommands = AddGameCommands();
    private static readonly ConsoleCommand craft = new ConsoleCommand("craft", "[item] crafts the item at the station in reach", Craft);

    /// <summary>The lines this terminal printed.</summary>
    public List<string> m_chatBuffer = new List<string>();
    /// <summary>The window; the terminal is visible while it is active.</summary>
    public GameObject m_chatWindow;

    public bool IsCheatsEnabled() => m_cheat;

    /// <summary>Prints a line: kept in m_chatBuffer and logged.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Debug.Log("[" + GetType().Name + "] " + text);
    }

    /// <summary>Runs the command the line names, with the line's words as arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + words[0]);
            return;
        }
        if (!skipAllowedCheck && !command.IsValid(this))
        {
            if (!silentFail) AddString("'" + text + "' is not valid in the current context.");
            return;
        }
        command.RunAction(new ConsoleEventArgs(text, this));
    }

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        private readonly ConsoleEvent action;

        /// <summary>Registers the command under its name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context) =>
            (!IsCheat || context.IsCheatsEnabled()) && (!OnlyServer || (ZNet.instance && ZNet.instance.IsServer()));

        public void RunAction(ConsoleEventArgs args) => action(args);
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_chatWindow && instance.m_chatWindow.activeInHierarchy;
}

public partial class Chat : Terminal
{
    public static Chat instance;
    /// <summary>Whether the input field has the keyboard.</summary>
    public bool m_inputFocused;

    private void Awake() => instance = this;

    public bool IsChatDialogWindowVisible() => m_chatWindow && m_chatWindow.activeInHierarchy;
    public bool HasFocus() => IsChatDialogWindowVisible() && m_inputFocused;
}
