/*
 * Test helper: the plug-in loaded once for the whole run, as the host loads it (its small level,
 * then every [BepInPlugin] class added to a GameObject, then the first frame), with the config
 * under a fresh temporary folder. Harmony patches and the stand-in scene are process-wide, so
 * tests run one at a time, destroy what they make and put back the settings they change.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Loaded
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "coinidol-tests-" + Guid.NewGuid().ToString("N"));
    public static GameObject[] Plugins { get; private set; }

    static Loaded()
    {
        Directory.CreateDirectory(ConfigDir);
        Paths.ConfigPath = ConfigDir;
        Host.BuildLevel();
        Plugins = Host.LoadPlugins(Assembly.Load("CoinIdolIgnore"));
        PlayerLoop.Step();
    }

    /// <summary>Makes sure the plug-in is loaded; call first in every test.</summary>
    public static void Ensure() { }

    /// <summary>Runs the frames and returns what the log printed meanwhile.</summary>
    public static string Capture(Action act)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { act(); } finally { Console.SetOut(old); }
        return sw.ToString();
    }
}
