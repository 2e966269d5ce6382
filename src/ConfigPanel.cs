/*
 * Builds the plugin's in-game settings menu with PluginConfig and keeps the static settings
 * holders (CoinIdolIgnorePlugin, DemoSettings, LabState) in step with it. Tick is the public
 * entry: it retries BuildIfNeeded until the whole menu is created, then runs unscaled-time timers
 * that refresh the demo file dropdown and the read-only status headers. Each field pushes new
 * values into a static through postValueChangeEvent. After building, BackfillSettings reads the
 * configurator's stored dictionary by the same field ids, and SyncLabState copies field values
 * into LabState, both with the same clamps the handlers use. _knownFiles mirrors the demo dropdown
 * so entries can be removed by index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using PluginConfig.API.Functionals;
namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// Keeps references to the widgets it creates, so SyncLabState, RefreshStatusHeaders and the
    /// demo list code can read or change them after the build. Every widget field stays null until
    /// BuildIfNeeded reaches the line that creates it.
    /// </summary>
    internal sealed class ConfigPanel
    {
        /// <summary>
        /// Created on each build attempt. BackfillSettings reads its private "config" member by
        /// reflection.
        /// </summary>
        private PluginConfigurator _config;

        private BoolField _enabled;

        private BoolField _magnetSawblade;

        private BoolField _shotgunShell;

        private BoolField _keepVirtueHeight;

        private BoolField _demoEnabled;

        private KeyCodeField _demoKeyRecord;

        private KeyCodeField _demoKeyPlay;

        private KeyCodeField _demoKeyPause;

        private KeyCodeField _demoKeySpeed;

        /// <summary>
        /// Made non-interactable whenever the match-game-FPS toggle is on. This is set in that
        /// toggle's handler, right after creation, and again after the backfill.
        /// </summary>
        private IntField _demoFps;

        private BoolField _demoFpsMatch;

        private BoolField _demoShowRecord;

        private BoolField _demoShowPlay;

        private BoolField _demoReplaySpawn;

        private BoolField _demoReplayFire;

        private BoolField _demoPlayLatest;

        /// <summary>
        /// Demo dropdown. Its entries must stay in the same order as _knownFiles, because
        /// RefreshFileList removes entries from both by the same index.
        /// </summary>
        private StringListField _demoFile;

        private StringField _demoDir;

        /// <summary>
        /// Text that shows LatestDisplayName. It is rewritten on every file refresh, even after the
        /// dropdown has been locked.
        /// </summary>
        private StringField _demoLatest;

        private ButtonField _btnRefresh;

        private ButtonField _btnDelete;

        private ButtonField _btnDeleteAll;

        /// <summary>
        /// Unscaled seconds since the last automatic file refresh. Tick resets it to zero once it
        /// reaches FileRefreshInterval.
        /// </summary>
        private float _fileTimer;

        /// <summary>
        /// Set as soon as any dropdown add or remove throws. From then on RefreshFileList only
        /// updates the latest-file text, and the dropdown keeps whatever entries it had.
        /// </summary>
        private bool _listLocked;

        /// <summary>
        /// Dropdown entry used when no demo files exist. CurrentSelectedFile maps it to null, so it
        /// is never deleted as a file, and RefreshFileList keeps it only while the directory
        /// listing is empty.
        /// </summary>
        public const string EmptyPlaceholder = "（暂无录像 / no recordings）";

        /// <summary>
        /// Seconds between automatic calls to RefreshFileList from Tick.
        /// </summary>
        private const float FileRefreshInterval = 2f;

        /// <summary>
        /// Copies the current value of every LabState-backed field into LabState. It applies the
        /// same ranges as the change handlers, so a stored out-of-range value is pulled back into
        /// range. Each field is null-checked because a failed build can leave some uncreated. Any
        /// exception is swallowed, so a partly synced state is possible but never fatal.
        /// </summary>
        private void SyncLabState()
        {
            try
            {
                if (_fLedgerLog != null) { LabState.LedgerLog = _fLedgerLog.value; }
                if (_fHudOn != null) { LabState.HudOn = _fHudOn.value; }
                // Corner index is limited to 0–3; for example, a stored 5 becomes 3.
                if (_fCorner != null) { LabState.HudCorner = Mathf.Clamp(_fCorner.value, 0, 3); }
                if (_fStatsOn != null) { LabState.StatsOn = _fStatsOn.value; }
                if (_fDpsWin != null) { LabState.DpsWindow = Mathf.Clamp(_fDpsWin.value, 1, 10); }
                if (_fDash != null) { LabState.Dash = _fDash.value; }
                // Dash stamina stays within 100–300; a stored 50 becomes 100.
                if (_fDashStamina != null) { LabState.DashStamina = Mathf.Clamp(_fDashStamina.value, 100, 300); }
                if (_fAntiHp != null) { LabState.NoAntiHp = _fAntiHp.value; }
                if (_fPunch != null) { LabState.Punch = _fPunch.value; }
                if (_fSpeed != null) { LabState.SpeedPct = Mathf.Clamp(_fSpeed.value, 100, 200); }
                if (_fJump != null) { LabState.JumpPct = Mathf.Clamp(_fJump.value, 100, 200); }
                if (_fJumpBuf != null) { LabState.JumpBufferMs = Mathf.Clamp(_fJumpBuf.value, 0, 300); }
                if (_fDashBuf != null) { LabState.DashBufferMs = Mathf.Clamp(_fDashBuf.value, 0, 300); }
                if (_fRestartInGrind != null) { LabState.RestartInGrind = _fRestartInGrind.value; }
                if (_fSawGrind != null) { LabState.SawGrindOn = _fSawGrind.value; }
                // Grind damage percent stays within 10–400; for example, 450 becomes 400.
                if (_fSawPct != null) { LabState.SawGrindPct = Mathf.Clamp(_fSawPct.value, 10, 400); }
                if (_fSawBreak != null) { LabState.SawGrindShatter = _fSawBreak.value; }
                if (_fSawZap != null) { LabState.SawGrindZap = _fSawZap.value; }
                // Zap percent may be 0 here, unlike most ranges, which start above zero.
                if (_fSawZapPct != null) { LabState.SawGrindZapPct = Mathf.Clamp(_fSawZapPct.value, 0, 300); }
                if (_fSawZapMulti != null) { LabState.SawGrindZapMulti = _fSawZapMulti.value; }
                if (_fHammerNoHeat != null) { LabState.HammerNoHeat = _fHammerNoHeat.value; }
                if (_fNoLeaderboard != null) { LabState.NoLeaderboard = _fNoLeaderboard.value; }
            }
            catch
            {
            }
        }
        /// <summary>
        /// LabState-backed toggles and numbers. Their values reach LabState through their change
        /// handlers, BackfillSettings and SyncLabState.
        /// </summary>
        private BoolField _fLedgerLog;

        private BoolField _fHudOn;

        private BoolField _fStatsOn;

        private BoolField _fDash;

        private BoolField _fAntiHp;

        private BoolField _fPunch;

        private BoolField _fSawGrind;

        private BoolField _fSawBreak;

        private BoolField _fSawZap;

        private BoolField _fSawZapMulti;

        private BoolField _fHammerNoHeat;

        private BoolField _fNoLeaderboard;

        private IntField _fCorner;

        private IntField _fDpsWin;

        private IntField _fDashStamina;

        private IntField _fSpeed;

        private IntField _fJump;

        private IntField _fSawPct;

        private IntField _fSawZapPct;

        /// <summary>
        /// Key bindings reach LabState only through their change handlers and BackfillSettings.
        /// SyncLabState does not copy them.
        /// </summary>
        private KeyCodeField _keyHud;

        private KeyCodeField _keyReset;

        private KeyCodeField _keyAllOff;

        private IntField _fJumpBuf;

        private IntField _fDashBuf;

        private BoolField _fRestartInGrind;

        private KeyCodeField _keyRestartLv;

        private KeyCodeField _keyRestartCp;

        /// <summary>
        /// Rewrites each status header's text from the matching module's current status line, about
        /// twice a second via Tick. Headers not yet created are skipped, and any exception is
        /// swallowed so a failing status source cannot stop the timer loop.
        /// </summary>
        private void RefreshStatusHeaders()
        {
            try
            {
                if (_ledgerStatus != null)
                {
                    _ledgerStatus.text = StyleLedger.LastLine;
                }
                if (_statsStatus != null)
                {
                    _statsStatus.text = TrainingStats.StatusLine();
                }
                if (_mechStatus != null)
                {
                    _mechStatus.text = MechanicsTweaks.StatusLine();
                }
                if (_sawStatus != null)
                {
                    _sawStatus.text = SawOrbitGrind.StatusLine();
                }
                if (_pracStatus != null)
                {
                    _pracStatus.text = PracticeTools.LastLine;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Headers used as live status text. They are created with an initial line during the build
        /// and replaced by RefreshStatusHeaders afterwards.
        /// </summary>
        private ConfigHeader _ledgerStatus;
        private ConfigHeader _statsStatus;
        private ConfigHeader _mechStatus;
        private ConfigHeader _pracStatus;

        private ConfigHeader _sawStatus;
        /// <summary>
        /// Unscaled seconds since the last status refresh; it is reset at 0.5 seconds.
        /// </summary>
        private float _statusTimer;

        /// <summary>
        /// Mirror of the dropdown's entries in the same order, including EmptyPlaceholder when
        /// shown. It is needed because the dropdown's entries are changed by index and compared
        /// against the directory listing.
        /// </summary>
        private readonly List<string> _knownFiles = new List<string>();

        /// <summary>
        /// Becomes true only after every widget is created and the settings are backfilled and
        /// synced. Until then, each Tick tries to build again.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Counts build attempts so a menu that keeps failing stops being retried.
        /// </summary>
        private int _attempts;

        public ConfigPanel()
        {
        }

        /// <summary>
        /// Must be called repeatedly, for example once per frame. Before the build succeeds it only
        /// attempts the build and returns, so the timers do not run until the menu exists.
        /// </summary>
        public void Tick()
        {
            if (!_built)
            {
                BuildIfNeeded();
                return;
            }
            // Unscaled time keeps both refresh timers running while the game's timeScale is zero,
            // such as when paused.
            _fileTimer += Time.unscaledDeltaTime;
            if (_fileTimer >= FileRefreshInterval)
            {
                // Resetting to zero rather than subtracting the interval drops any overshoot. A
                // frame that ends at 2.3 s starts the next wait from 0.
                _fileTimer = 0f;
                RefreshFileList();
            }
            _statusTimer += Time.unscaledDeltaTime;
            if (_statusTimer >= 0.5f)
            {
                _statusTimer = 0f;
                RefreshStatusHeaders();
            }
        }
        /// <summary>
        /// Creates the configurator, the pages and every field in one pass. Any exception aborts
        /// the pass with a warning and leaves _built false, so the next Tick starts again from the
        /// Create call.
        /// </summary>
        private void BuildIfNeeded()
        {
            // The check uses the value before the increment, so attempts with counts 0 through 30
            // run (31 in total). From the 32nd call on, it returns at once.
            if (_attempts++ > 30) { return; }
            try
            {
                _config = PluginConfigurator.Create(CoinIdolIgnorePlugin.PluginName, CoinIdolIgnorePlugin.GUID);
                // The icon is optional. A null result keeps the configurator's default image.
                var iconConfig = IconLoader.Load("icons.utility.png");
                if (iconConfig != null) { _config.image = iconConfig; }
                var page = _config.rootPanel;
                // Sub-pages hang off the root panel. Entries added directly to page later
                // (leaderboard, demo, hotkeys) appear on the root itself.
                PluginConfig.API.ConfigPanel pageCore = new PluginConfig.API.ConfigPanel(page, "实战功能 / Gameplay", "page_core");
                new ConfigHeader(pageCore, "这一页会改变战斗行为：锯片环绕切割、气锤过载、硬币锁定、投射物反弹、美德悬停。后面的子页是本地角色状态、统计与练习工具 / These sections change weapon and enemy interaction", 18);
                new ConfigHeader(pageCore, "锯片环绕切割 / Sawblade orbit grind", 16);
                new ConfigHeader(pageCore, "磁铁插在敌人身上时，锯片会绕着它画圈，看着像土星环——原版这圈不掉血。开启后，环上的锯片会持续切割被这块磁铁标记的敌人，伤害、火花、血花与风格分全部走原版。/ A sawblade caught by a magnet stuck in an enemy orbits it like a Saturn ring; in vanilla that ring deals no damage at all. With this on, the ring keeps grinding the marked enemy with vanilla damage, sparks, blood and style.", 13);

                // Each field starts from the current static value, and its handler writes every
                // change back. The persisted value is applied later by BackfillSettings.
                _fSawGrind = new BoolField(pageCore, "启用环绕切割 / Enable orbit grind", "cfg_mech_sawgrind", LabState.SawGrindOn);
                _fSawGrind.postValueChangeEvent += v => { LabState.SawGrindOn = v; };

                _fSawPct = new IntField(pageCore, "咬合伤害 % / Grind damage", "cfg_mech_sawgrind_pct", LabState.SawGrindPct, 10, 400, true);
                // The handler clamps even though the field is declared with the same 10–400 range.
                // The static therefore stays in range however the value arrives.
                _fSawPct.postValueChangeEvent += v => { LabState.SawGrindPct = Mathf.Clamp(v, 10, 400); };

                new ConfigHeader(pageCore, "咬合额度：跟随刀片本身（过热锯片 21 段 = 21 点）/ budget follows the blade (21 segments = 21 dmg)", 12);

                _fSawBreak = new BoolField(pageCore, "咬满后刀片碎裂 / Shatter when spent", "cfg_mech_sawgrind_break", LabState.SawGrindShatter);
                _fSawBreak.postValueChangeEvent += v => { LabState.SawGrindShatter = v; };

                _fSawZap = new BoolField(pageCore, "导电加速 / Zapper charge", "cfg_mech_sawgrind_zap", LabState.SawGrindZap);
                _fSawZap.postValueChangeEvent += v => { LabState.SawGrindZap = v; };

                _fSawZapPct = new IntField(pageCore, "导电强度 0–300%（100=原版 0.5）/ Zapper boost", "cfg_mech_sawgrind_zap_pct", LabState.SawGrindZapPct, 0, 300, true);
                _fSawZapPct.postValueChangeEvent += v => { LabState.SawGrindZapPct = Mathf.Clamp(v, 0, 300); };

                _fSawZapMulti = new BoolField(pageCore, "过热锯片按多段判定补导电 / Multi-hit sawblade", "cfg_mech_sawgrind_zap_multi", LabState.SawGrindZapMulti);
                _fSawZapMulti.postValueChangeEvent += v => { LabState.SawGrindZapMulti = v; };

                var btnResetBites = new ButtonField(pageCore, "重置咬合计数 / Reset bites", "cfg_mech_sawgrind_reset");
                // Button handlers call the static methods directly; the panel keeps no state of
                // its own for them.
                btnResetBites.onClick += SawOrbitGrind.ResetBites;
                // Created with the current status line so the header is not blank before the first
                // half-second refresh.
                _sawStatus = new ConfigHeader(pageCore, SawOrbitGrind.StatusLine(), 14);

                new ConfigHeader(pageCore, "气锤过载 / Jackhammer overheat", 16);
                new ConfigHeader(pageCore, "红档（高温）命中后，原版会把气锤锁进 7 秒过载：马达停转、锤子挥不动、面板进度条回充。开启后这段过载直接清零，挥完就能重新蓄力。不改伤害 / A red-tier (fully heated) hammer hit puts the Jackhammer into a 7 s overheat in vanilla: the motor stops, the hammer cannot swing and the meter recharges slowly. With this on that lockout is cleared instantly so you can wind up again right away. Damage is untouched.", 13);

                _fHammerNoHeat = new BoolField(pageCore, "气锤无过载冷却 / No jackhammer overheat", "cfg_mech_hammer_noheat", LabState.HammerNoHeat);
                _fHammerNoHeat.postValueChangeEvent += v => { LabState.HammerNoHeat = v; };

                new ConfigHeader(pageCore, "硬币与偶像 / Coins & Idols", 18);
                _enabled = new BoolField(pageCore, "硬币忽略偶像及其无敌怪 / Coins ignore Idols", "cfg_enabled", CoinIdolIgnorePlugin.Enabled);
                _enabled.postValueChangeEvent += v => { CoinIdolIgnorePlugin.Enabled = v; };
                new ConfigHeader(pageCore, "投射物反弹 / Parry Control", 18);
                _magnetSawblade = new BoolField(pageCore, "禁用锯片弹射（迎面与磁吸）/ No sawblade punch", "cfg_disable_magnet_sawblade", CoinIdolIgnorePlugin.DisableMagnetSawbladePunch);
                _magnetSawblade.postValueChangeEvent += v => { CoinIdolIgnorePlugin.DisableMagnetSawbladePunch = v; };
                _shotgunShell = new BoolField(pageCore, "禁用己方霰弹反弹（默认关闭）/ No own-shell parry (off)", "cfg_disable_shotgun_shell", CoinIdolIgnorePlugin.DisableShotgunShellPunch);
                _shotgunShell.postValueChangeEvent += v => { CoinIdolIgnorePlugin.DisableShotgunShellPunch = v; };
                new ConfigHeader(pageCore, "美德高度 / Virtue Height", 18);
                _keepVirtueHeight = new BoolField(pageCore, "美德受击保持悬浮（只锁垂直）/ Virtue keeps height", "cfg_keep_virtue_height", CoinIdolIgnorePlugin.KeepVirtueHeight);
                _keepVirtueHeight.postValueChangeEvent += v => { CoinIdolIgnorePlugin.KeepVirtueHeight = v; };

                PluginConfig.API.ConfigPanel pageLedger = new PluginConfig.API.ConfigPanel(page, "风格账本 / Style Ledger", "page_ledger");
                new ConfigHeader(pageLedger, "每次加分都记一笔：动作名、分值、当前档位、离下一档还差多少 / Every style point event is logged", 18);
                _fLedgerLog = new BoolField(pageLedger, "记录加分到 CSV / Log points to CSV", "cfg_ledger_log", LabState.LedgerLog);
                _fLedgerLog.postValueChangeEvent += v => { LabState.LedgerLog = v; };
                _fHudOn = new BoolField(pageLedger, "屏幕面板 / On-screen panel", "cfg_ledger_hud", LabState.HudOn);
                _fHudOn.postValueChangeEvent += v => { LabState.HudOn = v; };
                _fCorner = new IntField(pageLedger, "面板位置 0左上 1右上 2左下 3右下 / Corner", "cfg_ledger_corner", LabState.HudCorner, 0, 3, true);
                _fCorner.postValueChangeEvent += v => { LabState.HudCorner = Mathf.Clamp(v, 0, 3); };
                var btnOpenCsv = new ButtonField(pageLedger, "打开账本文件 / Open CSV", "cfg_ledger_open");
                // Asks StyleLedger for a path and opens Windows Explorer on it.
                btnOpenCsv.onClick += () => {
                    string f = StyleLedger.OpenFolder();
                    // Explorer's /select, argument opens the folder with the quoted path
                    // highlighted. Any exception from starting the process is logged as a warning
                    // instead of aborting.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + f + "\""); } catch (Exception ex) { CoinIdolIgnorePlugin.Log?.LogWarning("[ledger] 打开文件失败: " + ex.Message); }
                };
                var btnClear = new ButtonField(pageLedger, "清空本次显示 / Clear", "cfg_ledger_clear");
                btnClear.onClick += StyleLedger.ClearRecent;
                _ledgerStatus = new ConfigHeader(pageLedger, StyleLedger.LastLine, 14);

                PluginConfig.API.ConfigPanel pageStats = new PluginConfig.API.ConfigPanel(page, "训练统计 / Training Stats", "page_stats");
                new ConfigHeader(pageStats, "命中、弱点命中率、滑窗 DPS、连段击杀耗时；全部只读，不改伤害 / Read-only combat counters", 18);
                _fStatsOn = new BoolField(pageStats, "显示统计 / Show stats", "cfg_stats_on", LabState.StatsOn);
                _fStatsOn.postValueChangeEvent += v => { LabState.StatsOn = v; };
                _fDpsWin = new IntField(pageStats, "DPS 窗口 1–10 秒 / DPS window", "cfg_stats_win", LabState.DpsWindow, 1, 10, true);
                _fDpsWin.postValueChangeEvent += v => { LabState.DpsWindow = Mathf.Clamp(v, 1, 10); };
                var btnResetStats = new ButtonField(pageStats, "重置统计 / Reset counters", "cfg_stats_reset");
                // Resetting statistics also clears the ledger's recent display, so both pages
                // restart together.
                btnResetStats.onClick += () => { TrainingStats.Reset(); StyleLedger.ClearRecent(); };
                _statsStatus = new ConfigHeader(pageStats, TrainingStats.StatusLine(), 14);

                PluginConfig.API.ConfigPanel pageMech = new PluginConfig.API.ConfigPanel(page, "机制开关 / Mechanics", "page_mech");
                new ConfigHeader(pageMech, "本地角色状态：冲刺、硬伤、拳击、移速、跳高。不改伤害。进 CyberGrind 全部自动失效 / Player-state tweaks only; all force-off in CyberGrind", 18);
                _fDash = new BoolField(pageMech, "无限冲刺 / Infinite dash", "cfg_mech_dash", LabState.Dash);
                _fDash.postValueChangeEvent += v => { LabState.Dash = v; };
                _fDashStamina = new IntField(pageMech, "冲刺体力 100–300 / Dash stamina", "cfg_mech_dash_n", LabState.DashStamina, 100, 300, true);
                _fDashStamina.postValueChangeEvent += v => { LabState.DashStamina = Mathf.Clamp(v, 100, 300); };
                _fAntiHp = new BoolField(pageMech, "清除硬伤 / Clear hard damage", "cfg_mech_noantihp", LabState.NoAntiHp);
                _fAntiHp.postValueChangeEvent += v => { LabState.NoAntiHp = v; };
                _fPunch = new BoolField(pageMech, "拳击体力无限 / Infinite punch stamina", "cfg_mech_punch", LabState.Punch);
                _fPunch.postValueChangeEvent += v => { LabState.Punch = v; };
                _fSpeed = new IntField(pageMech, "移速倍率 % / Walk speed", "cfg_mech_speed", LabState.SpeedPct, 100, 200, true);
                _fSpeed.postValueChangeEvent += v => { LabState.SpeedPct = Mathf.Clamp(v, 100, 200); };
                _fJump = new IntField(pageMech, "跳高倍率 % / Jump power", "cfg_mech_jump", LabState.JumpPct, 100, 200, true);
                _fJump.postValueChangeEvent += v => { LabState.JumpPct = Mathf.Clamp(v, 100, 200); };
                var btnAllOff = new ButtonField(pageMech, "全部关闭 / All off", "cfg_mech_alloff");
                btnAllOff.onClick += MechanicsTweaks.AllOff;
                _mechStatus = new ConfigHeader(pageMech, MechanicsTweaks.StatusLine(), 14);

                PluginConfig.API.ConfigPanel pagePrac = new PluginConfig.API.ConfigPanel(page, "练习工具 / Practice", "page_practice");
                new ConfigHeader(pagePrac, "一键重开与输入缓冲：只调用游戏自己的重开流程，只补被丢弃的那一次按键，不改伤害与判定 / Restart shortcuts and input buffering", 18);
                _keyRestartLv = new KeyCodeField(pagePrac, "重开本关 键 / Restart level", "cfg_prac_key_level", LabState.KeyRestartLevel);
                _keyRestartLv.postValueChangeEvent += v => { LabState.KeyRestartLevel = v; };
                _keyRestartCp = new KeyCodeField(pagePrac, "回最近存档点 键 / Restart checkpoint", "cfg_prac_key_cp", LabState.KeyRestartCP);
                _keyRestartCp.postValueChangeEvent += v => { LabState.KeyRestartCP = v; };
                _fJumpBuf = new IntField(pagePrac, "跳跃缓冲 0–300 ms（0=关）/ Jump buffer", "cfg_prac_jump_ms", LabState.JumpBufferMs, 0, 300, true);
                _fJumpBuf.postValueChangeEvent += v => { LabState.JumpBufferMs = Mathf.Clamp(v, 0, 300); };
                _fDashBuf = new IntField(pagePrac, "冲刺缓冲 0–300 ms（0=关）/ Dash buffer", "cfg_prac_dash_ms", LabState.DashBufferMs, 0, 300, true);
                _fDashBuf.postValueChangeEvent += v => { LabState.DashBufferMs = Mathf.Clamp(v, 0, 300); };
                _fRestartInGrind = new BoolField(pagePrac, "允许在 CyberGrind 重开 / Allow in CyberGrind", "cfg_prac_grind", LabState.RestartInGrind);
                _fRestartInGrind.postValueChangeEvent += v => { LabState.RestartInGrind = v; };
                var btnRestartCp = new ButtonField(pagePrac, "立即回存档点 / Restart checkpoint now", "cfg_prac_btn_cp");
                btnRestartCp.onClick += PracticeTools.RestartCheckpoint;
                var btnRestartLevel = new ButtonField(pagePrac, "立即重开本关 / Restart level now", "cfg_prac_btn_level");
                btnRestartLevel.onClick += PracticeTools.RestartLevel;
                _pracStatus = new ConfigHeader(pagePrac, PracticeTools.LastLine, 14);

                new ConfigHeader(page, "⚠ 请勿用于刷排行榜 / Do not use this for leaderboards", 20);
                new ConfigHeader(page, "本插件修改了战斗机制（锯片环绕切割、气锤过载、硬币与偶像、反弹规则、机制开关、练习工具），用这些功能打出来的成绩和原版不可比。官方排行榜是全体玩家的公共空间，请不要用本插件去刷；练习、验证思路请把下面的「自愿不排名」打开 / This plugin changes combat mechanics (sawblade orbit grind, jackhammer overheat, coins & idols, parry rules, mechanics toggles, practice tools), so anything you record with it is not comparable to vanilla. The official leaderboards are shared by everyone — please do not farm them with this plugin. For practice and verification, turn on the opt-out below.", 13);
                // The leaderboard opt-out sits on the root page rather than a sub-page, and
                // SyncLabState also copies it.
                _fNoLeaderboard = new BoolField(page, "自愿不排名 / Opt out of leaderboards", "cfg_no_leaderboard", LabState.NoLeaderboard);
                _fNoLeaderboard.postValueChangeEvent += v => { LabState.NoLeaderboard = v; };
                new ConfigHeader(page, "开启后游戏自己的上传闸门（CanSubmitScores）恒为 false，关卡成绩与 CyberGrind 成绩都不再上传，本地结算面板照常显示；关掉即回到原版行为 / With this on CanSubmitScores is forced false, so neither level nor CyberGrind scores are uploaded; the local result screen still works. Turn it off to restore vanilla behaviour.", 12);
                new ConfigHeader(page, "版本 / Version 1.13.2    常用功能在最上面的「实战功能」页 / gameplay entries live in the first page", 14);

                new ConfigHeader(page, "Demo 录制与回放 / Demo", 18);
                _demoEnabled = new BoolField(page, "启用 Demo 录制回放（实验性）/ Enable demo (experimental)", "cfg_demo_enabled", DemoSettings.Enabled);
                _demoEnabled.postValueChangeEvent += v => { DemoSettings.Enabled = v; };
                _demoKeyRecord = new KeyCodeField(page, "录制 / 停止 键 / Record key", "cfg_demo_key_record", DemoSettings.KeyRecord);
                _demoKeyRecord.postValueChangeEvent += v => { DemoSettings.KeyRecord = v; };
                _demoKeyPlay = new KeyCodeField(page, "回放 / 停止 键 / Play key", "cfg_demo_key_play", DemoSettings.KeyPlay);
                _demoKeyPlay.postValueChangeEvent += v => { DemoSettings.KeyPlay = v; };
                _demoKeyPause = new KeyCodeField(page, "回放暂停 / 继续 键 / Pause key", "cfg_demo_key_pause", DemoSettings.KeyPause);
                _demoKeyPause.postValueChangeEvent += v => { DemoSettings.KeyPause = v; };
                _demoKeySpeed = new KeyCodeField(page, "回放速度档位 键 / Speed key", "cfg_demo_key_speed", DemoSettings.KeySpeed);
                _demoKeySpeed.postValueChangeEvent += v => { DemoSettings.KeySpeed = v; };
                _demoFps = new IntField(page, "录制采样帧率 5–60 / Record FPS", "cfg_demo_fps", DemoSettings.RecordFps, 5, 60, true);
                _demoFps.postValueChangeEvent += v => { DemoSettings.RecordFps = Mathf.Clamp(v, 5, 60); };
                _demoFpsMatch = new BoolField(page, "帧率平齐游戏 FPS / Match game FPS", "cfg_demo_fps_matchgame", DemoSettings.RecordFpsMatchGame);
                // Match-game-FPS and the fixed record rate are exclusive in the menu. Turning the
                // toggle on greys out the FPS field, and turning it off re-enables it.
                _demoFpsMatch.postValueChangeEvent += v =>
                {
                    DemoSettings.RecordFpsMatchGame = v;
                    if (_demoFps != null) { _demoFps.interactable = !v; }
                };
                // Applies the same greying for the value read from DemoSettings at creation. It is
                // reapplied after the backfill, which can change that value.
                _demoFps.interactable = !DemoSettings.RecordFpsMatchGame;
                _demoShowRecord = new BoolField(page, "屏幕显示「录制中」/ Show record hint", "cfg_demo_show_record", DemoSettings.ShowRecordHint);
                _demoShowRecord.postValueChangeEvent += v => { DemoSettings.ShowRecordHint = v; };
                _demoShowPlay = new BoolField(page, "屏幕显示「回放中」/ Show replay hint", "cfg_demo_show_play", DemoSettings.ShowPlayHint);
                _demoShowPlay.postValueChangeEvent += v => { DemoSettings.ShowPlayHint = v; };
                _demoReplaySpawn = new BoolField(page, "回放屏蔽刷怪、复用快照 / Block spawns", "cfg_demo_replay_spawn", DemoSettings.ReplayEnemySpawn);
                _demoReplaySpawn.postValueChangeEvent += v => { DemoSettings.ReplayEnemySpawn = v; };
                _demoReplayFire = new BoolField(page, "回放触发开火 / 挥拳 / Replay attacks", "cfg_demo_replay_fire", DemoSettings.ReplayFire);
                _demoReplayFire.postValueChangeEvent += v => { DemoSettings.ReplayFire = v; };
                _demoPlayLatest = new BoolField(page, "回放键默认播最新 / Play latest", "cfg_demo_play_latest", DemoSettings.PlayLatestOnPlay);
                _demoPlayLatest.postValueChangeEvent += v => { DemoSettings.PlayLatestOnPlay = v; };
                _demoDir = new StringField(page, "录像目录 / Demo folder", "cfg_demo_dir", DemoStore.RootDir, false, false);
                // Reads the demo directory once to seed the dropdown. Later changes are picked up
                // by RefreshFileList.
                var files = DemoStore.ListFiles();
                // An empty directory still gets one entry, which is what makes files[0] below safe
                // to index.
                if (files.Count == 0) { files.Add(EmptyPlaceholder); }
                // Seeds the mirror with exactly the entries handed to the dropdown, so their
                // indices match from the start.
                _knownFiles.Clear();
                _knownFiles.AddRange(files);
                // Keeps the previously selected file if it still exists; otherwise it falls back
                // to the first entry, which is the placeholder when there are no files.
                var initial = files.Contains(DemoSettings.SelectedFile) ? DemoSettings.SelectedFile : files[0];
                _demoFile = new StringListField(page, "要回放的录像 / Demo file", "cfg_demo_file", files, initial);
                // Stores whatever is selected, the placeholder included. CurrentSelectedFile
                // filters the placeholder out when deleting.
                _demoFile.postValueChangeEvent += (value, index) => { DemoSettings.SelectedFile = value; };
                _demoLatest = new StringField(page, "最新录制 / Latest", "cfg_demo_latest", LatestDisplayName(), false, false);
                _btnRefresh = new ButtonField(page, "刷新 / Refresh", "cfg_demo_btn_refresh");
                _btnRefresh.onClick += () => RefreshFileList();
                _btnDelete = new ButtonField(page, "删除选中 / Delete", "cfg_demo_btn_delete");
                _btnDelete.onClick += DeleteSelectedDemo;
                _btnDeleteAll = new ButtonField(page, "清空全部 / Clear all", "cfg_demo_btn_deleteall");
                _btnDeleteAll.onClick += DeleteAllDemos;

                new ConfigHeader(page, "面板/统计热键 / Panel & stats keys", 16);
                _keyHud = new KeyCodeField(page, "开关屏幕面板 / Toggle panel", "cfg_lab_key_hud", LabState.KeyHud);
                _keyHud.postValueChangeEvent += v => { LabState.KeyHud = v; };
                _keyReset = new KeyCodeField(page, "清零统计 / Reset stats", "cfg_lab_key_reset", LabState.KeyReset);
                _keyReset.postValueChangeEvent += v => { LabState.KeyReset = v; };
                _keyAllOff = new KeyCodeField(page, "一键关机制 / All mechanics off", "cfg_lab_key_alloff", LabState.KeyAllOff);
                _keyAllOff.postValueChangeEvent += v => { LabState.KeyAllOff = v; };
                // Runs after every field exists. The stored values then overwrite the statics set
                // at construction.
                BackfillSettings(_config);
                // Pushes the field values into LabState after the backfill, clamped to the
                // handlers' ranges.
                SyncLabState();
                if (_demoFps != null) { _demoFps.interactable = !DemoSettings.RecordFpsMatchGame; }
                // Set only at the end, so an exception anywhere above causes a full retry on the
                // next Tick.
                _built = true;
            }
            catch (Exception ex)
            {
                // The warning says the panel is not ready yet and will be retried.
                CoinIdolIgnorePlugin.Log?.LogWarning("[coin-idol] 配置面板暂未就绪，稍后重试: " + ex.Message);
            }
        }

        /// <summary>
        /// Brings the dropdown in line with the demo directory without rebuilding it. New files are
        /// appended, vanished files are removed, and the placeholder is used only when the
        /// directory is empty. Both the dropdown and _knownFiles change together at each step to
        /// keep their indices aligned. Any failure locks the list for the rest of the session.
        /// </summary>
        private void RefreshFileList()
        {
            // Nothing to refresh before the build has created the dropdown.
            if (_demoFile == null) { return; }
            if (_listLocked)
            {
                // A locked list still refreshes the latest-file text, which is a plain string
                // field.
                if (_demoLatest != null) { _demoLatest.value = LatestDisplayName(); }
                return;
            }
            try
            {
                var current = DemoStore.ListFiles();
                foreach (var f in current)
                {
                    // A file not yet in the mirror is appended at the end of both lists.
                    if (!_knownFiles.Contains(f))
                    {
                        // The first real file displaces the placeholder, which is removed from the
                        // widget before the mirror so both use the same index.
                        var ph = _knownFiles.IndexOf(EmptyPlaceholder);
                        if (ph >= 0) { SafeRemove(ph); _knownFiles.RemoveAt(ph); }
                        SafeAdd(f);
                        _knownFiles.Add(f);
                    }
                }
                // Walks backwards so removing index i does not shift entries not yet visited. For
                // example, known [a, b, c] against current [a, c] removes index 1 and leaves [a,
                // c].
                for (var i = _knownFiles.Count - 1; i >= 0; i--)
                {
                    var k = _knownFiles[i];
                    // The placeholder is never in the directory listing, so it is skipped here and
                    // handled by the empty check below.
                    if (k == EmptyPlaceholder) { continue; }
                    if (!current.Contains(k)) { SafeRemove(i); _knownFiles.RemoveAt(i); }
                }
                // After all real entries are gone, the placeholder returns so the dropdown is not
                // left empty.
                if (current.Count == 0 && !_knownFiles.Contains(EmptyPlaceholder))
                {
                    SafeAdd(EmptyPlaceholder);
                    _knownFiles.Add(EmptyPlaceholder);
                }
                if (_demoLatest != null) { _demoLatest.value = LatestDisplayName(); }
            }
            catch (Exception ex)
            {
                // Locks the list so later refreshes stop editing the dropdown. The warning says
                // demo files can still be managed in their folder.
                _listLocked = true;
                DemoSettings.Log?.LogWarning("[demo] 录像下拉控件受限（" + ex.Message + "），已停止动态增删，文件仍可在目录中管理。");
            }
        }

        /// <summary>
        /// Removes one dropdown entry. A thrown exception locks the list instead of propagating, so
        /// the caller's loop continues.
        /// </summary>
        private void SafeRemove(int index)
        {
            try { _demoFile.RemoveAt(index); } catch { _listLocked = true; }
        }

        /// <summary>
        /// Appends one dropdown entry. A failure locks the list, as in SafeRemove.
        /// </summary>
        private void SafeAdd(string value)
        {
            try { _demoFile.AddValue(value); } catch { _listLocked = true; }
        }

        /// <summary>
        /// Gives the latest demo name, or fixed text meaning "none" when DemoStore reports no
        /// latest file.
        /// </summary>
        private static string LatestDisplayName()
        {
            var latest = DemoStore.LatestFile();
            return latest == null ? "（暂无录像 / none）" : latest;
        }

        /// <summary>
        /// Returns null for a blank selection or the placeholder, so callers act only on a real
        /// file name.
        /// </summary>
        private string CurrentSelectedFile()
        {
            var cur = DemoSettings.SelectedFile;
            if (string.IsNullOrWhiteSpace(cur) || cur == EmptyPlaceholder) { return null; }
            return cur;
        }

        /// <summary>
        /// Deletes the selected demo file. With nothing real selected, it only logs a warning
        /// asking the user to pick a file first.
        /// </summary>
        private void DeleteSelectedDemo()
        {
            var target = CurrentSelectedFile();
            if (target == null)
            {
                DemoSettings.Log?.LogWarning("[demo] 请先在列表中选择要删除的录像。");
                return;
            }
            // When DeleteFile returns false, nothing is logged and the selection is kept.
            if (DemoStore.DeleteFile(target))
            {
                DemoSettings.Log?.LogInfo("[demo] 已删除录像：" + target);
                // Clears the stored selection and the dropdown value before refreshing, so the
                // removed name is not left selected.
                DemoSettings.SelectedFile = "";
                if (_demoFile != null) { _demoFile.value = ""; }
                RefreshFileList();
            }
        }

        /// <summary>
        /// Deletes every demo through DemoStore, logs the count it returns, and clears the
        /// selection even when that count is zero. The refresh then leaves only the placeholder if
        /// the directory is empty.
        /// </summary>
        private void DeleteAllDemos()
        {
            var removed = DemoStore.DeleteAll();
            DemoSettings.Log?.LogInfo(string.Format("[demo] 已批量清空 {0} 段录像。", removed));
            DemoSettings.SelectedFile = "";
            if (_demoFile != null) { _demoFile.value = ""; }
            RefreshFileList();
        }

        /// <summary>
        /// Reads the configurator's private "config" member by reflection as a dictionary keyed by
        /// the field ids used in the build, then applies each stored value to its static. Keys that
        /// are missing or fail to parse leave the static unchanged. Numbers are clamped to the same
        /// ranges as the handlers. If the member cannot be found or is not an IDictionary, the
        /// method returns without changing anything.
        /// </summary>
        private static void BackfillSettings(PluginConfigurator cfg)
        {
            try
            {
                // AccessTools.Field looks up the member by name regardless of access level and
                // yields null when it does not exist.
                var fi = AccessTools.Field(typeof(PluginConfigurator), "config");
                if (fi == null) { return; }
                // The "as" cast returns null for any other type, so an unexpected shape simply
                // skips the backfill.
                var dict = fi.GetValue(cfg) as IDictionary;
                if (dict == null) { return; }
                ReadBool(dict, "cfg_enabled", v => CoinIdolIgnorePlugin.Enabled = v);
                ReadBool(dict, "cfg_disable_magnet_sawblade", v => CoinIdolIgnorePlugin.DisableMagnetSawbladePunch = v);
                ReadBool(dict, "cfg_disable_shotgun_shell", v => CoinIdolIgnorePlugin.DisableShotgunShellPunch = v);
                ReadBool(dict, "cfg_keep_virtue_height", v => CoinIdolIgnorePlugin.KeepVirtueHeight = v);
                ReadBool(dict, "cfg_demo_enabled", v => DemoSettings.Enabled = v);
                ReadKeyCode(dict, "cfg_demo_key_record", k => DemoSettings.KeyRecord = k);
                ReadKeyCode(dict, "cfg_demo_key_play", k => DemoSettings.KeyPlay = k);
                ReadKeyCode(dict, "cfg_demo_key_pause", k => DemoSettings.KeyPause = k);
                ReadKeyCode(dict, "cfg_demo_key_speed", k => DemoSettings.KeySpeed = k);
                // Record rate stays within 5–60; a stored 120 becomes 60.
                ReadInt(dict, "cfg_demo_fps", v => DemoSettings.RecordFps = Mathf.Clamp(v, 5, 60));
                ReadBool(dict, "cfg_demo_fps_matchgame", v => DemoSettings.RecordFpsMatchGame = v);
                ReadBool(dict, "cfg_demo_show_record", v => DemoSettings.ShowRecordHint = v);
                ReadBool(dict, "cfg_demo_show_play", v => DemoSettings.ShowPlayHint = v);
                ReadBool(dict, "cfg_demo_replay_spawn", v => DemoSettings.ReplayEnemySpawn = v);
                ReadBool(dict, "cfg_demo_replay_fire", v => DemoSettings.ReplayFire = v);
                ReadBool(dict, "cfg_demo_play_latest", v => DemoSettings.PlayLatestOnPlay = v);
                // The stored file name is taken without checking that the file still exists. The
                // dropdown code falls back to the first entry when it does not.
                ReadString(dict, "cfg_demo_file", v => DemoSettings.SelectedFile = v);
                ReadBool(dict, "cfg_ledger_log", v => LabState.LedgerLog = v);
                ReadBool(dict, "cfg_ledger_hud", v => LabState.HudOn = v);
                ReadInt(dict, "cfg_ledger_corner", v => LabState.HudCorner = Mathf.Clamp(v, 0, 3));
                ReadBool(dict, "cfg_stats_on", v => LabState.StatsOn = v);
                ReadInt(dict, "cfg_stats_win", v => LabState.DpsWindow = Mathf.Clamp(v, 1, 10));
                ReadBool(dict, "cfg_mech_dash", v => LabState.Dash = v);
                ReadInt(dict, "cfg_mech_dash_n", v => LabState.DashStamina = Mathf.Clamp(v, 100, 300));
                ReadBool(dict, "cfg_mech_noantihp", v => LabState.NoAntiHp = v);
                ReadBool(dict, "cfg_mech_punch", v => LabState.Punch = v);
                ReadInt(dict, "cfg_mech_speed", v => LabState.SpeedPct = Mathf.Clamp(v, 100, 200));
                ReadInt(dict, "cfg_mech_jump", v => LabState.JumpPct = Mathf.Clamp(v, 100, 200));
                ReadBool(dict, "cfg_mech_hammer_noheat", v => LabState.HammerNoHeat = v);
                ReadBool(dict, "cfg_no_leaderboard", v => LabState.NoLeaderboard = v);
                ReadBool(dict, "cfg_mech_sawgrind", v => LabState.SawGrindOn = v);
                ReadInt(dict, "cfg_mech_sawgrind_pct", v => LabState.SawGrindPct = Mathf.Clamp(v, 10, 400));
                ReadBool(dict, "cfg_mech_sawgrind_break", v => LabState.SawGrindShatter = v);
                ReadBool(dict, "cfg_mech_sawgrind_zap", v => LabState.SawGrindZap = v);
                ReadInt(dict, "cfg_mech_sawgrind_zap_pct", v => LabState.SawGrindZapPct = Mathf.Clamp(v, 0, 300));
                ReadBool(dict, "cfg_mech_sawgrind_zap_multi", v => LabState.SawGrindZapMulti = v);
                ReadKeyCode(dict, "cfg_lab_key_hud", k => LabState.KeyHud = k);
                ReadKeyCode(dict, "cfg_lab_key_reset", k => LabState.KeyReset = k);
                ReadKeyCode(dict, "cfg_lab_key_alloff", k => LabState.KeyAllOff = k);
                ReadInt(dict, "cfg_prac_jump_ms", v => LabState.JumpBufferMs = Mathf.Clamp(v, 0, 300));
                ReadInt(dict, "cfg_prac_dash_ms", v => LabState.DashBufferMs = Mathf.Clamp(v, 0, 300));
                ReadBool(dict, "cfg_prac_grind", v => LabState.RestartInGrind = v);
                ReadKeyCode(dict, "cfg_prac_key_level", k => LabState.KeyRestartLevel = k);
                ReadKeyCode(dict, "cfg_prac_key_cp", k => LabState.KeyRestartCP = k);
            }
            catch (Exception ex)
            {
                CoinIdolIgnorePlugin.Log?.LogWarning("[coin-idol] 配置回填失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Formats the stored object as text and parses it. bool.TryParse ignores case, so "True"
        /// and "false" both work; anything else leaves the setting untouched.
        /// </summary>
        private static void ReadBool(IDictionary dict, string key, Action<bool> assign)
        {
            if (!dict.Contains(key)) { return; }
            bool v;
            if (bool.TryParse(string.Format("{0}", dict[key]), out v)) { assign(v); }
        }

        /// <summary>
        /// Only whole numbers parse. A text such as "12.5" fails and leaves the current value in
        /// place.
        /// </summary>
        private static void ReadInt(IDictionary dict, string key, Action<int> assign)
        {
            if (!dict.Contains(key)) { return; }
            int v;
            if (int.TryParse(string.Format("{0}", dict[key]), out v)) { assign(v); }
        }

        /// <summary>
        /// Assigns the formatted text without validation. A null stored value formats as an empty
        /// string.
        /// </summary>
        private static void ReadString(IDictionary dict, string key, Action<string> assign)
        {
            if (!dict.Contains(key)) { return; }
            assign(string.Format("{0}", dict[key]));
        }

        /// <summary>
        /// Parses key names ignoring case, so "space" yields KeyCode.Space. Enum.TryParse also
        /// accepts numeric text.
        /// </summary>
        private static void ReadKeyCode(IDictionary dict, string key, Action<KeyCode> assign)
        {
            if (!dict.Contains(key)) { return; }
            KeyCode k;
            if (Enum.TryParse(string.Format("{0}", dict[key]), true, out k)) { assign(k); }
        }
    }
}
