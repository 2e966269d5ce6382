/*
 * Reads and writes a weapon's charge through reflection, for the recorder's per-frame charge
 * snapshot and the player's restore (per frame and before a replayed attack). The int charge is
 * Revolver's primaryCharge; the float charge is the first of FloatNames that the type has. Type
 * names resolve through AccessTools.TypeByName once and are cached, misses included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal static class WeaponChargeState
    {
        private const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        private static readonly string[] Weapons = { "Revolver", "Shotgun", "Nailgun", "RocketLauncher", "Railcannon", "ShotgunHammer" };
        // 浮点充能字段候选名，按顺序取第一个存在的。
        private static readonly string[] FloatNames = { "swingCharge", "chargeForce", "grenadeForce", "shootCharge", "pierceCharge", "pierceShotCharge", "coinCharge", "harpoonCharge", "heatCharge" };

        /// <summary>按名称解析已加载类型（缓存），找不到为 null。</summary>
        internal static Type ResolveType(string name)
        {
            if (!Types.TryGetValue(name, out Type t)) Types[name] = t = AccessTools.TypeByName(name);
            return t;
        }

        /// <summary>对象自身或子对象上的武器组件。</summary>
        internal static Component FindComponent(GameObject go)
        {
            if (go == null) return null;
            foreach (string n in Weapons)
            {
                Type t = ResolveType(n);
                if (t == null) continue;
                Component c = go.GetComponent(t) ?? go.GetComponentInChildren(t);
                if (c != null) return c;
            }
            return null;
        }

        internal static ChargeSnap Read(Component comp)
        {
            Type t = comp.GetType();
            var s = new ChargeSnap { type = t.Name, goName = comp.gameObject.name };
            if (t.GetField("primaryCharge", F)?.GetValue(comp) is int i) s.chargeInt = i;
            if (FloatField(t)?.GetValue(comp) is float f) s.chargeFloat = f;
            return s;
        }

        /// <summary>只写入录制到的值（&gt;= 0）。</summary>
        /// <remarks>
        /// A negative value means nothing was recorded, so 0 and positive values are written and -1
        /// leaves the field untouched. Only the first float name that exists on the type receives
        /// the value, even if SetValue throws. Used by the per-frame restore and by ApplyVariation.
        /// </remarks>
        internal static void Apply(object comp, ChargeSnap snap)
        {
            Type t = comp.GetType();
            if (snap.chargeInt >= 0)
                try { t.GetField("primaryCharge", F)?.SetValue(comp, snap.chargeInt); } catch { }
            if (snap.chargeFloat >= 0f)
                try { FloatField(t)?.SetValue(comp, snap.chargeFloat); } catch { }
        }

        private static FieldInfo FloatField(Type t) =>
            FloatNames.Select(n => t.GetField(n, F)).FirstOrDefault(f => f != null);
    }
}
