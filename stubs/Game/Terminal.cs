// Stand-in for Valheim's Terminal: the console command registry and a console that runs typed lines (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { Context = context; Args = line.Split(' '); }
        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        readonly ConsoleEvent m_action;
        // A new command registers itself under its name, replacing any command of that name.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; m_action = action; IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    public static void InitTerminal()
    {
        // Only help is registered here, while the game registers its full command set.
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args => { foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description); });
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text, bool silentFail = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        // IsCheat is never checked here, unlike the game, which refuses cheat commands while
        // cheats are off.
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command " + args.Args[0]);
    }
}
