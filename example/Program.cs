/*
 * The start: does the game's part and no more. It builds the stand-in world, loads the plug-in
 * through the stand-in loader with its config in BepInEx/config under the working folder, then
 * reads typed lines until the input ends: walk X Z, wait SECONDS, skip SECONDS, and anything else
 * goes to the game console. The plug-in's log and the console's answers go to standard output.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

const string Usage = "Usage: walk X Z | wait SECONDS | skip SECONDS | a console command, e.g. footpath";

var player = GameWorld.Start();
BepInEx.Paths.GameRootPath = Directory.GetCurrentDirectory();
BepInEx.Logging.Logger.Listeners.Add(Console.WriteLine);
Chainloader.LoadPlugins(typeof(Footpath.Plugin).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    switch (words[0])
    {
        case "walk" when words.Length == 3 && Number(words[1], out float x) && Number(words[2], out float z):
            GameWorld.Walk(player, x, z);
            var p = player.transform.position;
            Console.WriteLine($"At {p.x:0.0} {p.z:0.0}, {Time.time:0.0} s.");
            break;
        case "wait" when words.Length == 2 && Number(words[1], out float seconds):
            GameWorld.Wait(seconds);
            break;
        case "skip" when words.Length == 2 && Number(words[1], out float seconds):
            GameWorld.Skip(seconds);
            Console.WriteLine($"Day {EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())}.");
            break;
        case "walk":
        case "wait":
        case "skip":
            Console.WriteLine(Usage);
            break;
        default:
            int seen = GameWorld.Console.m_chatBuffer.Count;
            GameWorld.Console.TryRunCommand(line);
            for (int i = seen; i < GameWorld.Console.m_chatBuffer.Count; i++) Console.WriteLine(GameWorld.Console.m_chatBuffer[i]);
            break;
    }
}

static bool Number(string text, out float value)
    => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
