/*
 * Looks up private game fields and methods by name once, through Harmony's AccessTools, and wraps
 * reads of them in helpers. When a member is missing, the object is null, or the read or cast
 * throws, each helper returns a neutral value (null, 0 or false) instead of failing. The player
 * and style HUD singletons are fetched the same way. RankMax joins the reflected rank index with
 * the HUD's public rank list to give the meter cap of the current rank.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal static class GameRefs
    {
        /// <summary>
        /// These fields stay null if a name is not found. Every helper tests for that before
        /// reading.
        /// </summary>
        internal static readonly FieldInfo HudMeter = AccessTools.Field(typeof(StyleHUD), "currentMeter");
        internal static readonly FieldInfo HudRankIndex = AccessTools.Field(typeof(StyleHUD), "_rankIndex");
        internal static readonly FieldInfo HudCombo = AccessTools.Field(typeof(StyleHUD), "comboActive");

        internal static readonly FieldInfo DashStorage = AccessTools.Field(typeof(NewMovement), "dashStorage");
        internal static readonly FieldInfo JumpCooldown = AccessTools.Field(typeof(NewMovement), "jumpCooldown");
        /// <summary>
        /// Returns false when the player or the field is missing, so a failed lookup reads as "not
        /// in cooldown".
        /// </summary>
        internal static bool InJumpCooldown(NewMovement nm)
        {
            if (nm == null || JumpCooldown == null) return false;
            try { return (bool)JumpCooldown.GetValue(nm); } catch { return false; }
        }

        /// <summary>
        /// The overload is chosen by the parameter types (Transform, EnemyIdentifier), so a change
        /// to the signature leaves this null.
        /// </summary>
        internal static readonly MethodInfo NailDamageEnemy = AccessTools.Method(
            typeof(Nail), "DamageEnemy", new[] { typeof(Transform), typeof(EnemyIdentifier) });
        internal static readonly MethodInfo NailSawBreak = AccessTools.Method(typeof(Nail), "SawBreak");
        internal static readonly FieldInfo NailSawHitEffect = AccessTools.Field(typeof(Nail), "sawHitEffect");
        internal static readonly FieldInfo NailSawBounceEffect = AccessTools.Field(typeof(Nail), "sawBounceEffect");

        /// <summary>
        /// Reading the singleton can throw, and this turns that into null. Callers still need to
        /// null-check the result.
        /// </summary>
        internal static StyleHUD Hud()
        {
            try { return MonoSingleton<StyleHUD>.Instance; } catch { return null; }
        }

        internal static NewMovement Player()
        {
            try { return MonoSingleton<NewMovement>.Instance; } catch { return null; }
        }

        internal static int RankIndex(StyleHUD hud)
        {
            if (hud == null || HudRankIndex == null) return 0;
            try { return (int)HudRankIndex.GetValue(hud); } catch { return 0; }
        }

        internal static float Meter(StyleHUD hud)
        {
            if (hud == null || HudMeter == null) return 0f;
            try { return (float)HudMeter.GetValue(hud); } catch { return 0f; }
        }

        internal static bool Combo(StyleHUD hud)
        {
            if (hud == null || HudCombo == null) return false;
            try { return (bool)HudCombo.GetValue(hud); } catch { return false; }
        }

        /// <summary>
        /// For example, index 2 with five ranks returns ranks[2].maxMeter, and an index past the
        /// end returns 0. Because RankIndex falls back to 0 when the field can't be read, a failed
        /// read gives the cap of the first rank.
        /// </summary>
        internal static float RankMax(StyleHUD hud)
        {
            if (hud == null || hud.ranks == null) return 0f;
            int i = RankIndex(hud);
            if (i < 0 || i >= hud.ranks.Count) return 0f;
            var r = hud.ranks[i];
            // The cast to object makes this a plain reference test, so no == operator defined on
            // the rank's type is used.
            return (object)r != null ? r.maxMeter : 0f;
        }
    }
}
