/*
 * Makes a real-time host and feeds it standard input. A background thread queues the lines, and
 * the main loop runs a command when one is waiting and otherwise one frame, so time passes between
 * inputs. End of input runs quit.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using Example;

// Usage: example [--plugins DIR] [--server ADDRESS:PORT | --connect ADDRESS:PORT]; then commands,
// one a line, on standard input.
string plugins = Path.Combine(AppContext.BaseDirectory, "plugins");
IPEndPoint server = null, connect = null;
// Options are read in pairs, so a last option with no value is ignored.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--plugins") plugins = Path.GetFullPath(args[i + 1]);
    if (args[i] == "--server") server = IPEndPoint.Parse(args[i + 1]);
    if (args[i] == "--connect") connect = IPEndPoint.Parse(args[i + 1]);
}
Directory.CreateDirectory(plugins);

Host host = new(plugins, realTime: true, server, connect);
BlockingCollection<string> lines = new();
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
while (true)
{
    if (lines.TryTake(out string line))
    {
        if (!host.Execute(line)) break;
    }
    else if (lines.IsCompleted) { host.Execute("quit"); break; }
    else host.Frame();
}
