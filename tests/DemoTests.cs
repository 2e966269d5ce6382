/*
 * Demo recording and replay (issue 4), driven as the game drives it: F5 / F8 through the frame
 * loop with DemoSettings.Enabled, the player and an enemy moved between frames, a revolver shot
 * through the weapon's own Update (Mouse0), a coin in the scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Cyraro.Ultrakill.CoinIdolIgnore;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class DemoTests
{
    private static Transform PlayerT => Object.FindObjectOfType<NewMovement>().transform;

    /// <summary>
    /// Records 60 loop frames at `at` (about 12 demo frames): the player walks +x from `at`, the
    /// enemy +z from at + (10, 0, 0), Mouse0 fires the held revolver in loop frame 20. Returns the
    /// saved file's name.
    /// </summary>
    private static string Record(Vector3 at, GameObject enemy)
    {
        PlayerLoop.Press(KeyCode.F5);
        for (int i = 0; i < 60; i++)
        {
            PlayerT.position = at + new Vector3(i * 0.1f, 0, 0);
            enemy.transform.position = at + new Vector3(10, 0, i * 0.1f);
            if (i == 20) PlayerLoop.Press(KeyCode.Mouse0);
            PlayerLoop.Step();
        }
        PlayerLoop.Press(KeyCode.F5);
        PlayerLoop.Step();
        return DemoStore.LatestFile();
    }

    /// <summary>Runs the body with the demo keys on and the revolver held; stops what runs and puts it all back.</summary>
    private static void WithDemo(Action<GunControl> body)
    {
        Loaded.Ensure();
        DemoStore.DeleteAll();
        var gc = Object.FindObjectOfType<GunControl>();
        var oldWeapon = gc.currentWeapon;
        var t = PlayerT;
        var (oldPos, oldRot) = (t.position, t.rotation);
        var cam = Camera.main.transform;
        var (camPos, camRot) = (cam.localPosition, cam.localRotation);
        bool oldEnabled = DemoSettings.Enabled;
        try
        {
            DemoSettings.Enabled = true;
            gc.ForceWeapon(gc.allWeapons.First(w => w.name == "Revolver 1"));
            t.rotation = Quaternion.identity;
            cam.localRotation = Quaternion.identity;
            body(gc);
        }
        finally
        {
            var dm = Object.FindObjectOfType<DemoManager>();
            const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
            ((DemoPlayer)typeof(DemoManager).GetField("_player", F).GetValue(dm)).Stop();
            ((DemoRecorder)typeof(DemoManager).GetField("_rec", F).GetValue(dm)).StopAndSave();
            DemoSettings.Enabled = oldEnabled;
            gc.ForceWeapon(oldWeapon);
            t.position = oldPos; t.rotation = oldRot;
            cam.localPosition = camPos; cam.localRotation = camRot;
            DemoStore.DeleteAll();
        }
    }

    [Fact]
    public void RecordingSavesTheTrackCoinAndShotAndLoadsBack()
    {
        var at = new Vector3(2000, 0, 0);
        var enemy = Host.MakeEnemy("DemoRecFilth", EnemyType.Filth, at + new Vector3(10, 0, 0), 5f);
        var coin = new GameObject("DemoRecCoin");
        coin.transform.position = at + new Vector3(0, 0, 5);
        coin.AddComponent<Coin>();
        try
        {
            WithDemo(gc =>
            {
                string file = Record(at, enemy);
                Assert.Equal(new[] { file }, DemoStore.ListFiles());
                DemoFile d = DemoStore.Load(file);
                Assert.NotNull(d);
                Assert.Equal(12, d.fps);
                Assert.InRange(d.frames.Count, 11, 13);
                // every frame holds the player, the enemy and the coin where the frame loop put them
                int seq = d.frames[0].enemies.Single(e => Math.Abs(e.px - (at.x + 10)) < 0.01f).seq;
                float lastX = -1, lastZ = -1;
                foreach (FrameData f in d.frames)
                {
                    float step = (f.player.px - at.x) / 0.1f;
                    Assert.Equal(Math.Round(step), step, 1);
                    Assert.True(f.player.px > lastX);
                    Assert.Equal((at.y + 1.5f, f.player.px), (f.player.cy, f.player.cx));
                    lastX = f.player.px;
                    EntSnap e = f.enemies.Single(s => s.seq == seq);
                    Assert.Equal(("Filth", at.x + 10), (e.type, e.px));
                    Assert.Equal(step * 0.1f, e.pz, 3);
                    Assert.True(e.pz > lastZ);
                    lastZ = e.pz;
                    EntSnap c = Assert.Single(f.coins);
                    Assert.Equal((at.x, at.z + 5), (c.px, c.pz));
                    Assert.Equal(("Revolver", "Revolver 1"), (f.charge.type, f.charge.goName));
                }
                Assert.Equal(at.x + 5.9f, d.frames[^1].player.px, 1);
                // the held weapon at the start, then the one shot in the frame after the 20th loop frame
                Assert.Collection(d.attacks,
                    a => Assert.Equal(("switch", "Revolver 1", 0), (a.kind, a.goName, a.frame)),
                    a => Assert.Equal(("fire", "Revolver.Shoot", "Revolver 1", 1, 1, "System.Int32", 4),
                        (a.kind, a.weapon, a.goName, a.arg, a.argCount, a.argType, a.frame)));
            });
        }
        finally
        {
            Object.Destroy(enemy);
            Object.Destroy(coin);
        }
    }

    [Fact]
    public void ReplayDrivesTrackShotMissingCoinAndBlocksWaves()
    {
        var at = new Vector3(3000, 0, 0);
        var enemy = Host.MakeEnemy("DemoPlayFilth", EnemyType.Filth, at + new Vector3(10, 0, 0), 5f);
        var coin = new GameObject("DemoPlayCoin");
        coin.transform.position = at + new Vector3(0, 0, 5);
        coin.AddComponent<Coin>();
        // the revolver's coin prefab (scene-less, as an asset) and a wave spawner with its enemy prefab
        var coinPrefab = new GameObject("DemoCoinPrefab");
        coinPrefab.AddComponent<Coin>();
        SceneManager.MoveGameObjectToScene(coinPrefab, default(Scene));
        var wavePrefab = new GameObject("DemoWaveEnemy");
        SceneManager.MoveGameObjectToScene(wavePrefab, default(Scene));
        var wave = new GameObject("DemoWave").AddComponent<ActivateNextWave>();
        wave.transform.position = at + new Vector3(0, 0, 30);
        wave.enemy = wavePrefab;
        var spawn = typeof(ActivateNextWave).GetMethod("SpawnEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
        Revolver revolver = null;
        GameObject oldCoin = null;
        GameObject[] Spawned() => Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject)
            .Where(g => g.name == "DemoWaveEnemy(Clone)").ToArray();
        GameObject[] Coins() => Object.FindObjectsOfType<Coin>().Select(c => c.gameObject).ToArray();
        try
        {
            WithDemo(gc =>
            {
                revolver = gc.currentWeapon.GetComponent<Revolver>();
                oldCoin = revolver.coin;
                revolver.coin = coinPrefab;
                // F8 with no demo saved yet plays nothing and leaves the scene's projectiles alone
                var stray = new GameObject("DemoStray").AddComponent<Projectile>();
                stray.speed = 0f;
                PlayerLoop.Press(KeyCode.F8);
                PlayerLoop.Step();
                bool strayAlive = stray;
                Object.Destroy(stray.gameObject);
                Assert.True(strayAlive);
                Assert.DoesNotContain("REPLAY", string.Join("\n", GUI.LastFrame));

                DemoFile d = DemoStore.Load(Record(at, enemy));
                int seq = d.frames[0].enemies.Single(e => Math.Abs(e.px - (at.x + 10)) < 0.01f).seq;
                Object.Destroy(coin);
                PlayerT.position = at + new Vector3(0, 0, -50);
                enemy.transform.position = at + new Vector3(10, 0, 40);

                PlayerLoop.Press(KeyCode.F8);
                PlayerLoop.Step(30);
                // half way (0.5 s, frame 6): player and enemy on the track, the shot fired again by
                // the revolver, the missing coin spawned where it was, no wave spawns
                FrameData mid = d.frames[6];
                Assert.InRange(PlayerT.position.x, mid.player.px - 0.01f, d.frames[7].player.px);
                Assert.Equal((at.y, at.z), (PlayerT.position.y, PlayerT.position.z));
                EntSnap me = mid.enemies.Single(s => s.seq == seq);
                Assert.Equal(new Vector3(me.px, me.py, me.pz), enemy.transform.position);
                Projectile shot = Assert.Single(Object.FindObjectsOfType<Projectile>());
                Assert.Equal(("revolver0", gc.currentWeapon), (shot.weaponType, shot.sourceWeapon));
                GameObject spawnedCoin = Assert.Single(Coins());
                Assert.NotSame(coinPrefab, spawnedCoin);
                Assert.Equal(at + new Vector3(0, 0, 5), spawnedCoin.transform.position);
                spawn.Invoke(wave, null);
                Assert.Empty(Spawned());
                Assert.Contains("REPLAY", string.Join("\n", GUI.LastFrame));

                // free-fly camera (F9): the mouse moved up looks up, moved sideways turns about the
                // world's up axis with no roll; F9 again goes back to the track
                var cam = Camera.main.transform;
                PlayerLoop.Press(KeyCode.F9);
                PlayerLoop.MoveMouse(0f, 10f);
                PlayerLoop.Step();
                Assert.True(cam.forward.y > 0.3f);
                PlayerLoop.MoveMouse(20f, 0f);
                PlayerLoop.Step();
                Assert.Equal(0f, (cam.rotation * Vector3.right).y, 3);
                PlayerLoop.Press(KeyCode.F9);

                // finished: the last frame's poses stay, the spawned coin and the shot are gone,
                // waves spawn again
                PlayerLoop.Step(40);
                FrameData last = d.frames[^1];
                Assert.Equal(new Vector3(last.player.px, last.player.py, last.player.pz), PlayerT.position);
                EntSnap le = last.enemies.Single(s => s.seq == seq);
                Assert.Equal(new Vector3(le.px, le.py, le.pz), enemy.transform.position);
                Assert.False(spawnedCoin);
                Assert.Empty(Coins());
                Assert.Empty(Object.FindObjectsOfType<Projectile>());
                Assert.DoesNotContain("REPLAY", string.Join("\n", GUI.LastFrame));
                spawn.Invoke(wave, null);
                Assert.Single(Spawned());
            });
        }
        finally
        {
            if (revolver != null) revolver.coin = oldCoin;
            foreach (var g in Spawned()) Object.Destroy(g);
            foreach (var g in new[] { enemy, coin, coinPrefab, wavePrefab, wave.gameObject }) Object.Destroy(g);
        }
    }

    [Fact]
    public void StoreDeletesOneOrAllAndLoadsNothingFromMissingOrEmptyFiles()
    {
        Loaded.Ensure();
        DemoStore.DeleteAll();
        try
        {
            var frames = new System.Collections.Generic.List<FrameData> { new FrameData { player = new PlayerSnap { px = 1 } } };
            Assert.True(DemoStore.Save(new DemoFile { level = "a/b", fps = 12, frames = frames }, out string p1));
            Assert.Equal("a_b_", Path.GetFileName(p1).Substring(0, 4));
            Assert.True(DemoStore.Save(new DemoFile { level = "empty", fps = 12, frames = new() }, out string p2));
            File.WriteAllText(Path.Combine(DemoStore.RootDir, "broken.json"), "{not json");
            string f1 = Path.GetFileName(p1), f2 = Path.GetFileName(p2);
            Assert.Equal(1f, DemoStore.Load(f1).frames[0].player.px);
            Assert.Null(DemoStore.Load(f2));
            Assert.Null(DemoStore.Load("broken.json"));
            Assert.Null(DemoStore.Load("missing.json"));
            Assert.True(DemoStore.DeleteFile(f1));
            Assert.False(DemoStore.DeleteFile(f1));
            Assert.Null(DemoStore.Load(f1));
            Assert.Equal(new[] { f2, "broken.json" }.OrderBy(x => x), DemoStore.ListFiles().OrderBy(x => x));
            Assert.Equal(2, DemoStore.DeleteAll());
            Assert.Empty(DemoStore.ListFiles());
        }
        finally { DemoStore.DeleteAll(); }
    }
}
