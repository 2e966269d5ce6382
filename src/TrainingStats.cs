/*
 * Read-only combat counters fed by a prefix/postfix pair on EnemyIdentifier.DeliverDamage. Pre
 * stores the enemy's health and dead flag in Harmony's __state; Post treats any drop in a living
 * enemy's health as a hit (a weak hit when the struck object is tagged Head), adds the damage to
 * the total and to a sliding window, and on the killing hit records the time since that enemy's
 * first hit and extends the kill streak. Tick turns the window into the current and peak DPS.
 * Damage itself is never changed; Reset clears everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore;

/// <summary>训练统计：命中、弱点命中率、滑窗 DPS、击杀耗时与连杀。只读，不改伤害。</summary>
internal static class TrainingStats
{
    /// <summary>
    /// A kill within this many seconds of the previous one extends the streak.
    /// </summary>
    private const float StreakGap = 3f;
    internal static int Hits { get; private set; }
    internal static int WeakHits { get; private set; }
    /// <summary>
    /// Weak hits as a percent of all hits, 0–100; 0 before any hit.
    /// </summary>
    internal static float WeakRate => Hits > 0 ? WeakHits * 100f / Hits : 0f;
    internal static float TotalDamage { get; private set; }
    internal static float CurrentDps { get; private set; }
    internal static float PeakDps { get; private set; }
    internal static int Streak { get; private set; }
    internal static int BestStreak { get; private set; }
    /// <summary>
    /// Seconds from an enemy's first hit to its killing hit; 0 or less means none yet.
    /// </summary>
    internal static float LastTtk { get; private set; }
    internal static float BestTtk { get; private set; }
    /// <summary>
    /// Unscaled time of each enemy's first hit, keyed by instance id; removed on its kill.
    /// </summary>
    private static readonly Dictionary<int, float> FirstHit = new Dictionary<int, float>();
    /// <summary>
    /// (time, damage) of recent hits, oldest first; Tick drops those outside the DPS window.
    /// </summary>
    private static readonly Queue<(float At, float Dmg)> Window = new Queue<(float At, float Dmg)>();
    private static float _lastKillAt = -999f;
    private static bool _preWarned, _postWarned;

    /// <summary>伤害结算前的敌人状态 / enemy state before the damage call.</summary>
    internal struct Before
    {
        public float Health;
        public bool Dead;
    }

    internal static void Pre(EnemyIdentifier __instance, out Before __state)
    {
        __state = default;
        try { __state = new Before { Health = __instance.health, Dead = __instance.dead }; }
        catch (Exception e)
        {
            if (!_preWarned) { _preWarned = true; CoinIdolIgnorePlugin.Log?.LogWarning("[lab] 统计读取血量失败: " + e.Message); }
        }
    }

    internal static void Post(EnemyIdentifier __instance, GameObject target, Before __state)
    {
        try
        {
            if (__instance == null || __state.Dead) return;
            float dmg = __state.Health - __instance.health;
            if (dmg <= 0f) return;
            float now = Time.unscaledTime;
            Hits++;
            if (target != null && target.CompareTag("Head")) WeakHits++;
            TotalDamage += dmg;
            Window.Enqueue((now, dmg));
            int id = __instance.GetInstanceID();
            if (!FirstHit.TryGetValue(id, out float first)) FirstHit[id] = first = now;
            if (!__instance.dead) return;
            // 击杀：记录耗时与连杀。A one-shot kill gives 0, which the HUD shows as none.
            FirstHit.Remove(id);
            LastTtk = now - first;
            if (LastTtk > 0f && (BestTtk <= 0f || LastTtk < BestTtk)) BestTtk = LastTtk;
            Streak = now - _lastKillAt <= StreakGap ? Streak + 1 : 1;
            _lastKillAt = now;
            if (Streak > BestStreak) BestStreak = Streak;
        }
        catch (Exception e)
        {
            if (!_postWarned) { _postWarned = true; CoinIdolIgnorePlugin.Log?.LogWarning("[lab] 统计失败: " + e.Message); }
        }
    }

    /// <summary>
    /// Drops hits older than LabState.DpsWindow seconds and divides the rest by the window.
    /// </summary>
    internal static void Tick()
    {
        float now = Time.unscaledTime, win = LabState.DpsWindow;
        while (Window.Count > 0 && now - Window.Peek().At > win) Window.Dequeue();
        float sum = 0f;
        foreach (var h in Window) sum += h.Dmg;
        CurrentDps = sum / win;
        if (CurrentDps > PeakDps) PeakDps = CurrentDps;
    }

    internal static void Reset()
    {
        Hits = WeakHits = Streak = BestStreak = 0;
        TotalDamage = CurrentDps = PeakDps = LastTtk = BestTtk = 0f;
        _lastKillAt = -999f;
        FirstHit.Clear();
        Window.Clear();
    }

    internal static string StatusLine()
    {
        if (Hits == 0) return "等待第一次命中 / waiting for the first hit";
        return $"命中 {Hits} 弱点 {WeakRate:0}% 峰值 {PeakDps:0.0} / hits {Hits}, weak {WeakRate:0}%, peak dps {PeakDps:0.0}";
    }
}
