/*
 * Hooks each weapon's fire method and the punch start with one shared Harmony prefix that, while a
 * recording runs, hands the attack to DemoRecorder.RecordAttack with what DemoPlayer needs to
 * replay it: "Type.Method", the weapon object's name, variation, altVersion, the first int
 * argument, the argument count and first parameter type, and the charges. Each target is patched
 * in its own try block, so a missing one only logs a warning and the others still install.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal static class DemoAttackHooks
    {
        private const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // 类型、方法、参数类型（null = 按名称唯一匹配）。
        private static readonly (string type, string method, Type[] args)[] Targets =
        {
            ("Revolver", "Shoot", new[] { typeof(int) }),
            ("Shotgun", "Shoot", null),
            ("Nailgun", "Shoot", null),
            ("RocketLauncher", "Shoot", null),
            ("Railcannon", "Shoot", null),
            ("ShotgunHammer", "Impact", null),
            ("Punch", "PunchStart", null),
        };

        public static void Install(Harmony harmony, ManualLogSource log)
        {
            var prefix = new HarmonyMethod(typeof(DemoAttackHooks).GetMethod(nameof(Prefix), BindingFlags.Public | BindingFlags.Static));
            foreach (var (type, method, args) in Targets)
            {
                try
                {
                    Type t = AccessTools.TypeByName(type);
                    MethodInfo m = t == null ? null : AccessTools.Method(t, method, args);
                    if (m == null)
                    {
                        log?.LogWarning($"[demo] 未找到 {type}.{method}，该攻击不会被录制。");
                        continue;
                    }
                    harmony.Patch(m, prefix: prefix);
                    log?.LogInfo($"[demo] 已挂接攻击录制 {type}.{method}。");
                }
                catch (Exception e) { log?.LogWarning($"[demo] 攻击录制补丁 {type}.{method} 挂载失败: " + e.Message); }
            }
        }

        /// <summary>所有目标共用的前缀；只在录制中记录，从不拦截原方法。</summary>
        public static void Prefix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            DemoRecorder rec = DemoRecorder.Instance;
            if (rec == null || !rec.IsRecording) return;
            try
            {
                Type t = __instance.GetType();
                string type = __originalMethod.DeclaringType.Name;
                var comp = __instance as Component;
                ParameterInfo[] ps = __originalMethod.GetParameters();
                object v = (t.GetField("variation", F) ?? t.GetField("gunVariation", F))?.GetValue(__instance);
                ChargeSnap ch = comp != null ? WeaponChargeState.Read(comp) : new ChargeSnap();
                rec.RecordAttack(type == "Punch" ? "punch" : "fire", type + "." + __originalMethod.Name,
                    comp != null ? comp.gameObject.name : "",
                    v is int vi ? vi : 0,
                    t.GetField("altVersion", F)?.GetValue(__instance) is bool alt && alt,
                    __args.OfType<int>().Select(a => (int?)a).FirstOrDefault() ?? -1,
                    ps.Length, ps.Length > 0 ? ps[0].ParameterType.FullName : "",
                    ch.chargeInt, ch.chargeFloat);
            }
            catch (Exception e) { DemoSettings.Log?.LogWarning("[demo] 攻击录制失败: " + e.Message); }
        }
    }
}
