/*
 * Records each style-point award passed to OnPoint together with the HUD's rank index and meter at
 * that moment. The eight newest entries stay in Recent for display, and LastLine summarizes the
 * latest. When LedgerLog is on, each entry becomes a CSV row in a shared buffer. The file opens
 * lazily on the first row, and rows reach disk past 32 KB, on a three-second Tick, or via Flush,
 * OpenFolder and Shutdown. Any write error stops CSV logging for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyraro.Ultrakill.CoinIdolIgnore;

/// <summary>记下每次风格加分（点数、名称、档位、计量条），可选追加写入 CSV。</summary>
internal static class StyleLedger
{
    /// <summary>
    /// Entries retained in Recent; older ones are removed from the front.
    /// </summary>
    private const int Keep = 8;
    internal static int LastPoints { get; private set; }
    internal static IReadOnlyList<Entry> RecentEntries => Recent;
    private static readonly List<Entry> Recent = new List<Entry>();
    /// <summary>
    /// CSV text not yet written to the file, shared by AppendCsv and Flush.
    /// </summary>
    private static readonly StringBuilder Buf = new StringBuilder();
    internal static string LastLine { get; private set; } = "等待第一次加分 / waiting for the first point event";
    /// <summary>
    /// Unscaled time of the latest award; -999 before any.
    /// </summary>
    internal static float LastAt { get; private set; } = -999f;

    internal sealed class Entry
    {
        public float Time;
        public int Points;
        public string Name;
        public int RankIndex;
        public float Meter;
        public float MaxMeter;
    }

    /// <summary>
    /// Timestamps use unscaled time, so they advance regardless of time scale; exceptions become
    /// warnings instead of reaching the caller.
    /// </summary>
    internal static void OnPoint(StyleCalculator __instance, int points, string pointName, EnemyIdentifier eid)
    {
        try
        {
            var hud = GameRefs.Hud();
            if (hud == null && __instance != null) hud = __instance.shud; // 取不到全局 HUD 时退回计算器自带的引用
            int rankIdx = GameRefs.RankIndex(hud);
            float meter = GameRefs.Meter(hud);
            float max = GameRefs.RankMax(hud);
            var e = new Entry
            {
                Time = Time.unscaledTime,
                Points = points,
                Name = ResolveName(pointName, eid),
                RankIndex = rankIdx,
                Meter = meter,
                MaxMeter = max,
            };
            Recent.Add(e);
            while (Recent.Count > Keep) Recent.RemoveAt(0);
            LastPoints = points;
            LastAt = e.Time;
            // Example: max 100 and meter 37.6 show 62 to the next rank; a meter past max shows 0,
            // and the part is omitted when max is 0.
            LastLine = $"最近 +{points} {Short(e.Name)}   档位 {rankIdx}"
                       + (max > 0f ? $"   离下一档 {Mathf.Max(0, Mathf.RoundToInt(max - meter))}" : "");
            if (LabState.LedgerLog)
            {
                AppendCsv(e);
            }
        }
        catch (Exception ex)
        {
            CoinIdolIgnorePlugin.Log?.LogWarning("[ledger] 记分失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the given point name, else the enemy type lower-cased plus " dmg", else "style
    /// bonus".
    /// </summary>
    private static string ResolveName(string pointName, EnemyIdentifier eid)
    {
        if (!string.IsNullOrEmpty(pointName)) return pointName;
        try
        {
            if (eid != null)
            {
                string n = eid.enemyType.ToString();
                if (!string.IsNullOrEmpty(n)) return n.ToLowerInvariant() + " dmg";
            }
        }
        catch { }
        return "style bonus";
    }

    private static void AppendCsv(Entry e)
    {
        if (_csvFailed) return;
        try
        {
            if (_csv == null) OpenCsv();
            if (_csv == null) return;
            // Columns follow the header: UTC time, scene, points, quoted style name, rank index,
            // meter to two decimals, max meter as a whole number.
            Buf.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Buf.Append(',').Append(SceneTag());
            Buf.Append(',').Append(e.Points);
            Buf.Append(',');
            // 名称自己可能带逗号 —— 手写转义，至少把引号换掉。
            Buf.Append('"').Append((e.Name ?? "").Replace("\"", "'")).Append('"');
            Buf.Append(',').Append(e.RankIndex);
            Buf.Append(',').Append(e.Meter.ToString("0.##", CultureInfo.InvariantCulture));
            Buf.Append(',').Append(e.MaxMeter.ToString("0", CultureInfo.InvariantCulture));
            Buf.Append('\n');
            if (Buf.Length > 32 * 1024) Flush();
        }
        catch (Exception ex)
        {
            _csvFailed = true;
            CoinIdolIgnorePlugin.Log?.LogWarning("[ledger] CSV 写入失败，已停止记录: " + ex.Message);
        }
    }

    // ===== 追加写 CSV =====

    private static StreamWriter _csv;
    private static float _flushAt;
    private static bool _csvFailed;

    private static string SceneTag()
    {
        try
        {
            string s = SceneManager.GetActiveScene().name;
            // Commas become underscores because the scene column is not quoted.
            return string.IsNullOrEmpty(s) ? "-" : s.Replace(',', '_');
        }
        catch { return "-"; }
    }

    private static void OpenCsv()
    {
        try
        {
            string path = LabState.LedgerPath;
            // The header is written only when the file did not exist before opening.
            bool fresh = !File.Exists(path);
            // UTF8Encoding(false) writes no byte order mark.
            _csv = new StreamWriter(path, append: true, new UTF8Encoding(false));
            if (fresh) _csv.WriteLine("time_utc,scene,points,style,rank_index,meter,max_meter");
            _flushAt = Time.unscaledTime + 3f;
            CoinIdolIgnorePlugin.Log?.LogInfo("[ledger] 账本文件: " + path);
        }
        catch (Exception ex)
        {
            _csvFailed = true;
            CoinIdolIgnorePlugin.Log?.LogWarning("[ledger] 打不开 CSV: " + ex.Message);
        }
    }

    internal static void Tick()
    {
        if (_csv == null) return;
        if (Time.unscaledTime >= _flushAt) { _flushAt = Time.unscaledTime + 3f; Flush(); }
    }

    internal static void Flush()
    {
        if (_csv == null || _csvFailed) return;
        try { if (Buf.Length > 0) { _csv.Write(Buf.ToString()); Buf.Length = 0; } _csv.Flush(); }
        catch (Exception ex)
        {
            _csvFailed = true;
            CoinIdolIgnorePlugin.Log?.LogWarning("[ledger] CSV 写入失败，已停止记录: " + ex.Message);
        }
    }

    internal static void ClearRecent() { Recent.Clear(); LastLine = "已清空显示 / cleared"; }

    internal static void Shutdown()
    {
        Flush();
        try { _csv?.Dispose(); } catch { }
        // With _csv null, a later row reopens the file in append mode.
        _csv = null;
    }

    internal static string OpenFolder()
    {
        Flush();
        string path = LabState.LedgerPath;
        // Flushes pending rows and creates the file with a header if missing, then returns its
        // path.
        try { if (!File.Exists(path)) File.WriteAllText(path, "time_utc,scene,points,style,rank_index,meter,max_meter\n"); } catch { }
        return path;
    }

    /// <summary>
    /// Null or empty becomes "?"; names longer than 18 characters keep their first 18.
    /// </summary>
    internal static string Short(string s) => string.IsNullOrEmpty(s) ? "?" : (s.Length > 18 ? s.Substring(0, 18) : s);
}
