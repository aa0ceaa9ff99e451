using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Footpath;

/// <summary>
/// The game started and the plug-in loaded as the loader does it, with its config in a fresh
/// folder; "Enabled = false" written there first when asked. The next start unloads it again.
/// </summary>
internal static class Harness
{
    public static Player Load(bool enabled = true, long session = 1000, float x = 0f, float z = 0f)
    {
        var player = GameWorld.Start(session, x, z);
        Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "footpath-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        if (!enabled) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), "[General]\nEnabled = false\n");
        Chainloader.LoadPlugins(typeof(Plugin));
        return player;
    }
}
