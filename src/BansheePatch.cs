/*
 * Reworks the banshee essence's trance debuff, Attentiveness, through Harmony patches that Install
 * applies once. An attach postfix sets the hit limit to RequiredHits. A Health.TakeDamage prefix
 * doubles magic damage on anyone carrying a trance instance. A Quintessence.Use postfix adds the
 * debuff at once to enemies near the player. The instant path needs a template asset, taken from
 * the essence object or a scene scan, plus a radius read from the essence's area collider. The
 * last used essence and its time let the attach hook claim a name that IsBansheeEssence then
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Characters;
using Characters.Abilities;
using Characters.Gear.Quintessences;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Every member is static, so the template, the claimed name, the radius and all counters last
    /// for the whole process and are shared by every hook.
    /// </summary>
    internal static class BansheePatch
    {
        // 倾听状态解除所需的挨打次数
        internal const int RequiredHits = 3;   // 3 次伤害解除

        // 倾听状态下的敌人受到的魔法伤害倍率
        internal const double MagicDamageMultiplier = 2.0;

        // 用精华“立刻施加”倾听的范围值。半径优先从精华对象自己身上的范围碰撞体读（见 ReadRadius）；
        // 读不到才用这个兜底
        internal const float InstantRadius = 10f;

        // 敌人所在的物理层掩码（1 << 10）
        internal const int EnemyLayerMask = 1024;

        // 说明行的标志文字（女妖精华「安魂曲」的完整描述）
        private const string TextHint = "女妖将演奏哀乐";

        private const string Note = "使用精华时立刻让周围敌人陷入倾听；倾听状态改为受到 3 次伤害才解除；倾听状态下的敌人受到的魔法伤害 2 倍";

        private const float ClaimWindow = 3f;

        /// <summary>
        /// Install fills these by reflection; a null entry means the matching patch was skipped,
        /// and SelfCheck reports it.
        /// </summary>
        private static MethodInfo _onAttach;
        private static MethodInfo _onDetach;
        private static MethodInfo _onTookDamage;
        private static MethodInfo _use;          // Quintessence.Use()
        private static MethodInfo _takeDamage;   // Health.TakeDamage(ref Damage, out double)

        /// <summary>
        /// These lookups only let Install and SelfCheck report whether the fields exist; the hooks
        /// read and write _maxcount and _count directly.
        /// </summary>
        private static FieldInfo _maxCountField; // Instance._maxcount
        private static FieldInfo _countField;    // Instance._count（挨打计数）

        /// <summary>
        /// This is the first Attentiveness asset seen, from an attach, the essence scan or the
        /// scene scan. ApplyInstantly hands this same object to every enemy, and until it is set
        /// the instant path only logs.
        /// </summary>
        private static Attentiveness _template;

        // 认领到的精华名；= null 表示还没认领过
        private static string _essenceName;

        // 最近一次 Use() 的那个精华对象
        private static Quintessence _lastUsed;
        /// <summary>
        /// Shared result buffer for OverlapCircle; a single use can examine at most 96 colliders.
        /// </summary>
        private static readonly Collider2D[] Buffer = new Collider2D[96];

        // —— 计数器 ——
        private static long _attaches;
        private static long _countedHits;   // 倾听挂上后收到的伤害次数，自检用
        /// <summary>
        /// These counters only throttle log lines, for example the first 8 boosts and then every
        /// 30th.
        /// </summary>
        private static long _boosts;

        // 用精华 ⇒ 把倾听直接挂到周围的敌人身上
        private static long _instantApplied;
        /// <summary>
        /// Caps instant-apply log lines at 30 for the whole process.
        /// </summary>
        private static int _instantReports;

        // 半径「取自精华自己」：精华对象上挂着的那个范围碰撞体（AttachAbilityWithinCollider）就是它的施法范围
        // 这样的话跟着原版换版、改范围都不用动模组
        private static float _instantRadius = InstantRadius;

        // 上一次 Use() 的时间，用来判断倾听挂上时距离用精华过了多久
        private static float _lastUseTime = -1000f;
        /// <summary>
        /// Limits DumpAbilityFacts to one call. _scanReports is shared by AfterEssenceUsed (below
        /// 3) and ScanEssence (below 2), so both draw on one budget.
        /// </summary>
        private static int _typesDumped;
        private static int _scanReports;
        private static int _deepScan;
        /// <summary>
        /// Once the radius has been read from a collider, later zones are ignored.
        /// </summary>
        private static bool _radiusFromVanilla;
        /// <summary>
        /// Each distinct essence name is logged only on first use; Add returns false for repeats,
        /// and null names share the key "&lt;null&gt;".
        /// </summary>
        private static readonly HashSet<string> SeenEssences = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Gates NoteTick: one AppendNote attempt per second until it reports done.
        /// </summary>
        private static float _nextNoteTry;
        private static bool _noteDone;
        private static bool _installed;

        /// <summary>
        /// This must run before any hook can fire. A second call returns at once, so patches are
        /// applied at most once.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed) return;
            _installed = true;

            Type t = typeof(Attentiveness.Instance);
            _maxCountField = AccessTools.Field(t, "_maxcount");
            _countField = AccessTools.Field(t, "_count");
            _onAttach = AccessTools.Method(t, "OnAttach", Type.EmptyTypes);
            _onDetach = AccessTools.Method(t, "OnDetach", Type.EmptyTypes);
            // If the exact (ref Damage, ref Damage, double) overload is absent, the lookup falls
            // back to the name alone; the postfix takes only __instance, so it fits either.
            _onTookDamage = AccessTools.Method(t, "OnTookDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(Damage).MakeByRefType(), typeof(double) })
                            ?? AccessTools.Method(t, "OnTookDamage");
            _use = AccessTools.Method(typeof(Quintessence), "Use", Type.EmptyTypes);
            // MakeByRefType covers the out double parameter too, because reflection does not tell
            // ref and out apart.
            _takeDamage = AccessTools.Method(typeof(Health), "TakeDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });

            // Each patch is applied only when its target was found. A missing target is logged and
            // the other features still work.
            if (_onAttach != null)
                harmony.Patch(_onAttach, postfix: new HarmonyMethod(typeof(BansheePatch).GetMethod(nameof(AfterTranceAttached), BindingFlags.NonPublic | BindingFlags.Static)));
            else Probe.Append("banshee: Attentiveness.Instance.OnAttach NOT FOUND - 3 次解除没法生效");

            if (_onDetach != null)
                harmony.Patch(_onDetach, postfix: new HarmonyMethod(typeof(BansheePatch).GetMethod(nameof(AfterTranceDetached), BindingFlags.NonPublic | BindingFlags.Static)));

            if (_onTookDamage != null)
                harmony.Patch(_onTookDamage, postfix: new HarmonyMethod(typeof(BansheePatch).GetMethod(nameof(AfterTranceTookDamage), BindingFlags.NonPublic | BindingFlags.Static)));
            else Probe.Append("banshee: Attentiveness.Instance.OnTookDamage NOT FOUND - 计数探针缺失（不影响 3 次解除）");

            if (_use != null)
                harmony.Patch(_use, postfix: new HarmonyMethod(typeof(BansheePatch).GetMethod(nameof(AfterEssenceUsed), BindingFlags.NonPublic | BindingFlags.Static)));
            else Probe.Append("banshee: Quintessence.Use NOT FOUND - 立刻施加没法生效");

            // A prefix lets the multiplier change before the game computes the damage from it.
            if (_takeDamage != null)
                harmony.Patch(_takeDamage, prefix: new HarmonyMethod(typeof(BansheePatch).GetMethod(nameof(BoostMagicOnTranceVictim), BindingFlags.NonPublic | BindingFlags.Static)));
            else Probe.Append("banshee: Health.TakeDamage(ref Damage, out double) NOT FOUND - 倾听增伤没法生效");

            // The localized text table may not exist yet at install time, so the note is retried
            // from the ticker.
            Ticker.Register(NoteTick);
            Probe.Append("banshee: 已启动 ✓" +
                         "（倾听 = Characters.Abilities.Attentiveness：挨 " + RequiredHits + " 次伤害才解除 ✓；" +
                         "倾听中受到魔法伤害 " + MagicDamageMultiplier.ToString("0.##") + " 倍 ✓；" +
                         "用精华立刻给半径 " + InstantRadius.ToString("0.#") + " 内的敌人挂上 ✓）");
            // This warning depends only on the reflection lookup; the attach hook writes the field
            // directly.
            if (_maxCountField == null)
                Probe.Append("banshee: 找不到 Attentiveness.Instance._maxcount ✗ ⇒ 3 次解除不会生效（其余两条照常）");
        }

        // 倾听实例刚被挂上：把它的「打几次才解除」改成 3
        private static void AfterTranceAttached(Attentiveness.Instance __instance)
        {
            try
            {
                if (__instance == null) return;
                // The old value is kept only for the log line.
                int was = __instance._maxcount;
                __instance._maxcount = RequiredHits;
                // The first trance attached anywhere supplies the template, so a trance seen in
                // play spares the later essence scan.
                if (_template == null) _template = __instance.ability;

                if (_typesDumped < 1)
                {
                    _typesDumped++;
                    DumpAbilityFacts(__instance.ability);
                }

                // 认领精华名：这份倾听是精华 Use() 的副作用
                float usedAgo = _lastUsed != null ? Time.time - _lastUseTime : -1f;
                // Example: an essence used at Time.time 10.0 and a trance attached at 12.4 give
                // usedAgo 2.4. That is within 0 to 3 seconds, so the essence's name is claimed.
                // Only the first match is kept, and any essence used in that window qualifies.
                if (_essenceName == null && _lastUsed != null && usedAgo >= 0f && usedAgo <= 3f)
                {
                    _essenceName = _lastUsed.name;
                    Probe.Append("banshee: ★认领到精华 '" + _essenceName + "'" +
                                 "（倾听在用它之后 " + usedAgo.ToString("0.###") + " 秒挂上 ⇒ 之后改为同一帧立刻施加 ✓）");
                }

                _attaches++;
                // Logs the first 8 attaches, then every 30th.
                if (_attaches <= 8 || _attaches % 30 == 0)
                {
                    string owner = __instance.owner != null ? __instance.owner.name : "<null>";
                    Probe.Append("banshee: 倾听挂到 '" + owner + "'：_maxcount " +
                                 (was >= 0 ? was.ToString() : "?") + " -> " + RequiredHits +
                                 "（第 " + _attaches + " 次；距上次用精华 " +
                                 (usedAgo >= 0f ? usedAgo.ToString("0.###") + " 秒" : "无") + "）");
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed so an error here does not escape into the patched
                // game method.
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] banshee attach hook failed: " + e);
            }
        }

        /// <summary>
        /// Diagnostic only: reads the private _types container through its Array property as
        /// bool[]. It prints each index with a check or cross, followed by the asset's duration.
        /// </summary>
        private static void DumpAbilityFacts(Attentiveness ability)
        {
            try
            {
                if (ability == null) return;
                FieldInfo tf = AccessTools.Field(typeof(Attentiveness), "_types");
                object types = tf != null ? tf.GetValue(ability) : null;
                PropertyInfo arrProp = types != null ? types.GetType().GetProperty("Array") : null;
                bool[] a = arrProp != null ? arrProp.GetValue(types, null) as bool[] : null;
                StringBuilder sb = new StringBuilder();
                if (a != null)
                {
                    for (int i = 0; i < a.Length; i++)
                        sb.Append(i).Append(a[i] ? '✓' : '✗').Append(' ');
                }
                else sb.Append("<读不到>");
                Probe.Append("banshee: 倾听资产事实 —— 计数认的攻击类型" +
                             "（0 None / 1 Melee / 2 Ranged / 3 Projectile / 4 Additional）：" + sb +
                             "｜持续时间 " + ability.duration.ToString("0.###") + " 秒");
            }
            catch (Exception e)
            {
                Probe.Append("banshee: 倾听资产事实读取失败：" + e.GetType().Name);
            }
        }

        /// <summary>
        /// Logs every detach while _attaches is at most 12; after that it logs only those whose hit
        /// count reached RequiredHits.
        /// </summary>
        private static void AfterTranceDetached(Attentiveness.Instance __instance)
        {
            try
            {
                if (__instance == null) return;
                int count = __instance._count;
                if (_attaches <= 12 || count >= RequiredHits)
                {
                    string owner = __instance.owner != null ? __instance.owner.name : "<null>";
                    Probe.Append("banshee: 倾听解除 '" + owner + "'（挨打计数 " + count + "/" + RequiredHits + "）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] banshee detach hook failed: " + e);
            }
        }

        // 挂上倾听之后的伤害，先记一笔，只打印前 20 次
        private static void AfterTranceTookDamage(Attentiveness.Instance __instance)
        {
            try
            {
                if (__instance == null) return;
                // Every call is counted, but only the first 20 are printed, and counts outside 0
                // to 5 are left out of the log.
                _countedHits++;
                if (_countedHits > 20) return;
                int count = __instance._count;
                if (count < 0 || count > 5) return;
                string owner = __instance.owner != null ? __instance.owner.name : "<null>";
                Probe.Append("banshee: 倾听挨打 '" + owner + "' 计数 " + count + "/" + RequiredHits +
                             "（第 " + _countedHits + " 次）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] banshee hit hook failed: " + e);
            }
        }

        // Health.TakeDamage(ref Damage, out double) 的前置钩子
        // 在挨打敌人身上有活的倾听实例，把这次魔伤乘 MagicDamageMultiplier 。
        // 用 damage.attribute==Magic 认魔伤
        private static void BoostMagicOnTranceVictim(Health __instance, ref Damage damage)
        {
            try
            {
                if (__instance == null) return;
                // A hit qualifies when it is magic, the victim has an ability manager and a live
                // Attentiveness instance is present. Any source of magic damage counts, not only
                // the player's.
                if (damage.attribute != Damage.Attribute.Magic) return;
                Character victim = __instance.owner;
                if (victim == null || victim.ability == null) return;
                if (victim.ability.GetInstanceByInstanceType<Attentiveness.Instance>() == null) return;

                double before = damage.percentMultiplier;
                // The existing value is multiplied, so the boost stacks with other multipliers:
                // 1.5 becomes 3.0.
                damage.percentMultiplier = before * MagicDamageMultiplier;
                _boosts++;
                if (_boosts <= 8 || _boosts % 30 == 0)
                    Probe.Append("banshee: 倾听中魔法伤害 " + MagicDamageMultiplier.ToString("0.##") + " 倍 '" + victim.name +
                                 "' percentMultiplier " + before.ToString("0.####") + " -> " + damage.percentMultiplier.ToString("0.####") +
                                 "（第 " + _boosts + " 次 ✓）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] banshee magic boost failed: " + e);
            }
        }

        // 使用精华：
        // 1. 记下最近使用的那个精华对象和时间
        // 2. 判定为安魂曲 ⇒ 立刻给玩家周围的敌人挂上倾听
        private static void AfterEssenceUsed(Quintessence __instance)
        {
            try
            {
                if (__instance == null) return;
                // Recorded for every essence, not just the banshee one, because the claim in
                // AfterTranceAttached needs it.
                _lastUsed = __instance;
                _lastUseTime = Time.time;

                if (SeenEssences.Add(__instance.name ?? "<null>"))
                {
                    string activeName = null;
                    // activeName is read inside its own guard so a throwing getter does not stop
                    // the hook.
                    try { activeName = __instance.activeName; } catch { }
                    Probe.Append("banshee: 精华使用 '" + __instance.name + "'（主动技能名 '" + (activeName ?? "?") + "'）");
                }

                if (!IsBansheeEssence(__instance)) return;

                // 认资产：精华对象自己挂着的倾听增益
                if (_template == null) ScanEssence(__instance);
                // 精华对象上没有倾听的组件可扫时，全场扫描是最后的保底
                if (_template == null) DeepScan();

                Character player = __instance.owner;
                if (player == null || player.transform == null) return;

                // 还没拿到资产：这一次只记日志
                if (_template == null)
                {
                    if (_scanReports < 3)
                    {
                        _scanReports++;
                        Probe.Append("banshee: 用精华时还没拿到倾听资产 ✗" +
                                     "（这一下只能等原版 7.75 秒后挂上；下一次应该就有了）");
                    }
                    return;
                }

                ApplyInstantly(player);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] banshee essence hook failed: " + e);
            }
        }

        /// <summary>
        /// Matches when the name contains "Banshee" in any case, or exactly equals the claimed
        /// name; a null name is treated as empty.
        /// </summary>
        private static bool IsBansheeEssence(Quintessence q)
        {
            string name = q.name ?? string.Empty;
            if (name.IndexOf("Banshee", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (_essenceName != null && string.Equals(name, _essenceName, StringComparison.Ordinal)) return true;
            return false;
        }

        // 在精华对象树上找倾听的记号
        // 目的两个：
        // 1. “立刻施加”要的资产（一份就够）
        // 2. 施加范围：从范围碰撞体读出 _instantRadius
        private static void ScanEssence(Quintessence q)
        {
            try
            {
                // Passing true includes inactive children, so components on disabled parts of the
                // essence are found as well.
                AbilityComponent[] all = q.GetComponentsInChildren<AbilityComponent>(true);
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        AbilityComponent c = all[i];
                        if (c == null) continue;
                        IAbility data = null;
                        // A throwing ability getter just skips that component.
                        try { data = c.ability; } catch { }
                        if (data == null) continue;

                        // The first Attentiveness becomes the template, and continue skips the
                        // radius check for it.
                        if (data is Attentiveness t)
                        {
                            if (_template == null)
                            {
                                _template = t;
                                Probe.Append("banshee: ★用精华的瞬间就从精华对象上拿到倾听资产 ✓" +
                                             "（" + c.GetType().Name + " @ '" + c.gameObject.name +
                                             "'，原版那份 ✓）");
                            }
                            continue;
                        }

                        // Scanning goes on after the template is found, so later zone components
                        // can still supply the radius.
                        if (data is AttachAbilityWithinCollider zone)
                            ReadRadius(zone);
                    }
                }

                // Dumps the hierarchy only when no asset was found.
                if (_template == null && _scanReports < 2)
                {
                    _scanReports++;
                    DumpHierarchy(q);
                }
            }
            catch (Exception e)
            {
                Probe.Append("banshee: 扫精华对象失败：" + e.GetType().Name);
            }
        }

        // 从精华对象自己挂着的那个范围碰撞体读出施法范围
        // 只读不改，读不到就保持默认值
        private static void ReadRadius(AttachAbilityWithinCollider zone)
        {
            try
            {
                // The radius is read once. A missing collider field or a non-Collider2D value
                // leaves the current radius unchanged.
                if (_radiusFromVanilla || zone == null) return;
                FieldInfo f = AccessTools.Field(typeof(AttachAbilityWithinCollider), "_collider");
                Collider2D c = f != null ? f.GetValue(zone) as Collider2D : null;
                if (c == null) return;
                Bounds b = c.bounds;
                // The radius is the larger half-extent of the world bounds: extents (4, 2.5) give
                // 4. Values at most 0.01 or above 60 are rejected, keeping the current radius, 10
                // by default.
                float r = Mathf.Max(b.extents.x, b.extents.y);
                if (r <= 0.01f || r > 60f) return;
                _instantRadius = r;
                _radiusFromVanilla = true;
                Probe.Append("banshee: 施加半径取自精华自己的范围碰撞体 -> " + r.ToString("0.##") +
                             " ✓（" + c.GetType().Name + "）");
            }
            catch (Exception e)
            {
                Probe.Append("banshee: 读范围碰撞体失败：" + e.GetType().Name);
            }
        }

        // 没在精华对象上挖到倾听的时候，全场扫一遍找它
        // 最多做两次，成本只有扫场景里的 AbilityComponent
        private static void DeepScan()
        {
            try
            {
                // At most two scans per process. FindObjectsOfType with true also returns inactive
                // objects.
                if (_deepScan >= 2)
                    return;
                _deepScan++;

                AbilityComponent[] all =
                    UnityEngine.Object.FindObjectsOfType<AbilityComponent>(true);
                if (all == null) return;
                for (int i = 0; i < all.Length; i++)
                {
                    AbilityComponent c = all[i];
                    if (c == null) continue;
                    IAbility data = null;
                    try { data = c.ability; } catch { }
                    // Stops at the first Attentiveness; zone components met before it can still
                    // set the radius.
                    if (data is Attentiveness t)
                    {
                        _template = t;
                        Probe.Append("banshee: ★全量扫描拿到倾听资产 ✓（" + c.GetType().Name +
                                     " @ '" + c.gameObject.name + "'）");
                        return;
                    }
                    if (data is AttachAbilityWithinCollider zone)
                        ReadRadius(zone);
                }
                // The summary is logged only when the whole scan found no asset.
                Probe.Append("banshee: 全量扫描也没找到 Attentiveness 资产" +
                             "（扫描了 " + all.Length + " 个 AbilityComponent）");
            }
            catch (Exception e)
            {
                Probe.Append("banshee: 全量扫描失败：" + e.GetType().Name);
            }
        }

        // 把精华对象树上的组件名单打出来一次，方便判断它藏在哪里
        private static void DumpHierarchy(Quintessence q)
        {
            try
            {
                Component[] comps = q.GetComponentsInChildren<Component>(true);
                StringBuilder sb = new StringBuilder();
                if (comps != null)
                {
                    // Appending stops once the text reaches 800 characters, so the last name
                    // appended can push it past that.
                    for (int i = 0; i < comps.Length && sb.Length < 800; i++)
                    {
                        if (comps[i] == null) continue;
                        sb.Append(comps[i].GetType().Name).Append(' ');
                    }
                }
                Probe.Append("banshee: [诊断] 精华对象 '" + q.name + "' 树上的组件：" + (sb.Length > 0 ? sb.ToString() : "<空>"));
            }
            catch (Exception e)
            {
                Probe.Append("banshee: [诊断] 组件清单读失败：" + e.GetType().Name);
            }
        }

        private static void ApplyInstantly(Character player)
        {
            try
            {
                ContactFilter2D filter = new ContactFilter2D();
                // Only colliders on the enemy layer are considered, and trigger colliders are
                // excluded.
                filter.SetLayerMask(EnemyLayerMask);
                filter.useTriggers = false;

                // The count is capped by the 96-slot buffer.
                int count = Physics2D.OverlapCircle(player.transform.position, _instantRadius, filter, Buffer);
                int hit = 0;
                for (int i = 0; i < count; i++)
                {
                    Collider2D col = Buffer[i];
                    if (col == null) continue;
                    // The target is looked up on the collider or its parents to reach the
                    // Character. Dead enemies, or those without health or an ability manager, are
                    // skipped.
                    ITarget t = col.GetComponentInParent<ITarget>();
                    if (t == null) continue;
                    Character enemy = t.character;
                    if (enemy == null || enemy.health == null || enemy.health.dead) continue;
                    if (enemy.ability == null) continue;
                    // Every enemy receives the same _template object.
                    enemy.ability.Add(_template);
                    hit++;
                }
                _instantApplied += hit;
                if (_instantReports < 30)
                {
                    _instantReports++;
                    Probe.Append("banshee: ★使用精华 ⇒ 同一帧给半径 " + _instantRadius.ToString("0.##") +
                                 " 内的 " + hit + " 只敌人挂上倾听 ✓" +
                                 "（碰撞体 " + count + " 个，累计 " + _instantApplied + " 只）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] banshee instant apply failed: " + e);
            }
        }

        private static void NoteTick(float deltaTime)
        {
            try
            {
                if (_noteDone) return;
                if (Time.time < _nextNoteTry) return;
                // Schedules the next attempt one second ahead; a true result stops retries for
                // good.
                _nextNoteTry = Time.time + 1f;
                if (AppendNote()) _noteDone = true;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] banshee note tick failed: " + e);
            }
        }

        // 给同一段文案做追加：段长≥20、含「女妖将演奏哀乐」、不含「（本模组」
        // 幂等：已经追加过就不重复；拿不到实例只记日志不动游戏
        private static bool AppendNote()
        {
            try
            {
                // Either type name may match. If neither does, false is returned so the ticker
                // tries again.
                Type lr = AccessTools.TypeByName("GameResources.LocalizationStringResource")
                          ?? AccessTools.TypeByName("LocalizationStringResource");
                if (lr == null) return false;
                PropertyInfo pi = lr.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                  ?? lr.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object inst = pi != null ? pi.GetValue(null, null) : null;
                if (inst == null) return false;

                // 说明文字内部存储键名
                PropertyInfo spProp = inst.GetType().GetProperty("stringsByLanguage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // A missing property returns true, so the ticker stops retrying instead of logging
                // every second.
                if (spProp == null) { Probe.Append("banshee: [文案] 没有 stringsByLanguage ✗"); return true; }
                Array table = spProp.GetValue(inst, null) as Array;
                if (table == null) return false;

                string suffix = "<color=#F25D1C>（本模组：" + Note + "）</color>";
                int hits = 0;
                for (int idx = 0; idx < table.Length; idx++)
                {
                    object entry = table.GetValue(idx);
                    if (entry == null) continue;
                    FieldInfo sf = entry.GetType().GetField("strings", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (sf == null) continue;
                    string[] strs = sf.GetValue(entry) as string[];
                    // Only the string at index 3 of each entry is examined; entries with three or
                    // fewer strings are skipped.
                    if (strs == null || strs.Length <= 3) continue;
                    string t = strs[3];
                    // A line qualifies only with at least 20 characters and the TextHint text.
                    if (string.IsNullOrEmpty(t) || t.Length < 20) continue;
                    if (t.IndexOf(TextHint, StringComparison.Ordinal) < 0) continue;
                    // Lines already carrying the marker count as hits without a second append, so
                    // repeated passes leave the text unchanged.
                    if (t.IndexOf("（本模组", StringComparison.Ordinal) >= 0) { hits++; continue; }
                    // Replaces the element inside the table's own array, so the change shows
                    // wherever that text is read.
                    strs[3] = t + suffix;
                    hits++;
                    Probe.Append("banshee: [文案] ★已往第 " + idx + " 行追加说明 ✓（" + strs[3].Length + " 字 ✓）");
                }
                if (hits == 0)
                    Probe.Append("banshee: [文案] 没找到含「" + TextHint + "」的说明行 ✗");
                // Returns false when nothing matched, so the ticker retries until the text
                // appears.
                return hits > 0;
            }
            catch (Exception e)
            {
                Probe.Append("banshee: [文案] 出错：" + e.GetType().Name + " ✗");
                // An exception returns true, so NoteTick stops trying after the first failure.
                return true;
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                // PASS needs four lookups: _maxcount, TakeDamage, Use and OnAttach. _count is
                // reported but does not affect the result.
                bool ok = _maxCountField != null && _takeDamage != null && _use != null && _onAttach != null;

                string report =
                    "self-check banshee: " +
                    "Attentiveness.Instance.OnAttach=" + (_onAttach != null ? "ok" : "MISSING") +
                    ", _maxcount field=" + (_maxCountField != null ? "ok" : "MISSING") +
                    ", _count field=" + (_countField != null ? "ok" : "MISSING") +
                    ", Quintessence.Use=" + (_use != null ? "ok" : "MISSING") +
                    ", Health.TakeDamage(ref Damage, out double)=" + (_takeDamage != null ? "ok" : "MISSING") +
                    ", requiredHits=" + RequiredHits +
                    ", magic x" + MagicDamageMultiplier.ToString("0.##") +
                    ", instantRadius=" + InstantRadius.ToString("0.#") +
                    " -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(report);
                if (!ok && Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] " + report);
            }
            catch (Exception e)
            {
                Probe.Append("self-check banshee failed: " + e.Message);
            }
        }
    }
}
