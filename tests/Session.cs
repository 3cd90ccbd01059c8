using System;
using System.IO;
using Example;
using Xunit;

// Harmony's patches and the plug-in's state are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The plug-in loaded as the example loads it, in a fresh plugin folder, with the log captured.</summary>
sealed class Session : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("ece").FullName;
    public readonly Host Host;
    readonly StringWriter output = new();
    readonly TextWriter console = Console.Out;

    /// <summary>Files are written beside the plug-in before it starts.</summary>
    public Session(params (string name, string text)[] files)
    {
        Console.SetOut(output);
        foreach (var (name, text) in files) Write(name, text);
        Host = new Host(Folder);
    }

    public string Output => output.ToString();

    public void Write(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, name))!);
        File.WriteAllText(Path.Combine(Folder, name), text);
    }

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] commands)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string command in commands) Host.Execute(command);
        return output.ToString().Substring(start);
    }

    public void Dispose()
    {
        Host.Execute("quit");
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
