/*
 * The host start, standing in for BepInEx and the game: it sets the config path, builds a small
 * level (player, camera, guns, style HUD, singletons, two enemies), loads every [BepInPlugin]
 * class of the plug-in assembly as BepInEx's chainloader does (a GameObject each, AddComponent,
 * so Awake runs) and runs the first frame, then runs frames at 60 per second of game time, one command a line from
 * standard input:
 *   F5 / Mouse0 / …   press that key in the next frame      wait N      run N frames
 *   mouse X Y         move the mouse by X, Y in the next frame
 *   set GUID VALUE    change a config field (as the menu)     click GUID  press a config button
 *   menu              print the config menu with its values   gui         print the text drawn in the last frame
 *   quit (or end of input) ends the run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using PluginConfig;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public static class Host
{
    public static void Main(string[] args)
    {
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        Directory.CreateDirectory(Paths.ConfigPath);
        // the Explorer stand-in (explorer.exe beside the host) first on PATH, for the ledger's Open CSV
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        BuildLevel();
        var plugins = LoadPlugins(Assembly.Load("CoinIdolIgnore"));
        PlayerLoop.Step(); // the game's first frame: the plug-in builds its config menu
        string line;
        while ((line = Console.ReadLine()) != null && Run(line.Trim())) { }
        foreach (var p in plugins) UnityEngine.Object.Destroy(p);
    }

    /// <summary>BepInEx's part: one GameObject for each plug-in class, the plug-in added to it.</summary>
    public static GameObject[] LoadPlugins(Assembly asm) =>
        asm.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null).Select(t =>
        {
            var go = new GameObject(t.GetCustomAttribute<BepInPlugin>().GUID);
            go.AddComponent(t);
            return go;
        }).ToArray();

    private static bool Run(string cmd)
    {
        var parts = cmd.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        switch (parts[0])
        {
            case "quit": return false;
            case "mouse": PlayerLoop.MoveMouse(Axis(parts, 1), Axis(parts, 2)); break;
            case "wait": PlayerLoop.Step(parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 1); break;
            case "menu": Console.Write(StandInMenu.Describe()); break;
            case "gui": foreach (var t in GUI.LastFrame) Console.WriteLine("gui> " + t); break;
            case "set": Console.WriteLine(parts.Length > 2 && StandInMenu.Set(parts[1], parts[2]) ? "ok" : "unknown field or value: " + cmd); break;
            case "click": Console.WriteLine(parts.Length > 1 && StandInMenu.Click(parts[1]) ? "ok" : "unknown button: " + cmd); break;
            default:
                if (Enum.TryParse(parts[0], true, out KeyCode key)) PlayerLoop.Press(key);
                else Console.WriteLine("unknown command: " + cmd);
                break;
        }
        return true;
    }

    private static float Axis(string[] parts, int i) =>
        parts.Length > i && float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

    /// <summary>The game's part: a small level with the player, weapons, HUD and two enemies.</summary>
    public static void BuildLevel()
    {
        SceneManager.SetActiveScene(SceneManager.CreateScene("Level 0-1"));
        var player = new GameObject("Player");
        var nm = player.AddComponent<NewMovement>();
        nm.rb = player.AddComponent<Rigidbody>();
        var ground = new GameObject("GroundCheck");
        ground.transform.SetParent(player.transform);
        nm.gc = ground.AddComponent<GroundCheck>();

        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.transform.SetParent(player.transform);
        camGo.transform.localPosition = new Vector3(0, 1.5f, 0);
        var cc = camGo.AddComponent<CameraController>();
        cc.cam = camGo.AddComponent<Camera>();
        nm.cc = cc;
        var arm = new GameObject("Arm");
        arm.transform.SetParent(camGo.transform, false);
        arm.AddComponent<Punch>();

        var gc = camGo.AddComponent<GunControl>();
        foreach (var (name, type) in new[] { ("Revolver 1", typeof(Revolver)), ("Shotgun 1", typeof(Shotgun)), ("Jackhammer", typeof(ShotgunHammer)) })
        {
            var w = new GameObject(name);
            w.transform.SetParent(camGo.transform, false);
            w.AddComponent(type);
            gc.allWeapons.Add(w);
        }
        gc.ForceWeapon(gc.allWeapons[0]);

        var hudGo = new GameObject("StyleHUD");
        var hud = hudGo.AddComponent<StyleHUD>();
        foreach (var max in new[] { 300f, 400f, 500f, 600f, 700f, 800f, 900f, 1000f }) hud.ranks.Add(new StyleRank { maxMeter = max });
        hudGo.AddComponent<StyleCalculator>().shud = hud;

        var managers = new GameObject("Managers");
        managers.AddComponent<WeaponCharges>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<LeaderboardController>();
        managers.AddComponent<EventSystem>();
        var stats = managers.AddComponent<StatsManager>();
        stats.currentCheckPoint = new GameObject("Checkpoint").transform;

        MakeEnemy("Filth", EnemyType.Filth, new Vector3(0, 0, 10), 5f);
        MakeEnemy("Virtue", EnemyType.Virtue, new Vector3(4, 6, 15), 8f).AddComponent<Drone>();
    }

    public static GameObject MakeEnemy(string name, EnemyType type, Vector3 at, float health)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var eid = go.AddComponent<EnemyIdentifier>();
        eid.enemyType = type;
        eid.health = health;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
        var head = new GameObject(name + " Head") { tag = "Head" };
        head.transform.SetParent(go.transform);
        head.transform.localPosition = new Vector3(0, 1.5f, 0);
        head.AddComponent<SphereCollider>();
        return go;
    }
}
