/*
 * Records a gameplay session into in-memory frame and event lists, and writes them out through
 * DemoStore when recording stops. A caller drives it with Start, then Tick once per update, then
 * StopAndSave. Tick rescans the lists of enemies, projectiles and coins every 2.5 seconds and
 * captures each frame from those cached lists. Attack and switch events are stamped with the index
 * of the frame about to be captured. Every capture step catches its own exceptions, so one failing
 * object never stops the recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal sealed class DemoRecorder
    {
        /// <summary>
        /// Set by Start and cleared by StopAndSave, so it is non-null only while a recording runs;
        /// if several recorders start, the last one started is the one stored.
        /// </summary>
        internal static DemoRecorder Instance;

        public enum State
        {
            Idle,
            Recording
        }

        // 候选对象桶按这个间隔刷新(桶只在此时重扫,帧间不做任何枚举)
        private const float BucketRefreshInterval = 2.5f;
        // 每帧采集数量上限;MaxFrames 为单次录制上限(安全网:防止长时间录制撑爆内存,约 33 分钟@12fps)
        private const int MaxEnemiesPerFrame = 32;
        private const int MaxProjectilesPerFrame = 128;
        private const int MaxCoinsPerFrame = 32;
        /// <summary>
        /// At the default 12 fps, 24000 frames is 2000 seconds; in match-game mode at 60 fps the
        /// same cap is reached after 400 seconds.
        /// </summary>
        private const int MaxFrames = 24000;

        private State _state = State.Idle;
        /// <summary>
        /// Carries leftover time smaller than one step from one Tick to the next in fixed-rate
        /// mode, so the long-run sampling rate stays exact.
        /// </summary>
        private float _accum;          // 帧累积计时器
        private float _bucketTimer;    // 桶刷新计时器
        /// <summary>
        /// Advanced only in match-game mode; StopAndSave divides the frame count by it.
        /// </summary>
        private float _recordedTime = 0f; // 实际录制时长(用于 fps 拟合)
        private string _level;

        private readonly List<FrameData> _frames = new List<FrameData>();
        private readonly List<AttackSnap> _attacks = new List<AttackSnap>();
        // 上一帧使用的武器名(初值为空串,使得录制开始后第一帧已知武器就会产生一条 switch)
        private string _lastWeaponName = "";

        // —— 候选对象桶(录制期间独占持有;按位置排序,采集时按每帧上限截断) ——
        private readonly List<EnemyIdentifier> _enemies = new List<EnemyIdentifier>();
        private readonly List<Projectile> _projs = new List<Projectile>();
        private readonly List<Coin> _coins = new List<Coin>();

        // —— 录制期对少量全局引用做缓存 ——
        private NewMovement _nm;
        private Camera _cam;
        private GunControl _gc;
        private GameObject _chargeGo;
        private Component _chargeComp;

        public State Current => _state;
        public bool IsRecording => _state == State.Recording;
        public int FrameCount => _frames.Count;

        // ---------- 生命周期 ----------
        public void Start()
        {
            // A second Start while recording is ignored, so the frames already captured are kept.
            if (_state == State.Recording) return;
            _frames.Clear();
            _attacks.Clear();
            _accum = 0f;
            _bucketTimer = 0f;
            _recordedTime = 0f;
            _lastWeaponName = "";
            // Clearing the cached weapon object forces CaptureCharge to look up the charge
            // component again on the first frame.
            _chargeGo = null;
            _chargeComp = null;
            _level = SafeLevelName();
            // Singletons are cached before the first refresh and capture; CapturePlayer also looks
            // up again any that are still null.
            CacheSingletons();
            RefreshBuckets(); // 立刻刷一次,下一帧就有数据可用
            _state = State.Recording;
            Instance = this;
            DemoSettings.Log?.LogInfo("[demo] 开始录制，关卡：" + _level + "。");
        }

        public void StopAndSave()
        {
            if (_state != State.Recording) return;
            // State and Instance are cleared first, so RecordAttack, RecordSwitch and Tick become
            // no-ops while the save below runs.
            _state = State.Idle;
            Instance = null;

            int fps;
            if (DemoSettings.RecordFpsMatchGame)
            {
                // Example: 3000 frames over 50 seconds gives 60 fps; with no measured time the
                // fallback is 60, and the result is clamped to 5..240.
                fps = Mathf.Clamp(Mathf.RoundToInt(_recordedTime > 0.0001f ? (_frames.Count / _recordedTime) : 60f), 5, 240);
            }
            else
            {
                // Uses the same 5..60 clamp as Tick, so the stored fps matches the step the frames
                // were sampled at.
                fps = Mathf.Clamp(DemoSettings.RecordFps, 5, 60);
            }
            // The file holds the live lists rather than copies, so the Clear calls below must stay
            // after Save returns.
            var file = new DemoFile
            {
                level = _level,
                fps = fps,
                createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                frames = _frames,
                attacks = _attacks
            };
            // A failed save only skips this log line; the lists are still cleared below, so that
            // recording is lost.
            if (DemoStore.Save(file, out string path))
                DemoSettings.Log?.LogInfo($"[demo] 录制完成：{_frames.Count} 帧 -> {path}");

            // 释放大列表
            _frames.Clear();
            _attacks.Clear();
            _recordedTime = 0f;
            ClearBuckets();
        }

        /// <summary>
        /// 记录一次攻击事件(由手动射击钩子调用)。
        /// </summary>
        public void RecordAttack(string kind, string weapon, string goName,
            int variation, bool alt, int arg, int argCount, string argType,
            int chargeInt, float chargeFloat)
        {
            if (_state != State.Recording) return;
            // The index the next CaptureFrame will use, so an event arriving between Ticks is
            // attached to the frame that follows it.
            int frame = _frames.Count;
            // 去重:同一 (帧, kind, weapon, goName) 的事件若与最近一条相同,就跳过。
            if (_attacks.Count > 0)
            {
                var prev = _attacks[_attacks.Count - 1];
                // Only the most recent event is compared, so the same shot reported twice in a row
                // collapses, but A, B, A on one frame keeps all three; null weapon and goName
                // compare as empty, the way they are stored.
                if (prev != null
                    && prev.frame == frame
                    && prev.kind == kind
                    && prev.weapon == (weapon ?? "")
                    && prev.goName == (goName ?? ""))
                {
                    return;
                }
            }
            _attacks.Add(new AttackSnap
            {
                frame = frame,
                kind = kind,
                weapon = weapon ?? "",
                goName = goName ?? "",
                variation = variation,
                alt = alt,
                arg = arg,
                argCount = argCount,
                argType = argType ?? "",
                chargeInt = chargeInt,
                chargeFloat = chargeFloat
            });
        }

        /// <summary>
        /// 记录一次武器切换事件。
        /// </summary>
        public void RecordSwitch(string goName)
        {
            if (_state != State.Recording) return;
            // Unlike RecordAttack there is no dedupe; CaptureFrame calls this only when the weapon
            // name changes, but direct calls add an entry every time. Both weapon and goName hold
            // the weapon object name.
            _attacks.Add(new AttackSnap
            {
                frame = _frames.Count,
                kind = "switch",
                weapon = goName ?? "",
                goName = goName ?? ""
            });
        }

        /// <summary>先刷桶 → 再采样。</summary>
        public void Tick()
        {
            if (_state != State.Recording) return;
            // Bucket refresh runs on unscaled time, so it keeps its 2.5-second cadence while the
            // game is slowed or paused.
            _bucketTimer += Time.unscaledDeltaTime;
            if (_bucketTimer >= BucketRefreshInterval)
            {
                _bucketTimer = 0f;
                RefreshBuckets();
            }
            float dt = Time.unscaledDeltaTime;
            // 两种录制模式:
            //   1) 默认: 按 1/RecordFps 步长累积采样
            //   2) 游戏同 fps: 每次 Tick 采一帧,并累计实际录制时长
            if (DemoSettings.RecordFpsMatchGame)
            {
                // Counts only Ticks that happen while recording; this is the time StopAndSave
                // divides the frame count by.
                _recordedTime += dt;
                CaptureFrame();                   // 每次 Tick 采 1 帧
                if (_frames.Count >= MaxFrames)
                {
                    DemoSettings.Log?.LogInfo(
                        $"[demo] 已达单段帧数上限 {MaxFrames}，自动停止录制。");
                    // StopAndSave sets the state to Idle, so later Ticks return at once.
                    StopAndSave();
                }
                return;
            }
            // Example: RecordFps 12 gives a step of about 0.083 s; a 0.2 s hitch captures two
            // frames in this Tick and carries about 0.033 s forward. Both of those frames read the
            // same game state.
            float step = 1f / Mathf.Clamp(DemoSettings.RecordFps, 5, 60);
            _accum += dt;
            while (_accum >= step)
            {
                _accum -= step;
                CaptureFrame();
                if (_frames.Count >= MaxFrames)
                {
                    DemoSettings.Log?.LogInfo(
                        $"[demo] 已达单段帧数上限 {MaxFrames}，自动停止录制。");
                    StopAndSave();
                    // Without this return the loop could keep capturing into the just-cleared
                    // lists after the save.
                    return;
                }
            }
        }

        // ---------- 内部 ----------
        private void CacheSingletons()
        {
            // The catch keeps any lookup failure from stopping Start and leaves the field null for
            // CapturePlayer to retry.
            try { _nm = UnityEngine.Object.FindObjectOfType<NewMovement>(); } catch { _nm = null; }
            try { _gc = UnityEngine.Object.FindObjectOfType<GunControl>(); } catch { _gc = null; }
            _cam = ResolveCamera();
        }

        private Camera ResolveCamera()
        {
            // Camera.main is tried first; the player controller's camera is used only when no main
            // camera is found.
            Camera c = Camera.main;
            if (c == null && _nm != null && _nm.cc != null)
                c = _nm.cc.cam;
            return c;
        }

        /// <summary>刷新候选对象桶:按位置 (x, y, z) 升序排序。</summary>
        private void RefreshBuckets()
        {
            // 敌人:仅存活且在有效场景中的
            _enemies.Clear();
            // FindObjectsOfTypeAll also returns inactive objects and assets, and the valid-scene
            // check keeps only instances in a loaded scene. Sorting by x, then y, then z fixes the
            // order, so the per-frame caps keep the same lowest-x objects until the next refresh.
            _enemies.AddRange(
                Resources.FindObjectsOfTypeAll<EnemyIdentifier>()
                    .Where(e => e != null && !e.dead && e.gameObject.scene.IsValid())
                    .OrderBy(e => e.transform.position.x)
                    .ThenBy(e => e.transform.position.y)
                    .ThenBy(e => e.transform.position.z)
            );
            // 弹丸
            _projs.Clear();
            // Projectiles are not filtered by any alive flag; destroyed ones are skipped at
            // capture by the null check.
            _projs.AddRange(
                Resources.FindObjectsOfTypeAll<Projectile>()
                    .Where(p => p != null && p.gameObject.scene.IsValid())
                    .OrderBy(p => p.transform.position.x)
                    .ThenBy(p => p.transform.position.y)
                    .ThenBy(p => p.transform.position.z)
            );
            // 硬币
            _coins.Clear();
            _coins.AddRange(
                Resources.FindObjectsOfTypeAll<Coin>()
                    .Where(c => c != null && c.gameObject.scene.IsValid())
                    .OrderBy(c => c.transform.position.x)
                    .ThenBy(c => c.transform.position.y)
                    .ThenBy(c => c.transform.position.z)
            );
        }

        private void ClearBuckets()
        {
            // Dropping the cached references releases the scene objects once recording ends; Start
            // looks them up again.
            _nm = null;
            _cam = null;
            _gc = null;
            _chargeGo = null;
            _chargeComp = null;
            _enemies.Clear();
            _projs.Clear();
            _coins.Clear();
        }

        /// <summary>采集一帧:读取走缓存引用,不调用 LINQ / FindObjectsOfTypeAll。</summary>
        private void CaptureFrame()
        {
            // The player is captured first because the switch check below needs its weapon name.
            PlayerSnap player = CapturePlayer();

            // 检测武器切换: 当前武器与上一帧记录的不一致就发事件。
            // _lastWeaponName 初值 "",所以录制开始后的第一帧若已知武器非空,
            // 会立刻产生一条初始武器的 switch 事件。
            if (!string.IsNullOrEmpty(player.weapon) && player.weapon != _lastWeaponName)
            {
                // The switch is recorded before the frame is added, so its frame index equals the
                // index of this new frame.
                RecordSwitch(player.weapon);
                _lastWeaponName = player.weapon;
            }

            _frames.Add(new FrameData
            {
                player = player,
                enemies = CaptureEnemies(),
                projectiles = CaptureProjectiles(),
                coins = CaptureCoins(),
                charge = CaptureCharge()
            });
        }

        private PlayerSnap CapturePlayer()
        {
            // hp 0 and an empty weapon name are what remains when no player is found; an empty
            // weapon never triggers a switch.
            var s = new PlayerSnap { hp = 0, weapon = "" };
            try
            {
                // Missing references are looked up again every frame, so a recording started
                // before the player exists picks the player up later.
                if (_nm == null) _nm = UnityEngine.Object.FindObjectOfType<NewMovement>();
                if (_gc == null) _gc = UnityEngine.Object.FindObjectOfType<GunControl>();
                if (_cam == null) _cam = ResolveCamera();

                Transform t = _nm != null ? _nm.transform : null;
                if (t != null)
                {
                    Vector3 p = t.position, r = t.eulerAngles;
                    s.px = p.x; s.py = p.y; s.pz = p.z;
                    s.rx = r.x; s.ry = r.y; s.rz = r.z;
                    s.hp = _nm.hp;
                    s.walking = _nm.walking;
                    s.falling = _nm.falling;
                    s.jumping = _nm.jumping;
                    s.sliding = _nm.sliding;
                    s.standing = _nm.standing;
                    s.boost = _nm.boost;
                    s.slowMode = _nm.slowMode;
                    s.dead = _nm.dead;
                    s.boostCharge = _nm.boostCharge;
                    Vector3 dd = _nm.dodgeDirection;
                    s.dx = dd.x; s.dy = dd.y; s.dz = dd.z;
                    if (_nm.rb != null)
                    {
                        Vector3 v = _nm.rb.velocity;
                        s.vx = v.x; s.vy = v.y; s.vz = v.z;
                    }
                }

                if (_cam != null)
                {
                    Vector3 cp = _cam.transform.position, cr = _cam.transform.eulerAngles;
                    s.cx = cp.x; s.cy = cp.y; s.cz = cp.z;
                    s.crx = cr.x; s.cry = cr.y; s.crz = cr.z;
                }
                else if (t != null)
                {
                    // With no camera, the player position and rotation are copied in as the camera
                    // pose.
                    s.cx = s.px; s.cy = s.py; s.cz = s.pz;
                    s.crx = s.rx; s.cry = s.ry; s.crz = s.rz;
                }

                if (_gc != null && _gc.currentWeapon != null)
                    s.weapon = _gc.currentWeapon.name;
            }
            catch (Exception e)
            {
                // An exception returns the snapshot as filled so far, so a frame is still added.
                DemoSettings.Log?.LogWarning("[demo] 采集玩家失败: " + e.Message);
            }
            return s;
        }

        private ChargeSnap CaptureCharge()
        {
            try
            {
                if (_gc == null) _gc = UnityEngine.Object.FindObjectOfType<GunControl>();
                GameObject go = _gc != null ? _gc.currentWeapon : null;
                // ReferenceEquals compares object identity, so the component search runs only when
                // the weapon object itself changes, not every frame.
                if (!ReferenceEquals(go, _chargeGo))
                {
                    _chargeGo = go;
                    _chargeComp = WeaponChargeState.FindComponent(go);
                }
                return _chargeComp != null ? WeaponChargeState.Read(_chargeComp) : new ChargeSnap();
            }
            catch (Exception e)
            {
                DemoSettings.Log?.LogWarning("[demo] 采集蓄力状态失败: " + e.Message);
                return new ChargeSnap();
            }
        }

        private List<EntSnap> CaptureEnemies()
        {
            var list = new List<EntSnap>();
            try
            {
                // seq counts only added entries, so skipped destroyed enemies leave no gaps and
                // the cap counts real snapshots.
                int seq = 0;
                foreach (var e in _enemies)
                {
                    // Unity's overloaded equality makes destroyed objects compare equal to null,
                    // which is how objects removed since the last refresh are skipped.
                    if (e == null) continue;
                    if (seq >= MaxEnemiesPerFrame) break;
                    Transform t = e.transform;
                    Vector3 p = t.position, r = t.eulerAngles;
                    // dead is read live, so an enemy that died after the last refresh is recorded
                    // with dead true until the next refresh drops it.
                    list.Add(new EntSnap
                    {
                        seq = seq++,
                        type = e.enemyType.ToString(),
                        px = p.x, py = p.y, pz = p.z,
                        rx = r.x, ry = r.y, rz = r.z,
                        health = e.health,
                        dead = e.dead
                    });
                }
            }
            catch (Exception e)
            {
                // An exception keeps the entries collected before it and drops the rest of this
                // frame's enemies.
                DemoSettings.Log?.LogWarning("[demo] 采集敌人失败: " + e.Message);
            }
            return list;
        }

        private List<EntSnap> CaptureProjectiles()
        {
            var list = new List<EntSnap>();
            try
            {
                int seq = 0;
                foreach (var p in _projs)
                {
                    if (p == null) continue;
                    if (seq >= MaxProjectilesPerFrame) break;
                    Transform t = p.transform;
                    Vector3 pos = t.position, r = t.eulerAngles;
                    list.Add(new EntSnap
                    {
                        seq = seq++,
                        type = p.GetType().Name,
                        px = pos.x, py = pos.y, pz = pos.z,
                        rx = r.x, ry = r.y, rz = r.z,
                        health = p.damage,                 // 借用 health 字段存 damage
                        weapon = p.weaponType              // 借用 weapon 字段存 weaponType
                    });
                }
            }
            catch (Exception e)
            {
                DemoSettings.Log?.LogWarning("[demo] 采集投射物失败: " + e.Message);
            }
            return list;
        }

        private List<EntSnap> CaptureCoins()
        {
            var list = new List<EntSnap>();
            try
            {
                int seq = 0;
                foreach (var c in _coins)
                {
                    if (c == null) continue;
                    if (seq >= MaxCoinsPerFrame) break;
                    Transform t = c.transform;
                    Vector3 p = t.position, r = t.eulerAngles;
                    list.Add(new EntSnap
                    {
                        seq = seq++,
                        type = "Coin",
                        px = p.x, py = p.y, pz = p.z,
                        rx = r.x, ry = r.y, rz = r.z,
                        weapon = c.shot ? "shot" : ""    // 借用 weapon 字段存 shot
                    });
                }
            }
            catch (Exception e)
            {
                DemoSettings.Log?.LogWarning("[demo] 采集硬币失败: " + e.Message);
            }
            return list;
        }

        private static string SafeLevelName()
        {
            try
            {
                // Any failure gives the name unknown, so the saved file always has a level.
                return SceneManager.GetActiveScene().name;
            }
            catch { return "unknown"; }
        }
    }
}
