// Job 31 (Discord webhooks, posted to a listener on 127.0.0.1) and job 32 (messages and the role log line).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using Xunit;

namespace ReignOfKings.Tests;

/// <summary>
/// Checks that royal events reach Discord webhooks, that notices appear on screen and console, and
/// that the role log line is coloured. Listener is a local HttpListener on a fixed port. It records
/// every request on a background thread and can answer 503 to force a resend. Links writes
/// webhooks.cfg into the plugin's data folder before the commands that should post. Tests start a
/// fresh world, run console commands through TestWorld, and poll with Until because posts land on
/// the listener's thread. The colour test swaps Console.Out and restores it in finally.
/// </summary>
public class ServerTests
{
    /// <summary>A webhook endpoint on 127.0.0.1 that answers 503 to its first <paramref name="failures"/> posts.</summary>
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        /// <summary>
        /// Each entry is the request's path and query, a space, then the body, so tests match posts
        /// by prefix. A concurrent queue is used because Serve fills it while the test thread reads
        /// it.
        /// </summary>
        internal readonly ConcurrentQueue<string> Posts = new ConcurrentQueue<string>();
        /// <summary>
        /// Shared countdown of 503 answers still to give; it goes negative once they are used up.
        /// </summary>
        internal int Failures;
        internal const string Url = "http://127.0.0.1:24550/";

        internal Listener(int failures)
        {
            Failures = failures;
            _http.Prefixes.Add(Url);
            _http.Start();
            // GetContext blocks this thread, and IsBackground keeps it from holding the test
            // process open.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, and returning ends the
                // thread.
                try { context = _http.GetContext(); } catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Posts.Enqueue(context.Request.Url.PathAndQuery + " " + body);
                // Decrement returns the new value. With failures 1, the first post takes it to 0
                // and gets 503, and the resend takes it to -1 and gets 200. With failures 0, every
                // post gets 200.
                context.Response.StatusCode = Interlocked.Decrement(ref Failures) >= 0 ? 503 : 200;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing stops listening, which makes the blocked GetContext in Serve throw and ends its
        /// loop.
        /// </summary>
        public void Dispose() => _http.Close();
    }

    /// <summary>
    /// Overwrites the whole file on each call, so a link left out becomes empty; decrees defaults
    /// to empty.
    /// </summary>
    private static void Links(string reign, string decrees = "")
    {
        string dir = Path.Combine(TestWorld.DataFolder, "DiscordWebhooks");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "webhooks.cfg"), "[Webhook Links]\nReign Webhook Link = " + reign + "\nDecrees Webhook Link = " + decrees + "\n");
    }

    [Fact]
    public void CoronationIsPostedToTheReignLinkAndRetried()
    {
        using var listener = new Listener(1);
        TestWorld.Fresh(("16.01 - Enabled", true));
        Links(Listener.Url + "reign", Listener.Url + "decrees?wait=false&x=1");
        // The expected paths show the query the plugin must send. wait=true is added to the reign
        // link, and the decrees link loses its wait=false, keeping x=1 and one wait=true.
        const string crowned = "/reign?wait=true {\"username\":\"Reign of Kings - Reign\",\"content\":\"**Alice** is the new king!\"";
        const string decreed = "/decrees?x=1&wait=true {\"username\":\"Reign of Kings - Decrees\",\"content\":\"King **Alice** decreed **";
        // True when at least the given number of posts start with the prefix.
        bool Posted(string start, int times) => listener.Posts.Count(p => p.StartsWith(start)) >= times;
        // The first post is answered 503 and sent again.
        TestWorld.Run("rokkingset Alice");
        // Two matching posts are needed: the one answered 503 and its resend.
        Assert.True(TestWorld.Until(() => Posted(crowned, 2), 40f));
        // A decree goes to the Decrees link, with one wait=true.
        TestWorld.Run("rokvaultedit add Coins 1000");
        // Starts the first Peace option directly on the server for the current king, after coins
        // have been put in the vault.
        DecreeServer.Timed(new KingRequester { Id = KingData.Current.KingId, Name = "Alice" }, 0, DecreeRules.Peace.Options[0].Id);
        Assert.True(TestWorld.Until(() => Posted(decreed, 1), 30f));
        TestWorld.Run("rokkingremove");
        Assert.True(TestWorld.Until(() => listener.Posts.Any(p => p.Contains("King **Alice** was removed by an administrator.")), 30f));
    }

    [Fact]
    public void NothingIsSentWhenOffOrWithoutLink()
    {
        // No 503s here, so any post at all would be recorded and fail the final check.
        using var listener = new Listener(0);
        TestWorld.Fresh();
        Links(Listener.Url + "reign");
        TestWorld.Run("rokkingset Alice", "rokkingremove");
        TestWorld.Set("16.01 - Enabled", true);
        // Webhooks are now enabled but the reign link is empty, so the coronation sends nothing
        // even though a decrees link exists.
        Links("", Listener.Url + "decrees");
        TestWorld.Run("rokkingset Alice");
        // A non-http scheme is refused with a console message instead of being posted.
        Links("ftp://127.0.0.1:24550/reign");
        Assert.Contains("[Webhook] URL is invalid.", TestWorld.Run("rokkingremove"));
        // Runs a second of frames so a stray post would have time to arrive before the queue is
        // checked.
        Host.RunFrames(1f);
        Assert.Empty(listener.Posts);
    }

    [Fact]
    public void NoticesShowInEnglishCentreOrTopLeftAndOnTheConsole()
    {
        TestWorld.Fresh();
        string output = TestWorld.Run("rokkingset Alice", "rokkingset Nobody");
        Assert.Contains("[Center] Alice is the new king!", output);
        // The leading newline checks that this console line starts on its own line.
        Assert.Contains("\nAlice is now the king.", output);
        Assert.Contains("[TopLeft] Alice is now the king.", output);
        // No untranslated $rok_ key may reach the output.
        Assert.DoesNotContain("$rok_", output);
        Assert.Contains("message [Center] Alice is the new king!", TestWorld.Run("screen"));
        // Keys composed from the decree ids have their texts too.
        foreach (TimedDecree decree in DecreeRules.Timed)
            foreach (string key in new[] { decree.Key + "_header", "$rok_msg_decree_" + decree.Id, "$rok_msg_decree_" + decree.Id + "_end", "$rok_decree_category_" + decree.Id, "$rok_guide_decree_" + decree.Id })
                Assert.DoesNotContain("rok_", Localization.instance.Localize(key));
    }

    /// <summary>Records the console colour each line is written in.</summary>
    private sealed class ColourWriter : StringWriter
    {
        /// <summary>
        /// Each line is stored with the console colour current at the moment it is written, which
        /// is the colour the logger picked.
        /// </summary>
        internal readonly List<(string, ConsoleColor)> Lines = new List<(string, ConsoleColor)>();
        public override void WriteLine(string value) => Lines.Add((value, System.Console.ForegroundColor));
    }

    [Fact]
    public void RoleLineShowsInTheRoleColour()
    {
        TestWorld.Fresh();
        // Holds TestWorld's capture writer so it can be restored; without the finally, later
        // tests' Run output would stop being captured.
        TextWriter output = System.Console.Out;
        var writer = new ColourWriter();
        System.Console.SetOut(writer);
        try
        {
            // RoKRoleLog(true) should print the server role in green and RoKRoleLog(false) the
            // client role in cyan.
            ReignOfKingsPlugin.Log.LogInfo(new RoKRoleLog(true));
            ReignOfKingsPlugin.Log.LogInfo(new RoKRoleLog(false));
            ReignOfKingsPlugin.Log.LogInfo("plain");
            ReignOfKingsPlugin.Log.LogWarning("warned");
        }
        finally { System.Console.SetOut(output); }
        // Four lines means each log call wrote exactly one line through WriteLine(string).
        Assert.Equal(4, writer.Lines.Count);
        Assert.EndsWith("Working As: Server", writer.Lines[0].Item1);
        Assert.Equal(ConsoleColor.Green, writer.Lines[0].Item2);
        Assert.EndsWith("Working As: Client", writer.Lines[1].Item1);
        Assert.Equal(ConsoleColor.Cyan, writer.Lines[1].Item2);
        // A plain info line keeps BepInEx's own info colour, and a warning is yellow.
        Assert.Equal(LogLevel.Info.GetConsoleColor(), writer.Lines[2].Item2);
        Assert.Equal(ConsoleColor.Yellow, writer.Lines[3].Item2);
    }
}
