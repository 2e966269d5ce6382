/*
 * Keeps the player's own shotgun shells from being parried back, and refuses parries on nails that
 * SawbladeGuard flags. TryParryPrefix and Prefix are Harmony prefixes: returning false skips the
 * game's method, and TryParryPrefix also sets the reported result to false. The shell test is
 * shared by both. It first checks the weapon tag, then falls back to a ShotgunShell component on a
 * friendly projectile.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// 战斗训练用：禁止玩家霰弹枪的弹壳被打反。
    /// </summary>
    public static class ShotgunShellPatch
    {
        /// <summary>TryParry 的前缀。</summary>
        public static bool TryParryPrefix(Transform target, bool canProjectileBoost, ref bool __result)
        {
            if (target == null) return true;

            Projectile proj;
            try
            {
                // The nail check runs before the shell setting is read, so flagged nails are
                // refused even when shell blocking is off. An exception here is only logged, and
                // the shell check still runs.
                if (SawbladeGuard.ShouldBlockNail(target.GetComponent<Nail>()))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                CoinIdolIgnorePlugin.Log?.LogWarning("[coin-idol] 入口 Nail 检查异常: " + ex.Message);
            }

            if (!CoinIdolIgnorePlugin.DisableShotgunShellPunch) return true;

            // GetComponentInParent also searches ancestors, so a hit on a child collider still
            // finds the projectile.
            try { proj = target.GetComponentInParent<Projectile>(); }
            catch { return true; }

            if (proj == null) return true;

            if (IsPlayerShotgunShell(proj))
            {
                __result = false;
                return false;
            }

            return true;
        }

        /// <summary>Projectile 的兜底前缀。</summary>
        public static bool Prefix(Projectile proj)
        {
            if (proj == null) return true;
            if (!CoinIdolIgnorePlugin.DisableShotgunShellPunch) return true;
            // A fallback for paths that don't go through TryParry. It has no result to set, so it
            // only skips the original.
            if (IsPlayerShotgunShell(proj)) return false;
            return true;
        }

        private static bool IsPlayerShotgunShell(Projectile proj)
        {
            try
            {
                string t = proj.weaponType;
                // The match ignores case, so a tag such as "Shotgun" counts. Any exception makes
                // the projectile count as not a player shell.
                if (!string.IsNullOrEmpty(t)
                    && t.StartsWith("shotgun", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (proj.GetComponent<ShotgunShell>() != null && IsFriendly(proj))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        private static bool IsFriendly(Projectile proj)
        {
            if (proj.playerBullet) return true;
            if (proj.friendly) return true;
            return SourceWeaponIsCurrentWeapon(proj);
        }

        private static bool SourceWeaponIsCurrentWeapon(Projectile proj)
        {
            try
            {
                if (proj.sourceWeapon == null) return false;
                // GunControl is found by name through reflection. A static property named Instance
                // is preferred over a static field of that name; both may be declared on a base
                // class (MonoSingleton<T>), hence FlattenHierarchy.
                Type gcType = AccessTools.TypeByName("GunControl");
                if (gcType == null) return false;

                PropertyInfo instProp = gcType.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                FieldInfo instField = gcType.GetField("Instance",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                object gc = instProp != null ? instProp.GetValue(null) :
                    instField != null ? instField.GetValue(null) : null;
                if (gc == null) return false;

                PropertyInfo cwProp = AccessTools.Property(gc.GetType(), "currentWeapon");
                FieldInfo cwField = AccessTools.Field(gc.GetType(), "currentWeapon");
                object currentWeapon = cwProp != null ? cwProp.GetValue(gc) :
                    cwField != null ? cwField.GetValue(gc) : null;
                // This is a reference comparison. It is false when currentWeapon is null or can't
                // be found.
                return (object)proj.sourceWeapon == currentWeapon;
            }
            catch
            {
                return false;
            }
        }
    }
}
