// The start: runs the host loop in real time with the plugin loaded as BepInEx would, and reads
// commands from standard input, one a line, until the input ends or quit.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using VellaTra;

HostOptions options = new()
{
    World = File.Exists("example/world.txt") ? "example/world.txt" : Path.Combine(AppContext.BaseDirectory, "world.txt")
};
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string value = args[i + 1];
    switch (args[i])
    {
        case "--world": options.World = value; break;
        case "--dir": options.Folder = value; break;
        case "--server": options.ServerPort = int.Parse(value, CultureInfo.InvariantCulture); break;
        case "--client": options.Connect = value; break;
        case "--language": options.Language = value; break;
        case "--progression": options.Progression = value == "allow"; break;
        default:
            System.Console.Error.WriteLine("unknown option " + args[i]);
            return 1;
    }
}

GameHost.RealTime = true;
GameHost.Start(options, typeof(PortalNetworkPlugin));
BlockingCollection<string> commands = new();
new Thread(() =>
{
    while (System.Console.ReadLine() is { } line) commands.Add(line);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

while (!commands.IsCompleted)
{
    if (!commands.TryTake(out string? command, 0))
    {
        GameHost.Advance(0f);
        continue;
    }
    System.Console.Out.WriteLine("> " + command);
    if (!GameHost.Run(command)) break;
}
return 0;
