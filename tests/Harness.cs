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
    private static string _root;

    /// <summary>
    /// A new game root with an empty config folder, in place of the one made before; the last one
    /// goes when the run ends.
    /// </summary>
    public static string NewRoot()
    {
        if (_root != null) Directory.Delete(_root, true);
        else AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(_root, true);
        Paths.GameRootPath = _root = Path.Combine(Path.GetTempPath(), "footpath-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        return _root;
    }

    public static Player Load(bool enabled = true, long session = 1000, float x = 0f, float z = 0f)
    {
        var player = GameWorld.Start(session, x, z);
        NewRoot();
        if (!enabled) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), "[General]\nEnabled = false\n");
        Chainloader.LoadPlugins(typeof(Plugin));
        return player;
    }
}
