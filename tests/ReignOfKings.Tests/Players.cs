// Harness for jobs that need several players: the built host program (stubs/Game output, Game.dll) as separate
// processes on loopback, driven through standard input and read from standard output with bounded waits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ReignOfKings.Tests;

internal sealed class Players : IDisposable
{
    private static readonly string GameDll = FindGame();
    private readonly List<PlayerProcess> _all = new();
    private readonly int _port;
    private readonly string _ini, _guilds;

    /// <summary>A session on <paramref name="port"/>; every player's root gets the settings <paramref name="ini"/>
    /// ("[Section]\nKey = value" lines) and the guild file lines <paramref name="guilds"/>.</summary>
    internal Players(int port, string ini, string guilds = "") { _port = port; _ini = ini; _guilds = guilds; }

    /// <summary>The listen server with its player (admin in its own process).</summary>
    internal PlayerProcess Host(string name, string id) => Start(name, "--server", "--port", _port.ToString(), "--name", name, "--id", id);

    /// <summary>A client joined to the server; returns once its player is in the world.</summary>
    internal PlayerProcess Join(string name, string id)
    {
        var p = Start(name, "--connect", "127.0.0.1:" + _port, "--name", name, "--id", id);
        var until = DateTime.UtcNow.AddSeconds(40);
        while (!p.Run("pos").Contains("pos "))
            if (DateTime.UtcNow > until) throw new TimeoutException(name + " did not join:\n" + p.All);
            else Thread.Sleep(300);
        return p;
    }

    private PlayerProcess Start(string name, params string[] args)
    {
        string root = Path.Combine(Path.GetTempPath(), $"rok-players-{Environment.ProcessId}-{_port}-{name}");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        string config = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config")).FullName;
        File.WriteAllText(Path.Combine(config, "caldebex.ReignOfKings.cfg"), _ini);
        File.WriteAllText(Path.Combine(config, "guilds.txt"), _guilds);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(GameDll);
        foreach (var a in args) info.ArgumentList.Add(a);
        info.ArgumentList.Add("--root");
        info.ArgumentList.Add(root);
        var p = new PlayerProcess(Process.Start(info), root);
        _all.Add(p);
        p.WaitFor("Chainloader startup complete", 40);
        return p;
    }

    public void Dispose()
    {
        foreach (var p in _all) p.Quit();
        foreach (var p in _all) p.Stop();
    }

    /// <summary>Game.dll of the stubs/Game build (artifacts or in-tree layout), which has the plug-ins beside it.</summary>
    private static string FindGame()
    {
        string dir = AppContext.BaseDirectory.TrimEnd('/', '\\');
        string leaf = Path.GetFileName(dir), parent = Path.GetFileName(Path.GetDirectoryName(dir));
        for (var a = new DirectoryInfo(dir); a != null; a = a.Parent)
            foreach (var dll in new[] { Path.Combine(a.FullName, "bin", "Game", leaf, "Game.dll"), Path.Combine(a.FullName, "stubs", "Game", "bin", parent, leaf, "Game.dll") })
                if (File.Exists(dll) && Directory.Exists(Path.Combine(Path.GetDirectoryName(dll), "plugins"))) return dll;
        throw new FileNotFoundException("Game.dll of stubs/Game with its plugins folder");
    }
}

/// <summary>One host program process: its output is collected by a reader thread.</summary>
internal sealed class PlayerProcess
{
    private readonly Process _process;
    private readonly StringBuilder _out = new();
    private int _from, _mark;
    internal readonly string Root;

    internal PlayerProcess(Process process, string root)
    {
        _process = process;
        Root = root;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal string All { get { lock (_out) return _out.ToString(); } }

    /// <summary>Runs the lines, returns their output once all are done (a marker line answered).</summary>
    internal string Run(params string[] lines)
    {
        string mark = "nothing named __mark" + ++_mark + Environment.NewLine;
        int from = All.Length;
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        _process.StandardInput.WriteLine("find __mark" + _mark);
        var until = DateTime.UtcNow.AddSeconds(30 + lines.Length * 5);
        while (All.IndexOf(mark, from, StringComparison.Ordinal) < 0)
            if (DateTime.UtcNow > until || _process.HasExited) throw new TimeoutException($"no \"{mark}\" in:\n{All.Substring(from)}");
            else Thread.Sleep(50);
        return All.Substring(from);
    }

    /// <summary>Waits until the output after the text last waited for holds <paramref name="text"/>; returns it up
    /// to there.</summary>
    internal string WaitFor(string text, float seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            string all = All;
            int at = all.IndexOf(text, _from, StringComparison.Ordinal);
            if (at >= 0)
            {
                string got = all.Substring(_from, at + text.Length - _from);
                _from = at + text.Length;
                return got;
            }
            if (DateTime.UtcNow > until || _process.HasExited) throw new TimeoutException($"no \"{text}\" in:\n{all.Substring(_from)}");
            Thread.Sleep(100);
        }
    }

    /// <summary>Walks to the object so named as this process sees it, once it is there (a few metres off with
    /// <paramref name="dx"/>).</summary>
    internal string GoTo(string name, float dx = 0f)
    {
        Match m;
        for (int i = 0; !(m = Regex.Match(Run("find " + name), Regex.Escape(name) + @" (-?[\d.]+) -?[\d.]+ (-?[\d.]+)")).Success; i++)
            if (i == 20) throw new InvalidOperationException("nothing named " + name + " in sight");
            else Thread.Sleep(500);
        float x = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + dx;
        return Run(FormattableString.Invariant($"goto {x} {m.Groups[2].Value}"));
    }

    internal void Quit() { try { if (!_process.HasExited) _process.StandardInput.WriteLine("quit"); } catch (IOException) { } }

    internal void Stop()
    {
        if (!_process.WaitForExit(5000)) _process.Kill(true);
        _process.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
