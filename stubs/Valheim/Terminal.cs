// Stand-in for Valheim's console: the command table, the parsing of a typed line into a command and
// its arguments, tab options, and the game's spawn command.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new();

    public sealed partial class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(' '); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public int TryParameterInt(int index, int defaultValue = 1)
            => index < Args.Length && int.TryParse(Args[index], out var value) ? value : defaultValue;
    }

    public sealed partial class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        readonly ConsoleEvent action;
        readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            this.action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);

        /// <summary>The options offered on Tab; null when the command offers none.</summary>
        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();
    }

    void Awake() => InitTerminal();

    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("spawn", "[amount] [level] - spawn something near you", Spawn, () => ZNetScene.instance?.GetPrefabNames());
    }

    static void Spawn(ConsoleEventArgs args)
    {
        if (args.Length <= 1 || ZNetScene.instance == null) return;
        var name = args[1];
        int count = args.TryParameterInt(2, 1), level = args.TryParameterInt(3, 1);
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (!prefab) { args.Context.AddString("Missing object " + name); return; }
        var player = Player.m_localPlayer;
        if (player == null) return;
        for (int i = 0; i < count; i++)
        {
            var position = player.transform.position + player.transform.forward * 2f + Vector3.up
                + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0f, UnityEngine.Random.Range(-0.5f, 0.5f)) * count;
            var spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            if (level > 1 && spawned.TryGetComponent(out Character character)) character.SetLevel(level);
        }
        args.Context.AddString("Spawning object " + name);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs the typed line: its first word names the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // This stub ignores skipAllowedCheck and runs any registered command it finds, spawn
        // included; in Valheim, spawn is a cheat command, and TryRunCommand refuses such commands
        // while cheats are off unless that flag is set.
        var word = text.Split(' ')[0];
        if (commands.TryGetValue(word.ToLowerInvariant(), out var command)) command.RunAction(new ConsoleEventArgs(text, this));
        else if (!silentFail) AddString("'" + word + "' is not a recognized command. Type 'help' to see a list of valid commands.");
    }
}
