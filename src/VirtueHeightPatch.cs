/*
 * Harmony prefix on Drone.GetHurt(Vector3, float, GameObject, bool). While KeepVirtueHeight is on
 * and the hurt drone's EnemyIdentifier is a Virtue, the vertical part of the hit force is zeroed,
 * so the Virtue keeps its hover height but still takes the horizontal push and the damage. Other
 * drones, and every drone with the switch off, are left unchanged.
 */
using System;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// 美德受击保持悬浮：只去掉受击力的垂直分量 / Virtue keeps height: drops only the vertical force.
    /// </summary>
    public static class VirtueHeightPatch
    {
        private static bool _warned;

        /// <summary>GetHurt 的前缀；始终放行原方法。</summary>
        public static void Prefix(Drone __instance, ref Vector3 force)
        {
            if (!CoinIdolIgnorePlugin.KeepVirtueHeight || __instance == null) return;
            try
            {
                var eid = __instance.GetComponent<EnemyIdentifier>();
                if (eid != null && eid.enemyType == EnemyType.Virtue) force.y = 0f;
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; CoinIdolIgnorePlugin.Log?.LogWarning("[coin-idol] 美德高度保持失败: " + e.Message); }
            }
        }
    }
}
