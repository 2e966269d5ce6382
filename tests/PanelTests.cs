/*
 * Drives the plug-in's panel, practice keys, input buffers, config menu, demo list and icon
 * patcher through simulated frames and key presses, after Loaded has installed the plug-in once.
 * Each test snapshots the shared statics, singletons and settings it touches, then steps
 * PlayerLoop and asserts on the drawn GUI text, game objects or static state. Everything is
 * restored in finally, because all tests share one process-wide scene and set of patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cyraro.Ultrakill.CoinIdolIgnore;
using PluginConfig;
using PluginConfig.API;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class PanelTests
{
    /// <summary>
    /// Flags wide enough to reach private or public, static or instance fields, such as a
    /// singleton's cached instance or the panel's configurator.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Joins the lines drawn in the last GUI pass, so one string can be searched.
    /// </summary>
    static string Gui() => string.Join("\n", GUI.LastFrame);

    /// <summary>
    /// Queues every given key before running a single frame, so keys passed in one call arrive in
    /// the same step.
    /// </summary>
    static void Frame(params KeyCode[] keys)
    {
        foreach (var k in keys) PlayerLoop.Press(k);
        PlayerLoop.Step();
    }

    [Fact]
    public void HudDrawsLedgerAndStatsAndF3F4F6ActAndStay()
    {
        Loaded.Ensure();
        // Snapshot of each switch the panel keys may flip, put back in finally so that later tests
        // start from the same settings.
        bool hud = LabState.HudOn, stats = LabState.StatsOn, dash = LabState.Dash, anti = LabState.NoAntiHp, punch = LabState.Punch,
            heat = LabState.HammerNoHeat, saw = LabState.SawGrindOn;
        int spd = LabState.SpeedPct, jmp = LabState.JumpPct;
        var go = Host.MakeEnemy("PanelDummy", EnemyType.Filth, new Vector3(1000, 0, 0), 50f);
        try
        {
            LabState.HudOn = LabState.StatsOn = LabState.HammerNoHeat = true;
            // F4 clears the ledger and the hit counters first, so the counts start from zero
            // whatever earlier tests left behind.
            Frame(KeyCode.F4);
            Assert.Contains("no point events yet", Gui());
            Assert.Contains("hits 0   weak 0 (0%)", Gui());

            // Dealing 4 damage to the first child, the head, counts as one hit and one weak hit,
            // so the stats read 1 of 1 (100%) and the ledger gains a +40 entry.
            var head = go.transform.GetChild(0).gameObject;
            go.GetComponent<EnemyIdentifier>().DeliverDamage(head, Vector3.zero, head.transform.position, 4f, false);
            Frame();
            var text = Gui();
            foreach (var s in new[] { "STYLE LEDGER", "rank ", "+40  filth dmg   0.0s", "TRAINING STATS", "hits 1   weak 1 (100%)", "dmg 4", "noHammerHeat" })
                Assert.Contains(s, text);

            // F3 hides the ledger, F6 turns the switches off; both still hold after the panel's 0.5 s status tick.
            Frame(KeyCode.F3, KeyCode.F6);
            PlayerLoop.Step(40);
            Assert.False(LabState.HudOn);
            Assert.False(LabState.HammerNoHeat || LabState.SawGrindOn);
            Assert.DoesNotContain("STYLE LEDGER", Gui());
            Assert.Contains("当前全部关闭 / all off", Gui());

            // A second F4 empties the recent ledger entries and zeroes the counters again.
            Frame(KeyCode.F4);
            Assert.Empty(StyleLedger.RecentEntries);
            Assert.Contains("hits 0   weak 0 (0%)", Gui());
            Frame(KeyCode.F3);
            Assert.True(LabState.HudOn);
        }
        finally
        {
            UnityEngine.Object.Destroy(go);
            LabState.HudOn = hud; LabState.StatsOn = stats; LabState.Dash = dash; LabState.NoAntiHp = anti; LabState.Punch = punch;
            LabState.HammerNoHeat = heat; LabState.SawGrindOn = saw; LabState.SpeedPct = spd; LabState.JumpPct = jmp;
        }
    }

    [Fact]
    public void RestartKeysWorkInALevelButNotOutsideInGrindAfterTheEndOrWhileTyping()
    {
        Loaded.Ensure();
        var nm = MonoSingleton<NewMovement>.Instance;
        var sm = MonoSingleton<StatsManager>.Instance;
        // Position, checkpoint, health and the grind switch are recorded so they can be restored,
        // since F10 and F11 change them.
        Vector3 pos = nm.transform.position, cp = sm.currentCheckPoint.position, away = new Vector3(1010, 3, 5);
        int hp = nm.hp, loads = 0;
        bool grind = LabState.RestartInGrind;
        // A restart shows up as a scene load, so this counter observes F10; the handler is removed
        // again in finally.
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> count = (s, m) => loads++;
        SceneManager.sceneLoaded += count;
        // An object holding an InputField, selected later to mimic typing into a text box.
        var field = new GameObject("PanelTypingField");
        field.AddComponent<InputField>();
        try
        {
            // The checkpoint and the player are moved apart and health is lowered, so F11 visibly
            // returns the player to the checkpoint at 100 health.
            sm.currentCheckPoint.position = new Vector3(1010, 0, 0);
            nm.transform.position = away; nm.hp = 40;
            Frame(KeyCode.F10);
            Assert.Equal((1, "已重开本关 / level restarted"), (loads, PracticeTools.LastLine));
            Frame(KeyCode.F11);
            Assert.Equal((new Vector3(1010, 0, 0), 100, "已回最近存档点 / back to checkpoint"), (nm.transform.position, nm.hp, PracticeTools.LastLine));

            // While the text field is selected, both keys are ignored: there is no load and the
            // player stays at away.
            EventSystem.current.SetSelectedGameObject(field);
            nm.transform.position = away;
            Frame(KeyCode.F10, KeyCode.F11);
            EventSystem.current.SetSelectedGameObject(null);
            Assert.Equal((1, away), (loads, nm.transform.position));

            // endlessMode marks CyberGrind, where F10 refuses to act until RestartInGrind is on;
            // after that it loads a second time.
            nm.endlessMode = true;
            Frame(KeyCode.F10);
            Assert.Equal((1, "未执行：CyberGrind 内已禁用 / disabled in CyberGrind"), (loads, PracticeTools.LastLine));
            LabState.RestartInGrind = true;
            Frame(KeyCode.F10);
            Assert.Equal(2, loads);
            nm.endlessMode = false;

            // infoSent marks a finished level, and F11 then leaves the player where it is.
            sm.infoSent = true;
            Frame(KeyCode.F11);
            Assert.Equal((away, "未执行：本关已结算 / level already finished"), (nm.transform.position, PracticeTools.LastLine));
            sm.infoSent = false;

            // Outside a level there is no NewMovement: hide the player and drop the singleton's cached instance.
            nm.gameObject.SetActive(false);
            typeof(MonoSingleton<NewMovement>).GetField("_instance", Any).SetValue(null, null);
            Frame(KeyCode.F10);
            Assert.Equal((2, "未执行：不在关卡内 / not in a level"), (loads, PracticeTools.LastLine));
        }
        finally
        {
            // Cleanup reverses each change, including reactivating the player and clearing the
            // selection, then steps one frame.
            SceneManager.sceneLoaded -= count;
            EventSystem.current.SetSelectedGameObject(null);
            nm.gameObject.SetActive(true);
            nm.endlessMode = false; sm.infoSent = false; LabState.RestartInGrind = grind;
            nm.transform.position = pos; nm.hp = hp; sm.currentCheckPoint.position = cp;
            UnityEngine.Object.Destroy(field);
            PlayerLoop.Step();
        }
    }

    [Fact]
    public void JumpAndDashPressedTooSoonFireWithinTheBufferButNotAfterIt()
    {
        Loaded.Ensure();
        var nm = MonoSingleton<NewMovement>.Instance;
        // dashStorage is private, so it is read and restored through reflection; each dash adds 1
        // to it.
        var storageField = typeof(NewMovement).GetField("dashStorage", Any);
        float Storage() => (float)storageField.GetValue(nm);
        float storage0 = Storage(), boost = nm.boostCharge;
        Vector3 vel = nm.rb.velocity, dodge = nm.dodgeDirection;
        bool jumping = nm.jumping, ground = nm.gc.onGround, dash = LabState.Dash;
        try
        {
            LabState.Dash = false;
            // Jump pressed in the air, landing 50 ms later: the jump fires on landing.
            nm.jumping = false; nm.gc.onGround = false;
            // The press frame, two steps and the landing frame make three steps, which span the 50
            // ms above, about 16.7 ms each.
            Frame(KeyCode.Space);
            PlayerLoop.Step(2);
            Assert.False(nm.jumping);
            nm.gc.onGround = true;
            Frame();
            Assert.True(nm.jumping);

            // Pressed 200 ms before landing (buffer 120 ms): nothing.
            nm.jumping = false; nm.gc.onGround = false;
            Frame(KeyCode.Space);
            // The press frame, eleven steps and the landing frame make twelve steps, about 200 ms,
            // which is beyond the 120 ms jump buffer.
            PlayerLoop.Step(11);
            nm.gc.onGround = true;
            Frame();
            Assert.False(nm.jumping);

            // Dash pressed 1.7 boost short: it fires on the next frame's refill and spends the boost.
            float s = Storage();
            // The press frame itself does not dash, since storage is unchanged; the following
            // frame adds 1.
            nm.boostCharge = 98f;
            Frame(KeyCode.LeftShift);
            Assert.Equal(s, Storage());
            Frame();
            Assert.Equal(s + 1f, Storage());
            Assert.True(nm.boostCharge < 5f);

            // Short by 20 (refilled after 200 ms, buffer 100 ms): nothing.
            nm.boostCharge = 80f;
            // Twenty more steps run past the moment the boost refills, yet storage stays at s + 1
            // because the buffer has already run out.
            Frame(KeyCode.LeftShift);
            PlayerLoop.Step(20);
            Assert.Equal(s + 1f, Storage());

            // A press that dashed at once is not buffered into a second dash.
            nm.boostCharge = 300f;
            // With 300 boost the press dashes at once, and five further frames add nothing, so
            // storage ends at s + 2.
            Frame(KeyCode.LeftShift);
            PlayerLoop.Step(5);
            Assert.Equal(s + 2f, Storage());
        }
        finally
        {
            LabState.Dash = dash;
            nm.jumping = jumping; nm.gc.onGround = ground; nm.boostCharge = boost;
            nm.rb.velocity = vel; nm.dodgeDirection = dodge;
            storageField.SetValue(nm, storage0);
        }
    }

    [Fact]
    public void EachMenuPageChangesItsSettingAndSavedValuesComeBackOnTheNextStart()
    {
        Loaded.Ensure();
        // Each case pairs a menu field, the value to enter and a reader for the static it sets.
        // Comparison uses ToString, so KeyCode F7 matches the text "F7".
        var cases = new (string guid, string value, Func<object> read)[]
        {
            ("cfg_enabled", "False", () => CoinIdolIgnorePlugin.Enabled),          // page_core
            ("cfg_ledger_corner", "3", () => LabState.HudCorner),                  // page_ledger
            ("cfg_stats_win", "7", () => LabState.DpsWindow),                      // page_stats
            ("cfg_mech_speed", "150", () => LabState.SpeedPct),                    // page_mech
            ("cfg_prac_jump_ms", "200", () => LabState.JumpBufferMs),              // page_practice
            ("cfg_demo_key_record", "F7", () => DemoSettings.KeyRecord),           // root: demo
            ("cfg_lab_key_hud", "F2", () => LabState.KeyHud),                      // root: lab keys
        };
        var before = cases.Select(c => c.read().ToString()).ToList();
        // The rebuilt menu back-fills every saved setting, so all of them are put back afterwards.
        var statics = new[] { typeof(LabState), typeof(DemoSettings), typeof(CoinIdolIgnorePlugin) }
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => !f.IsLiteral && !f.IsInitOnly).Select(f => (f, v: f.GetValue(null))).ToList();
        PluginConfigurator second = null;
        try
        {
            foreach (var c in cases)
            {
                // The guid is passed as the message, so a failing Set names its field.
                Assert.True(StandInMenu.Set(c.guid, c.value), c.guid);
                Assert.Equal(c.value, c.read().ToString());
            }

            // Next start: the settings are back at their defaults until the menu is built from the saved file.
            CoinIdolIgnorePlugin.Enabled = true; DemoSettings.KeyRecord = KeyCode.F5; LabState.KeyHud = KeyCode.F3;
            LabState.HudCorner = 0; LabState.DpsWindow = 3; LabState.SpeedPct = 100; LabState.JumpBufferMs = 120;
            // A new panel builds its configurator on its first Tick, reading the saved values back
            // into the statics.
            var panel = new Cyraro.Ultrakill.CoinIdolIgnore.ConfigPanel();
            panel.Tick();
            // The private _config is read so that this second menu can be unregistered in finally.
            second = (PluginConfigurator)typeof(Cyraro.Ultrakill.CoinIdolIgnore.ConfigPanel).GetField("_config", Any).GetValue(panel);
            Assert.NotNull(second);
            foreach (var c in cases) Assert.Equal(c.value, c.read().ToString());
        }
        finally
        {
            PluginConfiguratorController.configs.Remove(second);
            // Fields are first set back through the menu, which returns the saved file to its
            // earlier values; then the raw statics are restored.
            for (int i = 0; i < cases.Length; i++) StandInMenu.Set(cases[i].guid, before[i]);
            foreach (var (f, v) in statics) f.SetValue(null, v);
        }
    }

    static List<string> DemoList()
    {
        // Reads the dropdown's options from the menu description: the text after the last "  [" up
        // to "]" is split on " | ", so a line ending "  [x | y]" gives x and y.
        var line = StandInMenu.Describe().Split('\n').First(l => l.TrimStart().StartsWith("cfg_demo_file "));
        return line.Substring(line.LastIndexOf("  [") + 3).TrimEnd('\r', ']').Split(" | ").ToList();
    }

    static string SaveDemo(string level)
    {
        // A one-frame demo is saved, and only its file name is returned, because the dropdown
        // lists names rather than paths.
        var demo = new DemoFile { level = level, fps = 12, frames = new List<FrameData> { new FrameData { player = new PlayerSnap() } } };
        Assert.True(DemoStore.Save(demo, out var path));
        return Path.GetFileName(path);
    }

    [Fact]
    public void DemoListRefreshAndDeleteButtonsFollowTheDemoFolder()
    {
        Loaded.Ensure();
        string selected = DemoSettings.SelectedFile;
        try
        {
            // Deleting everything first leaves only this test's demos in the folder; an empty
            // folder shows the placeholder alone.
            StandInMenu.Click("cfg_demo_btn_deleteall");
            Assert.Empty(DemoStore.ListFiles());
            Assert.Equal(new[] { Cyraro.Ultrakill.CoinIdolIgnore.ConfigPanel.EmptyPlaceholder }, DemoList());

            string a = SaveDemo("PanelA"), b = SaveDemo("PanelB");
            // Saving does not update the dropdown; only the refresh button rereads the folder.
            Assert.DoesNotContain(a, DemoList());
            Assert.True(StandInMenu.Click("cfg_demo_btn_refresh"));
            Assert.Equal(new[] { a, b }, DemoList().OrderBy(x => x));

            // Choosing a file sets SelectedFile, which the delete button then removes, leaving b.
            Assert.True(StandInMenu.Set("cfg_demo_file", a));
            Assert.Equal(a, DemoSettings.SelectedFile);
            StandInMenu.Click("cfg_demo_btn_delete");
            Assert.Equal(new[] { b }, DemoStore.ListFiles());
            Assert.Equal(new[] { b }, DemoList());

            StandInMenu.Click("cfg_demo_btn_deleteall");
            Assert.Empty(DemoStore.ListFiles());
            Assert.Equal(new[] { Cyraro.Ultrakill.CoinIdolIgnore.ConfigPanel.EmptyPlaceholder }, DemoList());
        }
        finally
        {
            DemoSettings.SelectedFile = selected;
        }
    }

    [Fact]
    public void UnretroEntryGetsTheIconWhenItAppearsAndOneWithAnImageKeepsIt()
    {
        Loaded.Ensure();
        // The patcher type is fetched by name, and its static progress fields are saved, reset and
        // restored through reflection.
        var patcher = typeof(CoinIdolIgnorePlugin).Assembly.GetType("Cyraro.Ultrakill.CoinIdolIgnore.ExternalIconPatcher");
        var names = new[] { "_done", "_attempts", "_loggedMissing" };
        var saved = names.Select(n => patcher.GetField(n, Any).GetValue(null)).ToList();
        // Resetting _done and _attempts makes the patcher start searching again from scratch.
        patcher.GetField("_done", Any).SetValue(null, false);
        patcher.GetField("_attempts", Any).SetValue(null, 0);
        const string guid = "exampleauthor.ukmod_unretro_styleindicator";
        var made = new List<PluginConfigurator>();
        var tex = new Texture2D(1, 1);
        var own = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 100f);
        try
        {
            PlayerLoop.Step(3); // not registered yet: the patcher keeps trying
            // Two entries share the target guid and one does not, so a single step shows that the
            // icon goes only to the entry with that guid and no image.
            made.Add(PluginConfigurator.Create("Unretro Style Indicator", guid));
            made.Add(PluginConfigurator.Create("Unretro Style Indicator", guid));
            made.Add(PluginConfigurator.Create("Other", "someone.else"));
            made[1].image = own;
            PlayerLoop.Step();
            Assert.NotNull(made[0].image);
            Assert.Same(own, made[1].image);
            Assert.Null(made[2].image);
        }
        finally
        {
            // Entries and patcher state are put back, and the sprite and texture destroyed, so the
            // shared controller and scene return to how they were.
            foreach (var c in made) PluginConfiguratorController.configs.Remove(c);
            for (int i = 0; i < names.Length; i++) patcher.GetField(names[i], Any).SetValue(null, saved[i]);
            UnityEngine.Object.Destroy(own);
            UnityEngine.Object.Destroy(tex);
        }
    }
}
