// Stand-in for the game's console, chat (both terminals with a command registry) and localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string FullLine;
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    /// <summary>A console command: made, it registers itself under its name.</summary>
    public class ConsoleCommand
    {
        public string Command, Description;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => Action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    private static bool s_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();
    public GameObject m_chatWindow;
    public TMPro.TMP_Text m_output;

    protected virtual void Awake()
    {
        m_chatWindow = UIParts.Rect(GetType().Name + "Window", transform, true).gameObject;
        m_output = UIParts.Text("Output", m_chatWindow.transform, "");
        m_chatWindow.SetActive(false);
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
        InitTerminal();
    }

    /// <summary>Registers the built-in commands, once per game run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the console commands", args =>
        {
            foreach (var c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    /// <summary>Runs a typed line: its first word names the command. False when there is no such command.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0], out var command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    /// <summary>A line of output: kept in the buffer and echoed to standard output.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer.Skip(Math.Max(0, m_chatBuffer.Count - 10)));
        System.Console.WriteLine((this is Chat ? "[Chat] " : "") + UIParts.Plain(text));
    }

    /// <summary>A line said by a user: their name (as the chat learned it), then the text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = s_userNames.TryGetValue(user.ToString(), out var n) ? n : user.ToString();
        AddString((timestamp ? DateTime.Now.ToString("HH:mm ") : "") + "<color=orange>" + name + "</color>: " + text);
    }

    protected static readonly Dictionary<string, string> s_userNames = new Dictionary<string, string>();

    public void Print(string text) => AddString(text);
}

public partial class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.activeSelf;

    /// <summary>F5 opens and closes the console window, as in the game.</summary>
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) m_chatWindow.SetActive(!m_chatWindow.activeSelf);
    }
}

public partial class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    /// <summary>A chat line arriving from a player (or said by the local one).</summary>
    public void OnNewChatMessage(string senderName, PlatformUserID user, Talker.Type type, string text)
    {
        s_userNames[user.ToString()] = senderName;
        AddString(user, text, type, false);
    }
}

/// <summary>Translations by word: `$word` in a text is replaced by its translation, `$1`.. by arguments. The words
/// live in m_words (filled by AddWord, Localization.BepInExHelper.cs); the game's own words the plug-in uses are here.</summary>
public partial class Localization
{
    private static readonly Regex _word = new Regex(@"\$([A-Za-z0-9_]+)");

    public Localization()
    {
        foreach (var (k, v) in new[]
        {
            ("KEY_Use", "E"), ("piece_use", "Use"), ("piece_toofar", "Too far"), ("msg_nobuildzone", "You can't build here"),
            ("biome_meadows", "Meadows"), ("biome_swamp", "Swamp"), ("biome_mountain", "Mountain"), ("biome_blackforest", "Black Forest"),
            ("biome_plains", "Plains"), ("biome_ashlands", "Ashlands"), ("biome_deepnorth", "Deep North"), ("biome_ocean", "Ocean"),
            ("biome_mistlands", "Mistlands"),
        }) AddWord(k, v);
    }

    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : _word.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = words.Length; i >= 1; i--) text = text.Replace("$" + i, words[i - 1]);
        return text;
    }
}
