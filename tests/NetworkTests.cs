/*
 * Runs the example as two real processes on the loopback address, a server and a client, each with
 * its own plugin folder and damage text format, and drives them through standard input. Peer
 * collects each process's output lines and waits for expected lines. The test tells whose settings
 * are in force by the prefix of the numbers: the server's, pushed to the client while connected,
 * or the client's own once the session ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests;

/// <summary>One example process, a server or a client, with its own plugin folder.</summary>
sealed class Peer : IDisposable
{
    /// <summary>
    /// Each peer gets a fresh temporary folder, deleted on dispose.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("ece-peer").FullName;
    readonly Process process;
    readonly List<string> lines = new();

    public Peer(string role, int port, string format)
    {
        // Written before start so that the process reads this format at launch.
        Edit(format);
        ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--" + role, "127.0.0.1:" + port, "--plugins", Folder })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        // Output arrives on a background thread, so the list is locked for every read and write.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    /// <summary>Writes runtime.json with the given damage text format.</summary>
    public void Edit(string format) => File.WriteAllText(Path.Combine(Folder, "runtime.json"), "{ \"Eclipse\": { \"DamageTextFormat\": \"" + format + "\" } }");

    public void Send(params string[] commands)
    {
        // Flushed so that the process sees all the commands at once.
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>Waits until the output has the given number of lines that contain the text, and returns them.</summary>
    public string[] WaitFor(string text, int count = 1)
    {
        // Polls every 50 ms for up to 30 s; on a timeout the whole output goes into the failure
        // message.
        for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
            lock (lines) if (lines.Count(l => l.Contains(text)) >= count) return lines.Where(l => l.Contains(text)).ToArray();
        lock (lines) throw new Xunit.Sdk.XunitException($"No {count} lines with '{text}' in:\n" + string.Join("\n", lines));
    }

    /// <summary>The Eclipse numbers of the last 'texts' output, with their alpha.</summary>
    public (string text, float alpha)[] LastTexts()
    {
        lock (lines)
        {
            int end = lines.FindLastIndex(l => l.EndsWith("damage numbers on screen."));
            // Searches back from the line before the summary for the first line that doesn't start
            // with a quote; the quoted lines in between are the last listing.
            int start = lines.FindLastIndex(end - 1, l => !l.StartsWith('"')) + 1;
            // Each quoted line gives its text and its trailing alpha, which is parsed with the
            // invariant culture so that a period is always the decimal point.
            return lines.Skip(start).Take(end - start)
                .Select(l => Regex.Match(l, "^\"(.*)\" at .* alpha ([0-9.]+)$"))
                .Select(m => (m.Groups[1].Value, float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToArray();
        }
    }

    public void Dispose()
    {
        // The process is ended before the folder it uses is deleted.
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}

public class NetworkTests
{
    static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released for the
        // server to bind.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ServerSettingsReachTheClientAndAClientsHitIsPaidByTheServer()
    {
        int port = FreePort();
        using Peer server = new("server", port, "S {damage}");
        server.WaitFor("ready");
        server.Send("spawn Troll 600");
        server.WaitFor("Spawned Troll");
        using Peer client = new("connect", port, "C {damage}");
        // The client logs this once the server's settings have arrived.
        client.WaitFor("Authoritative server effect settings applied.");

        // The client's hit is taken and paid by the server; its life steal waits for the server's receipt.
        client.Send("effect Eclipse 50", "effect Awakening 30", "effect LifeSteal 10", "hit Troll 40", "wait 0.5", "status", "texts");
        // Awaiting the summary line ensures the "texts" listing is complete before it is parsed.
        client.WaitFor("damage numbers on screen");
        // The server's receipt pays both effects: a bonus of 8 over a base of 100 and 4 healed.
        client.WaitFor("Player: health 104 / 108");
        var own = client.LastTexts();
        Assert.NotEmpty(own);
        // The client's numbers use the server's "S" format, not its own "C".
        Assert.All(own, t => Assert.StartsWith("S ", t.text));
        // The attacker sees its own numbers bright, above 0.6 alpha, while the server shows the
        // same hit at 0.451 or less.
        Assert.True(own.Max(t => t.alpha) > 0.6f);
        server.Send("texts");
        server.WaitFor("damage numbers on screen");
        var others = server.LastTexts();
        Assert.NotEmpty(others);
        Assert.All(others, t => Assert.InRange(t.alpha, 0f, 0.451f));
        client.Send("wait 3", "status");
        // The server pays the wound of 20 over 3 s.
        client.WaitFor("Troll: health 540 / 600");

        // A reload on the server is pushed; the client's own edit keeps the server's numbers.
        server.Edit("T {damage}");
        // The second application is the one pushed after the server's file edit.
        client.WaitFor("Authoritative server effect settings applied.", 2);
        client.Edit("D {damage}");
        client.WaitFor("numeric settings remain server-authoritative");
        client.Send("hit Troll 40", "wait 0.5", "texts");
        client.WaitFor("damage numbers on screen", 2);
        // MaxBy alpha picks the least faded, and so the newest, number from the hit after the
        // edits.
        Assert.StartsWith("T ", client.LastTexts().MaxBy(t => t.alpha).text);

        // Once the connection ends, the client's own settings apply again.
        server.Send("quit");
        // After the server quits, the client's own edit is reloaded in full.
        client.WaitFor("the session is over");
        client.Edit("E {damage}");
        client.WaitFor("JSON reloaded: effect definitions, runtime settings and localization applied.");
    }
}
