// The start: loads the plugins into the stand-in game with the world from a file, runs frames in
// real time (about 60 a second, also while it waits), and plays the input lines read from stdin.
// Usage: dotnet run --project example -- [--game DIR] WORLD.json
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using OdinsEye.Example;
using UnityEngine;

string gameDir = "game", worldPath = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--game" && i + 1 < args.Length) gameDir = args[++i];
    else worldPath = args[i];
}
if (worldPath == null)
{
    System.Console.Error.WriteLine("usage: dotnet run --project example -- [--game DIR] WORLD.json");
    return 2;
}

var host = new Host(gameDir);
var clock = Stopwatch.StartNew();
long frames = 0;
// Each frame waits for its time, so the game runs at 60 frames a second.
host.Tick = () =>
{
    frames++;
    long due = (long)(frames * 1000 / 60.0) - clock.ElapsedMilliseconds;
    if (due > 0) Thread.Sleep((int)due);
    Engine.Frame();
};
host.Start(File.ReadAllText(worldPath));

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (!lines.IsCompleted)
{
    if (!lines.TryTake(out string line))
    {
        host.Tick();
        continue;
    }
    string output = host.Run(line);
    if (output == null) break;
    System.Console.Write(output);
}
return 0;
