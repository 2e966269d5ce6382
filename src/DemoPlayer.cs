/*
 * Replays a recorded demo on top of the live scene. Load gathers the scene's enemies and
 * projectiles into position-sorted lists whose indexes the snapshots' seq values point into,
 * clears leftover effects, and disables the real weapon behaviours. Tick, called once per frame
 * while playing, advances a clock in unscaled time. From it, Tick samples two neighbouring frames,
 * drives the camera and player (or a free-fly camera), places entities, restores weapon charge and
 * replays due attack and switch events through reflection on the game's own weapon methods. Stop
 * undoes all of this and is also the first step of every Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// One instance runs at most one session at a time. Every collection below is filled by Load or
    /// during Tick and emptied again by Stop, so nothing from a previous demo leaks into the next.
    /// </summary>
    internal sealed class DemoPlayer
    {
        /// <summary>
        /// A snapshot's seq is used directly as an index into this list. Load fills it sorted by
        /// position, and enemy fallback spawns are appended at the end.
        /// </summary>
        private List<EnemyIdentifier> _enemies = new List<EnemyIdentifier>();
        /// <summary>
        /// Indexed by projectile seq in the same way. Nothing is added to it during playback.
        /// </summary>
        private List<Projectile> _projs = new List<Projectile>();
        /// <summary>
        /// Coins present in the scene at Load, sorted the same way as enemies.
        /// </summary>
        private List<Coin> _coins = new List<Coin>();

        // 回放新增硬币时按序列号对应的兜底实例。
        private readonly Dictionary<int, Coin> _coinsBySeq = new Dictionary<int, Coin>();
        // 兜底硬币的游戏对象，结束时按实例销毁。
        private readonly List<GameObject> _fallbackCoins = new List<GameObject>();
        // 回放结束时需要销毁的敌人克隆体。
        private readonly List<GameObject> _fallbackSpawned = new List<GameObject>();
        // 回放新增敌人时按序列号对应的兜底实例。
        private readonly Dictionary<int, EnemyIdentifier> _spawnedBySeq = new Dictionary<int, EnemyIdentifier>();
        // 录像开始时场景中已有的敌人及状态；结束时仅对其恢复（避免销毁录像原有的敌人）。
        private readonly Dictionary<EnemyIdentifier, bool> _presetActive = new Dictionary<EnemyIdentifier, bool>();
        // 录像开始时已有的投射物；结束时销毁其余以释放场景。
        private readonly HashSet<Projectile> _initialProjs = new HashSet<Projectile>();
        // 兜底生成所需的敌人源预制体索引。
        private readonly Dictionary<EnemyType, SpawnableObject> _dbByType = new Dictionary<EnemyType, SpawnableObject>();
        // 已尝试过兜底生成的序列号，避免重复尝试或无法生成时重复日志。
        private readonly HashSet<int> _failedFallback = new HashSet<int>();
        // 已写入过初始血量的敌人。
        private readonly HashSet<EnemyIdentifier> _healthInitialized = new HashSet<EnemyIdentifier>();

        private State _state = State.Idle;
        public State Current => _state;

        public enum State { Idle, Playing }

        private DemoFile _demo;
        /// <summary>
        /// Playback position in seconds of demo time. Tick advances it and clamps it to
        /// TotalDuration, and nothing in this class moves it backwards.
        /// </summary>
        private float _time;
        private bool _paused;
        private int _speedIndex;
        /// <summary>
        /// CycleSpeed steps through these in order, so the sequence is 1x, 2x, 4x, 0.5x and then
        /// back to 1x.
        /// </summary>
        private static readonly float[] Speeds = { 1f, 2f, 4f, 0.5f };
        private bool _freeCam;
        private Camera _cam;
        private CameraController _cc;
        /// <summary>
        /// The CameraController's enabled state before Load disabled it, so Stop can put back
        /// exactly what was there.
        /// </summary>
        private bool _ccWasEnabled;
        private NewMovement _nm;
        private GunControl _gc;
        private Punch _punch;
        private GameObject _coinTemplate;
        /// <summary>
        /// Located lazily on the first enemy fallback and reset per session, so each playback
        /// searches the resources at most once.
        /// </summary>
        private SpawnableObjectsDatabase _dbCache;

        // 允许回放开火的武器类型。
        private static readonly HashSet<string> AllowedWeaponTypes = new HashSet<string>
        {
            "Nailgun", "Shotgun", "Revolver", "RocketLauncher", "Railcannon", "Punch", "ShotgunHammer"
        };

        public bool IsPlaying => _state == State.Playing;
        public bool IsFreeCam => _freeCam;
        public bool IsPaused => _paused;
        public float Speed => Speeds[_speedIndex];
        /// <summary>
        /// Clamped to 0..1 from the current time over the total length. For example, 2.5 s into a
        /// 10 s demo gives 0.25.
        /// </summary>
        public float Progress => _demo == null ? 0f : Mathf.Clamp01(_time / TotalDuration);
        /// <summary>
        /// Frame count divided by the recorded fps, with the rate floored at 5. For example, 300
        /// frames at 60 fps last 5 s, while the same 300 frames with an fps of 0 or 2 are treated
        /// as 5 fps and last 60 s. SampleFrames and UpdateAttacks use the same floor so that time
        /// and frame numbers agree.
        /// </summary>
        public float TotalDuration => _demo == null ? 0f : _demo.frames.Count / Mathf.Max(5f, _demo.fps);

        /// <summary>
        /// Starts a session. It returns false, leaving the player idle, when no file name is given
        /// or the store returns null. On success, the scene lists, the weapon freeze and the
        /// camera-controller state are all in place before the state becomes Playing.
        /// </summary>
        public bool Load(string fileName)
        {
            // Stop runs before any validation, so even a failed Load ends the previous session and
            // restores the scene.
            Stop();
            if (string.IsNullOrWhiteSpace(fileName))
            {
                DemoSettings.Log?.LogWarning("[demo] 未选择录像文件。");
                return false;
            }
            var demo = DemoStore.Load(fileName);
            if (demo == null)
            {
                DemoSettings.Log?.LogWarning("[demo] 录像无法读取或为空：" + fileName);
                return false;
            }
            // Clock, pause, speed, camera mode and attack cursor all start from zero for the new
            // demo.
            _demo = demo;
            _time = 0f;
            _paused = false;
            _speedIndex = 0;
            _freeCam = false;
            _flyInit = false;
            _attackIdx = 0;
            _lastAttack = null;
            _attackHintUntil = 0f;
            // Live scene references are looked up once here. Tick's helpers use these cached
            // copies, and _gc and _punch are searched for again on use if they are null.
            _nm = Object.FindObjectOfType<NewMovement>();
            _cam = Camera.main;
            _cc = Object.FindObjectOfType<CameraController>();
            _gc = Object.FindObjectOfType<GunControl>();
            _punch = Object.FindObjectOfType<Punch>();

            // 清除场景里残留的弹丸/光束/贴花，避免回放时旧特效遗留。
            ClearSceneRemnants();

            // 暂停武器组件与拳套，开火交由回放接管（否则真实武器会继续开火）。
            FreezeWeaponComponents();

            // 锁定敌人集合与顺序。
            _enemies = Resources.FindObjectsOfTypeAll<EnemyIdentifier>()
                .Where(e => e != null && !e.dead && e.gameObject.scene.IsValid())
                .OrderBy(e => e.transform.position.x)
                .ThenBy(e => e.transform.position.y)
                .ThenBy(e => e.transform.position.z)
                .ToList();
            // Projectiles get the same x, y, z ordering as enemies. scene.IsValid drops prefab
            // assets, which FindObjectsOfTypeAll also returns together with inactive scene
            // objects.
            _projs = Resources.FindObjectsOfTypeAll<Projectile>()
                .Where(p => p != null && p.gameObject.scene.IsValid())
                .OrderBy(p => p.transform.position.x)
                .ThenBy(p => p.transform.position.y)
                .ThenBy(p => p.transform.position.z)
                .ToList();
            _coins = Resources.FindObjectsOfTypeAll<Coin>()
                .Where(c => c != null && c.gameObject.scene.IsValid())
                .OrderBy(c => c.transform.position.x)
                .ThenBy(c => c.transform.position.y)
                .ThenBy(c => c.transform.position.z)
                .ToList();

            // 记录场景原有的敌人状态（录像开始时已在场景中的敌人，序列号应直接从 _enemies 取用）。
            _presetActive.Clear();
            // Stop uses this map to put each original enemy's activeSelf back, because
            // ApplyEntities may activate them during playback.
            foreach (EnemyIdentifier pe in _enemies)
                if (pe != null) _presetActive[pe] = pe.gameObject.activeSelf;

            // 记录场景原有的投射物（结束时销毁其余以释放内存）。
            _initialProjs.Clear();
            foreach (Projectile pp in _projs)
                if (pp != null) _initialProjs.Add(pp);

            // 重置兜底生成状态。
            _fallbackSpawned.Clear();
            _spawnedBySeq.Clear();
            _failedFallback.Clear();
            _healthInitialized.Clear();
            _dbByType.Clear();
            _dbCache = null;
            // 重置硬币兜底状态。
            _coinsBySeq.Clear();
            _fallbackCoins.Clear();
            _coinTemplate = null;
            _refilled.Clear();
            _prefabWarned.Clear();

            // Disabling the controller stops its own update, so the camera pose that ApplyTrack or
            // ApplyFreeCam writes each Tick is not overwritten by it.
            if (_cc != null)
            {
                _ccWasEnabled = _cc.enabled;
                _cc.enabled = false;
            }

            // A level mismatch only logs a warning and playback still starts. Any exception from
            // the scene query is ignored so that it cannot abort Load.
            try
            {
                var sceneName = SceneManager.GetActiveScene().name;
                if (!string.Equals(sceneName, demo.level, StringComparison.OrdinalIgnoreCase))
                    DemoSettings.Log?.LogWarning(string.Format("[demo] 关卡不一致：录像为 {0}，当前为 {1}，轨迹可能对不上场景。", demo.level, sceneName));
            }
            catch { }

            // Copied from the settings at the start of each session and cleared again by Stop.
            BlockEnemySpawn = DemoSettings.ReplayEnemySpawn;
            _state = State.Playing;
            DemoSettings.Log?.LogInfo(string.Format("[demo] 开始回放：{0}（{1} 帧，{2:F1}s）。",
                fileName, _demo.frames.Count, TotalDuration));
            return true;
        }

        /// <summary>
        /// Safe to call when idle, because every step checks for null or iterates collections that
        /// may already be empty. Weapon behaviours are restored after the spawned objects are
        /// destroyed, and the camera controller is re-enabled only if Load captured it.
        /// </summary>
        public void Stop()
        {
            // 清理本次回放生成的兜底敌人。
            foreach (GameObject go in _fallbackSpawned)
                if (go != null) Object.Destroy(go);
            // Only objects this session instantiated are destroyed. Enemies that were in the scene
            // at Load are instead returned to their recorded active state just below.
            _fallbackSpawned.Clear();

            // 恢复场景原有敌人的激活状态。
            foreach (KeyValuePair<EnemyIdentifier, bool> kv in _presetActive)
            {
                try
                {
                    EnemyIdentifier pe = kv.Key;
                    if (pe != null)
                        pe.gameObject.SetActive(kv.Value);
                }
                catch { }
            }
            _presetActive.Clear();

            // 清理回放期间产生的投射物以释放内存（录像原有的投射物保留）。
            try
            {
                // FindObjectsOfType returns only active objects. Any projectile not captured at
                // Load (everything fired during playback) is destroyed, and the captured ones are
                // kept. Only after a session: an idle Stop (a failed Load, OnDestroy) leaves the
                // game's projectiles alone. 仅在回放结束时清理，空闲时调用不动场景。
                foreach (Projectile pp in Object.FindObjectsOfType<Projectile>())
                {
                    if (_state == State.Playing && pp != null && !_initialProjs.Contains(pp))
                        Object.Destroy(pp.gameObject);
                }
            }
            catch { }
            _initialProjs.Clear();

            // 清理兜底生成的硬币，避免游戏内存持续增加。
            try
            {
                foreach (GameObject go in _fallbackCoins)
                    if (go != null) Object.Destroy(go);
            }
            catch { }
            _fallbackCoins.Clear();
            _coinsBySeq.Clear();
            _refilled.Clear();
            _prefabWarned.Clear();

            // 恢复武器组件与拳套的可用状态。
            RestoreWeaponComponents();

            // _ccWasEnabled is written only when _cc was found, and _cc is null whenever Load did
            // not capture it, so this never restores a stale value.
            if (_cc != null) _cc.enabled = _ccWasEnabled;
            _cc = null;
            _cam = null;
            _nm = null;
            _enemies.Clear();
            _projs.Clear();
            _coins.Clear();
            _spawnedBySeq.Clear();
            _failedFallback.Clear();
            _healthInitialized.Clear();
            _dbByType.Clear();
            _dbCache = null;
            _attackIdx = 0;
            _lastAttack = null;
            _attackHintUntil = 0f;
            BlockEnemySpawn = false;
            _demo = null;
            _state = State.Idle;
            _freeCam = false;
            _paused = false;
        }

        /// <summary>
        /// Static so that code holding no reference to a DemoPlayer can read it. It is true only
        /// between a Load that enables it in the settings and the next Stop.
        /// </summary>
        internal static bool BlockEnemySpawn;

        /// <summary>
        /// Ignored unless playing. Clearing _flyInit makes the next ApplyFreeCam start from
        /// wherever the camera currently is, and switching back simply resumes ApplyTrack on the
        /// next Tick.
        /// </summary>
        public void ToggleFreeCam()
        {
            if (_state != State.Playing) return;
            _freeCam = !_freeCam;
            _flyInit = false;
            DemoSettings.Log?.LogInfo(_freeCam
                ? "[demo] 视角：自由飞行（WASD 移动，鼠标转向，Shift 加速）。"
                : "[demo] 视角：跟随录制轨迹。");
        }

        public void TogglePause()
        {
            if (_state != State.Playing) return;
            _paused = !_paused;
            DemoSettings.Log?.LogInfo(_paused ? "[demo] 回放已暂停。" : "[demo] 回放继续。");
        }

        /// <summary>
        /// The index wraps with modulo. From 4x (index 2) one press gives 0.5x (index 3), and the
        /// next press gives 1x (index 0).
        /// </summary>
        public void CycleSpeed()
        {
            if (_state != State.Playing) return;
            _speedIndex = (_speedIndex + 1) % Speeds.Length;
            DemoSettings.Log?.LogInfo(string.Format("[demo] 回放速度：{0}x。", Speeds[_speedIndex]));
        }

        /// <summary>
        /// Free-fly pose, kept separately so that it accumulates across frames and is not taken
        /// from the camera, which other code may move.
        /// </summary>
        private Vector3 _flyPos;
        private bool _flyInit;
        private Quaternion _flyRot = Quaternion.identity;

        /// <summary>
        /// Unscaled delta time keeps playback running at the chosen speed even when the game's time
        /// scale is changed. When paused, the clock stays still, but the pose, entities and charge
        /// are still re-applied every Tick, so the scene holds the paused frame.
        /// </summary>
        public void Tick()
        {
            if (_state != State.Playing || _demo == null) return;
            if (!_paused)
            {
                _time += Time.unscaledDeltaTime * Speed;
                // At the end the clock sticks at TotalDuration. The state stays Playing, and
                // IsFinished reports the end.
                if (_time >= TotalDuration) _time = TotalDuration;
            }

            // Only the first sample is used for entities and charge. Interpolation between the two
            // samples applies only to the camera and the player.
            var (a, b, blend) = SampleFrames();
            if (_freeCam) ApplyFreeCam();
            else ApplyTrack(a, b, blend);
            ApplyEntities(a);
            ApplyCharge(a);
            // Attacks run last, so a weapon they force stays current over any weapon ApplyCharge
            // forced in the same Tick.
            UpdateAttacks();
        }

        // 按帧号推进武器与拳套的开火事件到对应录像时刻。
        private int _attackIdx;
        /// <summary>
        /// Label shown by AttackHint for 1.2 s of unscaled time after the latest fire or punch
        /// event. Switch events never set it.
        /// </summary>
        private string _lastAttack;
        private float _attackHintUntil;
        public string AttackHint => Time.unscaledTime < _attackHintUntil ? _lastAttack : null;
        /// <summary>
        /// The 0.01 s tolerance lets the end count as reached even if float rounding leaves _time a
        /// hair under TotalDuration.
        /// </summary>
        public bool IsFinished => _demo != null && _time >= TotalDuration - 0.01f;

        /// <summary>
        /// Events are consumed in list order by a cursor that only moves forward, so the recorded
        /// attacks must be sorted by frame. At high speed, several events can fall due in one Tick
        /// and all fire together.
        /// </summary>
        private void UpdateAttacks()
        {
            if (_demo?.attacks == null) return;
            // Demo time is converted to a fractional frame number. For example, 2.5 s at 30 fps
            // gives frame 75.0, so every event with frame <= 75 has fired by then.
            float curFrame = _time * Mathf.Max(5f, _demo.fps);
            while (_attackIdx < _demo.attacks.Count && _demo.attacks[_attackIdx].frame <= curFrame)
            {
                AttackSnap ev = _demo.attacks[_attackIdx];
                if (ev.kind == "switch")
                {
                    DoSwitch(ev);
                    _attackIdx++;
                }
                else
                {
                    // With ReplayFire off, the event is still consumed and still shows its hint.
                    // Only the call into the weapon is skipped.
                    if (DemoSettings.ReplayFire) InvokeAttack(ev);
                    _lastAttack = ev.kind == "punch" ? "挥拳 / PUNCH" : "射击 / FIRE  " + ev.weapon;
                    _attackHintUntil = Time.unscaledTime + 1.2f;
                    _attackIdx++;
                }
            }
        }

        // 回放开火：先同步当前武器的内部状态（variation/altVersion/充能 + 解除 canShoot 门控），
        // 再调用游戏自身的武器方法执行。
        private void InvokeAttack(AttackSnap a)
        {
            // Every failure path logs and returns without rethrowing, so a bad event cannot stop
            // the Tick. Reflection wraps exceptions thrown inside the game method, which is why
            // the catch logs the InnerException when there is one.
            try
            {
                if (a == null || string.IsNullOrEmpty(a.weapon)) return;
                // The weapon string is "Type.Method". For example, "Revolver.Shoot" gives the type
                // "Revolver" and the method "Shoot". A string with no dot, or with a dot at
                // position 0, leaves the method empty and the event is dropped. Types outside
                // AllowedWeaponTypes are also dropped.
                int dot = a.weapon.IndexOf('.');
                string typeName = dot > 0 ? a.weapon.Substring(0, dot) : a.weapon;
                string method = dot > 0 ? a.weapon.Substring(dot + 1) : "";
                if (string.IsNullOrEmpty(method)) return;
                if (!AllowedWeaponTypes.Contains(typeName)) return;

                object target;
                // Punch events call the Punch component directly. Unlike guns, they skip weapon
                // lookup, variation, gate unlocking and the prefab check.
                if (a.kind == "punch")
                {
                    if (_punch == null) _punch = Object.FindObjectOfType<Punch>();
                    target = _punch;
                    if (target == null)
                    {
                        DemoSettings.Log?.LogWarning(string.Format("[demo] 回放攻击 {0}：未找到拳套实例。", a.weapon));
                        return;
                    }
                }
                else
                {
                    if (_gc == null) _gc = Object.FindObjectOfType<GunControl>();
                    GunControl gc = _gc;
                    if (gc == null)
                    {
                        DemoSettings.Log?.LogWarning(string.Format("[demo] 回放攻击 {0}：未找到 GunControl。", a.weapon));
                        return;
                    }
                    GameObject go = LocateWeaponGameObject(gc, typeName, a.goName);
                    if (go == null)
                    {
                        DemoSettings.Log?.LogWarning(string.Format("[demo] 回放攻击 {0}：武器槽位中未找到挂载 {1} 的对象。", a.weapon, typeName));
                        return;
                    }
                    // The weapon is forced only when it differs from the current one. A second
                    // comparison afterwards logs the slot names if the switch did not take, but
                    // the fire call still goes ahead.
                    if (gc.currentWeapon != go) ForceWeapon(gc, go);
                    if (gc.currentWeapon != go)
                        DemoSettings.Log?.LogWarning(string.Format("[demo] 切武器 {0} 未生效，当前手持 {1}；槽位：{2}。", go.name, gc.currentWeapon?.name, ListSlotNames(gc)));

                    // 按具体类型取组件实例。
                    Type ct = WeaponChargeState.ResolveType(typeName);
                    // The component may sit on the slot object or on one of its children, so both
                    // are searched.
                    target = go.GetComponent(ct) ?? go.GetComponentInChildren(ct);
                    if (target == null)
                    {
                        DemoSettings.Log?.LogWarning(string.Format("[demo] 回放攻击 {0}：组件 {1} 解析失败（{2}）。", a.weapon, typeName, go.name));
                        return;
                    }

                    // 同步内部状态：Variation / altVersion / 充能（Revolver 的 primaryCharge、ShotgunHammer 的 swingCharge）。
                    ApplyVariation(target, a.variation, a.alt, a.chargeInt, a.chargeFloat);
                    // 解除“开火/换弹/切枪/卡点”门控与冷却，让游戏自身方法可以执行。
                    UnlockWeaponGate(target);
                    // The order matters: variation and charge are written first, then the gates
                    // are opened and references refilled, and only then is the method invoked, so
                    // the game code sees the recorded state.
                    WarnIfPrefabMissing(target, typeName);
                }

                // 以录制的参数调用游戏方法。
                InvokeMethod(target, typeName, method, a.arg, a.argCount, a.argType);
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                DemoSettings.Log?.LogWarning(string.Format("[demo] 回放触发攻击 {0} 失败: {1}", a != null ? a.weapon : null, inner));
            }
        }

        // 定位 allWeapons 里挂载目标武器组件的游戏对象（按录制名称优先匹配）。
        private static GameObject LocateWeaponGameObject(GunControl gc, string typeName, string goName)
        {
            // Returns null when the type name does not resolve. Otherwise the search is tried in
            // order: the slot whose normalised name matches the recorded name and carries the
            // component, then any slot carrying it, and finally the currently held weapon.
            Type ct = WeaponChargeState.ResolveType(typeName);
            if (ct == null) return null;
            // The name pass is needed because several slots can carry the same component type, for
            // example different variants of one weapon. The second loop is the fallback when no
            // name was recorded or none matched.
            if (ReadField(gc, "allWeapons") is List<GameObject> list)
            {
                if (!string.IsNullOrEmpty(goName))
                {
                    string wanted = NormalizeWeaponName(goName);
                    foreach (GameObject g in list)
                    {
                        if (g == null) continue;
                        if (NormalizeWeaponName(g.name) != wanted) continue;
                        if (g.GetComponent(ct) != null || g.GetComponentInChildren(ct) != null) return g;
                    }
                }
                foreach (GameObject g in list)
                {
                    if (g == null) continue;
                    if (g.GetComponent(ct) != null || g.GetComponentInChildren(ct) != null) return g;
                }
            }
            // Reached only when allWeapons could not be read or no slot had the component.
            if (gc.currentWeapon != null && (gc.currentWeapon.GetComponent(ct) != null || gc.currentWeapon.GetComponentInChildren(ct) != null)) return gc.currentWeapon;
            return null;
        }

        // 应用武器类型（Variation）、变体（altVersion）与充能。
        // chargeInt>=0 表示为 Revolver 的 primaryCharge；chargeFloat>=0 表示充能锤的 swingCharge。
        private static void ApplyVariation(object target, int variation, bool alt, int chargeInt, float chargeFloat)
        {
            // Each field is optional. variation is tried first and gunVariation second, and any
            // missing field or failed SetValue (for example a type mismatch) is silently skipped.
            Type t = target.GetType();
            FieldInfo vf = t.GetField("variation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? t.GetField("gunVariation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            try { vf?.SetValue(target, variation); } catch { }
            FieldInfo af = t.GetField("altVersion", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            try { af?.SetValue(target, alt); } catch { }
            // 充能：与逐帧复现共用 WeaponChargeState.Apply（-1 表示未录制，不写入）。
            WeaponChargeState.Apply(target, new ChargeSnap { chargeInt = chargeInt, chargeFloat = chargeFloat });
        }

        /// <summary>
        /// Used only for the warning text. It returns a placeholder when the field is missing or
        /// reading it fails.
        /// </summary>
        private static string ListSlotNames(GunControl gc)
        {
            try
            {
                if (!(ReadField(gc, "allWeapons") is List<GameObject> l)) return "<无 allWeapons>";
                return string.Join(", ", l.Where(g => g != null).Select(g => g.name));
            }
            catch { return "<读取槽位失败>"; }
        }

        // 回放切枪：按录像里记录的目标武器名称切换到对应槽位。
        private void DoSwitch(AttackSnap a)
        {
            // A switch event carries only the target slot's name. Nothing is fired and no
            // component check is done, so any slot with a matching normalised name is accepted.
            try
            {
                if (_gc == null) _gc = Object.FindObjectOfType<GunControl>();
                GunControl gc = _gc;
                if (gc == null || string.IsNullOrEmpty(a.goName)) return;
                GameObject target = FindWeaponByName(gc, a.goName);
                if (target == null)
                {
                    DemoSettings.Log?.LogWarning(string.Format("[demo] 回放切枪：槽位中未找到 {0}。", a.goName));
                    return;
                }
                if (gc.currentWeapon != target) ForceWeapon(gc, target);
            }
            catch (Exception ex)
            {
                DemoSettings.Log?.LogWarning(string.Format("[demo] 回放切枪失败 {0}: {1}", a != null ? a.goName : null, ex.Message));
            }
        }

        // 在 GunControl 的 allWeapons 中定位与录制名称对应的武器对象（忽略 (Clone)）。
        private static GameObject FindWeaponByName(GunControl gc, string goName)
        {
            // Only an exact match on the normalised name is accepted. Unlike
            // LocateWeaponGameObject, there is no fallback by component type.
            if (!(ReadField(gc, "allWeapons") is List<GameObject> list)) return null;
            string wanted = NormalizeWeaponName(goName);
            foreach (GameObject g in list)
            {
                if (g == null) continue;
                if (NormalizeWeaponName(g.name) == wanted) return g;
            }
            return null;
        }

        /// <summary>
        /// Strips "(Clone)" and anything from the first " - " onward. For example, "Shotgun Pump -
        /// Alt(Clone)" becomes "Shotgun Pump". Null or empty input gives "", so it can match an
        /// unnamed slot only if that slot's name also normalises to "".
        /// </summary>
        private static string NormalizeWeaponName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string n = name.Replace("(Clone)", "").Trim();
            int sep = n.IndexOf(" - ");
            if (sep >= 0) n = n.Substring(0, sep).Trim();
            return n;
        }

        // 调用 GunControl.ForceWeapon，让游戏自身的切枪表现（动画/手模）跟上录像。
        private static void ForceWeapon(GunControl gc, GameObject weaponGo)
        {
            try
            {
                // The method is looked up on every call. If it does not exist the call does
                // nothing, and an exception from the invocation is logged and swallowed.
                MethodInfo fw = gc.GetType().GetMethod("ForceWeapon", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                fw?.Invoke(gc, new object[] { weaponGo, true });
            }
            catch (Exception ex)
            {
                DemoSettings.Log?.LogWarning(string.Format("[demo] 切换武器 {0} 失败: {1}", weaponGo.name, ex.Message));
            }
        }

        // 回放开始前清除场景里残留的弹丸/光束/贴花，避免与录像轨迹混在一起。
        private void ClearSceneRemnants()
        {
            // Runs once in Load, before the scene lists are gathered. The counts are for the log
            // only, and a failure anywhere is caught so that Load continues.
            try
            {
                int projCount = 0;
                string[] projTypes = { "Projectile", "Nail", "Grenade", "Chainsaw", "ShotgunShell" };
                foreach (string tn in projTypes) projCount += DestroyComponentsOfType(tn);

                int beamCount = 0;
                string[] beamTypes = { "RevolverBeam", "BeamgunBeam", "ContinuousBeam", "RevolverBeamParticle" };
                foreach (string tn in beamTypes) beamCount += DestroyComponentsOfType(tn);

                // 体素贴花与贴花缓冲是单例，直接调用其清理方法。
                bool clearedStains = InvokeSingletonMethod("StainVoxelManager", "ClearAll");
                // Its result is not counted in the log, unlike StainVoxelManager's.
                InvokeSingletonMethod("BloodsplatterManager", "ClearStains");

                int decalCount = 0;
                string[] decalTypes = { "Bloodsplatter", "GoreSplatter", "Bloodstain", "BloodstainParent" };
                foreach (string tn in decalTypes) decalCount += DestroyComponentsOfType(tn);
                DemoSettings.Log?.LogInfo(string.Format("[demo] 场景清理：弹丸={0} 光束={1} 贴花/gore={2} 体素清理={3}。",
                    projCount, beamCount, decalCount, clearedStains ? "成功" : "未生效"));
            }
            catch (Exception ex)
            {
                DemoSettings.Log?.LogWarning("[demo] 场景清理异常：" + ex.Message);
            }
        }

        // 销毁场景中指定类型组件所在的游戏对象（光束/投射物/贴花等）。
        private static int DestroyComponentsOfType(string typeName)
        {
            // Unresolved types count as 0. FindObjectsOfType returns only active objects, and
            // Unity performs Destroy at the end of the frame, so in the same frame the objects
            // still appear in later searches.
            Type t = WeaponChargeState.ResolveType(typeName);
            if (t == null) return 0;
            int n = 0;
            foreach (Object o in Object.FindObjectsOfType(t))
            {
                try
                {
                    if (o is Component c && c != null)
                    {
                        Object.Destroy(c.gameObject);
                        n++;
                    }
                }
                catch { }
            }
            return n;
        }

        // 通过单例（StainVoxelManager/BloodsplatterManager）的 Instance 调用其方法清理血迹/贴花。
        private static bool InvokeSingletonMethod(string typeName, string methodName)
        {
            // Returns true only if the type, its static Instance property (including one inherited
            // from a base class), a non-null instance and the method were all found and the call
            // did not throw.
            try
            {
                Type t = WeaponChargeState.ResolveType(typeName);
                if (t == null)
                {
                    DemoSettings.Log?.LogInfo("[demo] 清理：类型 " + typeName + " 未解析。");
                    return false;
                }
                // The Instance property is looked up with FlattenHierarchy so that a static
                // property declared on a generic singleton base class is found too.
                PropertyInfo pi = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                object inst = pi != null ? pi.GetValue(null) : null;
                if (inst == null)
                {
                    DemoSettings.Log?.LogInfo("[demo] 清理：" + typeName + " 单例为空。");
                    return false;
                }
                MethodInfo m = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m == null)
                {
                    DemoSettings.Log?.LogInfo("[demo] 清理：" + typeName + "." + methodName + " 方法未找到。");
                    return false;
                }
                m.Invoke(inst, null);
                return true;
            }
            catch (Exception ex)
            {
                DemoSettings.Log?.LogWarning("[demo] 清理 " + typeName + "." + methodName + " 异常：" + ex.Message);
            }
            return false;
        }

        // 暂停所有武器组件与拳套脚本，避免真实武器自行开火。
        private readonly Dictionary<Behaviour, bool> _disabledWeapons = new Dictionary<Behaviour, bool>();
        /// <summary>
        /// Needs _gc and _punch, so Load calls it after looking them up. Each behaviour's previous
        /// enabled flag is stored, and RestoreWeaponComponents later writes that flag back rather
        /// than simply turning everything on.
        /// </summary>
        private void FreezeWeaponComponents()
        {
            _disabledWeapons.Clear();
            if (_gc != null && ReadField(_gc, "allWeapons") is List<GameObject> list)
            {
                foreach (GameObject go in list)
                {
                    if (go == null) continue;
                    foreach (string tn in AllowedWeaponTypes)
                    {
                        Type ct = WeaponChargeState.ResolveType(tn);
                        if (ct == null) continue;
                        // GetComponentInChildren can return the same component for more than one
                        // type or slot. The ContainsKey check keeps the first recorded state and
                        // prevents storing false after it has already been disabled.
                        var b = (go.GetComponent(ct) ?? go.GetComponentInChildren(ct)) as Behaviour;
                        if (b != null && !_disabledWeapons.ContainsKey(b))
                        {
                            _disabledWeapons[b] = b.enabled;
                            b.enabled = false;
                        }
                    }
                }
            }
            // Punch is handled separately because it is not part of allWeapons. If it was already
            // captured from a slot, it is left alone.
            if (_punch != null && !_disabledWeapons.ContainsKey(_punch))
            {
                _disabledWeapons[_punch] = _punch.enabled;
                _punch.enabled = false;
            }
        }

        // 回放结束时复位的门控字段。
        private static readonly string[] _gateFields = { "canShoot", "shootReady", "pierceReady", "shotSuccesfully", "gunReady" };

        // 恢复组件可用状态，并清除本次回放解除的门控/冷却。
        private void RestoreWeaponComponents()
        {
            // Destroyed behaviours are skipped. Each step has its own try so that one bad
            // component cannot stop the others from being restored.
            foreach (KeyValuePair<Behaviour, bool> kv in _disabledWeapons)
            {
                Behaviour b = kv.Key;
                if (b == null) continue;
                try
                {
                    (b as MonoBehaviour)?.CancelInvoke();
                    Type t = b.GetType();
                    // Gates that UnlockWeaponGate forced open are closed again, and any pending
                    // Invoke calls are cancelled before the component is re-enabled.
                    foreach (string gf in _gateFields) SetBool(t, b, gf, false);
                }
                catch { }
                try { b.enabled = kv.Value; } catch { }
            }
            _disabledWeapons.Clear();
        }

        // 已重填过引用的武器实例。
        private static readonly HashSet<object> _refilled = new HashSet<object>();

        // 重填武器实例缺失的组件引用（gc、cc、targeter、wc 等），
        // 并从其他槽位的同类实例补齐仍为空的对象引用。
        private static void RefillWeaponRefs(object target, Type t)
        {
            // Runs at most once per instance per session, because _refilled is static but is
            // cleared by both Load and Stop. A field is filled only while it is null, so
            // references the game has already set are never replaced.
            if (target != null && _refilled.Contains(target)) return;
            Component comp = target as Component;
            // The instance is marked before filling, so a partly failed refill is not retried.
            if (target != null) _refilled.Add(target);

            // The GunControl is preferred from the weapon's own parents, with any GunControl in
            // the scene as the fallback.
            if (t.GetField("gc", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo gcF && gcF.GetValue(target) == null)
            {
                GunControl gc = comp != null ? comp.GetComponentInParent<GunControl>() : null;
                if (gc == null) gc = Object.FindObjectOfType<GunControl>();
                if (gc != null) gcF.SetValue(target, gc);
            }
            if (t.GetField("cc", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo ccF && ccF.GetValue(target) == null)
            {
                CameraController cc = Object.FindObjectOfType<CameraController>();
                if (cc != null) ccF.SetValue(target, cc);
            }
            if (t.GetField("targeter", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo tgtF && tgtF.GetValue(target) == null)
            {
                CameraFrustumTargeter tgt = Object.FindObjectOfType<CameraFrustumTargeter>();
                if (tgt != null) tgtF.SetValue(target, tgt);
            }
            if (t.GetField("wc", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo wcF && wcF.GetValue(target) == null)
            {
                WeaponCharges wc = Object.FindObjectOfType<WeaponCharges>();
                if (wc != null) wcF.SetValue(target, wc);
            }
            if (t.GetField("wid", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo widF && widF.GetValue(target) == null && comp != null)
            {
                WeaponIdentifier wid = comp.GetComponent<WeaponIdentifier>() ?? comp.GetComponentInChildren<WeaponIdentifier>();
                if (wid != null) widF.SetValue(target, wid);
            }
            if (t.GetField("cam", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo camF && camF.GetValue(target) == null)
            {
                Camera mainCam = Camera.main;
                if (mainCam != null)
                {
                    // The cam field is given either the camera's GameObject or the Camera itself,
                    // depending on the field's declared type.
                    if (camF.FieldType == typeof(GameObject)) camF.SetValue(target, mainCam.gameObject);
                    else camF.SetValue(target, mainCam);
                }
            }
            if (t.GetField("punch", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo punchF && punchF.GetValue(target) == null)
            {
                Punch p = Object.FindObjectOfType<Punch>();
                if (p != null) punchF.SetValue(target, p);
            }
            if (t.GetField("camObj", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo camObjF && camObjF.GetValue(target) == null && Camera.main != null)
            {
                camObjF.SetValue(target, Camera.main.gameObject);
            }
            // nmov is used if it exists, and nm only otherwise.
            FieldInfo nmF = t.GetField("nmov", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                            ?? t.GetField("nm", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (nmF != null && nmF.GetValue(target) == null)
            {
                NewMovement nm = Object.FindObjectOfType<NewMovement>();
                if (nm != null) nmF.SetValue(target, nm);
            }
            if (t.GetField("anim", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                is FieldInfo animF && animF.GetValue(target) == null && comp != null)
            {
                Type animType = WeaponChargeState.ResolveType("Animator");
                Component a = animType != null ? (comp.GetComponent(animType) ?? comp.GetComponentInChildren(animType)) : null;
                if (a != null) animF.SetValue(target, a);
            }
            // Last pass: any still-null, non-array UnityEngine.Object field is copied from another
            // slot's instance of the same type. Slots are visited in list order and a field stops
            // changing once it is set, so the first slot that has a value wins.
            try
            {
                GunControl gc = comp != null ? comp.GetComponentInParent<GunControl>() : null;
                if (gc == null) gc = Object.FindObjectOfType<GunControl>();
                List<GameObject> slots = gc != null ? ReadField(gc, "allWeapons") as List<GameObject> : null;
                if (slots != null)
                {
                    foreach (GameObject go in slots)
                    {
                        if (go == null) continue;
                        Component other = go.GetComponent(t) ?? go.GetComponentInChildren(t);
                        if (other == null || other == target) continue;
                        const BindingFlags bf = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                        foreach (FieldInfo f in t.GetFields(bf))
                        {
                            // Arrays and non-Unity types such as numbers and plain classes are
                            // skipped, so only object references are borrowed.
                            if (f.FieldType.IsArray || !typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)) continue;
                            try
                            {
                                if (f.GetValue(target) != null) continue;
                                object v = f.GetValue(other);
                                if (v != null) f.SetValue(target, v);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        // 回放开火前解除“开火/换弹/切枪/卡点”门控与冷却，并重填缺失引用。
        private static void UnlockWeaponGate(object target)
        {
            // Each missing field is ignored by SetBool and SetFloat, so one list serves every
            // weapon type. RestoreWeaponComponents resets the same bool names to false afterwards.
            Type t = target.GetType();
            SetBool(t, target, "canShoot", true);
            SetBool(t, target, "shootReady", true);
            SetBool(t, target, "pierceReady", true);
            SetBool(t, target, "shotSuccesfully", true);
            SetBool(t, target, "gunReady", true);
            SetFloat(t, target, "fireCooldown", 0f);
            RefillWeaponRefs(target, t);
        }

        // 按名称读取实例字段（含非公开），缓存以降低每帧反射开销。
        private static readonly Dictionary<string, FieldInfo> _fieldCache = new Dictionary<string, FieldInfo>();
        /// <summary>
        /// Returns null both when the instance is null and when the field does not exist. A missing
        /// field is cached as null too, so the reflection lookup for each type and field pair
        /// happens once per process.
        /// </summary>
        private static object ReadField(object instance, string fieldName)
        {
            if (instance == null) return null;
            string key = instance.GetType().FullName + "." + fieldName;
            if (!_fieldCache.TryGetValue(key, out FieldInfo fi))
            {
                fi = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _fieldCache[key] = fi;
            }
            return fi == null ? null : fi.GetValue(instance);
        }

        /// <summary>
        /// No cache here, unlike ReadField. A missing field or a value of the wrong type is
        /// silently ignored.
        /// </summary>
        private static void SetBool(Type type, object target, string name, bool value)
        {
            try
            {
                FieldInfo fi = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                fi?.SetValue(target, value);
            }
            catch { }
        }

        private static void SetFloat(Type type, object target, string name, float value)
        {
            try
            {
                FieldInfo fi = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                fi?.SetValue(target, value);
            }
            catch { }
        }

        // 诊断：实例缺少投射物预制体时无法出弹，输出一次告警。
        private static readonly HashSet<object> _prefabWarned = new HashSet<object>();
        /// <summary>
        /// At most one warning per instance per session, since the set is cleared in Load and Stop.
        /// A type that has none of these field names is also warned about once.
        /// </summary>
        private static void WarnIfPrefabMissing(object target, string typeName)
        {
            if (target == null || _prefabWarned.Contains(target)) return;
            Type t = target.GetType();
            string[] projFields = { "nail", "heatedNail", "magnetNail", "bullet", "grenade", "rocket", "coin", "revolverBeam", "revolverBeamSuper", "chainsaw", "beam", "napalmProjectile", "cannonBall" };
            foreach (string n in projFields)
            {
                FieldInfo fi = t.GetField(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (fi != null && fi.GetValue(target) != null) return; // 有预制体
            }
            _prefabWarned.Add(target);
            DemoSettings.Log?.LogWarning(string.Format("[demo] {0} 投射物 / 预制体引用均为空，本次开火可能无法出弹。", typeName));
        }

        // 调用目标实例上的方法，按 argCount / argType 选择匹配的重载。
        private static readonly Dictionary<string, MethodBase> _methodCache = new Dictionary<string, MethodBase>();
        /// <summary>
        /// Resolution results, including failures, are cached by type, method, count and
        /// first-parameter type. An unmatched key therefore logs a warning on every event without
        /// searching again.
        /// </summary>
        private static void InvokeMethod(object target, string typeName, string methodName, int recordedArg, int argCount, string argType)
        {
            string key = string.Format("{0}.{1}.{2}.{3}", typeName, methodName, argCount, argType);
            if (!_methodCache.TryGetValue(key, out MethodBase mi))
            {
                mi = ResolveMethod(WeaponChargeState.ResolveType(typeName), methodName, argCount, argType);
                _methodCache[key] = mi;
            }
            if (mi == null)
            {
                DemoSettings.Log?.LogWarning(string.Format("[demo] 回放攻击 {0}：未找到匹配方法反射信息。", key));
                return;
            }

            var pis = mi.GetParameters();
            // A method with no parameters gets a null argument array, which reflection accepts for
            // a parameterless call.
            object[] args = pis.Length > 0 ? new object[pis.Length] : null;
            if (args != null)
            {
                // int 参数填入录制值 recordedArg，其余按类型取默认值。
                for (int i = 0; i < args.Length; i++)
                {
                    Type pt = pis[i].ParameterType;
                    // Every int parameter receives the same recorded value, and a negative value
                    // becomes 0. For example, (int, bool) with recordedArg 2 is called as (2,
                    // false), while other value types get their default.
                    if (pt == typeof(int)) args[i] = recordedArg >= 0 ? recordedArg : 0;
                    else if (pt == typeof(bool)) args[i] = false;
                    else if (pt == typeof(float)) args[i] = 0f;
                    else if (pt == typeof(string)) args[i] = null;
                    else args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
            }

            DemoSettings.Log?.LogInfo(string.Format("[demo] 回放调用 {0}（参数 {1}）。", key, args == null ? 0 : args.Length));
            try
            {
                // DiagnoseSpawned runs only after a call that did not throw. Exceptions from
                // inside the game method arrive wrapped by reflection, so the inner one is logged.
                mi.Invoke(target, args);
                DiagnoseSpawned(methodName);
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                DemoSettings.Log?.LogWarning(string.Format("[demo] 回放 {0} 调用抛错: {1}", key, inner));
            }
        }

        // 诊断：开火调用后统计活动的光束/硬币/电锯/核心数量。
        private static void DiagnoseSpawned(string methodName)
        {
            // Counts only active in-scene instances, since FindObjectsOfTypeAll also returns
            // inactive objects and assets. It is logging only, and any failure is ignored.
            try
            {
                Type rb = WeaponChargeState.ResolveType("RevolverBeam");
                int rbN = rb != null ? Resources.FindObjectsOfTypeAll(rb).Cast<Component>().Count(c => c != null && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy) : 0;
                int coinN = Resources.FindObjectsOfTypeAll<Coin>().Count(c => c != null && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy);
                int chainN = WrapCount("Chainsaw");
                int coreN = WrapCount("Grenade");
                DemoSettings.Log?.LogInfo(string.Format("[demo] 出弹统计（{0}）：活动光束={1} 活动硬币={2} 活动电锯={3} 活动核心={4}。", methodName, rbN, coinN, chainN, coreN));
            }
            catch { }
            // The local function returns 0 for a type name that does not resolve.
            int WrapCount(string n)
            {
                Type w = WeaponChargeState.ResolveType(n);
                return w != null ? Resources.FindObjectsOfTypeAll(w).Cast<Component>().Count(c => c != null && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy) : 0;
            }
        }

        // 在类型上按名称（优先按参数数量，其次参数类型）匹配方法。
        private static MethodBase ResolveMethod(Type type, string methodName, int argCount, string argType)
        {
            // A name with a single match is returned whatever its parameter count. With overloads,
            // the first overload whose count and first parameter type both match is returned.
            // Otherwise it falls back to the last overload with a matching count, and failing that
            // to the first overload by name.
            if (type == null) return null;
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => m.Name == methodName).ToList();
            if (methods.Count == 0) return null;
            if (methods.Count == 1) return methods[0];
            MethodBase byCount = null;
            foreach (MethodInfo m in methods)
            {
                ParameterInfo[] pi = m.GetParameters();
                if (pi.Length == argCount)
                {
                    byCount = m;
                    // The type is compared by FullName. For example, argType "System.Int32" with
                    // argCount 1 picks Shoot(int) over Shoot(float).
                    if (!string.IsNullOrEmpty(argType) && pi.Length > 0 && string.Equals(pi[0].ParameterType.FullName, argType, StringComparison.Ordinal)) return m;
                }
            }
            return byCount ?? methods[0];
        }


        /// <summary>
        /// Uses the earlier of the two sampled frames, so entities move in per-frame steps without
        /// interpolation. Enemies are resolved per snapshot, and projectiles are only repositioned.
        /// </summary>
        private void ApplyEntities(FrameData frame)
        {
            if (frame == null) return;

            if (frame.enemies != null)
                for (int i = 0; i < frame.enemies.Count; i++)
                {
                    EntSnap snap = frame.enemies[i];
                    // 已有兜底实例的序列号优先使用该实例。
                    EnemyIdentifier e;
                    // A fallback spawned for this seq takes priority over the position-sorted
                    // list. Once spawned, it keeps being used even though the list entry also
                    // exists.
                    if (snap.seq >= 0 && _spawnedBySeq.TryGetValue(snap.seq, out EnemyIdentifier spawned) && spawned != null)
                        e = spawned;
                    else
                        e = snap.seq >= 0 && snap.seq < _enemies.Count ? _enemies[snap.seq] : null;
                    // 序列号与记录时不一致（场景中敌人顺序不同、新敌人生成等）则退回到兜底生成。
                    if (e == null || !EnemyTypeMatches(e, snap.type))
                    {
                        e = TrySpawnEnemyFallback(snap);
                    }
                    if (e == null) continue;
                    // A dead snapshot is skipped after resolution, so the enemy keeps its last
                    // applied pose and active state.
                    if (snap.dead) continue;
                    try { if (!e.gameObject.activeSelf) e.gameObject.SetActive(true); } catch { }
                    e.transform.position = new Vector3(snap.px, snap.py, snap.pz);
                    e.transform.rotation = Quaternion.Euler(snap.rx, snap.ry, snap.rz);
                    // Health is written only once per enemy instance, the first time it appears.
                    // After that the game's own damage handling keeps the value.
                    if (!_healthInitialized.Contains(e))
                    {
                        try { e.health = snap.health; } catch { }
                        _healthInitialized.Add(e);
                    }
                }

            if (frame.projectiles != null)
                for (int i = 0; i < frame.projectiles.Count; i++)
                {
                    EntSnap snap = frame.projectiles[i];
                    // A seq outside the captured list is ignored, and projectiles have no fallback
                    // spawn. Entries can also be destroyed objects that Unity now reports as null,
                    // which the following check skips.
                    if (snap.seq < 0 || snap.seq >= _projs.Count) continue;
                    Projectile p = _projs[snap.seq];
                    if (p == null) continue;
                    p.transform.position = new Vector3(snap.px, snap.py, snap.pz);
                    p.transform.rotation = Quaternion.Euler(snap.rx, snap.ry, snap.rz);
                }

            // 硬币：优先该序列号的兜底实例，其次场景原有硬币，最后兜底生成。
            if (frame.coins != null)
                for (int i = 0; i < frame.coins.Count; i++)
                {
                    EntSnap snap = frame.coins[i];
                    Coin c;
                    if (snap.seq >= 0 && _coinsBySeq.TryGetValue(snap.seq, out Coin fallbackCoin) && fallbackCoin != null)
                        c = fallbackCoin;
                    else
                        c = snap.seq >= 0 && snap.seq < _coins.Count ? _coins[snap.seq] : null;
                    if (c == null) c = TrySpawnCoinFallback(snap);
                    if (c == null) continue;
                    c.transform.position = new Vector3(snap.px, snap.py, snap.pz);
                    c.transform.rotation = Quaternion.Euler(snap.rx, snap.ry, snap.rz);
                }
        }

        // 复现当前帧的武器充能状态：切到录制的武器并写入充能。
        private void ApplyCharge(FrameData frame)
        {
            // Runs every Tick. If the charge snapshot names a weapon other than the one held, that
            // weapon is forced in on every frame until the snapshot changes.
            if (frame == null || frame.charge == null) return;
            ChargeSnap snap = frame.charge;
            if (string.IsNullOrEmpty(snap.type)) return;

            if (_gc == null) _gc = Object.FindObjectOfType<GunControl>();
            GunControl gc = _gc;
            if (gc == null) return;

            GameObject go = LocateWeaponGameObject(gc, snap.type, snap.goName);
            if (go == null) return;
            if (gc.currentWeapon != go)
                ForceWeapon(gc, go);

            Type ct = WeaponChargeState.ResolveType(snap.type);
            if (ct == null) return;
            Component comp = go.GetComponent(ct) ?? go.GetComponentInChildren(ct);
            if (comp == null) return;

            // 充能复现前先重填缺失的组件引用。
            RefillWeaponRefs(comp, comp.GetType());
            // References are refilled before the charge is applied, so that the charge code and
            // later fire calls find populated fields.
            WeaponChargeState.Apply(comp, snap);
            PushChargeAnimator(comp, snap);
        }

        private static void PushChargeAnimator(object target, ChargeSnap snap)
        {
        }

        /// <summary>
        /// Compares the enum name case-insensitively. It returns false for a null enemy or a
        /// missing type, which sends the snapshot to the fallback path.
        /// </summary>
        private static bool EnemyTypeMatches(EnemyIdentifier e, string snapType)
        {
            if (e == null || string.IsNullOrEmpty(snapType)) return false;
            return string.Equals(e.enemyType.ToString(), snapType, StringComparison.OrdinalIgnoreCase);
        }

        // 兜底：录像期间生成但场景中找不到对应实例时，通过敌人数据库克隆预制体生成。
        private const int MaxFallbackEnemies = 32;

        /// <summary>
        /// Gives up for good on a seq that failed once, so later frames do not retry or log again.
        /// Spawning stops once MaxFallbackEnemies clones exist, and each clone is placed at the
        /// snapshot's pose.
        /// </summary>
        private EnemyIdentifier TrySpawnEnemyFallback(EntSnap s)
        {
            try
            {
                // Only seq values of 0 or more are recorded as failed, so the check can only skip
                // non-negative seqs.
                if (s.seq >= 0 && _failedFallback.Contains(s.seq)) return null;
                if (!Enum.TryParse(s.type, true, out EnemyType et)) { MarkFailed(s.seq); return null; }
                if (_dbCache == null)
                {
                    // The database is fetched and indexed once per session, on the first fallback
                    // attempt.
                    _dbCache = Resources.FindObjectsOfTypeAll<SpawnableObjectsDatabase>().FirstOrDefault();
                    BuildDbIndex();
                }
                if (_dbCache == null || !_dbByType.TryGetValue(et, out SpawnableObject so) || so == null || so.gameObject == null) { MarkFailed(s.seq); return null; }
                // The cap counts the clones in _fallbackSpawned, which Stop destroys and clears.
                if (_fallbackSpawned.Count >= MaxFallbackEnemies) { MarkFailed(s.seq); return null; }
                var go = UnityEngine.Object.Instantiate(so.gameObject,
                    new Vector3(s.px, s.py, s.pz), Quaternion.Euler(s.rx, s.ry, s.rz));
                EnemyIdentifier eid = go.GetComponent<EnemyIdentifier>() ?? go.GetComponentInChildren<EnemyIdentifier>();
                if (eid == null)
                {
                    // A prefab without an EnemyIdentifier cannot be driven, so the clone is
                    // destroyed at once and the seq is marked as failed.
                    UnityEngine.Object.Destroy(go);
                    MarkFailed(s.seq);
                    return null;
                }
                // The clone is registered in three places: the enemy list, the list of objects
                // Stop destroys, and the per-seq map that ApplyEntities checks first.
                _enemies.Add(eid);
                _fallbackSpawned.Add(go);
                if (s.seq >= 0) _spawnedBySeq[s.seq] = eid;
                return eid;
            }
            catch (Exception ex)
            {
                DemoSettings.Log?.LogWarning("[demo] 兜底生成敌人 " + (s != null ? s.type : null) + " 失败: " + ex.Message);
                MarkFailed(s.seq);
            }
            return null;
        }
        /// <summary>
        /// Negative seq values are not stored, since they name no slot.
        /// </summary>
        private void MarkFailed(int seq)
        {
            if (seq >= 0) _failedFallback.Add(seq);
        }

        // 兜底：场景中找不到对应硬币时，通过硬币预制体生成一枚。
        private Coin TrySpawnCoinFallback(EntSnap s)
        {
            try
            {
                if (_coinTemplate == null)
                    _coinTemplate = ResolveCoinTemplate();
                if (_coinTemplate == null) return null;
                var go = UnityEngine.Object.Instantiate(_coinTemplate,
                    new Vector3(s.px, s.py, s.pz), Quaternion.Euler(s.rx, s.ry, s.rz));
                Coin c = go.GetComponent<Coin>() ?? go.GetComponentInChildren<Coin>();
                if (c == null) { UnityEngine.Object.Destroy(go); return null; }
                // 运动由录像控制，避免重力/碰撞干扰轨迹。
                if (c.rb != null)
                {
                    c.rb.isKinematic = true;
                    c.rb.velocity = Vector3.zero;
                    c.rb.angularVelocity = Vector3.zero;
                }
                _coins.Add(c);
                _fallbackCoins.Add(go);
                if (s.seq >= 0) _coinsBySeq[s.seq] = c;
                return c;
            }
            catch (Exception ex)
            {
                DemoSettings.Log?.LogWarning("[demo] 兜底生成硬币失败: " + ex.Message);
            }
            return null;
        }
        // 优先取场景中已有的硬币；其次取未在场景中的硬币预制体；否则从 Revolver 的 coin 字段取。
        private GameObject ResolveCoinTemplate()
        {
            try
            {
                foreach (var c in _coins)
                    if (c != null && c.gameObject.scene.IsValid())
                        return c.gameObject;
                Coin cand = Resources.FindObjectsOfTypeAll<Coin>().FirstOrDefault(c => c != null && !c.gameObject.scene.IsValid());
                if (cand != null) return cand.gameObject;
                if (_gc != null && ReadField(_gc, "allWeapons") is List<GameObject> slots)
                {
                    Type tr = WeaponChargeState.ResolveType("Revolver");
                    foreach (GameObject go in slots)
                    {
                        if (go == null || tr == null) continue;
                        Component r = go.GetComponent(tr) ?? go.GetComponentInChildren(tr);
                        if (r == null) continue;
                        if (tr.GetField("coin", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(r) is GameObject v && v != null)
                            return v;
                    }
                }
            }
            catch { }
            return null;
        }

        // 按敌人类型索引预制体以便快速生成。
        private void BuildDbIndex()
        {
            // Entries with a null prefab are skipped, and when a type appears more than once the
            // first entry is kept.
            _dbByType.Clear();
            if (_dbCache?.enemies == null) return;
            foreach (var so in _dbCache.enemies)
            {
                if (so == null || so.gameObject == null) continue;
                if (!_dbByType.ContainsKey(so.enemyType))
                    _dbByType[so.enemyType] = so;
            }
        }

        /// <summary>
        /// Returns the frame at or before the current time, the next frame, and the fraction
        /// between them. With a single frame both samples are that frame and the blend is 0.
        /// </summary>
        private (FrameData, FrameData, float) SampleFrames()
        {
            List<FrameData> frames = _demo.frames;
            if (frames.Count == 1) return (frames[0], frames[0], 0f);

            // Uses the same floor of 5 fps as TotalDuration, so that the clock and the frame
            // numbers agree.
            float eff = Mathf.Max(5f, _demo.fps);
            float f = _time * eff;
            int i0 = Mathf.FloorToInt(f);
            int i1 = Mathf.Min(i0 + 1, frames.Count - 1);
            i0 = Mathf.Clamp(i0, 0, frames.Count - 1);
            // The blend is computed after clamping. For example, 1.25 s at 30 fps gives f = 37.5,
            // i0 = 37, i1 = 38 and a blend of 0.5. At the end, f equals the frame count, i0 clamps
            // to the last frame and the blend is 1.
            float t = Mathf.Clamp01(f - i0);
            return (frames[i0], frames[i1], t);
        }

        /// <summary>
        /// The camera and the player body are placed separately, with position lerped and rotation
        /// slerped between the two samples. Health, velocity and the movement flags come from the
        /// first sample only. When the second sample has no player data, the first is used for both
        /// ends.
        /// </summary>
        private void ApplyTrack(FrameData a, FrameData b, float blend)
        {
            if (a?.player == null) return;
            PlayerSnap p0 = a.player;
            PlayerSnap p1 = b?.player ?? p0;

            Vector3 camPos = Vector3.Lerp(new Vector3(p0.cx, p0.cy, p0.cz), new Vector3(p1.cx, p1.cy, p1.cz), blend);
            Quaternion camRot = Quaternion.Slerp(Quaternion.Euler(p0.crx, p0.cry, p0.crz), Quaternion.Euler(p1.crx, p1.cry, p1.crz), blend);
            if (_cam != null)
            {
                _cam.transform.position = camPos;
                _cam.transform.rotation = camRot;
            }
            // The controller's transform is moved only when it differs from the camera's
            // transform, so a shared transform is not written twice.
            if (_cc != null && (_cam == null || _cc.transform != _cam.transform))
            {
                _cc.transform.position = camPos;
                _cc.transform.rotation = camRot;
            }

            Vector3 pos = Vector3.Lerp(new Vector3(p0.px, p0.py, p0.pz), new Vector3(p1.px, p1.py, p1.pz), blend);
            Quaternion rot = Quaternion.Slerp(Quaternion.Euler(p0.rx, p0.ry, p0.rz), Quaternion.Euler(p1.rx, p1.ry, p1.rz), blend);
            if (_nm != null)
            {
                _nm.transform.position = pos;
                _nm.transform.rotation = rot;
                // Each assignment group is wrapped in try, so a failure in the health or movement
                // fields does not undo the pose already written.
                try { _nm.hp = p0.hp; } catch { }
                try
                {
                    if (_nm.rb != null) _nm.rb.velocity = new Vector3(p0.vx, p0.vy, p0.vz);
                    _nm.walking = p0.walking;
                    _nm.falling = p0.falling;
                    _nm.jumping = p0.jumping;
                    _nm.sliding = p0.sliding;
                    _nm.standing = p0.standing;
                    _nm.boost = p0.boost;
                    _nm.slowMode = p0.slowMode;
                    _nm.boostCharge = p0.boostCharge;
                    _nm.dodgeDirection = new Vector3(p0.dx, p0.dy, p0.dz);
                }
                catch { }
            }
        }

        /// <summary>
        /// Moves only the camera. The player, the CameraController and the recorded track are left
        /// alone, while entities keep updating in Tick. Unscaled time lets the camera fly while
        /// playback is paused.
        /// </summary>
        private void ApplyFreeCam()
        {
            if (_cam == null) return;
            if (!_flyInit)
            {
                _flyPos = _cam.transform.position;
                _flyRot = _cam.transform.rotation;
                _flyInit = true;
            }
            float mx = Input.GetAxis("Mouse X"), my = Input.GetAxis("Mouse Y");
            // Mouse input, each axis multiplied by 2, accumulates in _flyRot across frames: yaw from
            // Mouse X about the world's up axis, pitch from Mouse Y about the camera's own right
            // axis (mouse up looks up), so no roll builds up.
            _flyRot = Quaternion.Euler(0f, mx * 2f, 0f) * _flyRot * Quaternion.Euler(-my * 2f, 0f, 0f);
            float speed = 10f;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) speed *= 5f;
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) move += Vector3.forward;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) move += Vector3.back;
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) move += Vector3.left;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) move += Vector3.right;
            move = _flyRot * move;
            // Normalising keeps diagonal movement at the same speed: 10 units per second, or 50
            // with Shift held. With no key held the zero vector stays zero, and the camera does
            // not move.
            _flyPos += move.normalized * speed * Time.unscaledDeltaTime;
            _cam.transform.position = _flyPos;
            _cam.transform.rotation = _flyRot;
        }
    }
}
