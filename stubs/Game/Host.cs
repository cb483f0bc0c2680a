// The host program: stands in for the game's executable with BepInEx. Boots the Unity stand-in's frame loop, runs the
// chainloader on <root>/BepInEx/plugins, starts the world and reads console commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static partial class Host
{
    public static bool Server, Dedicated;
    public static string ConnectAddress = "";
    public static int Port = 2456;
    public static string PlayerName = "Player";
    public static string PlayerId = "";
    public static string Root = "";
    public static int Seed = 12345;

    /// <summary>Host commands (the player's input and the screen), by their first word.</summary>
    public static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();

    private static readonly BlockingCollection<string> _input = new BlockingCollection<string>();
    private static float _waitUntil;
    private static bool _quit;

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        ParseArgs(args);
        Start();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null) _input.Add(line);
            _input.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        while (!_quit && !Application.QuitRequested)
        {
            Engine.Frame();
            if (Time.time >= _waitUntil)
            {
                if (_input.TryTake(out var line)) Run(line);
                else if (_input.IsCompleted) _quit = true;
            }
            Thread.Sleep(20);
        }
        Shutdown();
        return 0;
    }

    public static void ParseArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : "";
            switch (args[i])
            {
                case "--server": Server = true; break;
                case "--dedicated": Server = Dedicated = true; break;
                case "--connect": ConnectAddress = Next(); break;
                case "--port": Port = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--name": PlayerName = Next(); break;
                case "--id": PlayerId = Next(); break;
                case "--root": Root = Next(); break;
                case "--seed": Seed = int.Parse(Next(), CultureInfo.InvariantCulture); break;
            }
        }
        if (!Server && ConnectAddress.Length == 0) Server = true;
        if (Root.Length == 0) Root = Path.Combine(Directory.GetCurrentDirectory(), "run", Dedicated ? "dedicated" : Server ? "server" : PlayerName);
        Root = Path.GetFullPath(Root);
        if (PlayerId.Length == 0) PlayerId = "Steam_" + (76561190000000000L + (uint)PlayerName.GetStableHashCode() % 1000000);
    }

    /// <summary>Copies the plug-ins built beside the host into a new root's plug-in folder, and refreshes the copies
    /// an older root still has; a plug-in folder deleted there stays out.</summary>
    private static void InstallPlugins()
    {
        string target = Path.Combine(Root, "BepInEx", "plugins");
        string source = Path.Combine(AppContext.BaseDirectory, "plugins");
        if (!Directory.Exists(source)) return;
        bool fresh = !Directory.Exists(target);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(target, Path.GetRelativePath(source, file));
            if (!fresh && (!Directory.Exists(Path.GetDirectoryName(dest)) || File.GetLastWriteTimeUtc(dest) >= File.GetLastWriteTimeUtc(file))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(file, dest, true);
        }
    }

    /// <summary>Boots the game: plug-ins first (as BepInEx does before the game's scene), then the game's objects.</summary>
    public static void Start()
    {
        StartPlugins();
        StartGame();
    }

    public static void StartPlugins()
    {
        Application.isBatchMode = Dedicated;
        Directory.CreateDirectory(Root);
        InstallPlugins();
        Paths.SetRoot(Root);
        Chainloader.Start();
    }

    private static GameObject _main;

    /// <summary>The game's scene: its objects wake in this order, then the network starts the world.</summary>
    public static void StartGame()
    {
        _main = new GameObject("_GameMain");
        BootUI(_main);
        BootPlayer(_main);
        BootWorld(_main);
        BootNet(_main);
        Engine.Frame();
    }

    /// <summary>Ends the world (ZNet.Shutdown) and destroys the game's objects; the plug-ins stay loaded.</summary>
    public static void StopGame()
    {
        ShutdownNet();
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null && g.GetComponent<BaseUnityPlugin>() == null))
            UnityEngine.Object.DestroyImmediate(go);
        Commands.Clear();
    }

    static partial void BootUI(GameObject main);
    static partial void BootPlayer(GameObject main);
    static partial void BootWorld(GameObject main);
    static partial void BootNet(GameObject main);

    /// <summary>Runs one input line: a host command, `wait`, `quit`, or else a console command.</summary>
    public static void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        System.Console.WriteLine("> " + line);
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts[0].ToLowerInvariant();
        try
        {
            if (cmd == "quit") _quit = true;
            else if (cmd == "wait") _waitUntil = Time.time + float.Parse(parts.ElementAtOrDefault(1) ?? "1", CultureInfo.InvariantCulture);
            else if (Commands.TryGetValue(cmd, out var action)) action(parts.Skip(1).ToArray());
            else RunConsole(line);
        }
        catch (Exception e)
        {
            System.Console.WriteLine("error: " + e.Message);
        }
    }

    static partial void RunConsoleCommand(string line, ref bool handled);

    private static void RunConsole(string line)
    {
        bool handled = false;
        RunConsoleCommand(line, ref handled);
        if (!handled) System.Console.WriteLine("unknown command: " + line);
    }

    /// <summary>The game shutting down: the network first (ZNet.Shutdown), then every object, so plug-ins save.</summary>
    public static void Shutdown()
    {
        ShutdownNet();
        Engine.Quit();
    }

    static partial void ShutdownNet();

    /// <summary>Called by the network side when the world is up on a host or a joined client (not on a dedicated
    /// server): the player area spawns the local player there.</summary>
    public static void SpawnLocalPlayer() => SpawnPlayer();
    static partial void SpawnPlayer();

    /// <summary>Called just before ZNetScene wakes: each area adds the prefabs the jobs need (items, trees, rocks, pickables, a
    /// creature, pieces, Vendor_BlackForest, the player).</summary>
    public static void CollectPrefabs(List<GameObject> prefabs)
    {
        AddPlayerPrefabs(prefabs);
        AddWorldPrefabs(prefabs);
    }
    static partial void AddPlayerPrefabs(List<GameObject> prefabs);
    static partial void AddWorldPrefabs(List<GameObject> prefabs);

    /// <summary>Runs frames for the given seconds (tests and `wait`).</summary>
    public static void RunFrames(float seconds)
    {
        float until = Time.realtimeSinceStartup + seconds;
        do
        {
            Engine.Frame();
            Thread.Sleep(10);
        } while (Time.realtimeSinceStartup < until);
    }
}
