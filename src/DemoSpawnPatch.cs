/*
 * Stops the game's wave spawner from spawning enemies while DemoPlayer.BlockEnemySpawn is set.
 * Install finds the non-public instance method SpawnEnemy on ActivateNextWave by name and attaches
 * Prefix through Harmony. When Prefix returns false, Harmony skips the original method. If the
 * type or method is missing, or patching throws, a warning is logged and spawning is left as it
 * was.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal static class DemoSpawnPatch
    {
        public static void Install(Harmony harmony, ManualLogSource log)
        {
            try
            {
                Type wave = AccessTools.TypeByName("ActivateNextWave");
                var target = wave?.GetMethod(
                    "SpawnEnemy",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (target == null)
                {
                    log?.LogWarning("[demo] 未找到 ActivateNextWave.SpawnEnemy，原生刷怪屏蔽不生效。");
                    return;
                }

                var prefix = typeof(DemoSpawnPatch).GetMethod(nameof(Prefix), BindingFlags.Public | BindingFlags.Static);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                log?.LogInfo("[demo] 已挂接波次刷怪屏蔽补丁。");
            }
            catch (Exception e)
            {
                log?.LogWarning("[demo] 刷怪屏蔽补丁挂载失败: " + e.Message);
            }
        }

        public static bool Prefix()
        {
            return !DemoPlayer.BlockEnemySpawn;
        }
    }
}
