/*
 * Holds the demo settings as static fields with their defaults, shared across the whole process
 * between the menu that writes them and the recorder, player and patches that read them. Nothing
 * here validates values; readers clamp them, as DemoRecorder clamps RecordFps to 5..60 each time
 * it uses it.
 */
using BepInEx.Logging;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// 录制 / 回放相关配置的静态容器，由配置菜单写入。
    /// </summary>
    internal static class DemoSettings
    {
        // 全局上下文
        internal static ManualLogSource Log;

        // ---- Demo / 录制回放 ----
        internal static bool Enabled = false;
        internal static KeyCode KeyRecord = KeyCode.F5;
        internal static KeyCode KeyPlay = KeyCode.F8;
        internal static KeyCode KeyFreeCam = KeyCode.F9;
        // 回放播放器热键
        internal static KeyCode KeyPause = KeyCode.P;          // 暂停/继续
        internal static KeyCode KeySpeed = KeyCode.O;          // 倍速
        internal static bool ShowRecordHint = true;   // "录制中"常驻提示
        internal static bool ShowPlayHint = true;     // "回放中"常驻提示
        internal static bool ReplayEnemySpawn = true;     // 回放时允许生成/显示回放敌人
        internal static bool ReplayFire = true;           // 回放时实际开枪可命中场景
        // ---- 录制 / 播放控制(由配置菜单写入) ----
        internal static bool PlayLatestOnPlay = true;   // 播放键播放最新(关则弹菜单选)
        internal static int RecordFps = 12;             // 录制帧率(5-60)
        // 是否"和游戏一样的 fps"录制。
        // false(默认): 采样被 1/RecordFps 的累积器门槛卡住,录制出来的逻辑 fps 恒为 RecordFps。
        // true: 不用累积器,每次 Tick 采一帧;文件 fps = 采样帧数 / 实际录制时长。
        internal static bool RecordFpsMatchGame = false;
        internal static float PlaySpeed = 1f;           // 回放倍速
        // 默认选中的录像文件名(空=未选/用最新)
        internal static string SelectedFile = "";
    }
}
