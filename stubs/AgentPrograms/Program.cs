// Stand-in for "Agent Utility.exe" and "JITModeManager.exe", other programs of the agent that the
// tray icon starts. Each start appends its own path and arguments to started.log beside itself and
// prints them.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string line = $"{DateTime.Now:O} {self} {string.Join(" ", args)}";

        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "started.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
