/*
 * Installs Harmony patches on game types at startup and drives the plugin's per-frame work. Each
 * patch has its own try block and null checks, so a missing type or method only logs a warning and
 * the other features still install. Coin target predicates get a prefix that refuses certain
 * enemies. Punch.ActiveFrame gets an IL rewrite whose injected calls read the static switches
 * through SawbladeGuard. The remaining hooks pass damage, style points, movement, hammer heat and
 * score submission to helper classes. The static fields on the plugin class are read each time a
 * patch runs, so changing them takes effect without repatching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// The soft dependency lets the plugin load whether or not the configurator is installed.
    /// </summary>
    [BepInPlugin(GUID, PluginName, Version)]
    [BepInDependency("com.eternalUnion.pluginConfigurator", BepInDependency.DependencyFlags.SoftDependency)]
    public class CoinIdolIgnorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This also serves as the Harmony instance ID, so every patch below is registered under
        /// it.
        /// </summary>
        public const string GUID = "cyraro.ultrakill.coinidolignore";
        public const string PluginName = "实用机制修改（双语）";
        public const string Version = "1.13.2";

        /// <summary>
        /// Master switch for the coin filter; IdolIgnorePatch.Prefix checks it on every call and,
        /// when false, lets the original predicate run unchanged.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Read by every SawbladeGuard method at call time, so toggling it changes punch behaviour
        /// immediately with no repatching.
        /// </summary>
        internal static bool DisableMagnetSawbladePunch = true;
        internal static bool DisableShotgunShellPunch = false;
        internal static bool KeepVirtueHeight = true;
        /// <summary>
        /// Assigned first thing in Awake, before any component or patch is created.
        /// </summary>
        internal static CoinIdolIgnorePlugin Instance;
        internal static ManualLogSource Log;

        // 硬币拍击目标谓词。混淆后具体名可能漂移，找不到时跳过，绝不硬崩。
        private static readonly string[] PredicateNames = { "<Start>b__49_1", "<Start>b__49_2" };

        /// <summary>
        /// Stays null if the ConfigPanel constructor throws, which is why Update calls it with ?.
        /// </summary>
        private ConfigPanel _panel;

        /// <summary>
        /// The order matters: components and the panel come first, then patches, and each step
        /// catches its own exceptions so a later step still runs after an earlier failure.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            DemoSettings.Log = Log; // 必须先于一切 HUD 显示 / 面板绘制

            // 演示调度：背景运行器。
            try { gameObject.AddComponent<DemoManager>(); }
            catch (Exception e) { Log.LogWarning("[coin-idol] demo 调度组件挂载失败: " + e.Message); }

            // 屏幕面板（HUD）与配置面板都允许失败，不能因为面板初始化问题导致整个功能不挂载。
            try { gameObject.AddComponent<HudOverlay>(); }
            catch (Exception e) { Log.LogWarning("[coin-idol] 屏幕面板组件挂载失败: " + e.Message); }
            try { _panel = new ConfigPanel(); }
            catch (Exception e) { Log.LogWarning("[coin-idol] 配置面板初始化失败: " + e.Message); }

            // A single Harmony instance applies every patch in this method.
            var harmony = new Harmony(GUID);

            // 硬币：目标谓词前缀，命中时返回 false
            try
            {
                // The type is resolved by name at runtime, so a missing class yields null and a
                // warning instead of a load failure.
                var coinType = AccessTools.TypeByName("Coin");
                if (coinType == null)
                {
                    Log.LogWarning("[coin-idol] 未找到游戏 Coin 类型，硬币忽略功能不生效。");
                }
                else
                {
                    // The prefix is looked up once and reused for each predicate name in
                    // PredicateNames.
                    var prefix = typeof(IdolIgnorePatch).GetMethod("Prefix", BindingFlags.Public | BindingFlags.Static);
                    foreach (var name in PredicateNames)
                    {
                        // The predicates are non-public instance methods; a name that is absent is
                        // skipped, so zero, one or both can end up patched.
                        var m = coinType.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
                        if (m == null) { Log.LogWarning($"[coin-idol] 未找到谓词方法 {name}，已跳过。"); continue; }
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        Log.LogInfo($"[coin-idol] 已接管硬币目标谓词 {name}。");
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("[coin-idol] 硬币谓词补丁挂载失败: " + e.Message); }

            // 磁吸锯片：Punch.ActiveFrame 内 IL 挂三守卫：迎面 / 磁吸 / 收尾门
            try
            {
                var punchType = AccessTools.TypeByName("Punch");
                // Short-circuits on a null type, so a missing Punch and a missing ActiveFrame take
                // the same warning path.
                var activeFrame = punchType == null ? null : AccessTools.Method(punchType, "ActiveFrame");
                if (activeFrame == null)
                {
                    Log.LogWarning("[coin-idol] 未找到 Punch.ActiveFrame，锯片禁用不生效。");
                }
                else
                {
                    var transpiler = typeof(MagnetSawbladeTranspiler).GetMethod("Transpile", BindingFlags.Public | BindingFlags.Static);
                    // The transpiler rewrites ActiveFrame's IL once, here; afterwards the injected
                    // calls check DisableMagnetSawbladePunch at run time.
                    harmony.Patch(activeFrame, transpiler: new HarmonyMethod(transpiler));
                    Log.LogInfo("[coin-idol] 已挂接锯片弹射 Transpiler。");
                }
            }
            catch (Exception e) { Log.LogWarning("[coin-idol] 锯片 Transpiler 挂载失败: " + e.Message); }

            // 己方霰弹：TryParryProjectile 与 ParryProjectile 两处前缀
            try
            {
                // Punch is resolved again so this block does not depend on the sawblade block
                // having succeeded.
                var punchType = AccessTools.TypeByName("Punch");
                var tryParry = punchType == null ? null : AccessTools.Method(punchType, "TryParryProjectile");
                // The two shell prefixes are installed independently; if one method is missing,
                // the other is still patched.
                if (tryParry != null)
                {
                    var shellPrefix = typeof(ShotgunShellPatch).GetMethod("TryParryPrefix", BindingFlags.Public | BindingFlags.Static);
                    harmony.Patch(tryParry, prefix: new HarmonyMethod(shellPrefix));
                    Log.LogInfo("[coin-idol] 已挂接己方霰弹 TryParryProjectile 前缀。");
                }
                else { Log.LogWarning("[coin-idol] 未找到 Punch.TryParryProjectile。"); }

                var parry = punchType == null ? null : AccessTools.Method(punchType, "ParryProjectile");
                if (parry != null)
                {
                    var parryPrefix = typeof(ShotgunShellPatch).GetMethod("Prefix", BindingFlags.Public | BindingFlags.Static);
                    harmony.Patch(parry, prefix: new HarmonyMethod(parryPrefix));
                    Log.LogInfo("[coin-idol] 已挂接己方霰弹 ParryProjectile 兜底前缀。");
                }
                else { Log.LogWarning("[coin-idol] 未找到 Punch.ParryProjectile，霰弹弹丸禁用不生效。"); }
            }
            catch (Exception e) { Log.LogWarning("[coin-idol] 霰弹弹丸前缀挂载失败: " + e.Message); }

            // 攻击事件补丁
            try { DemoAttackHooks.Install(harmony, Log); }
            catch (Exception e) { Log.LogWarning("[coin-idol] 攻击事件补丁挂载失败: " + e.Message); }

            // 演示时屏蔽刷怪
            try { DemoSpawnPatch.Install(harmony, Log); }
            catch (Exception e) { Log.LogWarning("[coin-idol] 刷怪屏蔽补丁挂载失败: " + e.Message); }

            // 美德 Drone.GetHurt：保持悬空高度前缀
            try
            {
                var droneType = AccessTools.TypeByName("Drone");
                // Only the overload with exactly (Vector3, float, GameObject, bool) is patched;
                // other GetHurt overloads keep their original behaviour.
                var getHurt = droneType == null ? null : AccessTools.Method(droneType, "GetHurt",
                    new[] { typeof(Vector3), typeof(float), typeof(GameObject), typeof(bool) });
                if (getHurt != null)
                {
                    var heightPrefix = typeof(VirtueHeightPatch).GetMethod("Prefix", BindingFlags.Public | BindingFlags.Static);
                    harmony.Patch(getHurt, prefix: new HarmonyMethod(heightPrefix));
                    Log.LogInfo("[coin-idol] 已挂接美德高度保持补丁。");
                }
                else { Log.LogWarning("[coin-idol] 未找到 Drone.GetHurt，美德高度保持不生效。"); }
            }
            catch (Exception e) { Log.LogWarning("[coin-idol] 美德高度保持挂载失败: " + e.Message); }

            // 实验室：风格加分账本
            try
            {
                // AccessTools.Method returns null when the method is absent, and that case is
                // logged rather than passed to Patch.
                var addPoints = AccessTools.Method(typeof(StyleCalculator), "AddPoints");
                if (addPoints != null)
                {
                    harmony.Patch(addPoints, postfix: new HarmonyMethod(AccessTools.Method(typeof(StyleLedger), "OnPoint")));
                    Log.LogInfo("[lab] 已挂接风格加分账本。");
                }
                else { Log.LogWarning("[lab] 未找到 StyleCalculator.AddPoints，账本不生效。"); }
            }
            catch (Exception e) { Log.LogWarning("[lab] 账本补丁挂载失败: " + e.Message); }

            // 伤害统计
            try
            {
                var deliverDamage = AccessTools.Method(typeof(EnemyIdentifier), "DeliverDamage");
                if (deliverDamage != null)
                {
                    // Pre runs before DeliverDamage and Post runs after it, so TrainingStats sees
                    // each hit both before and after the damage is applied.
                    harmony.Patch(deliverDamage,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(TrainingStats), "Pre")),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(TrainingStats), "Post")));
                    Log.LogInfo("[lab] 已挂接伤害统计。");
                }
                else { Log.LogWarning("[lab] 未找到 EnemyIdentifier.DeliverDamage，统计不生效。"); }
            }
            catch (Exception e) { Log.LogWarning("[lab] 统计补丁挂载失败: " + e.Message); }

            // 移动 / 拳击体力机制开关
            try
            {
                var moveUpdate = AccessTools.Method(typeof(NewMovement), "Update");
                if (moveUpdate != null)
                {
                    harmony.Patch(moveUpdate, postfix: new HarmonyMethod(AccessTools.Method(typeof(MechanicsTweaks), "PostMove")));
                    Log.LogInfo("[lab] 已挂接移动/机制开关。");
                }
                else { Log.LogWarning("[lab] 未找到 NewMovement.Update，机制开关不生效。"); }

                // Unlike the other lookups, a missing WeaponCharges.Update is skipped silently
                // with no warning.
                var chargesUpdate = AccessTools.Method(typeof(WeaponCharges), "Update");
                if (chargesUpdate != null)
                {
                    harmony.Patch(chargesUpdate, postfix: new HarmonyMethod(AccessTools.Method(typeof(MechanicsTweaks), "PostCharges")));
                    Log.LogInfo("[lab] 已挂接拳击体力开关。");
                }
            }
            catch (Exception e) { Log.LogWarning("[lab] 机制开关补丁挂载失败: " + e.Message); }

            // 练习工具：跳跃 / 冲刺输入缓冲
            try
            {
                var handleInputs = AccessTools.Method(typeof(NewMovement), "HandleInputs");
                if (handleInputs != null)
                {
                    // Wrapping HandleInputs on both sides lets PracticeTools act on the inputs
                    // just before and just after the game reads them.
                    harmony.Patch(handleInputs,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(PracticeTools), "BeforeInputs")),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(PracticeTools), "AfterInputs")));
                    Log.LogInfo("[practice] 已挂接跳跃 / 冲刺输入缓冲。");
                }
                else { Log.LogWarning("[practice] 未找到 NewMovement.HandleInputs，输入缓冲不生效。"); }

                var tryDash = AccessTools.Method(typeof(NewMovement), "TryDash");
                if (tryDash != null)
                {
                    // Wrapping TryDash with a prefix and a postfix lets PracticeTools tell whether
                    // a buffered dash attempt actually went through.
                    harmony.Patch(tryDash,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(PracticeTools), "BeforeDash")),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(PracticeTools), "AfterDash")));
                    Log.LogInfo("[practice] 已挂接冲刺成功判定。");
                }
                else { Log.LogWarning("[practice] 未找到 NewMovement.TryDash，冲刺缓冲无法识别成功与否。"); }
            }
            catch (Exception e) { Log.LogWarning("[practice] 练习工具补丁挂载失败: " + e.Message); }

            // 磁铁环绕切割 + 刀片卡肉
            try
            {
                var magnetFixed = AccessTools.Method(typeof(Magnet), "FixedUpdate");
                if (magnetFixed != null)
                {
                    harmony.Patch(magnetFixed, postfix: new HarmonyMethod(AccessTools.Method(typeof(SawOrbitGrind), "PostFixed")));
                    Log.LogInfo("[sawgrind] 已挂接磁铁环绕切割。");

                    // The Nail patch is nested, so it is only attempted when the Magnet patch was
                    // found.
                    var nailFixed = AccessTools.Method(typeof(Nail), "FixedUpdate");
                    if (nailFixed != null)
                    {
                        harmony.Patch(nailFixed, postfix: new HarmonyMethod(AccessTools.Method(typeof(SawOrbitGrind), "PostFixedNail")));
                        Log.LogInfo("[sawgrind] 已挂接刀片卡肉推进。");
                    }
                    else { Log.LogWarning("[sawgrind] 未找到 Nail.FixedUpdate，卡肉段可能只结算首段。"); }

                    // Only reports whether GameRefs resolved its two reflected Nail members; the
                    // patches above are installed either way.
                    Log.LogInfo($"[sawgrind] 反射入口 Nail.DamageEnemy={(GameRefs.NailDamageEnemy != null ? "ok" : "null")}、Nail.SawBreak={(GameRefs.NailSawBreak != null ? "ok" : "null")}。");
                }
                else { Log.LogWarning("[sawgrind] 未找到 Magnet.FixedUpdate，环绕切割不生效。"); }
            }
            catch (Exception e) { Log.LogWarning("[sawgrind] 环绕切割补丁挂载失败: " + e.Message); }

            // 气锤过载清零
            try
            {
                var hammerUpdate = AccessTools.Method(typeof(ShotgunHammer), "Update");
                var hammerDamage = AccessTools.Method(typeof(ShotgunHammer), "DeliverDamage");
                // One method is used in two roles: as a prefix of Update, so heat is cleared
                // before each frame's Update, and as a postfix of DeliverDamage, so heat from a
                // hit is cleared straight away.
                var clearHeat = AccessTools.Method(typeof(MechanicsTweaks), "ClearHammerHeat");
                if (clearHeat == null)
                {
                    Log.LogWarning("[mech] 未找到 MechanicsTweaks.ClearHammerHeat，气锤开关不生效。");
                }
                else
                {
                    if (hammerUpdate != null)
                    {
                        harmony.Patch(hammerUpdate, prefix: new HarmonyMethod(clearHeat));
                        Log.LogInfo("[mech] 已挂接气锤过载清零（Update 之前）。");
                    }
                    else { Log.LogWarning("[mech] 未找到 ShotgunHammer.Update，气锤开关可能不生效。"); }

                    if (hammerDamage != null)
                    {
                        harmony.Patch(hammerDamage, postfix: new HarmonyMethod(clearHeat));
                        Log.LogInfo("[mech] 已挂接气锤过载清零（红档命中之后）。");
                    }
                    else { Log.LogWarning("[mech] 未找到 ShotgunHammer.DeliverDamage，命中后的过载可能残留一帧。"); }
                }
            }
            catch (Exception e) { Log.LogWarning("[mech] 气锤开关补丁挂载失败: " + e.Message); }

            // 自愿不排名
            try
            {
                // CanSubmitScores is a property, so its getter is patched through the
                // compiler-generated name get_CanSubmitScores.
                var canSubmit = AccessTools.Method(typeof(LeaderboardController), "get_CanSubmitScores");
                var postCanSubmit = AccessTools.Method(typeof(MechanicsTweaks), "PostCanSubmit");
                var beforeSubmit = AccessTools.Method(typeof(MechanicsTweaks), "BeforeSubmit");
                if (canSubmit != null && postCanSubmit != null)
                {
                    harmony.Patch(canSubmit, postfix: new HarmonyMethod(postCanSubmit));
                    Log.LogInfo("[rank] 已挂接自愿不排名（CanSubmitScores）。");
                }
                else { Log.LogWarning("[rank] 未找到 LeaderboardController.CanSubmitScores，自愿不排名只能靠上传入口兜底。"); }

                // Counts the submit methods that were found; the log then shows how many of the
                // three entry points are intercepted.
                int patched = 0;
                foreach (var submitName in new[] { "SubmitLevelScore", "SubmitCyberGrindScore", "SubmitFishSize" })
                {
                    var submit = AccessTools.Method(typeof(LeaderboardController), submitName);
                    if (submit == null) { Log.LogWarning("[rank] 未找到 LeaderboardController." + submitName + "，跳过。"); continue; }
                    harmony.Patch(submit, prefix: new HarmonyMethod(beforeSubmit));
                    patched++;
                }
                Log.LogInfo($"[rank] 已挂接 {patched} 个成绩上传入口的兜底拦截。");
            }
            catch (Exception e) { Log.LogWarning("[rank] 自愿不排名补丁挂载失败: " + e.Message); }
        }

        private void Update()
        {
            // The panel tick and the lab tick are in separate try blocks, so an exception in one
            // does not stop the other for that frame.
            try { _panel?.Tick(); ExternalIconPatcher.Tick(); }
            catch (Exception e) { Log.LogWarning("[coin-idol] 面板刷新异常: " + e.Message); }

            // 实验室：账本写盘 / 统计调度 / 机制开关 / 练习工具 / 按键
            try { StyleLedger.Tick(); TrainingStats.Tick(); HandleLabKeys(); }
            catch (Exception e) { Log.LogWarning("[lab] 每帧刷新异常: " + e.Message); }
        }

        /// <summary>
        /// A binding set to KeyCode.None is turned off. Each check uses GetKeyDown, so holding a
        /// key fires its action only once.
        /// </summary>
        private void HandleLabKeys()
        {
            if (LabState.KeyHud != KeyCode.None && Input.GetKeyDown(LabState.KeyHud))
            {
                LabState.HudOn = !LabState.HudOn;
                Log.LogInfo("[lab] 屏幕面板: " + (LabState.HudOn ? "开" : "关"));
            }
            if (LabState.KeyReset != KeyCode.None && Input.GetKeyDown(LabState.KeyReset))
            {
                TrainingStats.Reset();
                StyleLedger.ClearRecent();
                Log.LogInfo("[lab] 统计已清零");
            }
            if (LabState.KeyAllOff != KeyCode.None && Input.GetKeyDown(LabState.KeyAllOff))
            {
                MechanicsTweaks.AllOff();
                Log.LogInfo("[lab] 机制开关已全部关闭");
            }
            // The restart keys are ignored while PracticeTools reports text entry, so typing the
            // bound letter into a field does not reload the level.
            if (LabState.KeyRestartLevel != KeyCode.None && Input.GetKeyDown(LabState.KeyRestartLevel)
                && !PracticeTools.TypingInField())
            {
                PracticeTools.RestartLevel();
            }
            if (LabState.KeyRestartCP != KeyCode.None && Input.GetKeyDown(LabState.KeyRestartCP)
                && !PracticeTools.TypingInField())
            {
                PracticeTools.RestartCheckpoint();
            }
        }

        /// <summary>
        /// Ledger shutdown runs when the plugin object is destroyed; on application quit only Flush
        /// is called.
        /// </summary>
        private void OnDestroy() { StyleLedger.Shutdown(); }
        private void OnApplicationQuit() { StyleLedger.Flush(); }
    }

    /// <summary>
    /// 纯过滤：指定类型、被祝福或受 Idol 保护的敌人不作为硬币拍击目标，其余敌人维持原行为。
    /// Prefix 返回 false 时跳过原函数，并把 __result 改成 false。
    /// </summary>
    public static class IdolIgnorePatch
    {
        /// <summary>
        /// A Harmony prefix: returning true runs the original predicate; returning false skips it
        /// and uses __result as the answer. For example, with Enabled on and a target whose
        /// eid.blessed is true, __result becomes false and the coin does not pick that enemy. A
        /// null target, a null EID or an exception while reading EID all return true and defer to
        /// the original.
        /// </summary>
        public static bool Prefix(ULTRAKILL.Enemy.TargetDataRef t, ref bool __result)
        {
            if (!CoinIdolIgnorePlugin.Enabled) return true;

            var target = t.target;
            if (target == null) return true;

            EnemyIdentifier eid;
            // An exception from the EID getter is swallowed and treated as "no opinion" rather
            // than allowed to escape the patched predicate.
            try { eid = target.EID; } catch { return true; }
            if (eid == null) return true;

            bool isDetonator = eid.enemyType == EnemyType.Detonator;
            bool isBlessed = eid.blessed;
            bool hasIdol = eid.idol != null;

            // Any one of the three conditions is enough; for a Detonator without blessing or idol,
            // the result is still false.
            if (isDetonator || isBlessed || hasIdol)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Punch.ActiveFrame 的 IL 改写，挂三处守卫：
    ///   • 迎面段：ldfld Nail.sawblade 紧跟 brfalse 处换成 HeadOn(nail)
    ///   • 磁吸段：TryGetComponent&lt;Nail&gt; 的 bool 返回值紧跟 brfalse 处插入 Guard
    ///   • 收尾门：本地变量 23 紧跟 brfalse、且其后不远处引用 specialHit 时插入 FinalGate
    /// </summary>
    public static class MagnetSawbladeTranspiler
    {
        /// <summary>
        /// Two passes over the IL. The first finds values that feed a brfalse directly and either
        /// replaces the sawblade field read or wraps the TryGetComponent&lt;Nail&gt; result. The
        /// second wraps loads of local 23 that feed a brfalse and are followed closely by a
        /// specialHit reference. Each change takes a bool and leaves a bool, so the stack depth and
        /// the branch targets stay the same.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            // —— 反射目标 ——
            var guard = AccessTools.Method(typeof(SawbladeGuard), nameof(SawbladeGuard.Guard));
            var headOn = AccessTools.Method(typeof(SawbladeGuard), nameof(SawbladeGuard.HeadOn));
            var finalGate = AccessTools.Method(typeof(SawbladeGuard), nameof(SawbladeGuard.FinalGate));

            bool magnetGuarded = false;
            bool headOnGuarded = false;
            bool finalGuarded = false;

            // —— 迎面段 + 磁吸段：只看紧跟 brfalse 的判定点 ——
            for (int i = 0; i < code.Count - 1; i++)
            {
                var next = code[i + 1];

                // Only instructions directly followed by brfalse are considered, so reads of
                // sawblade or calls of TryGetComponent<Nail> used for other purposes are left
                // alone.
                if (next.opcode != OpCodes.Brfalse && next.opcode != OpCodes.Brfalse_S)
                {
                    continue;
                }

                // 迎面段：把 ldfld Nail.sawblade 换成 HeadOn(nail)。
                if (IsLdfldSawblade(code[i]))
                {
                    // The existing instruction is mutated in place, so any labels or exception
                    // blocks attached to it are kept. ldfld pops a Nail and pushes a bool, and
                    // HeadOn(Nail) does the same.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = headOn;
                    headOnGuarded = true;
                    continue;
                }

                // 磁吸段：TryGetComponent<Nail> 的 bool 返回值后插入 Guard。
                if (IsTryGetComponentNail(code[i]))
                {
                    // After this insert, the next iteration sees the new call, which is a Call
                    // rather than a Callvirt, followed by the branch. It matches neither test, so
                    // it is not wrapped a second time.
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, guard)); // bool → bool，栈不变
                    magnetGuarded = true;
                    continue;
                }
            }

            // —— 收尾门：只在其后出现 specialHit 时才改 ——
            for (int i = 0; i < code.Count - 1; i++)
            {
                var cur = code[i];

                // 本地变量下标（LocalVariableInfo 或整数操作数）
                int idx = (cur.operand is LocalVariableInfo lv) ? lv.LocalIndex : (cur.operand as int?) ?? -1;

                if (idx != 23) continue;
                if (cur.opcode != OpCodes.Ldloc_S && cur.opcode != OpCodes.Ldloc) continue;

                var next = code[i + 1];
                if (next.opcode != OpCodes.Brfalse && next.opcode != OpCodes.Brfalse_S) continue;

                bool hasSpecialHit = false;
                // The window runs from i+2 up to i+13. An operand counts as a match if its field
                // name, method name or ToString text contains "specialHit".
                for (int k = i + 2; k < Math.Min(code.Count, i + 14); k++)
                {
                    var field = code[k].operand as FieldInfo;
                    var name = field != null ? field.Name : ((code[k].operand as MethodInfo)?.Name ?? $"{code[k].operand}");
                    if (name.Contains("specialHit")) { hasSpecialHit = true; break; }
                }
                if (!hasSpecialHit) continue;

                // Inserted between the load and the branch, so the branch now tests FinalGate's
                // result. The inserted call's operand is a MethodInfo, so it gives index -1 on the
                // next iteration and is not matched again.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, finalGate));
                finalGuarded = true;
            }

            // A false value means that pattern was not found, and that branch of ActiveFrame keeps
            // its original behaviour.
            CoinIdolIgnorePlugin.Log?.LogInfo(
                $"[coin-idol] 锯片弹射拦截点已注入: 迎面段={headOnGuarded}, 磁吸段={magnetGuarded}, 收尾门={finalGuarded}。");

            return code;
        }

        // 读取 Nail.sawblade 字段的 ldfld。
        private static bool IsLdfldSawblade(CodeInstruction ins)
        {
            // Matches on the declaring type's name and the field name rather than on a Type
            // reference.
            if (ins.opcode != OpCodes.Ldfld) return false;
            var f = ins.operand as FieldInfo;
            return f != null && f.DeclaringType != null
                && f.DeclaringType.Name == "Nail" && f.Name == "sawblade";
        }

        // 泛型参数为 Nail 的 TryGetComponent 调用。
        private static bool IsTryGetComponentNail(CodeInstruction ins)
        {
            // Only callvirt calls qualify. The name check uses StartsWith, so any TryGetComponent
            // overload whose single generic argument is named Nail matches.
            if (ins.opcode != OpCodes.Callvirt) return false;

            var m = ins.operand as MethodInfo;
            if (m == null) return false;
            if (!m.Name.StartsWith("TryGetComponent", StringComparison.Ordinal)) return false;

            var g = m.GetGenericArguments();
            return g.Length == 1 && g[0].Name == "Nail";
        }
    }

    /// <summary>
    /// Transpiler 注入点调用的守卫：开关打开时，磁吸锯片相关的判定变为 false。
    /// </summary>
    public static class SawbladeGuard
    {
        /// <summary>
        /// Truth table: false gives false; true with the switch on gives false; true with the
        /// switch off gives true.
        /// </summary>
        public static bool Guard(bool success)
        {
            if (!success) return false;                             // 保留原始语义（未命中仍为假）
            return !CoinIdolIgnorePlugin.DisableMagnetSawbladePunch; // 原本命中 & 开关 → 改为假
        }

        /// <summary>
        /// Gets the value of local 23 just before its branch; with the switch on, the branch always
        /// sees false.
        /// </summary>
        public static bool FinalGate(bool v23)
        {
            return v23 && !CoinIdolIgnorePlugin.DisableMagnetSawbladePunch;
        }

        /// <summary>
        /// True only when the switch is on, the nail is non-null and its sawblade flag is set;
        /// otherwise false.
        /// </summary>
        public static bool ShouldBlockNail(Nail nail)
        {
            if (!CoinIdolIgnorePlugin.DisableMagnetSawbladePunch) return false;
            return nail != null && nail.sawblade;
        }

        /// <summary>
        /// Stands in for the raw ldfld. A null nail returns false where the original field read
        /// would have thrown a NullReferenceException. A sawblade nail reads as false while the
        /// switch is on.
        /// </summary>
        public static bool HeadOn(Nail nail)
        {
            if (nail == null) return false;
            return nail.sawblade && !CoinIdolIgnorePlugin.DisableMagnetSawbladePunch;
        }
    }
}
