/*
 * Offers two practice restarts and buffers jump and dash presses. Both restarts go through
 * CanRestart, clear the counters and any buffered input, then either reload the scene or ask
 * StatsManager to restart. LastLine records the outcome each time. Buffering relies on hook pairs:
 * BeforeInputs and AfterInputs wrap the movement input read, and BeforeDash and AfterDash wrap a
 * dash. AfterInputs reads _dashOk and clears it in its finally block, so the dash pair only counts
 * when it runs before AfterInputs in the same frame. All buffer timestamps use unscaled time, and
 * -1 means nothing is buffered.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>框选练习：重开（替代切场景）与输入缓冲。</summary>
    internal static class PracticeTools
    {
        internal static string LastLine = "就绪 / ready";
        /// <summary>
        /// Holds the jumping flag from before this frame's input read, for the comparison in
        /// AfterInputs.
        /// </summary>
        private static bool _wasJumping;
        private static float _jumpAt = -1f;
        private static float _dashAt = -1f;
        /// <summary>
        /// Set by AfterDash when a dash really happened. It lasts only until the end of the current
        /// AfterInputs.
        /// </summary>
        private static bool _dashOk;
        private static float _dashStorageBefore;
        /// <summary>
        /// Makes sure a repeating per-frame failure is logged only once per session.
        /// </summary>
        private static bool _loggedInputFail;

        /// <summary>NewMovement.TryDash 为 private。</summary>
        private static readonly MethodInfo DashMethod =
            AccessTools.Method(typeof(NewMovement), "TryDash");

        // ---------------- 重开 ----------------

        internal static void RestartLevel()
        {
            // On refusal, CanRestart has already written LastLine and logged the reason.
            if (!CanRestart(out string why)) return;
            try
            {
                ResetCounters();
                SceneHelper.RestartScene();
                LastLine = "已重开本关 / level restarted";
                CoinIdolIgnorePlugin.Log?.LogInfo("[practice] 重开当前关卡");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        internal static void RestartCheckpoint()
        {
            if (!CanRestart(out string why)) return;
            try
            {
                // Unlike RestartLevel, this needs the StatsManager instance. If it is missing, the
                // attempt fails before anything is reset.
                var sm = MonoSingleton<StatsManager>.Instance;
                if (sm == null) { Fail("找不到 StatsManager / manager missing"); return; }
                ResetCounters();
                sm.Restart();
                LastLine = "已回最近存档点 / back to checkpoint";
                CoinIdolIgnorePlugin.Log?.LogInfo("[practice] 回最近存档点");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// The checks run in order and the first reason found wins; later checks are guarded by why
        /// == null. If the input-lock or finished-level checks throw, the exception is swallowed
        /// and the check does not block.
        /// </summary>
        private static bool CanRestart(out string why)
        {
            why = null;
            if (MonoSingleton<NewMovement>.Instance == null)
                why = "不在关卡内 / not in a level";
            else
            {
                try { if (GameStateManager.Instance != null && GameStateManager.Instance.PlayerInputLocked) why = "输入被锁定（菜单/暂停）/ input locked"; }
                catch { }
                // Endless mode blocks a restart unless the LabState.RestartInGrind option allows
                // it.
                if (why == null && MonoSingleton<NewMovement>.Instance.endlessMode && !LabState.RestartInGrind)
                    why = "CyberGrind 内已禁用 / disabled in CyberGrind";
                // 关卡已完成后 stats.infoSent=true；此时不再重开，以免打断结算流程。
                if (why == null)
                {
                    try
                    {
                        var sm = MonoSingleton<StatsManager>.Instance;
                        if (sm != null && sm.infoSent) why = "本关已结算 / level already finished";
                    }
                    catch { }
                }
            }
            if (why != null)
            {
                LastLine = "未执行：" + why;
                CoinIdolIgnorePlugin.Log?.LogInfo("[practice] 跳过重开：" + why);
                return false;
            }
            return true;
        }

        private static void ResetCounters()
        {
            // Each reset has its own try block, so a failure in one still lets the other run.
            try { TrainingStats.Reset(); } catch { }
            try { StyleLedger.ClearRecent(); } catch { }
            // 重开后不该把旧的缓冲输入带进本局。
            _jumpAt = -1f; _dashAt = -1f;
        }

        private static void Fail(string reason)
        {
            LastLine = "失败：" + reason;
            CoinIdolIgnorePlugin.Log?.LogWarning("[practice] 重开失败：" + reason);
        }

        // ---------------- 输入缓冲 ----------------

        /// <summary>在读取本帧输入之前调用。</summary>
        internal static void BeforeInputs(NewMovement __instance)
        {
            if (__instance == null) return;
            try { _wasJumping = __instance.jumping; } catch { }
        }

        /// <summary>在读取本帧输入之后调用：此时引擎可能已消费本帧输入。</summary>
        internal static void AfterInputs(NewMovement __instance)
        {
            if (__instance == null) return;
            try
            {
                // Jumping went from false to true during the input read. That means the engine
                // jumped on its own, and any buffered press is already used.
                bool consumedJump = __instance.jumping && !_wasJumping;
                if (consumedJump) _jumpAt = -1f;

                var input = TryGetInput();
                bool jumpPressed   = input != null && input.Jump  != null && input.Jump.WasPerformedThisFrame;
                bool dashPressed   = input != null && input.Dodge != null && input.Dodge.WasPerformedThisFrame;

                float now = Time.unscaledTime;
                bool grounded = __instance.gc != null && __instance.gc.onGround;

                // 只缓冲“失败后的下一次”跳跃输入。允许引擎这一帧直接读取刚按下的输入。
                if (jumpPressed && !consumedJump && !grounded) _jumpAt = now;
                // A dash press is buffered only if no dash succeeded this frame.
                if (dashPressed && !_dashOk) _dashAt = now;

                // The setting is clamped to 0–300 ms. For example, 500 becomes 0.3 s and 150
                // becomes 0.15 s, while 0 drops any pending press.
                float jumpWin = Mathf.Clamp(LabState.JumpBufferMs, 0, 300) / 1000f;
                if (_jumpAt >= 0f)
                {
                    // Example: a press at 10.00 s with a 0.3 s window expires at any frame after
                    // 10.30 s.
                    if (jumpWin <= 0f || now - _jumpAt > jumpWin)
                    {
                        _jumpAt = -1f;
                    }
                    else if (grounded)
                    {
                        // The press is cleared whether or not the jump fires. A buffered jump gets
                        // one try on landing; it is not retried.
                        if (!GameRefs.InJumpCooldown(__instance) && GroundAllowsJump(__instance))
                        {
                            _jumpAt = -1f;
                            __instance.Jump();
                        }
                        else
                        {
                            _jumpAt = -1f; // 现在触发会变成空蹬，放弃
                        }
                    }
                }

                float dashWin = Mathf.Clamp(LabState.DashBufferMs, 0, 300) / 1000f;
                if (_dashAt >= 0f)
                {
                    // Unlike the jump, a blocked dash stays buffered. It is retried every frame
                    // until it succeeds or the window runs out.
                    if (dashWin <= 0f || now - _dashAt > dashWin) _dashAt = -1f;
                    else if (!_dashOk && CanDash(__instance))
                    {
                        _dashAt = -1f;
                        InvokeDash(__instance);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_loggedInputFail)
                {
                    _loggedInputFail = true;
                    CoinIdolIgnorePlugin.Log?.LogWarning("[practice] 输入缓冲异常: " + ex.Message);
                }
            }
            finally
            {
                // Runs even after an exception, so a stale success can't hold back buffering on
                // the next frame.
                _dashOk = false;
            }
        }

        /// <summary>以冲刺前后 dash 存量的变化判定成功（见 BeforeDash/AfterDash）。</summary>
        internal static void BeforeDash(NewMovement __instance)
        {
            if (__instance == null) return;
            _dashStorageBefore = ReadDashStorage(__instance);
        }

        internal static void AfterDash(NewMovement __instance)
        {
            if (__instance == null) return;
            // The dash counts as a success only if storage rose by more than 0.5. For example,
            // going from 1 to 2 counts, but from 1 to 1.5 does not.
            if (ReadDashStorage(__instance) > (_dashStorageBefore + 0.5f)) _dashOk = true;
        }

        private static float ReadDashStorage(NewMovement nm)
        {
            // If the field is missing or can't be read, the value is 0. Both readings then match
            // and _dashOk is never set.
            try { var fi = GameRefs.DashStorage; return fi == null ? 0f : (float)fi.GetValue(nm); }
            catch { return 0f; }
        }

        /// <summary>冲刺前的失败条件（只读，不改状态）。</summary>
        private static bool CanDash(NewMovement nm)
        {
            // Blocks the dash if slowMode or boost is set, or if boostCharge is below 100.
            if (nm.slowMode || nm.boost) return false;
            if (nm.boostCharge < 100f) return false;
            if (!GroundAllowsDash(nm)) return false;
            return true;
        }

        private static bool GroundAllowsJump(NewMovement nm)
        {
            try
            {
                var props = nm.groundProperties;
                // Missing ground properties, or an error while reading them, allow the jump.
                // GroundAllowsDash below follows the same rule.
                return props == null || props.canJump;
            }
            catch { return true; }
        }

        private static bool GroundAllowsDash(NewMovement nm)
        {
            try
            {
                var props = nm.groundProperties;
                return props == null || props.canDash;
            }
            catch { return true; }
        }

        private static void InvokeDash(NewMovement nm)
        {
            // TryDash is found by name. If it can't be found, the buffered dash, already cleared
            // by the caller, is dropped without a message.
            if (DashMethod == null) return;
            try { DashMethod.Invoke(nm, null); }
            catch (Exception ex)
            {
                // This shares the log-once flag with AfterInputs, so only the first failure from
                // either place is logged.
                if (!_loggedInputFail)
                {
                    _loggedInputFail = true;
                    CoinIdolIgnorePlugin.Log?.LogWarning("[practice] 补冲刺失败: " + ex.Message);
                }
            }
        }

        private static PlayerInput TryGetInput()
        {
            try
            {
                var im = MonoSingleton<InputManager>.Instance;
                return im == null ? null : im.InputSource;
            }
            catch { return null; }
        }

        /// <summary>焦点正在输入框里——此时所有训练热键都让路，否则打字会触发重开。</summary>
        internal static bool TypingInField()
        {
            try
            {
                // EventSystem is found by type name, and its current and currentSelectedGameObject
                // values are read through reflection. If either is missing, the method returns
                // false.
                var t = AccessTools.TypeByName("UnityEngine.EventSystems.EventSystem");
                if (t == null) return false;
                var cur = t.GetProperty("current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (cur == null) return false;

                var go = cur.GetType().GetProperty("currentSelectedGameObject")?.GetValue(cur) as GameObject;
                if (go == null) return false;

                // 用类型名判断，不直接引用 UI 模块。
                foreach (var c in go.GetComponents<Component>())
                {
                    if (c == null) continue;
                    // Any component whose type name contains "InputField" counts, including names
                    // such as TMP_InputField.
                    if (c.GetType().Name.Contains("InputField")) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
