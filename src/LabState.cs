/*
 * Holds the mod's settings as static fields that the tweak code reads on every call, plus a data
 * folder under the BepInEx config path that is created on first use. Every field starts at the
 * default set here and is changed in place, with no locking. The movement and weapon handlers read
 * the switch, percent and stamina fields, and the key, HUD and saw fields are kept here for other
 * readers.
 */
using BepInEx;
using System;
using System.IO;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal static class LabState
    {
        internal static bool Dash;
        internal static bool NoAntiHp;
        internal static bool Punch;

        private static string _dataDir;
        /// <summary>
        /// The result is cached, so the folder is looked up or created only on the first read. If
        /// creating it throws, a warning is logged and the plain config folder is cached instead,
        /// and later reads never try again.
        /// </summary>
        internal static string DataDir
        {
            get
            {
                if (_dataDir != null) return _dataDir;
                try
                {
                    _dataDir = Path.Combine(Paths.ConfigPath, CoinIdolIgnorePlugin.GUID);
                    if (!Directory.Exists(_dataDir)) Directory.CreateDirectory(_dataDir);
                }
                catch (Exception e)
                {
                    CoinIdolIgnorePlugin.Log?.LogWarning("[lab] 数据目录创建失败: " + e.Message);
                    _dataDir = Paths.ConfigPath;
                }
                return _dataDir;
            }
        }

        /// <summary>
        /// Reading this goes through DataDir, so the first read may create the folder.
        /// </summary>
        internal static string LedgerPath => Path.Combine(DataDir, "style-ledger.csv");

        internal static bool LedgerLog = true;

        internal static bool HudOn = true;
        internal static int HudCorner = 0;
        internal static bool StatsOn = true;
        internal static int DpsWindow = 3;

        /// <summary>
        /// PostMove clamps this to 100–300 before writing it to boostCharge, so 50 gives 100 and
        /// 400 gives 300.
        /// </summary>
        internal static int DashStamina = 300;
        /// <summary>
        /// These are percent multipliers on the captured base values, and anything at or below 100
        /// keeps the base value unchanged.
        /// </summary>
        internal static int SpeedPct = 100;
        internal static int JumpPct = 100;

        internal static bool HammerNoHeat = true;

        /// <summary>
        /// PostCanSubmit and BeforeSubmit both check this flag.
        /// </summary>
        internal static bool NoLeaderboard = false;

        internal static bool SawGrindOn = true;
        internal static int SawGrindPct = 100;
        internal static bool SawGrindShatter = true;
        internal static bool SawGrindZap = true;
        internal static int SawGrindZapPct = 100;
        internal static bool SawGrindZapMulti = true;

        internal static KeyCode KeyHud = KeyCode.F3;
        internal static KeyCode KeyReset = KeyCode.F4;
        internal static KeyCode KeyAllOff = KeyCode.F6;

        internal static KeyCode KeyRestartLevel = KeyCode.F10;
        internal static KeyCode KeyRestartCP = KeyCode.F11;
        internal static int JumpBufferMs = 120;
        internal static int DashBufferMs = 100;
        internal static bool RestartInGrind = false;
    }
}
