/*
 * Handlers in the Harmony patch-method style (__instance, __result) that apply the LabState
 * switches to the player's movement, weapon charges and hammer cooldowns each time they run.
 * PostMove acts as the gate: it copies the player's endlessMode into BlockedInGrind, and while
 * that flag is set it puts back the remembered base speeds while the other handlers return early.
 * Base walk speed and jump power are taken from the first movement call and serve as the reference
 * for the percent boosts, so the values seen first must be the unmodified ones. AllOff, StatusLine
 * and AnyOn reset or summarize the switches.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal static class MechanicsTweaks
    {
        /// <summary>
        /// A value of -1 means "not captured yet". ApplyMul captures the current value whenever the
        /// stored value is not positive.
        /// </summary>
        private static float _baseWalk = -1f;
        private static float _baseJump = -1f;
        /// <summary>
        /// Makes sure the hammer failure warning is logged only once per session.
        /// </summary>
        private static bool _heatWarned;

        /// <summary>
        /// Only PostMove updates this, so the other handlers see the value from the latest movement
        /// call. It is false until the first call.
        /// </summary>
        internal static bool BlockedInGrind { get; private set; }

        internal static void PostMove(NewMovement __instance)
        {
            if (__instance == null) return;
            try
            {
                // A warning is logged only when the flag turns on, not on every call.
                if (__instance.endlessMode != BlockedInGrind)
                {
                    BlockedInGrind = __instance.endlessMode;
                    if (BlockedInGrind)
                        CoinIdolIgnorePlugin.Log?.LogWarning("[mech] 检测到 CyberGrind，机制开关已临时失效。");
                }

                if (BlockedInGrind)
                {
                    // Returns after restoring, so no switch takes effect in this mode.
                    Restore(__instance);
                    return;
                }

                if (LabState.Dash)
                {
                    __instance.boostCharge = Mathf.Max(100f, Mathf.Clamp(LabState.DashStamina, 100, 300));
                }

                if (LabState.NoAntiHp)
                {
                    // Zeroed again on every call while the switch is on. Turning it off does not
                    // restore the old value.
                    __instance.antiHp = 0f;
                }

                ApplyMul(__instance, ref _baseWalk, LabState.SpeedPct, true);
                ApplyMul(__instance, ref _baseJump, LabState.JumpPct, false);
            }
            catch (Exception e)
            {
                CoinIdolIgnorePlugin.Log?.LogWarning("[mech] 应用开关失败: " + e.Message);
            }
        }

        internal static void PostCharges(WeaponCharges __instance)
        {
            if (__instance == null || BlockedInGrind) return;
            if (!LabState.Punch) return;
            // Any exception here is swallowed without logging.
            try { __instance.punchStamina = 1f; } catch { }
        }

        internal static void ClearHammerHeat(ShotgunHammer __instance)
        {
            if (__instance == null || BlockedInGrind) return;
            if (!LabState.HammerNoHeat) return;
            try
            {
                var charges = MonoSingleton<WeaponCharges>.Instance;
                if (charges == null || charges.shoaltcooldowns == null) return;
                // The hammer's variation is used as an index into the shared cooldown array, and
                // an index outside the array leaves everything unchanged.
                int idx = __instance.variation;
                if (idx < 0 || idx >= charges.shoaltcooldowns.Length) return;
                // Writes only when heat is present, so cooldowns that are already zero are left
                // alone.
                if (charges.shoaltcooldowns[idx] > 0f) charges.shoaltcooldowns[idx] = 0f;
            }
            catch (Exception e)
            {
                if (!_heatWarned)
                {
                    _heatWarned = true;
                    CoinIdolIgnorePlugin.Log?.LogWarning("[mech] 气锤过载清零失败: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Forces the result to false only when the flag is set, and otherwise the game's own
        /// result passes through.
        /// </summary>
        internal static void PostCanSubmit(ref bool __result)
        {
            if (LabState.NoLeaderboard) __result = false;
        }

        /// <summary>
        /// Returns false while the flag is set, which is how a Harmony prefix skips the original
        /// call.
        /// </summary>
        internal static bool BeforeSubmit()
        {
            return !LabState.NoLeaderboard;
        }

        /// <summary>
        /// With a captured base of 16, a pct of 150 gives 24 and a pct of 80 gives 16, so this can
        /// only raise the value. The 0.0005 tolerance avoids rewriting a value that already
        /// matches. Any other change to the field after capture is overwritten on the next call.
        /// </summary>
        private static void ApplyMul(NewMovement nm, ref float baseVal, int pct, bool walk)
        {
            float cur = walk ? nm.walkSpeed : nm.jumpPower;
            if (baseVal <= 0f) baseVal = cur;

            float target = pct <= 100 ? baseVal : baseVal * (pct / 100f);

            if (Mathf.Abs(cur - target) > 0.0005f)
            {
                if (walk) nm.walkSpeed = target;
                else nm.jumpPower = target;
            }
        }

        /// <summary>
        /// Restores only the values that were captured, so if none were taken yet the player is
        /// left as is.
        /// </summary>
        private static void Restore(NewMovement nm)
        {
            try
            {
                if (_baseWalk > 0f) nm.walkSpeed = _baseWalk;
                if (_baseJump > 0f) nm.jumpPower = _baseJump;
            }
            catch { }
        }

        /// <summary>
        /// Leaves NoLeaderboard, DashStamina, the HUD options, keys and the other saw settings
        /// unchanged.
        /// </summary>
        internal static void AllOff()
        {
            LabState.Dash = false;
            LabState.NoAntiHp = false;
            LabState.Punch = false;
            LabState.SpeedPct = 100;
            LabState.JumpPct = 100;
            LabState.HammerNoHeat = false;
            LabState.SawGrindOn = false;
        }

        /// <summary>
        /// For example, dash on with SpeedPct 150 gives the prefix followed by "dash spd150%". The
        /// saw settings are never listed.
        /// </summary>
        internal static string StatusLine()
        {
            if (BlockedInGrind) return "CyberGrind：开关已失效 / disabled";
            var sb = new System.Text.StringBuilder();
            if (LabState.Dash) sb.Append("dash ");
            if (LabState.NoAntiHp) sb.Append("noHardDmg ");
            if (LabState.Punch) sb.Append("punch ");
            if (LabState.HammerNoHeat) sb.Append("noHammerHeat ");
            if (LabState.SpeedPct != 100) sb.Append($"spd{LabState.SpeedPct}% ");
            if (LabState.JumpPct != 100) sb.Append($"jmp{LabState.JumpPct}% ");
            string s = sb.ToString().Trim();
            return s.Length > 0 ? "已开启: " + s : "当前全部关闭 / all off";
        }

        /// <summary>
        /// Checks the same switches StatusLine lists, but ignores BlockedInGrind, so this can be
        /// true while the tweaks are suspended.
        /// </summary>
        internal static bool AnyOn =>
            LabState.Dash || LabState.NoAntiHp || LabState.Punch ||
            LabState.HammerNoHeat || LabState.SpeedPct != 100 || LabState.JumpPct != 100;
    }
}
