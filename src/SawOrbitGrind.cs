/*
 * Turns sawblades orbiting a magnet into paced damage on the enemy nearest that magnet. PostFixed
 * reads the magnet's sawblades list and resolves a host once per call, caching it per magnet in
 * Magnets. It then calls Bite for each free-flying saw. Bite decides how many segments the bite
 * has, lands the first through DealTick and stores the rest as Pending on the saw's entry in
 * Blades. PumpPending paces those out, reached from later Bite calls or from PostFixedNail on the
 * saw itself. Each segment spends one point of the saw's hitAmount; below 1 the blade is logged
 * and may shatter, and Prune drops state unseen for PruneSec.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore;

/// <summary>
/// 绕磁铁的锯片对宿主敌人分段结算伤害。
/// 每次 <c>Magnet</c> 跑完之后扫一遍它的 <c>sawblades</c>，找到磁铁附近的敌人作为宿主，
/// 每次咬合按 clamp(multiHitAmount, 1, 3) 与剩余额度取小分成若干段，每段扣 1 点 <c>hitAmount</c>；
/// 首段立即结算，其余按 <see cref="MultiHitInterval"/> 的节拍补发。额度用完时可按设置让锯片碎裂。
/// </summary>
internal static class SawOrbitGrind
{
    /// <summary>
    /// Minimum gap between the starts of two bites on the same blade, measured from LastBite; a
    /// three-segment bite already spans 0.30 s of Pending ticks, longer than this.
    /// </summary>
    private const float CooldownSec = 0.2f;
    /// <summary>
    /// While a magnet has no live host, a new sphere search is tried at most this often.
    /// </summary>
    private const float HostLookupSec = 0.5f;
    /// <summary>
    /// Radius of the sphere around the magnet searched for a host enemy.
    /// </summary>
    private const float SearchRadius = 3f;
    /// <summary>
    /// Both the interval between Prune passes and the age beyond which an unseen blade or magnet
    /// entry is dropped.
    /// </summary>
    private const float PruneSec = 10f;
    /// <summary>
    /// Compared against the dot product of flattened unit directions: -0.25 is an angle of roughly
    /// 104 degrees between magnet-to-host and magnet-to-saw, so only saws beyond that angle are
    /// skipped.
    /// </summary>
    private const float FacingDot = -0.25f; // 锯片与宿主不在磁铁同一侧时不结算
    /// <summary>
    /// Spacing between follow-up segments; NextTick advances by exactly this much per delivered
    /// segment.
    /// </summary>
    private const float MultiHitInterval = 0.15f;

    /// <summary>
    /// Per-saw state keyed by Unity instance ID, created on a saw's first Bite and read by
    /// PostFixedNail.
    /// </summary>
    private static readonly Dictionary<int, BladeState> Blades = new Dictionary<int, BladeState>();
    /// <summary>
    /// Per-magnet host cache keyed by instance ID, created on the first PostFixed call for that
    /// magnet.
    /// </summary>
    private static readonly Dictionary<int, MagnetState> Magnets = new Dictionary<int, MagnetState>();
    private static float _nextPrune;

    /// <summary>
    /// Text summary of the latest bite; ClearCounters resets it.
    /// </summary>
    internal static string LastLine { get; private set; } = "未触发 / idle";
    /// <summary>
    /// Which effect field supplied the hit effect, recorded on the first spawned effect only.
    /// </summary>
    internal static string LastFxSource = "none";
    internal static int TotalBites => _totalBites;
    private static int _totalBites, _totalZaps;
    private static bool _warned;
    /// <summary>
    /// One-shot flags so each kind of info line is logged once; ClearCounters does not reset them.
    /// </summary>
    private static bool _loggedFirstBite, _loggedShatter, _loggedFx, _loggedZapper;
    private static bool _warnedZapper;
    /// <summary>
    /// Counts settlement lines written; past SettleLogLimit, LogSettlement still marks blades
    /// settled but writes nothing.
    /// </summary>
    private static int _settleLogs;
    private const int SettleLogLimit = 6;
    private static bool _loggedNoHost;

    /// <summary>
    /// Running record of one saw's bites: scheduling of the current bite plus totals for the
    /// settlement line.
    /// </summary>
    private sealed class BladeState
    {
        public int Bites;
        public float LastSeen;
        public float LastBite = -999f;
        public float NextTick = -999f;
        /// <summary>
        /// Follow-up segments still owed for the current bite; while above zero, Bite only pumps
        /// and never starts a new bite.
        /// </summary>
        public int Pending;
        /// <summary>
        /// Damage, host and effect position are fixed when a bite starts and reused for every
        /// follow-up segment.
        /// </summary>
        public float TickDamage;
        public EnemyIdentifier TickHost;
        public Vector3 TickPoint;
        // Pending 只是节拍节奏，并不构成同一次咬合的结算边界 / Pending just paces ticks — it is not the settlement boundary of a single bite.
        public int Planned;   // 本次咬合的段数 = min(clamp(multiHitAmount, 1, 3), max(floor(hitAmount), 1))
        public int Segments;  // 实际已经发出去的段数
        public float Delivered; // Σ（每段 = 原 damage × SawGrindPct）
        public float BaseDamage; // 首次咬合时锯片自带的 damage
        public float BaseBudget; // 首次咬合时锯片自带的 hitAmount
        /// <summary>
        /// Set once LogSettlement has run for this blade, so its ledger line is never written
        /// twice.
        /// </summary>
        public bool Settled;
    }

    /// <summary>
    /// Cached host enemy and its enabled non-trigger colliders; Cols stays null when there are
    /// none.
    /// </summary>
    private sealed class MagnetState
    {
        public EnemyIdentifier Host;
        public Collider[] Cols;
        public float LastSeen;
        /// <summary>
        /// Earliest time for the next host search; -999 lets the first call search at once.
        /// </summary>
        public float NextLookup = -999f;
    }

    /// <summary>
    /// Receives the saw as __instance and only advances segments already pending from an earlier
    /// bite, so a bite can finish even on calls where PostFixed doesn't reach this saw. Any
    /// exception while pumping drops the remaining segments.
    /// </summary>
    internal static void PostFixedNail(Nail __instance)
    {
        if (__instance == null) return;
        if (!LabState.SawGrindOn) return;
        if (MechanicsTweaks.BlockedInGrind) return;
        int id = __instance.GetInstanceID();
        if (!Blades.TryGetValue(id, out BladeState st)) return;
        // Saws with no entry or nothing pending are left alone; new bites only start from
        // PostFixed.
        if (st.Pending <= 0) return;
        float now = Time.time;
        st.LastSeen = now;
        try { PumpPending(__instance, st, now, st.TickHost); }
        catch { st.Pending = 0; }
    }

    /// <summary>
    /// Per-magnet entry point: stops when the feature is off or blocked, resolves the host once for
    /// all blades, then bites with each qualifying saw. Exceptions are caught and reported once.
    /// </summary>
    internal static void PostFixed(Magnet __instance)
    {
        if (__instance == null) return;
        if (!LabState.SawGrindOn) return;
        if (MechanicsTweaks.BlockedInGrind) return;
        try
        {
            var blades = __instance.sawblades;
            if (blades == null || blades.Count == 0) return;
            float now = Time.time;
            // Also refreshes the magnet's LastSeen, so Prune keeps this entry while blades orbit
            // it.
            var mstate = MagnetStateOf(__instance, now);
            var host = ResolveHost(__instance, mstate, now);
            if (host == null)
            {
                // 磁铁附近没有敌人时不结算，只提示一次、不改任何逻辑。
                if (!_loggedNoHost)
                {
                    _loggedNoHost = true;
                    CoinIdolIgnorePlugin.Log?.LogInfo(
                        "[sawgrind] 有锯片在绕磁铁，但磁铁附近没有敌人——多半插在墙 / 地面上，按设计保持零伤害。");
                }
                return;
            }
            Vector3 mpos = __instance.transform.position;
            for (int i = 0; i < blades.Count; i++)
            {
                Rigidbody rb = blades[i];
                if (rb == null) continue;
                Nail nail = rb.GetComponent<Nail>();
                // Chainsaws, saws that already hit something and stopped saws are skipped; only
                // flying sawblades bite.
                if (nail == null || !nail.sawblade || nail.chainsaw || nail.hit || nail.stopped) continue;
                if (nail.transform == null) continue;
                Bite(nail, mpos, host, mstate, now);
            }
            // Prune is reached only on calls that found a host.
            Prune(now);
        }
        catch (Exception e)
        {
            if (!_warned)
            {
                _warned = true;
                CoinIdolIgnorePlugin.Log?.LogWarning("[sawgrind] 环绕切割异常（仅提示一次）: " + e.Message);
            }
        }
    }

    /// <summary>
    /// One bite for one saw: either continues pending segments, or, past the cooldown with budget
    /// and damage left, checks the saw's side of the magnet, scales damage, plans segments and
    /// lands the first.
    /// </summary>
    private static void Bite(Nail nail, Vector3 mpos, EnemyIdentifier host, MagnetState mstate, float now)
    {
        int id = nail.GetInstanceID();
        if (!Blades.TryGetValue(id, out BladeState st)) { st = new BladeState(); Blades[id] = st; }
        st.LastSeen = now;
        // 本次咬合还在按节拍补；Pending 为 0 后进入冷却时才开下一次
        if (st.Pending > 0) { PumpPending(nail, st, now, host); return; }
        if (now - st.LastBite < CooldownSec) return;
        // Below 1 no whole segment is left; such a saw never bites again and is shattered here
        // when the setting is on.
        if (nail.hitAmount < 1f)
        {
            // 额度耗尽 → 按设置碎裂
            if (LabState.SawGrindShatter) Shatter(nail, host);
            return;
        }
        if (nail.damage <= 0f) return;
        var sawPos = nail.transform.position;
        // Uses the host collider point nearest the magnet; with no colliders this equals mpos,
        // faceToNail has zero length and the side test is skipped.
        var hostPoint = NearestOnHost(mstate.Cols, mpos);
        var faceToNail = hostPoint - mpos; faceToNail.y = 0f;
        var toNail = sawPos - mpos; toNail.y = 0f;
        // Both vectors are flattened to the horizontal plane; lengths under 0.02 units (0.0004
        // squared) skip the test instead of normalizing a near-zero vector.
        if (faceToNail.sqrMagnitude > 0.0004f && toNail.sqrMagnitude > 0.0004f
            && Vector3.Dot(faceToNail.normalized, toNail.normalized) < FacingDot)
            return; // 背离宿主一侧的锯片不结算；贴面、方向歪也照做
        // Cooldown and counters are updated before any damage, so a bite whose first segment fails
        // still starts the cooldown.
        st.LastBite = now;
        st.Bites++;
        _totalBites++;
        int pct = LabState.SawGrindPct;
        float basePerDmg = nail.damage;
        // Percentage clamped to 10..400: damage 4 at 150% gives 6 per segment, and a setting of 5
        // counts as 10%, giving 0.4.
        float perDmg = pct == 100 ? basePerDmg : basePerDmg * (Mathf.Clamp(pct, 10, 400) / 100f);

        // Base values are captured only on the first bite (or the first after ResetBites), so the
        // settlement line shows the saw's starting damage and budget.
        if (st.Bites == 1)
        {
            st.BaseDamage = basePerDmg;
            st.BaseBudget = nail.hitAmount;
            // 过热锯片的额度小数部分 >= 0.5 时向上取整
            if (nail.heated && nail.hitAmount - Mathf.Floor(nail.hitAmount) >= 0.5f)
            {
                // Example: a heated saw with hitAmount 2.6 is raised to 3, one extra segment; 2.4
                // is left unchanged.
                float rounded = Mathf.Ceil(nail.hitAmount);
                CoinIdolIgnorePlugin.Log?.LogInfo(
                    $"[sawgrind] 过热锯片额度取整：{nail.hitAmount:0.##} → {rounded:0.##} 段，按 {rounded * perDmg:0.##} 点结算。");
                nail.hitAmount = rounded;
            }
        }
        // Computed after the rounding above, so the segment count sees the raised budget.
        int ticks = SegmentsPerBite(nail);
        st.TickDamage = perDmg;
        st.TickHost = host;
        st.TickPoint = ImpactPoint(hostPoint, sawPos, mpos);
        st.Pending = 0;
        st.Planned = ticks;
        // The first segment always asks BoostZapper to charge; follow-ups do so only when
        // SawGrindZapMulti is set.
        if (DealTick(nail, st, true) <= 0) return; // 首段没成立就不补后续段（Pending 留 0）
        int rest = ticks - 1;
        // Follow-ups are scheduled only if the host is still alive after the first segment.
        if (rest > 0 && st.TickHost != null && !st.TickHost.dead)
        {
            st.Pending = rest;
            st.NextTick = now + MultiHitInterval;
        }
        LastLine = $"咬合中 / grinding（累计 {_totalBites} 次，每咬 {ticks} 段 × {perDmg:0.##}）";
        if (!_loggedFirstBite)
        {
            _loggedFirstBite = true;
            var fx = FxPrefab(nail, out string fxsrc);
            float budget = st.BaseBudget;
            int totalBudget = Mathf.FloorToInt(Mathf.Max(0f, budget));
            CoinIdolIgnorePlugin.Log?.LogInfo(
                $"[sawgrind] 首次咬合：{host.enemyType}，单段 {perDmg:0.##} ×{pct}%，本次 {ticks} 段（间隔 {MultiHitInterval:0.##}s，multiHitAmount={nail.multiHitAmount}=热度层数，heated={nail.heated}），刀片额度 {budget:0.#} → {nail.hitAmount:0.#}；整条刀片总额度 {totalBudget} 段 = {totalBudget * perDmg:0.##} 点。特效={( fx != null ? "有" : "空")}（{fxsrc}）。");
        }
        // 首段就见底、未进 Pump：仍要打一行账本
        if (st.Pending <= 0 && nail.hitAmount < 1f)
        {
            // The Settled flag keeps a later PumpPending pass from logging this blade again.
            LogSettlement(nail, st);
            if (LabState.SawGrindShatter) Shatter(nail, host);
        }
    }

    /// <summary>
    /// Delivers follow-up segments that are due; fallbackHost only fills a missing TickHost. A dead
    /// or missing host or a failed segment cancels the rest.
    /// </summary>
    private static void PumpPending(Nail nail, BladeState st, float now, EnemyIdentifier fallbackHost)
    {
        if (nail == null) { st.Pending = 0; return; }
        if (st.TickHost == null) st.TickHost = fallbackHost;
        // 本帧可能跨过多个节拍；一帧最多补 3 段，防止卡顿后连炸
        int budget = 3;
        // Example: Pending 2, NextTick t+0.15, called at t+0.5: NextTick steps to t+0.30 then
        // t+0.45, neither after now, so both land this call. budget is only decremented once the
        // first two conditions hold.
        while (st.Pending > 0 && now >= st.NextTick && budget-- > 0)
        {
            if (st.TickHost == null || st.TickHost.dead) { st.Pending = 0; break; }
            if (DealTick(nail, st, LabState.SawGrindZapMulti) <= 0) { st.Pending = 0; break; }
            st.Pending--;
            // 不把 NextTick 重置到 now，免得节拍被拖长
            st.NextTick += MultiHitInterval;
        }
        // Settlement and shatter only run once the bite is finished and less than one point of
        // budget remains.
        if (st.Pending <= 0 && nail.hitAmount < 1f)
        {
            LogSettlement(nail, st);
            if (LabState.SawGrindShatter) Shatter(nail, st.TickHost);
        }
    }

    /// <summary>给宿主结一段伤害：临时把 <c>nail.damage</c> 换成本段伤害，经反射调用锯片的伤害方法，
    /// 再恢复原值；每段扣 1 点 <c>hitAmount</c> 并播放命中特效。</summary>
    private static int DealTick(Nail nail, BladeState st, bool boostZap)
    {
        // Returns 1 for a landed segment and 0 when saw or host is missing or dead; callers stop
        // the bite on 0.
        var host = st.TickHost;
        if (nail == null || host == null || host.dead) return 0;
        var weapon = nail.transform;
        float saveDamage = nail.damage;
        try
        {
            // try/finally restores the saw's own damage even if the invoke throws, so the
            // per-segment value never stays on the saw.
            nail.damage = st.TickDamage;
            if (boostZap) BoostZapper(host, nail, 1);
            var mi = GameRefs.NailDamageEnemy;
            if (mi != null) mi.Invoke(nail, new object[] { weapon, host });
            // Reads nail.damage after the invoke, recording the segment value as it stands then.
            st.Delivered += nail.damage;
            st.Segments++;
        }
        finally
        {
            nail.damage = saveDamage;
        }
        // One point per segment: a budget of 3 allows three segments, leaving 0.
        nail.hitAmount--;
        SpawnImpact(nail, st.TickPoint);
        return 1;
    }

    /// <summary>锯片额度用完时打一行结算日志（每片只打一次，总共最多 <see cref="SettleLogLimit"/> 行）。</summary>
    private static void LogSettlement(Nail nail, BladeState st)
    {
        // Blades with no landed segment are neither logged nor marked settled.
        if (st == null || st.Settled || st.Segments <= 0) return;
        st.Settled = true;
        if (_settleLogs >= SettleLogLimit) return;
        _settleLogs++;
        CoinIdolIgnorePlugin.Log?.LogInfo(
            $"[sawgrind] 刀片结算：{(st.TickHost != null ? st.TickHost.enemyType.ToString() : "?")}，{st.Bites} 次咬合 · {st.Segments} 段 · 合计 {st.Delivered:0.##} 点（damage={st.BaseDamage:0.##}，额度 {st.BaseBudget:0.#} → {(nail != null ? nail.hitAmount : 0f):0.#}，heated={(nail != null && nail.heated)}，multiHitAmount={(nail != null ? nail.multiHitAmount : 0)}）");
    }

    /// <summary>每次咬合的段数 = clamp(multiHitAmount, 1, 3) 与 floor(hitAmount)（至少 1）取小。</summary>
    private static int SegmentsPerBite(Nail nail)
    {
        // Example: multiHitAmount 5 with hitAmount 2.7 gives min(3, 2) = 2 segments;
        // multiHitAmount 0 counts as 1.
        if (nail == null) return 1;
        int mh = nail.multiHitAmount;
        if (mh < 1) mh = 1;
        if (mh > 3) mh = 3;
        int left = Mathf.FloorToInt(nail.hitAmount);
        if (left < 1) left = 1;
        return Mathf.Min(mh, left);
    }

    /// <summary>给宿主身上的 Zapper 加伤害并充能，量 = 0.5 × 段数 × 设置百分比。</summary>
    private static void BoostZapper(EnemyIdentifier host, Nail nail, int ticks)
    {
        if (!LabState.SawGrindZap) return;
        int pct = Mathf.Clamp(LabState.SawGrindZapPct, 0, 300);
        if (pct <= 0) return;
        try
        {
            if (host == null) return;
            var z = host.zapperer;
            if (z == null) return;
            if (ticks < 1) ticks = 1;
            // Example: 200% with one segment adds 1.0 to both damage and charge; DealTick always
            // passes 1.
            float add = 0.5f * ticks * (pct / 100f);
            z.damage += add;
            z.ChargeBoost(add);
            _totalZaps++;
            if (!_loggedZapper)
            {
                _loggedZapper = true;
                CoinIdolIgnorePlugin.Log?.LogInfo(
                    $"[sawgrind] 已接管导电加速：{host.enemyType} 的 Zapper 伤害 {z.damage:0.##}、充能 +{add:0.##}（{ticks} 段 × {pct}%）");
            }
        }
        catch (Exception e)
        {
            if (!_warnedZapper)
            {
                _warnedZapper = true;
                CoinIdolIgnorePlugin.Log?.LogWarning("[sawgrind] 导电加速失败（仅提示一次）: " + e.Message);
            }
        }
    }

    /// <summary>特效位置：优先用宿主身上的最近点，最近点与磁铁重合时退到「磁铁 - 锯片」的中点。</summary>
    private static Vector3 ImpactPoint(Vector3 cp, Vector3 bpos, Vector3 mpos)
    {
        // 0.0025 is 0.05 units squared: a nearest point that close to the magnet counts as
        // coinciding with it.
        if ((cp - mpos).sqrMagnitude > 0.0025f) return cp;
        return (bpos + mpos) * 0.5f;
    }

    /// <summary>在命中点原地实例化锯片的命中特效（不挂 parent），并放大 1.6 倍。</summary>
    private static void SpawnImpact(Nail nail, Vector3 pos)
    {
        try
        {
            var prefab = FxPrefab(nail, out string src);
            if (prefab == null) return;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            if (go != null) go.transform.localScale = go.transform.localScale * 1.6f;
            if (!_loggedFx)
            {
                _loggedFx = true;
                LastFxSource = src;
            }
        }
        catch
        {
            // 特效只是表现层，拿不到就安静
        }
    }

    /// <summary>
    /// Reads the saw's hit effect through GameRefs, falling back to its bounce effect; src names
    /// the field used, or "none".
    /// </summary>
    private static GameObject FxPrefab(Nail nail, out string src)
    {
        src = "none";
        GameObject g = null;
        try { if (GameRefs.NailSawHitEffect != null) g = GameRefs.NailSawHitEffect.GetValue(nail) as GameObject; } catch { }
        if (g != null) { src = "sawHitEffect"; return g; }
        try { if (GameRefs.NailSawBounceEffect != null) g = GameRefs.NailSawBounceEffect.GetValue(nail) as GameObject; } catch { }
        if (g != null) { src = "sawBounceEffect"; return g; }
        return null;
    }

    /// <summary>额度扣光 → 先调用锯片自己的 Break，再销毁锯片物体。</summary>
    private static void Shatter(Nail nail, EnemyIdentifier host)
    {
        try
        {
            var mi = GameRefs.NailSawBreak;
            if (mi != null) mi.Invoke(nail, null);
        }
        catch { /* 反射不通就退到下面的销毁语句 */ }
        try
        {
            if (nail != null && nail.gameObject != null) UnityEngine.Object.Destroy(nail.gameObject);
        }
        catch { }
        if (!_loggedShatter)
        {
            _loggedShatter = true;
            CoinIdolIgnorePlugin.Log?.LogInfo(
                $"[sawgrind] 额度耗尽，刀片碎裂：{(host != null ? host.enemyType.ToString() : "?")}（余额 {(nail != null ? nail.hitAmount : 0f):0.#}）。");
        }
    }

    /// <summary>
    /// Returns the cached host while it lives. Otherwise, at most once per HostLookupSec, searches
    /// all layers within SearchRadius for the enemy whose collider surface is nearest the magnet.
    /// It caches that enemy and its solid colliders. Between searches a dead host yields null.
    /// </summary>
    private static EnemyIdentifier ResolveHost(Magnet m, MagnetState st, float now)
    {
        if (st.Host != null && !st.Host.dead) return st.Host;
        if (now < st.NextLookup) return null;
        st.NextLookup = now + HostLookupSec;
        // Stale host and colliders are cleared first, so a search that finds nothing leaves
        // nothing cached.
        st.Host = null;
        st.Cols = null;
        var pos = m.transform.position;
        // 在磁铁周围的球内找离磁铁最近的敌人。
        var cols = Physics.OverlapSphere(pos, SearchRadius, ~0, QueryTriggerInteraction.Ignore);
        if (cols == null || cols.Length == 0) return null;
        EnemyIdentifier best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i];
            if (c == null || !c.enabled || c.isTrigger) continue;
            EnemyIdentifier eid = null;
            try { eid = c.GetComponentInParent<EnemyIdentifier>(); } catch { }
            if (eid == null || eid.dead) continue;
            // 跳过带玩家移动组件的对象。
            if (eid.gameObject == null || eid.GetComponent<NewMovement>() != null) continue;
            // Measures to the collider surface, not the enemy's pivot, so a large enemy touching
            // the magnet can beat one whose centre is closer.
            float d = Vector3.Distance(pos, SafeClosest(c, pos));
            if (d < bestDist) { bestDist = d; best = eid; }
        }
        if (best == null) return null;
        st.Host = best;
        // 记下宿主的实体碰撞体，供方位判定用。
        try
        {
            var ch = best.GetComponentsInChildren<Collider>();
            var keep = new List<Collider>(ch.Length);
            for (int i = 0; i < ch.Length; i++)
            {
                var c = ch[i];
                if (c == null || !c.enabled || c.isTrigger) continue;
                keep.Add(c);
            }
            st.Cols = keep.Count > 0 ? keep.ToArray() : null;
        }
        catch { st.Cols = null; }
        return best;
    }

    /// <summary>宿主碰撞体上离 p 最近的点；没有碰撞体时返回 p。</summary>
    private static Vector3 NearestOnHost(Collider[] cols, Vector3 p)
    {
        if (cols == null || cols.Length == 0) return p;
        Vector3 best = p;
        float bestDist = float.MaxValue;
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i];
            if (c == null) continue;
            Vector3 cp = SafeClosest(c, p);
            float d = (cp - p).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = cp; }
        }
        return best;
    }

    /// <summary>
    /// Falls back to the bounding-box closest point when ClosestPoint throws.
    /// </summary>
    private static Vector3 SafeClosest(Collider c, Vector3 p)
    {
        try { return c.ClosestPoint(p); }
        catch { return c.bounds.ClosestPoint(p); }
    }

    private static MagnetState MagnetStateOf(Magnet m, float now)
    {
        int id = m.GetInstanceID();
        if (!Magnets.TryGetValue(id, out MagnetState st)) { st = new MagnetState(); Magnets[id] = st; }
        st.LastSeen = now;
        return st;
    }

    /// <summary>
    /// At most once per PruneSec, drops blade and magnet entries not seen for more than PruneSec.
    /// </summary>
    private static void Prune(float now)
    {
        if (now < _nextPrune) return;
        _nextPrune = now + PruneSec;
        // Keys are collected first because a Dictionary cannot be changed while it is enumerated.
        var gone = new List<int>();
        foreach (var kv in Blades)
            if (now - kv.Value.LastSeen > PruneSec) gone.Add(kv.Key);
        for (int i = 0; i < gone.Count; i++) Blades.Remove(gone[i]);
        var goneMagnets = new List<int>();
        foreach (var kv in Magnets)
            if (now - kv.Value.LastSeen > PruneSec) goneMagnets.Add(kv.Key);
        for (int i = 0; i < goneMagnets.Count; i++) Magnets.Remove(goneMagnets[i]);
    }

    /// <summary>清空全部锯片 / 磁铁状态与累计次数。</summary>
    internal static void ClearCounters()
    {
        Blades.Clear();
        Magnets.Clear();
        _totalBites = 0;
        _totalZaps = 0;
        LastLine = "未触发 / idle";
    }

    /// <summary>仅清每片锯片的咬合次数；累计次数另见 <see cref="ClearCounters"/>。</summary>
    internal static void ResetBites()
    {
        // With Bites at 0, the next bite on each blade counts as its first again and re-captures
        // base values.
        foreach (var kv in Blades) kv.Value.Bites = 0;
    }

    internal static string StatusLine()
    {
        if (!LabState.SawGrindOn) return "环绕切割: 关 / off";
        if (MechanicsTweaks.BlockedInGrind) return "环绕切割: CyberGrind 内失效";
        string zap = LabState.SawGrindZap
            ? $"导电 {_totalZaps} 次（{LabState.SawGrindZapPct}%{(LabState.SawGrindZapMulti ? "，过热按段" : "")}）"
            : "导电 关";
        return $"环绕切割: 开 {LabState.SawGrindPct}% · 咬合 {_totalBites} 次 · 总伤 = 整条额度（每段扣 1 点）· {zap} / on";
    }
}
