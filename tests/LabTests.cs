/*
 * Checks the lab features against the live MonoSingleton instances: the style ledger's entries and
 * CSV rows, the movement and weapon switches in LabState, jackhammer heat, the leaderboard
 * opt-out, sawblades grinding near a magnet, and the training stats. Private fields and Update
 * methods are reached by reflection through Run, Field and SetField. Time advances with
 * PlayerLoop.Step at 60 steps a second, as the training test shows when 30 steps give a 0.5 s time
 * to kill. Each test saves the LabState values and object fields it changes and puts them back in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Cyraro.Ultrakill.CoinIdolIgnore;
using UnityEngine;
using Xunit;

public class LabTests
{
    /// <summary>
    /// Matches both public and non-public instance members. If a name is not found, GetMethod or
    /// GetField returns null and the helper fails with a NullReferenceException rather than an
    /// assertion.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// The ledger CSV's header; the file must hold it exactly once, even after the ledger is shut
    /// down and reopened.
    /// </summary>
    const string Header = "time_utc,scene,points,style,rank_index,meter,max_meter";

    static void Run(object o, string method) => o.GetType().GetMethod(method, Any).Invoke(o, null);
    static object Field(object o, string name) => o.GetType().GetField(name, Any).GetValue(o);
    static void SetField(object o, string name, object v) => o.GetType().GetField(name, Any).SetValue(o, v);

    /// <summary>
    /// Opens with FileShare.ReadWrite so the file can be read while the ledger still has it open
    /// for writing.
    /// </summary>
    static string ReadShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(fs).ReadToEnd();
    }

    [Fact]
    public void StyleLedgerRecordsEachAwardWithRankAndMeterAndWritesCsvRows()
    {
        Loaded.Ensure();
        var calc = MonoSingleton<StyleCalculator>.Instance;
        var hud = MonoSingleton<StyleHUD>.Instance;
        object meter0 = Field(hud, "currentMeter"), rank0 = Field(hud, "_rankIndex");
        bool log0 = LabState.LedgerLog;
        var go = new GameObject("LabLedgerEnemy");
        go.transform.position = new Vector3(1000, 0, 0);
        var eid = go.AddComponent<EnemyIdentifier>();
        eid.enemyType = EnemyType.HideousMass;
        // A random eight-character tag tells this run's rows apart from rows that earlier runs
        // left in the same CSV.
        string tag = "lab." + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            LabState.LedgerLog = true;
            SetField(hud, "_rankIndex", 2);
            SetField(hud, "currentMeter", 100.5f);
            // An award with an empty name and an enemy is listed under the enemy type in lower
            // case plus dmg, here hideousmass dmg.
            calc.AddPoints(7, "", eid);
            var e = StyleLedger.RecentEntries.Last();
            // Rank and meter are read back after the award rather than taken as the 2 and 100.5
            // set above. The entry must hold these values together with that rank's maxMeter.
            int rank = (int)Field(hud, "_rankIndex");
            float meter = (float)Field(hud, "currentMeter");
            Assert.Equal((7, "hideousmass dmg", rank, meter, hud.ranks[rank].maxMeter), (e.Points, e.Name, e.RankIndex, e.Meter, e.MaxMeter));
            // The summary line starts with the points, the name and the rank index.
            Assert.StartsWith("最近 +7 hideousmass dmg   档位 " + rank, StyleLedger.LastLine);

            // A named award keeps its name; its row waits in the buffer until Flush, and a reopened
            // file (after Shutdown) gets no second header.
            calc.AddPoints(9, tag, null);
            Assert.Equal(tag, StyleLedger.RecentEntries.Last().Name);
            // Before Flush the row is only buffered, so the file does not contain the tag yet.
            Assert.DoesNotContain(tag, ReadShared(LabState.LedgerPath));
            StyleLedger.Shutdown();
            calc.AddPoints(11, tag + "b", null);
            StyleLedger.Flush();
            var lines = ReadShared(LabState.LedgerPath).Split('\n');
            Assert.Equal(Header, lines[0]);
            Assert.Single(lines, l => l == Header);
            // The 7-point row ends with the scene, the points, the quoted name, the rank, the
            // meter with at most two decimals in invariant culture, and maxMeter with none; a
            // meter of 100.5 is written as 100.5.
            Assert.Contains(lines, l => l.EndsWith($",Level 0-1,7,\"hideousmass dmg\",{rank},{meter.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)},{hud.ranks[rank].maxMeter:0}"));
            Assert.Contains(lines, l => l.Contains($",9,\"{tag}\","));
            Assert.Contains(lines, l => l.Contains($",11,\"{tag}b\","));

            // With the CSV switch off the award is still listed but no row is written.
            LabState.LedgerLog = false;
            calc.AddPoints(5, tag + "off", null);
            StyleLedger.Flush();
            Assert.Equal(tag + "off", StyleLedger.RecentEntries.Last().Name);
            Assert.DoesNotContain(tag + "off", ReadShared(LabState.LedgerPath));
        }
        finally
        {
            LabState.LedgerLog = log0;
            SetField(hud, "currentMeter", meter0);
            SetField(hud, "_rankIndex", rank0);
            UnityEngine.Object.Destroy(go);
        }
    }

    [Fact]
    public void MechanicsSwitchesApplyOnMovementUpdateAndStopInCyberGrind()
    {
        Loaded.Ensure();
        var nm = MonoSingleton<NewMovement>.Instance;
        var wc = MonoSingleton<WeaponCharges>.Instance;
        var saved = (LabState.Dash, LabState.NoAntiHp, LabState.Punch, LabState.SpeedPct, LabState.JumpPct,
            LabState.DashStamina, LabState.HammerNoHeat, LabState.SawGrindOn);
        // The movement values the switches overwrite are saved too, since Update changes them on
        // the live singletons.
        var nm0 = (nm.boostCharge, nm.antiHp, nm.walkSpeed, nm.jumpPower, wc.punchStamina);
        float walk = nm.walkSpeed, jump = nm.jumpPower;
        try
        {
            (LabState.Dash, LabState.NoAntiHp, LabState.Punch, LabState.SpeedPct, LabState.JumpPct, LabState.DashStamina, LabState.HammerNoHeat) =
                (true, true, true, 150, 120, 250, true);
            (nm.boostCharge, nm.antiHp, wc.punchStamina) = (0f, 50f, 0f);
            Run(nm, "Update");
            Run(wc, "Update");
            // DashStamina 250 raises boostCharge from 0 to 250, NoAntiHp clears the 50 antiHp, and
            // Punch fills punchStamina to 1.
            Assert.Equal((250f, 0f, 1f), (nm.boostCharge, nm.antiHp, wc.punchStamina));
            // SpeedPct 150 and JumpPct 120 scale the base values read before the switches were
            // set: walk times 1.5 and jump times 1.2.
            Assert.Equal(walk * 1.5f, nm.walkSpeed, 3);
            Assert.Equal(jump * 1.2f, nm.jumpPower, 3);
            // The status line lists the active switches in this order, with the two percentages
            // last.
            Assert.Equal("已开启: dash noHardDmg punch noHammerHeat spd150% jmp120%", MechanicsTweaks.StatusLine());

            // CyberGrind: the base speeds come back and no switch acts.
            nm.endlessMode = true;
            (nm.boostCharge, nm.antiHp, wc.punchStamina) = (0f, 50f, 0f);
            Run(nm, "Update");
            Run(wc, "Update");
            // With endlessMode set, walk and jump return to their base values and antiHp keeps its
            // 50.
            Assert.Equal((walk, jump, 50f), (nm.walkSpeed, nm.jumpPower, nm.antiHp));
            // The refills are checked only as not happening: boostCharge stays under 100 and
            // punchStamina under 1.
            Assert.True(nm.boostCharge < 100f && wc.punchStamina < 1f);
            Assert.StartsWith("CyberGrind", MechanicsTweaks.StatusLine());

            nm.endlessMode = false;
            // AllOff clears the boolean switches, and after the next Update the speeds are back at
            // base.
            MechanicsTweaks.AllOff();
            Run(nm, "Update");
            Assert.Equal((walk, jump), (nm.walkSpeed, nm.jumpPower));
            Assert.False(LabState.Dash || LabState.NoAntiHp || LabState.Punch || LabState.HammerNoHeat || LabState.SawGrindOn);
            Assert.Equal("当前全部关闭 / all off", MechanicsTweaks.StatusLine());
        }
        finally
        {
            (LabState.Dash, LabState.NoAntiHp, LabState.Punch, LabState.SpeedPct, LabState.JumpPct,
                LabState.DashStamina, LabState.HammerNoHeat, LabState.SawGrindOn) = saved;
            nm.endlessMode = false;
            Run(nm, "Update");
            (nm.boostCharge, nm.antiHp, nm.walkSpeed, nm.jumpPower, wc.punchStamina) = nm0;
        }
    }

    [Fact]
    public void JackhammerRedHitHeatIsClearedOnlyWhileNoHeatIsOn()
    {
        Loaded.Ensure();
        var wc = MonoSingleton<WeaponCharges>.Instance;
        // A copy, because the test writes into the array itself, and keeping the same reference
        // would not undo those writes.
        var cool0 = (float[])wc.shoaltcooldowns.Clone();
        bool on0 = LabState.HammerNoHeat;
        var enemy = Host.MakeEnemy("LabHammerTarget", EnemyType.Stray, new Vector3(1500, 0, 2), 100f);
        var go = new GameObject("LabHammer");
        go.transform.position = new Vector3(1500, 0, 0);
        var hammer = go.AddComponent<ShotgunHammer>();
        hammer.variation = 1;
        var eid = enemy.GetComponent<EnemyIdentifier>();
        try
        {
            LabState.HammerNoHeat = true;
            // A full swing charge on variation 1; the hit takes health from 100 to 97, and
            // cooldown slot 1 is the one checked.
            hammer.swingCharge = 1f;
            hammer.DeliverDamage(eid);
            Assert.Equal(97f, eid.health);
            Assert.Equal(0f, wc.shoaltcooldowns[1]);

            LabState.HammerNoHeat = false;
            hammer.DeliverDamage(eid);
            // With the switch off, the same hit leaves 7 in slot 1, which the next Update with the
            // switch on must clear.
            Assert.Equal(7f, wc.shoaltcooldowns[1]);

            // Heat left over is cleared before the hammer's next Update once the switch is on.
            LabState.HammerNoHeat = true;
            Run(hammer, "Update");
            Assert.Equal(0f, wc.shoaltcooldowns[1]);
        }
        finally
        {
            LabState.HammerNoHeat = on0;
            wc.shoaltcooldowns = cool0;
            UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(enemy);
        }
    }

    [Fact]
    public void LeaderboardOptOutBlocksCanSubmitAndEverySubmit()
    {
        Loaded.Ensure();
        var lb = MonoSingleton<LeaderboardController>.Instance;
        bool on0 = LabState.NoLeaderboard;
        // Other tests may have left submissions, so counts are taken relative to n0.
        int n0 = lb.submissions.Count;
        // One level score, one CyberGrind score and one fish size make three submissions in all.
        void SubmitAll()
        {
            lb.SubmitLevelScore("0-1", 3, 60f, 10, 1000, 0);
            lb.SubmitCyberGrindScore(3, 5f, 20, 2000, 120f);
            lb.SubmitFishSize(4);
        }
        try
        {
            LabState.NoLeaderboard = true;
            Assert.False(lb.CanSubmitScores);
            SubmitAll();
            Assert.Equal(n0, lb.submissions.Count);

            LabState.NoLeaderboard = false;
            Assert.True(lb.CanSubmitScores);
            SubmitAll();
            Assert.Equal(n0 + 3, lb.submissions.Count);
        }
        finally
        {
            LabState.NoLeaderboard = on0;
            // Removes only the entries this test added.
            lb.submissions.RemoveRange(n0, lb.submissions.Count - n0);
        }
    }

    /// <summary>
    /// Builds a magnet and a sawblade Nail with the given damage, hitAmount and multiHitAmount, and
    /// registers the saw's Rigidbody in the magnet's sawblades list.
    /// </summary>
    static (GameObject magnet, Nail saw) Orbit(Vector3 magnetAt, Vector3 sawAt, float damage, float hitAmount, int multi)
    {
        var mgo = new GameObject("LabMagnet");
        mgo.transform.position = magnetAt;
        var magnet = mgo.AddComponent<Magnet>();
        var sgo = new GameObject("LabSaw");
        sgo.transform.position = sawAt;
        var saw = sgo.AddComponent<Nail>();
        (saw.sawblade, saw.damage, saw.hitAmount, saw.multiHitAmount) = (true, damage, hitAmount, multi);
        saw.rb = sgo.AddComponent<Rigidbody>();
        magnet.sawblades.Add(saw.rb);
        return (mgo, saw);
    }

    [Fact]
    public void SawOrbitingAMagnetInAnEnemyBitesInSegmentsAndShattersWhenSpent()
    {
        Loaded.Ensure();
        var saved = (LabState.SawGrindOn, LabState.SawGrindPct, LabState.SawGrindShatter);
        var enemy = Host.MakeEnemy("LabSawHost", EnemyType.Stray, new Vector3(1200, 0, 0), 100f);
        var eid = enemy.GetComponent<EnemyIdentifier>();
        // The enemy at (1200, 0, 0) is one unit from the magnet at (1200, 0, -1), with the saw one
        // unit to the magnet's side. The saw has damage 2, hitAmount 3 and two segments per bite.
        var (magnet, saw) = Orbit(new Vector3(1200, 0, -1), new Vector3(1201, 0, -1), 2f, 3f, 2);
        try
        {
            (LabState.SawGrindOn, LabState.SawGrindPct, LabState.SawGrindShatter) = (true, 100, true);
            // First bite: two segments, the first at once, the second 0.15 s later.
            PlayerLoop.Step();
            // The first segment lands on the first step: 2 damage takes health from 100 to 98 and
            // spends one point of hitAmount.
            Assert.Equal((98f, 2f), (eid.health, saw.hitAmount));
            // Seven steps in, about 0.117 s, the second segment is not due yet.
            PlayerLoop.Step(6);
            Assert.Equal(98f, eid.health);
            // At eleven steps, about 0.183 s, the second segment has landed: health 96, hitAmount
            // 1.
            PlayerLoop.Step(4);
            Assert.Equal((96f, 1f), (eid.health, saw.hitAmount));
            // A Unity object converts to false once destroyed, so true here means the saw still
            // exists.
            Assert.True((bool)saw);
            // Second bite after the 0.2 s cooldown spends the last point, and the saw shatters.
            PlayerLoop.Step(5);
            Assert.Equal((94f, 0f), (eid.health, saw.hitAmount));
            // hitAmount reached 0 with SawGrindShatter on, so the saw is gone, and the next 20
            // steps deal nothing more.
            Assert.False((bool)saw);
            PlayerLoop.Step(20);
            Assert.Equal(94f, eid.health);
        }
        finally
        {
            (LabState.SawGrindOn, LabState.SawGrindPct, LabState.SawGrindShatter) = saved;
            UnityEngine.Object.Destroy(saw.gameObject);
            UnityEngine.Object.Destroy(magnet);
            UnityEngine.Object.Destroy(enemy);
        }
    }

    [Fact]
    public void SawDealsNothingWithNoEnemyNearTheMagnetOrOnTheFarSide()
    {
        Loaded.Ensure();
        var saved = (LabState.SawGrindOn, LabState.SawGrindPct);
        var enemy = Host.MakeEnemy("LabSawFarHost", EnemyType.Stray, new Vector3(1300, 0, 0), 100f);
        var eid = enemy.GetComponent<EnemyIdentifier>();
        // This saw sits at z -3, on the far side of its magnet from the enemy at z 0.
        var (farMagnet, farSaw) = Orbit(new Vector3(1300, 0, -1), new Vector3(1300, 0, -3), 2f, 3f, 1);
        // This magnet stands 50 units from the enemy.
        var (lonelyMagnet, lonelySaw) = Orbit(new Vector3(1350, 0, 0), new Vector3(1349, 0, 0), 2f, 3f, 1);
        try
        {
            (LabState.SawGrindOn, LabState.SawGrindPct) = (true, 100);
            PlayerLoop.Step(30);
            Assert.Equal(100f, eid.health);
            Assert.Equal((3f, 3f), (farSaw.hitAmount, lonelySaw.hitAmount));
            Assert.True(farSaw && lonelySaw);
        }
        finally
        {
            (LabState.SawGrindOn, LabState.SawGrindPct) = saved;
            foreach (var o in new UnityEngine.Object[] { farSaw.gameObject, farMagnet, lonelySaw.gameObject, lonelyMagnet, enemy })
                UnityEngine.Object.Destroy(o);
        }
    }

    [Fact]
    public void TrainingStatsCountHitsWeakHitsKillsStreakAndDps()
    {
        Loaded.Ensure();
        TrainingStats.Reset();
        var a = Host.MakeEnemy("LabStatsA", EnemyType.Stray, new Vector3(1100, 0, 0), 10f);
        var b = Host.MakeEnemy("LabStatsB", EnemyType.Stray, new Vector3(1110, 0, 0), 2f);
        var ea = a.GetComponent<EnemyIdentifier>();
        var eb = b.GetComponent<EnemyIdentifier>();
        // a's SphereCollider child serves as the head, and hits on it count as weak hits.
        var head = a.GetComponentInChildren<SphereCollider>().gameObject;
        void Hit(EnemyIdentifier e, GameObject target, float dmg) => e.DeliverDamage(target, Vector3.zero, e.transform.position, dmg, false);
        try
        {
            Hit(ea, a, 3f);
            Hit(ea, head, 3f);
            // One body hit and one head hit give 2 hits, 1 weak, a 50 percent weak rate and 6
            // damage.
            Assert.Equal((2, 1, 50f, 6f), (TrainingStats.Hits, TrainingStats.WeakHits, TrainingStats.WeakRate, TrainingStats.TotalDamage));
            Assert.True(TrainingStats.LastTtk <= 0f && TrainingStats.Streak == 0);

            PlayerLoop.Step(30);
            Hit(ea, a, 10f); // kill, 0.5 s after the first hit
            // 30 steps at 60 a second are the 0.5 s between the first hit and the kill.
            Assert.Equal(0.5f, TrainingStats.LastTtk, 2);
            Hit(eb, b, 5f);  // one-shot kill within the streak gap
            // TotalDamage sums the amounts passed: 6 + 10 + 5 = 21.
            Assert.Equal((2, 2, 4, 21f), (TrainingStats.Streak, TrainingStats.BestStreak, TrainingStats.Hits, TrainingStats.TotalDamage));
            Assert.Equal(0.5f, TrainingStats.BestTtk, 2);

            Hit(ea, a, 3f); // dead: nothing counted
            Assert.Equal((4, 21f), (TrainingStats.Hits, TrainingStats.TotalDamage));

            PlayerLoop.Step();
            float win = LabState.DpsWindow;
            // All 21 damage lies within the DPS window, so the current value is 21 divided by the
            // window's length in seconds.
            Assert.Equal(21f / win, TrainingStats.CurrentDps, 3);
            // 0.25 s past the window of the first two hits: only the kills' 15 remain.
            PlayerLoop.Step((int)(win * 60) - 16);
            // The first two hits were 30 + 1 + win × 60 − 16 = win × 60 + 15 steps ago, outside
            // the window. The kills came 15 steps fewer ago, inside it, and make 10 + 5 = 15.
            Assert.Equal(15f / win, TrainingStats.CurrentDps, 3);
            Assert.Equal(21f / win, TrainingStats.PeakDps, 3);

            TrainingStats.Reset();
            PlayerLoop.Step();
            // Reset clears the counts, the damage, the peak and the best streak.
            Assert.Equal((0, 0, 0f, 0f, 0), (TrainingStats.Hits, TrainingStats.WeakHits, TrainingStats.TotalDamage, TrainingStats.PeakDps, TrainingStats.BestStreak));
            Assert.Equal("等待第一次命中 / waiting for the first hit", TrainingStats.StatusLine());
        }
        finally
        {
            UnityEngine.Object.Destroy(a);
            UnityEngine.Object.Destroy(b);
        }
    }
}
