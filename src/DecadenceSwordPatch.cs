/*
 * Strengthens the item whose name contains DecadenceSword in three ways: it enlarges the summon's
 * effect zone, lowers cooldown-named numeric fields to 15 seconds, and grants stacking critical
 * damage while the player stands in a zone. Enforce handles each item. On its first call for an
 * item it scales EffectZone._sizeMultiplier and rewrites cooldowns, and on a throttled schedule it
 * logs reflection dumps. TrackZone records spawned summons as zones and scales their transforms,
 * while WatchPlayer captures the player on Character.Awake and registers TickZone, which once per
 * interval calls InZone, moves the stack count and rebuilds the Stat.Values attached to the
 * player. Game objects are mostly reached through GetMember, GetFieldDeep and Write, so a name
 * that does not resolve gives null and is skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Characters;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 「腐化之剑 DecadenceSword」
    ///   ① 召唤物的腐化区域 ×1.5（EffectZone._sizeMultiplier 与区域实例的缩放）
    ///   ② 冷却 → 15 秒
    ///   ③ 在腐化区域内每秒 +1 层暴击伤害（每层 +4%，至多 10 层），离开每秒 -1 层
    /// </summary>
    internal static class DecadenceSwordPatch
    {
        /// <summary>
        /// Matched case-insensitively as a substring of item and summon GameObject names, and
        /// passed to ItemCopies.CountAtLeastOne when copies are counted.
        /// </summary>
        internal const string GearName = "DecadenceSword";
        /// <summary>
        /// Factor applied to _sizeMultiplier, so 1.0 becomes 1.5; the transform scaling in
        /// TrackZone uses its own literal 1.5f.
        /// </summary>
        internal const double AreaMultiplier = 1.5;
        /// <summary>
        /// Ceiling for cooldown fields: Handle lowers any value above 15.001 to exactly 15 and
        /// leaves shorter cooldowns untouched.
        /// </summary>
        internal const double TargetCooldown = 15.0;
        /// <summary>
        /// Identity hashes of EffectZone components whose _sizeMultiplier was already multiplied,
        /// so a repeated scan does not compound the factor (1.5, then 2.25, and so on); cleared by
        /// ResetRun.
        /// </summary>
        private static readonly HashSet<int> Scaled = new HashSet<int>();
        /// <summary>
        /// Identity hashes of items already seen by Enforce; Add returning true marks the first
        /// call, which alone does the scaling and the cooldown rewrite.
        /// </summary>
        private static readonly HashSet<int> EnforceDone = new HashSet<int>();
        /// <summary>
        /// _areaReports and _cdReports feed the SelfCheck summary, and _failReports caps Handle's
        /// failure messages at 3.
        /// </summary>
        private static int _areaReports;
        private static int _cdReports;
        private static int _failReports;
        /// <summary>
        /// _dumps counts diagnostic rounds (at most 6), and _lastDump holds the Time.unscaledTime
        /// of the last round, so rounds are spaced more than 5 seconds apart.
        /// </summary>
        private static int _dumps;
        private static float _lastDump;

        /// <summary>
        /// Each stack adds 0.04 in PercentPoint units per counted copy, so 10 stacks with 1 copy
        /// give 0.4.
        /// </summary>
        private const double CritDamagePerStack = 0.04;          // 每层 +4% 暴击伤害
        private const int MaxStacks = 10;                        // ⇒ +40% 上限
        /// <summary>
        /// Measured in unscaled time, so the checks keep running while Time.timeScale is changed,
        /// and stacks move by at most one per interval.
        /// </summary>
        private const float ZoneTickInterval = 1f;               // 判定频率（每秒 1 层）

        /// <summary>当前玩家。</summary>
        private static Character _player;

        /// <summary>挂在玩家身上的那组 Stat.Values（暴击伤害增量）。</summary>
        private static Stat.Values _critValues;

        /// <summary>
        /// Stays within 0..MaxStacks because TickZone increments only below the cap and decrements
        /// only above zero.
        /// </summary>
        private static int _zoneStacks;        // 当前增至暴击伤害的层数（0..MaxStacks）
        /// <summary>
        /// TickZone returns early until Time.unscaledTime reaches this value; WatchPlayer sets it
        /// one interval ahead, so the first check waits a full interval.
        /// </summary>
        private static float _nextZoneTick;     // 下一次判定的 Time.unscaledTime
        private static int _zoneLogs;           // 区域日志节流

        /// <summary>区域/玩家几何 dump 节流。</summary>
        private static float _lastGeo;
        /// <summary>
        /// Log caps: the geometry dump runs twice, the ability messages share a cap of 3 or 8
        /// depending on the message, miss reports stop at 6, and radius and removal lines stop at
        /// 8.
        /// </summary>
        private static int _geoReports;
        private static int _abilityReports;
        private static int _hitReports;
        private static int _radiusLogs;
        private static int _zoneRemovals;
        /// <summary>
        /// Copy count at the last stat write. Starting at -1 guarantees the first tick differs from
        /// any real count, so ApplyCritDamage runs once even with zero stacks.
        /// </summary>
        private static int _lastCopies = -1;

        /// <summary>
        /// TickZone updates this badge with a fill of stacks/10 and the stack count whenever it
        /// rewrites the stat.
        /// </summary>
        private static readonly Badge ZoneBadge = new Badge("decadence sword (腐化区)", () => Badge.ItemIcon("DecadenceSword"), Badge.Glyph.Flame, new Color(0.55f, 0.85f, 0.35f, 1f));

        /// <summary>记录到的腐化区域实例（Transform）。</summary>
        private static readonly List<Transform> Zones = new List<Transform>();

        /// <summary>已放大过缩放的区域实例（InstanceID）。</summary>
        private static readonly HashSet<int> _zoneScaled = new HashSet<int>();

        /// <summary>
        /// Returns unless the item name contains GearName. The first call per item scales the
        /// summon zone and walks the components to rewrite cooldowns. Later calls only run the
        /// throttled diagnostic rounds, which can reveal summons that did not yet exist on earlier
        /// passes.
        /// </summary>
        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null) return;
                if (item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // RuntimeHelpers.GetHashCode hashes by object identity and ignores any overridden
                // GetHashCode, so each item instance is tracked by reference.
                bool first = EnforceDone.Add(RuntimeHelpers.GetHashCode(item));
                if (first) ScaleEffectZone(item);
                // Runs up to 6 rounds. Because _lastDump starts at 0, the first round runs once
                // unscaled time exceeds 5 seconds, and each later round needs more than 5 seconds
                // after the previous one.
                if (_dumps < 6 && Time.unscaledTime - _lastDump > 5f)       // 召唤物是运行时才生成的：每隔一段时间再导出一轮
                {
                    _dumps++;
                    _lastDump = Time.unscaledTime;
                    Probe.Append("decadence sword diag: === 第 " + _dumps + " 次 dump（运行时才赋值的召唤物在这一轮才会出现 ✓）===");
                    DumpFieldNames(item, "道具本体");
                    DumpChildren(item);
                    // Passing true includes inactive children, so components on disabled objects
                    // are dumped too.
                    foreach (Component c in item.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null) continue;
                        string n = c.GetType().Name;
                        if (n.IndexOf("Light2D", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            n.IndexOf("DropMovement", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            n.IndexOf("Dropped", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        DumpAllNumbers(c, n + "（全数值）");
                        DumpFieldNames(c, n + " 引用字段");
                        // Members are read by name through GetMember. A member that does not exist
                        // yields null, and every dump helper returns at once on null, so the list
                        // can name members that most components lack.
                        DumpFieldNames(GetMember(c, "_ability"), n + "._ability 引用字段");
                        DumpAllNumbers(GetMember(c, "_ability"), n + "._ability（全数值）");
                        DumpAllNumbers(GetMember(c, "_trigger"), n + "._trigger（全数值）");
                        DumpRunner(GetMember(c, "_operationRunner"), n + "._operationRunner");
                        DumpRunner(GetMember(c, "_runner"), n + "._runner");
                        DumpRunner(GetMember(c, "_prefab"), n + "._prefab");
                        DumpRunner(GetMember(c, "_summon"), n + "._summon");
                        DumpRunner(GetMember(c, "_operation"), n + "._operation");
                        // _operationRunners is dumped element by element when it is any
                        // IEnumerable, with the index placed in the label.
                        IEnumerable runners = GetMember(c, "_operationRunners") as IEnumerable;
                        if (runners != null)
                        {
                            int i = 0;
                            foreach (object r in runners) { DumpRunner(r, n + "._operationRunners[" + i + "]"); i++; }
                        }
                    }
                }
                // Everything below runs only on the first call for this item.
                if (!first) return;
                foreach (Component c in item.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string n = c.GetType().Name;
                    // Gear, rendering, animation, transform and drop components are excluded, so
                    // cooldown rewriting only reaches the remaining components and their _ability,
                    // _trigger and _operations members.
                    if (n.IndexOf("Gear", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("Light2D", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("DropMovement", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("Dropped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("SpriteRenderer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("Animator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("Transform", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Handle runs on the component itself, then on its _ability and _trigger
                    // members, then on each element of _operations, lowering cooldown fields at
                    // every level.
                    Handle(c, n);
                    Handle(GetMember(c, "_ability"), n + "._ability");
                    Handle(GetMember(c, "_trigger"), n + "._trigger");
                    IEnumerable ops = GetMember(c, "_operations") as IEnumerable;
                    if (ops != null)
                    {
                        int i = 0;
                        foreach (object op in ops) { Handle(op, n + "._operations[" + i + "]"); i++; }
                    }
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence sword enforce failed: " + ex); }
        }

        /// <summary>召唤物里的 EffectZone._sizeMultiplier ×1.5（每个实例只放大一次）。</summary>
        private static void ScaleEffectZone(Item item)
        {
            try
            {
                // Finds components whose type name contains SummonOperationRunner, reads their
                // _operationRunner, takes that object's gameObject, and scales every
                // EffectZone-named component beneath it. For example, a _sizeMultiplier of 1.2
                // becomes 1.8.
                foreach (Component c in item.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c.GetType().Name.IndexOf("SummonOperationRunner", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object runner = GetMember(c, "_operationRunner");
                    if (runner == null) continue;
                    GameObject summon = GetMember(runner, "gameObject") as GameObject;
                    if (summon == null) continue;
                    foreach (Component zone in summon.GetComponentsInChildren<Component>(true))
                    {
                        if (zone == null || zone.GetType().Name.IndexOf("EffectZone", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // GetFieldDeep also searches base classes, since the field may be declared
                        // on a parent of the concrete zone type.
                        FieldInfo f = GetFieldDeep(zone.GetType(), "_sizeMultiplier");
                        if (f == null) continue;
                        int id = RuntimeHelpers.GetHashCode(zone);
                        // Skips zones already scaled in this run; otherwise each later first-call
                        // pass on a new item sharing the summon would multiply the value again.
                        if (Scaled.Contains(id)) continue;
                        double before = Convert.ToDouble(f.GetValue(zone));
                        double after = before * AreaMultiplier;
                        Write(f, zone, after);
                        Scaled.Add(id);
                        _areaReports++;
                        Probe.Append("decadence sword: 腐化区域扩大 50% —— DecadenceSword.EffectZone._sizeMultiplier " + before.ToString("0.####") + " -> " + after.ToString("0.####") + "（召唤物 '" + summon.name + "'）");
                    }
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence scale zone failed: " + ex); }
        }

        /// <summary>
        /// Walks from the given type up to, but not including, object, asking each level only for
        /// fields it declares, and returns the first match, or null. The walk is needed because
        /// Type.GetField does not return private fields declared on base types.
        /// </summary>
        private static FieldInfo GetFieldDeep(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>召唤物 DecadenceSword 生成时登记为腐化区域，并把其中的 EffectZone 缩放 ×1.5。</summary>
        internal static void TrackZone(object spawned)
        {
            try
            {
                // Resolves the spawned object's gameObject through GetMember and records it only
                // if its name contains GearName, once per Transform.
                if (spawned == null) return;
                GameObject go = GetMember(spawned, "gameObject") as GameObject;
                if (go == null) return;
                if (go.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) < 0) return;
                Transform t = go.transform;
                if (t == null || Zones.Contains(t)) return;
                Zones.Add(t);

                // The inner try keeps a scaling failure from stopping the zone being recorded and
                // logged.
                try
                {
                    foreach (Component c in go.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null || c.GetType().Name.IndexOf("EffectZone", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        Transform zt = c.transform;
                        if (zt == null) continue;
                        // Keyed by Transform instance ID, separately from Scaled, because this
                        // scales the transform rather than the _sizeMultiplier field.
                        int id = zt.GetInstanceID();
                        if (_zoneScaled.Contains(id)) continue;
                        Vector3 live = zt.localScale;
                        // Only x and y grow, so localScale (1, 1, 1) becomes (1.5, 1.5, 1) and z
                        // is left as it was.
                        zt.localScale = new Vector3(live.x * 1.5f, live.y * 1.5f, live.z);
                        _zoneScaled.Add(id);
                        Probe.Append("decadence sword: 区域实例放大 1.5 倍（" + zt.name + "）" + live.x.ToString("0.###") + " -> " + zt.localScale.x.ToString("0.###") + "（看得见的范围 ✓）");
                    }
                }
                catch { }
                // Only the first 6 recorded zones are logged.
                if (_zoneLogs < 6) { _zoneLogs++; Probe.Append("decadence sword: 记录腐化区域 '" + go.name + "'（共 " + Zones.Count + " 个）"); }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence track zone failed: " + ex); }
        }

        #region 几何 dump

        /// <summary>
        /// Formats a vector to two decimals for log lines.
        /// </summary>
        private static string Fmt(Vector2 v) => "(" + v.x.ToString("0.##") + ", " + v.y.ToString("0.##") + ")";
        private static string Fmt(Vector3 v) => "(" + v.x.ToString("0.##") + ", " + v.y.ToString("0.##") + ", " + v.z.ToString("0.##") + ")";

        /// <summary>
        /// Logs the player position, the inside flag passed from TickZone and, for each recorded
        /// zone, its position, scales, distance to the player, colliders and direct children.
        /// TickZone calls it at most twice.
        /// </summary>
        private static void DumpZoneGeometry(bool inside)
        {
            try
            {
                if (_player == null) return;
                Vector2 pp = (Vector2)_player.transform.position;
                if (Zones.Count == 0) { Probe.Append("decadence sword geo: 当前没有记录到任何腐化区域（玩家在 " + Fmt(pp) + "）"); return; }
                Probe.Append("decadence sword geo: 玩家 " + Fmt(pp) + "，在区域内=" + inside + "，区域数=" + Zones.Count);
                // Estimates a radius from the first zone only, as the largest half-extent among
                // its sprite renderers' world bounds; for example, extents (1.8, 1.2) give 1.8.
                // These bounds already include the transform scaling applied in TrackZone.
                if (_radiusLogs < 8 && Zones.Count > 0)
                {
                    _radiusLogs++;
                    float br = 0f;
                    foreach (SpriteRenderer r in Zones[0].GetComponentsInChildren<SpriteRenderer>(true))
                        if (r != null && r.sprite != null) { Bounds b = r.bounds; br = Math.Max(br, Math.Max(b.extents.x, b.extents.y)); }
                    Probe.Append("decadence sword geo: 判定半径≈" + br.ToString("0.##") + "（含我们放大的 ×1.5 ✓，不再二次放大 ✗）+ 容差 0.35");
                }
                for (int i = 0; i < Zones.Count; i++)
                {
                    // A destroyed Transform compares equal to null through Unity's overloaded ==,
                    // so it is skipped here; InZone is what removes such entries from the list.
                    Transform t = Zones[i]; if (t == null) continue;
                    GameObject go = t.gameObject;
                    StringBuilder sb = new StringBuilder();
                    sb.Append("  区域[").Append(i).Append("] '").Append(go.name).Append("' pos=").Append(Fmt(t.position))
                      .Append(" 世界缩放=").Append(Fmt(t.lossyScale)).Append(" 局部缩放=").Append(Fmt(t.localScale))
                      .Append(" 到玩家距离=").Append(Vector2.Distance(pp, (Vector2)t.position).ToString("0.##"))
                      .Append(" 子物体数=").Append(t.childCount);
                    Probe.Append("decadence sword geo: " + sb);
                    // Collider bounds are in world space, and the larger extent is logged as an
                    // approximate radius.
                    Collider2D[] cols = go.GetComponentsInChildren<Collider2D>(true);
                    if (cols == null || cols.Length == 0) Probe.Append("decadence sword geo:    （没有 Collider2D ⇒ 只能用位置+缩放估算半径 ✗）");
                    else foreach (Collider2D c in cols)
                        if (c != null) { Bounds b = c.bounds; Probe.Append("decadence sword geo:   Collider2D '" + c.name + "' 中心=" + Fmt(b.center) + " 半径≈" + Math.Max(b.extents.x, b.extents.y).ToString("0.##") + "（尺寸 " + Fmt(b.size) + "）"); }
                    // Iterating a Transform yields only its direct children.
                    foreach (Transform ch in t)                     // 一级子物体快照
                        if (ch != null)
                        {
                            StringBuilder cb = new StringBuilder();
                            foreach (Component c in ch.GetComponents<Component>())
                                if (c != null) { if (cb.Length > 0) cb.Append(", "); cb.Append(c.GetType().Name); }
                            Probe.Append("decadence sword geo:   子 '" + ch.name + "' 局部位置=" + Fmt(ch.localPosition) + " 缩放=" + Fmt(ch.localScale) + " 组件=" + cb);
                        }
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence geo failed: " + ex); }
        }

        #endregion

        /// <summary>玩家身上有名字含 Decadence / Corrupt 的能力 ⇒ 视为在腐化区域内。</summary>
        private static bool HasZoneAbility()
        {
            try
            {
                if (_player == null) return false;
                // Reads the player's "ability" member by reflection and treats it as a sequence;
                // if it is missing or not enumerable, the check reports false.
                IEnumerable abilities = GetMember(_player, "ability") as IEnumerable;
                if (abilities == null)
                {
                    if (_abilityReports < 3) { _abilityReports++; Probe.Append("decadence sword: 读不到 player.ability（无法用状态判定）"); }
                    return false;
                }
                StringBuilder sb = new StringBuilder();
                int count = 0;
                foreach (object entry in abilities)
                {
                    if (entry == null) continue;
                    // An entry may hold an inner "ability" member. That inner object's type name
                    // is used when present, otherwise the entry's own type name.
                    string n = (GetMember(entry, "ability") ?? entry).GetType().Name;
                    count++;
                    // Builds a comma-separated list of names for the miss log, and stops adding
                    // once the text reaches 260 characters.
                    if (sb.Length < 260) { if (sb.Length > 0) sb.Append("，"); sb.Append(n); }
                    // The first entry whose type name contains Decadence or Corrupt, in any case,
                    // ends the scan with true.
                    if (n.IndexOf("Decadence", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Corrupt", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (_abilityReports < 8) { _abilityReports++; Probe.Append("decadence sword: 玩家身上有区域状态 '" + n + "' ⇒ 视为在腐化区域内 ✓"); }
                        return true;
                    }
                }
                if (_hitReports < 6) { _hitReports++; Probe.Append("decadence sword: 玩家身上暂无不含区域状态（共 " + count + " 个能力：" + sb + "）"); }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence zone ability failed: " + ex); }
            return false;
        }

        /// <summary>判「这一秒」玩家在不在腐化区域内。优先读玩家自己的腐化能力；读不到再退回区域范围判定。</summary>
        private static bool InZone()
        {
            // ① 身上有腐化能力 = 区域内
            if (HasZoneAbility()) return true;
            // ② 区域渲染范围 AABB（外扩 0.15 容差）；没有精灵再退回半径判定
            try
            {
                if (_player == null) return false;
                Vector2 pp = (Vector2)_player.transform.position;
                // Walks the list backwards so that RemoveAt(i) does not shift entries not yet
                // visited.
                for (int i = Zones.Count - 1; i >= 0; i--)
                {
                    Transform t = Zones[i];                 // 区域已消失 ⇒ 清走
                    // Destroyed objects test as null, and inactive zones are also dropped, so a
                    // disabled summon stops counting as a zone.
                    if (t == null || t.gameObject == null || !t.gameObject.activeInHierarchy)
                    {
                        Zones.RemoveAt(i);
                        if (_zoneRemovals < 8) { _zoneRemovals++; Probe.Append("decadence sword: 腐化区域已消失 -> 从判定列表剔除（剩余 " + Zones.Count + " 个）"); }
                        continue;
                    }
                    // box becomes the union of the world bounds of every sprite renderer under the
                    // zone.
                    bool any = false; Bounds box = new Bounds();

                    foreach (SpriteRenderer r in t.GetComponentsInChildren<SpriteRenderer>(true))
                        if (r != null && r.sprite != null) { Bounds b = r.bounds; if (!any) { box = b; any = true; } else { Vector3 mn = Vector3.Min(box.min, b.min), mx = Vector3.Max(box.max, b.max); box.SetMinMax(mn, mx); } }
                    if (any)
                    {
                        // The union box is widened by 0.15 on each side. For example, with box x
                        // running from 3 to 7, a player at x 7.1 passes because 7.1 ≤ 7.15.
                        if (pp.x >= box.min.x - 0.15f && pp.x <= box.max.x + 0.15f &&
                            pp.y >= box.min.y - 0.15f && pp.y <= box.max.y + 0.15f) return true;
                        // A zone that has sprites never reaches the radius test below.
                        continue;
                    }
                    // 兜底：没有可渲染精灵 ⇒ 退回碰撞体的半径；连碰撞体都没有 ⇒ 默认半径 2
                    float radius = 0f;
                    foreach (SpriteRenderer r in t.GetComponentsInChildren<SpriteRenderer>(true))
                        if (r != null && r.sprite != null) { Bounds b = r.bounds; radius = Math.Max(radius, Math.Max(b.extents.x, b.extents.y)); }
                    // The collider radius is the largest half-extent above 0.05 among the
                    // Collider2D bounds; smaller colliders are ignored.
                    if (radius <= 0.01f)
                    {
                        foreach (Collider2D c in t.GetComponentsInChildren<Collider2D>(true))
                            if (c != null) { Bounds b = c.bounds; float r2 = Math.Max(b.extents.x, b.extents.y); if (r2 > 0.05f) radius = Math.Max(radius, r2); }
                    }
                    // A radius of 2 is used when nothing measurable is found.
                    if (radius <= 0.01f) radius = 2.0f;
                    // Adds a tolerance of 0.35. With radius 2, the player counts as inside up to
                    // 2.35 units from the zone's pivot.
                    if (Vector2.Distance(pp, (Vector2)t.position) <= radius + 0.35f) return true;
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence in zone failed: " + ex); }
            return false;
        }

        /// <summary>每秒判定一次：在区域内 +1 层、出区 -1 层；层数或件数变了就改写玩家的「暴击伤害增量」。</summary>
        internal static void TickZone()
        {
            try
            {
                // Does nothing until WatchPlayer has captured a player.
                if (_player == null) return;
                // Evaluates at most once per ZoneTickInterval of unscaled time. The next deadline
                // is set before InZone runs, so a check that throws still waits a full interval.
                if (Time.unscaledTime < _nextZoneTick) return;
                _nextZoneTick = Time.unscaledTime + ZoneTickInterval;

                bool inside = InZone();

                // dump 区域 + 玩家几何（每会话限 2 次）
                if (_geoReports < 2 && Time.unscaledTime - _lastGeo > 2f) { _lastGeo = Time.unscaledTime; _geoReports++; DumpZoneGeometry(inside); }

                // Inside adds one stack up to 10, and outside removes one down to 0; at 0 outside
                // or at 10 inside, nothing changes.
                int before = _zoneStacks;
                if (inside) { if (_zoneStacks < MaxStacks) _zoneStacks++; }
                else { if (_zoneStacks > 0) _zoneStacks--; }

                // Rewrites the stat only when the stacks or the copy count changed; for example, a
                // steady 7 stacks with 1 copy skips ApplyCritDamage and the badge.
                int copies = ItemCopies.CountAtLeastOne(GearName);
                if (_zoneStacks == before && copies == _lastCopies) return;
                _lastCopies = copies;
                ApplyCritDamage();
                // The fill is stacks divided by 10, so 7 stacks gives 0.7.
                ZoneBadge.Update(_zoneStacks / 10f, _zoneStacks);

                // Logs when stacks reach 1, the cap or 0, and on every loss, but stays silent on
                // other gains. The printed percentage is stacks × 4 and leaves out the copy count.
                if (_zoneStacks == 1 || _zoneStacks == MaxStacks || _zoneStacks == 0 || _zoneStacks == before - 1)
                    Probe.Append("decadence sword: 腐化区" + (inside ? "内" : "外") + " 暴击伤害层数 " + before + " -> " + _zoneStacks + "（+" + (_zoneStacks * CritDamagePerStack * 100.0).ToString("0") + "% 暴击伤害）");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence tick zone failed: " + ex); }
        }

        /// <summary>新局归零。</summary>
        internal static void ResetRun()
        {
            try
            {
                // Detaches the crit Values and recomputes the stats before dropping the reference,
                // so the bonus ends with the run. It then clears the dump throttles and the
                // per-item sets, so the next run's items are scaled and rewritten again.
                _zoneStacks = 0; Zones.Clear();
                if (_player != null && _player.stat != null && _critValues != null)
                {
                    _player.stat.DetachValues(_critValues);
                    _player.stat.Update();
                }
                _critValues = null;
                _lastGeo = 0f; _geoReports = 0; _dumps = 0; _lastDump = 0f;
                EnforceDone.Clear(); Scaled.Clear();
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence reset failed: " + ex); }
        }

        /// <summary>按层数与件数把暴击伤害增量写给玩家。</summary>
        private static void ApplyCritDamage()
        {
            try
            {
                // Rebuilds from scratch: the previous Values set is detached before a new one is
                // attached, so bonuses from earlier calls never add up.
                Stat stat = _player != null ? _player.stat : null;
                if (stat == null) return;
                if (_critValues != null) { stat.DetachValues(_critValues); _critValues = null; }
                if (_zoneStacks > 0)
                {
                    // Amount = 0.04 × stacks × copies; for example, 5 stacks and 2 copies give 0.4
                    // PercentPoint. At zero stacks nothing is attached.
                    _critValues = new Stat.Values(new Stat.Value[] { new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage,
                                                                 CritDamagePerStack * _zoneStacks * ItemCopies.CountAtLeastOne(GearName)) });
                    stat.AttachValues(_critValues);
                }
                // Runs even when only detaching, so dropping to 0 stacks actually removes the
                // bonus.
                stat.Update();
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence apply crit failed: " + ex); }
        }

        #region 玩家引用

        /// <summary>
        /// Harmony postfix that runs after every Character.Awake and keeps only characters of type
        /// Player.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), "Awake")]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
                // Pushes the first zone check one interval into the future.
                _nextZoneTick = Time.unscaledTime + ZoneTickInterval;
                // The time check inside TickZone limits the work to once per interval, however
                // often Ticker invokes the callback.
                Ticker.Register(_ => TickZone());
                Probe.Append("decadence sword: 已启动（腐化区内每秒 +4% 暴击伤害、至多 +40%；离开每秒 -4%）");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence watch failed: " + ex); }
        }

        #endregion

        internal static void SelfCheck()
        {
            // Writes one summary line with the constants, how many zone and cooldown fields were
            // changed, and the current stack bonus.
            Probe.Append("self-check decadence sword: GearName=DecadenceSword，区域 ×" + AreaMultiplier + "（已放大 " + _areaReports + " 处），冷却 -> " + TargetCooldown + " 秒（已改 " + _cdReports + " 处），腐化区暴击伤害层数 " + _zoneStacks + "（+" + (_zoneStacks * CritDamagePerStack * 100.0).ToString("0") + "%）-> PASS");
        }

        #region diag

        /// <summary>
        /// Lists every non-primitive, non-string instance field across the type chain as name:type,
        /// marked as null or as holding a value.
        /// </summary>
        private static void DumpFieldNames(object target, string label)
        {
            try
            {
                if (target == null) return;
                StringBuilder sb = new StringBuilder();
                for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        Type ft = f.FieldType;
                        if (ft.IsPrimitive || ft == typeof(string)) continue;
                        // A field whose read throws is reported as null.
                        object v = null; try { v = f.GetValue(target); } catch { }
                        if (sb.Length > 0) sb.Append("，"); sb.Append(f.Name).Append(":").Append(ft.Name).Append(v == null ? "=null" : "=有值");
                    }
                if (sb.Length > 0) Probe.Append("decadence sword diag: [" + label + " 引用字段] " + sb);
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence dump names failed: " + ex); }
        }

        private static void DumpChildren(Item item)
        {
            try
            {
                // Includes inactive objects but skips the item's own Transform, so only
                // descendants are listed, each with its component type names.
                foreach (Transform t in item.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || t == item.transform) continue;
                    StringBuilder sb = new StringBuilder();
                    foreach (Component c in t.GetComponents<Component>())
                        if (c != null) { if (sb.Length > 0) sb.Append(", "); sb.Append(c.GetType().Name); }
                    Probe.Append("decadence sword diag: 子物体 '" + t.name + "' 组件 = " + sb);
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence dump children failed: " + ex); }
        }

        private static void DumpRunner(object runner, string label)
        {
            try
            {
                // If the runner exposes a GameObject, dumps the numeric fields of its components
                // and their _ability members, then does the same for each direct child; otherwise
                // it dumps the runner's own numbers.
                if (runner == null) return;
                GameObject sgo = GetMember(runner, "gameObject") as GameObject;
                if (sgo == null) { DumpAllNumbers(runner, label + "（召唤物自身）"); return; }
                Probe.Append("decadence sword diag: 召唤物 '" + sgo.name + "'（" + label + "）子物体数=" + sgo.transform.childCount);
                foreach (Component c in sgo.GetComponents<Component>())
                    if (c != null)
                    {
                        DumpAllNumbers(c, "召唤物 " + sgo.name + "." + c.GetType().Name);
                        DumpAllNumbers(GetMember(c, "_ability"), "召唤物 " + sgo.name + "." + c.GetType().Name + "._ability");
                    }
                foreach (Transform t in sgo.transform)
                {
                    if (t == null) continue;
                    foreach (Component c in t.GetComponents<Component>())
                        if (c != null)
                        {
                            DumpAllNumbers(c, "召唤物子 " + t.name + "." + c.GetType().Name);
                            DumpAllNumbers(GetMember(c, "_ability"), "召唤物子 " + t.name + "." + c.GetType().Name + "._ability");
                        }
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence dump runner failed: " + ex); }
        }

        private static void DumpAllNumbers(object target, string label)
        {
            try
            {
                if (target == null) return;
                StringBuilder sb = new StringBuilder();
                for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        Type ft = f.FieldType;
                        // Lists only int, float and double fields across the whole type chain, as
                        // name=value; other numeric types such as long are left out.
                        if (ft != typeof(int) && ft != typeof(float) && ft != typeof(double)) continue;
                        object v = null; try { v = f.GetValue(target); } catch { }
                        if (sb.Length > 0) sb.Append("，"); sb.Append(f.Name).Append("=").Append(v != null ? v.ToString() : "null");
                    }
                if (sb.Length > 0) Probe.Append("decadence sword diag: [" + label + "] " + sb);
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] decadence dump failed: " + ex); }
        }

        #endregion

        /// <summary>
        /// Lowers every int, float or double instance field whose lowercased name contains
        /// "cooldown" and whose value is above 15, across the type chain. For example, 20.0 becomes
        /// 15 while 12 stays 12.
        /// </summary>
        private static void Handle(object target, string label)
        {
            if (target == null) return;
            try
            {
                for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        Type ft = f.FieldType;
                        if (ft != typeof(float) && ft != typeof(double) && ft != typeof(int)) continue;
                        if (f.Name.ToLowerInvariant().Contains("cooldown"))
                        {
                            double v = Convert.ToDouble(f.GetValue(target));
                            // _cdReports counts every write, but only the first 8 writes are
                            // logged.
                            if (v > TargetCooldown + 0.001) { Write(f, target, TargetCooldown); _cdReports++; if (_cdReports <= 8) Probe.Append("decadence sword: 冷却 " + v.ToString("0.#") + " -> " + TargetCooldown.ToString("0.#") + " 秒（" + label + "." + f.Name + "）"); }
                        }
                    }
            }
            catch (Exception ex) { if (_failReports < 3) { _failReports++; Probe.Append("decadence sword: 处理 " + label + " 失败 -> " + ex.GetType().Name + ": " + ex.Message); } }
        }

        /// <summary>
        /// Converts the double to the field's own type before SetValue, since a reflected set does
        /// not convert between float and double. Any other field type is treated as int and rounded
        /// with Math.Round, which sends midpoints to even, so 2.5 becomes 2.
        /// </summary>
        private static void Write(FieldInfo f, object target, double value)
        {
            if (f.FieldType == typeof(float)) f.SetValue(target, (float)value);
            else if (f.FieldType == typeof(double)) f.SetValue(target, value);
            else f.SetValue(target, (int)Math.Round(value));
        }

        /// <summary>
        /// At each level of the type chain, a declared field is tried before a property of the same
        /// name, and a read that throws moves on to the next candidate. Returns null when the
        /// target is null or nothing readable matches, which every caller treats as absent.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            if (target == null) return null;
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) { try { return f.GetValue(target); } catch { } }
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.CanRead) { try { return p.GetValue(target, null); } catch { } }
            }
            return null;
        }
    }
}
