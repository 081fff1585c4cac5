/*
 * Gives the player's basic attacks an extra damage hit while a held "DespairAndPain" item is at
 * full stacks. Harmony postfixes on Character.Awake store the player and subscribe OnGaveDamage.
 * The Item.SetOwner postfix and PickHighestStack choose which StackableStatBonus supplies the
 * stack count, shared through the static _ability field. Tick, registered with Ticker, keeps the
 * damage subscription alive and every 0.2 seconds either refreshes a badge or clears _ability when
 * no copy is held. On each basic hit at max stacks, OnGaveDamage deals one independently rolled
 * 15–20 adaptive hit per held copy, tagged as Item motion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Characters;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Items;
using Characters.Operations;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Despair & Pain：层数叠满后，玩家的基础攻击每次命中敌人，
    /// 额外补一次独立的 15~20 自适应伤害（持有多份则每份各补一次）。
    /// </summary>
    internal static class DespairAndPainPatch
    {
        /// <summary>
        /// Matched against item object names. CaptureAbility and Held compare exactly after
        /// removing a trailing "(Clone)", while PickHighestStack accepts any name containing it,
        /// ignoring case.
        /// </summary>
        internal const string ItemName = "DespairAndPain";
        /// <summary>
        /// Inclusive bounds of the extra hit's base damage. ExtraDamageMax also serves as the stack
        /// cap wherever the ability reports a maxStack of zero or less.
        /// </summary>
        internal const int ExtraDamageMin = 15;
        internal const int ExtraDamageMax = 20;

        /// <summary>
        /// Set only by AttachToPlayer from a Character whose type is Player; the handlers return
        /// early while it is null.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// Stack source read by Tick and OnGaveDamage and written by CaptureAbility and
        /// PickHighestStack. It is set back to null when no copy is found, which stops both the
        /// badge and the extra hits.
        /// </summary>
        private static StackableStatBonus _ability;

        /// <summary>HitInfo._motionType 私有字段（反射写入）</summary>
        private static FieldInfo _motionTypeField;

        /// <summary>
        /// Attached while the item is held, with its fill set to stack divided by max; for example,
        /// 12 of 20 stacks gives 0.6.
        /// </summary>
        private static readonly Badge BuffBadge = new Badge(
            "despair & pain (20 stacks)",
            () => Badge.ItemIcon("DespairAndPain"),
            Badge.Glyph.Flame,
            new Color(0.85f, 0.45f, 0.95f, 1f));

        private static bool _hookInstalled;
        private static long _extraHits;
        /// <summary>
        /// These report counters cap how many times each Probe message repeats, so events that fire
        /// on every hit do not flood the log.
        /// </summary>
        private static int _gateReports;
        private static int _stackReports;
        private static int _okReports;
        private static int _calls;
        /// <summary>
        /// Hit count keyed by motion type name, summarized to Probe on every 50th handled hit.
        /// </summary>
        private static readonly Dictionary<string, int> _byMotion =
            new Dictionary<string, int>();
        private static int _copyReports;
        private static int _goneReports;
        private static int _resubscribes;
        private static int _listReports;
        /// <summary>
        /// Starts at -1 so the first badge refresh always counts as a change and reports at once if
        /// stacks are already full.
        /// </summary>
        private static int _lastStacks = -1;
        /// <summary>
        /// Counts down by frame delta; the badge logic runs only once it reaches zero, after which
        /// it resets to 0.2 seconds.
        /// </summary>
        private static float _badgeTimer;
        /// <summary>
        /// Deadline in unscaled time for the next PickHighestStack call from EnsureSubscribed, so
        /// pausing or slowing game time does not delay the re-pick.
        /// </summary>
        private static float _nextPickAt;

        /// <summary>Awake 后置：在持有的同名物品里挑层数最高的那件作为层数数据源。</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        internal static void PickHighestStack()
        {
            try
            {
                // Does nothing until AttachToPlayer has stored the player, so an Awake that runs
                // before then has no effect here.
                if (_player == null || _player.playerComponents == null) return;
                var items = _player.playerComponents.inventory.item.items;
                StackableStatBonus best = null;
                int bestStack = -1;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.name == null ||
                        it.name.IndexOf(ItemName,
                            StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // Inactive children are included. Across all matching items, the component
                    // with the largest current stack wins; because the comparison is strict, ties
                    // keep the first one found.
                    foreach (var c in it.GetComponentsInChildren
                             <StackableStatBonusComponent>(true))
                    {
                        if (c == null) continue;
                        var ab = GetField(c, "_ability") as StackableStatBonus;
                        if (ab != null && ab.stack > bestStack)
                        {
                            bestStack = ab.stack;
                            best = ab;
                        }
                    }
                }
                // No matching ability anywhere, so the source is cleared and OnGaveDamage stops
                // adding hits.
                if (best == null)
                {
                    if (_ability != null)
                    {
                        _ability = null;
                        Probe.Append("despair & pain: 已不再持有 -> 清空层数数据源（补刀停止 ✓）");
                    }
                    return;
                }
                // Reassigns and logs only when a different instance wins, so repeated picks of the
                // same source stay silent.
                if (!ReferenceEquals(best, _ability))
                {
                    _ability = best;
                    Probe.Append("despair & pain: 数据源切换 -> 层数最高的那件（stack=" +
                        bestStack + "）✓");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    "[STRONGERITEMS] despair pick stack failed: " + ex);
            }
        }

        /// <summary>玩家 Character.Awake 后置：拿玩家引用、订 onGaveDamage、启标记层</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void AttachToPlayer(Character __instance)
        {
            try
            {
                // Awake runs for every character and only Player-type ones pass. Each player Awake
                // adds one more onGaveDamage subscription.
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
                __instance.onGaveDamage += OnGaveDamage;
                Ticker.Register(Tick);
                Probe.Append(
                    string.Format("despair & pain: watching player '{0}' " +
                        "(at max stacks basic attacks deal an extra independent {1}~{2} adaptive hit)",
                        __instance.name, ExtraDamageMin, ExtraDamageMax));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    "[STRONGERITEMS] despair & pain attach failed: " + ex);
            }
        }

        /// <summary>Item.SetOwner 后置：从物品下的 StackableStatBonusComponent 取出
        /// StackableStatBonus 作为层数数据源</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), "SetOwner")]
        private static void CaptureAbility(Item __instance, Character character)
        {
            try
            {
                if (__instance == null || __instance.name == null) return;
                string en = __instance.name;
                // Instantiated items carry a "(Clone)" suffix; stripping it lets the exact
                // comparison with ItemName match. The character argument is not consulted.
                if (en.EndsWith("(Clone)", StringComparison.Ordinal))
                    en = en.Substring(0, en.Length - "(Clone)".Length);
                if (en != ItemName) return;
                StackableStatBonusComponent[] comps =
                    __instance.GetComponentsInChildren<StackableStatBonusComponent>(true);
                if (comps == null || comps.Length == 0)
                {
                    Probe.Append("despair & pain: StackableStatBonusComponent NOT FOUND under '" +
                        __instance.name + "' - 层数读不到，额外伤害不会触发");
                    return;
                }
                // The first component whose _ability reads as a StackableStatBonus replaces any
                // earlier source. If none does, _ability is left as it was.
                foreach (var comp in comps)
                {
                    StackableStatBonus ab =
                        GetField(comp, "_ability") as StackableStatBonus;
                    if (ab != null)
                    {
                        _ability = ab;
                        Probe.Append(string.Format(
                            "despair & pain: stacks source bound (maxStack={0}, stack={1})",
                            ab.maxStack, ab.stack));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    "[STRONGERITEMS] despair & pain capture failed: " + ex);
            }
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Runs on every tick, ahead of both the player null check and the 0.2-second
                // throttle.
                SubscriptionKeeper.KeepAlive(_player, "onGaveDamage",
                    OnGaveDamage, "despair & pain");
                if (_player == null) return;
                // 标记层（每 0.2 秒刷新一次）
                _badgeTimer -= deltaTime;
                if (_badgeTimer > 0f) return;
                _badgeTimer = 0.2f;
                // No copy is held, so the badge is removed, the stack memory is reset and the
                // source is cleared. A later SetOwner then has to bind a new source.
                if (ItemCopies.Count(_player, ItemName) == 0)
                {
                    if (_goneReports < 4)
                    {
                        _goneReports++;
                        Probe.Append(
                            "despair & pain: 当前未持有 " +
                            "-> 不补刀（已清空）✓");
                    }
                    BuffBadge.Detach();
                    _lastStacks = 0;   // 若失去后又捡起来，能重新报满 20 —— 捡起来时 _ability 由 SetOwner 后置重新捕获
                    _ability = null;
                    return;
                }
                StackableStatBonus ab = _ability;
                // The source exists but Held finds no exact name match. The badge is hidden, but
                // _ability is kept.
                if (ab == null || !Held())
                {
                    BuffBadge.Detach();
                    return;
                }
                int stack = ab.stack;
                // A non-positive maxStack falls back to 20, so the badge fill is never divided by
                // zero.
                int max = ab.maxStack > 0 ? ab.maxStack : ExtraDamageMax;
                BuffBadge.Attach(_player);
                BuffBadge.Update(max > 0 ? (float)stack / max : 0f, stack);
                // Logs only when the stack value changes and has reached max, so sitting at 20/20
                // reports once.
                if (stack != _lastStacks)
                {
                    _lastStacks = stack;
                    if (stack >= max)
                        Probe.Append(
                            string.Format("despair & pain: MAX stacks reached ({0}/{1}) - extra hit is ON",
                                stack, max));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    "[STRONGERITEMS] despair & pain tick failed: " + ex);
            }
        }

        /// <summary>检查 onGaveDamage 调用列表里是否还有本处理器，丢失则重新订阅。</summary>
        private static void EnsureSubscribed()
        {
            try
            {
                // 层数源每 0.5 秒重挑一次最强
                if (UnityEngine.Time.unscaledTime >= _nextPickAt)
                {
                    _nextPickAt = UnityEngine.Time.unscaledTime + 0.5f;
                    // Re-picks the strongest stack source at most every half second of unscaled
                    // time, before the player check.
                    PickHighestStack();
                }
                if (_player == null) return;
                // Reads the event's backing delegate field by reflection to inspect the current
                // invocation list directly.
                FieldInfo fi = AccessTools.Field(typeof(Character), "onGaveDamage");
                if (fi == null) return;
                UnityEngine.Component target = _player;
                Delegate combined = fi.GetValue(target) as Delegate;
                bool present = false;
                StringBuilder list = new StringBuilder();
                if (combined != null)
                    foreach (Delegate d in combined.GetInvocationList())
                    {
                        if (d == null || d.Method == null) continue;
                        if (list.Length > 0) list.Append(" | ");
                        list.Append(
                            (d.Method.DeclaringType != null
                                ? d.Method.DeclaringType.Name : "?")
                            + "." + d.Method.Name);
                        // A delegate counts as present when it points to this class's
                        // OnGaveDamage. Matching is by declaring type and method name, not by
                        // delegate identity.
                        if (d.Method.DeclaringType == typeof(DespairAndPainPatch)
                            && d.Method.Name == "OnGaveDamage")
                            present = true;
                    }
                if (_listReports < 3)
                {
                    _listReports++;
                    Probe.Append("despair & pain: 当前 onGaveDamage 调用列表 = " +
                        (list.Length > 0 ? list.ToString() : "(空)") +
                        "；我的处理器在场=" + present);
                }
                if (present) return;
                // Re-adds the handler only when it is absent, so one check never produces a
                // duplicate subscription.
                _player.onGaveDamage += OnGaveDamage;
                _resubscribes++;
                if (_resubscribes <= 10)
                    Probe.Append("despair & pain: onGaveDamage 订阅丢失 -> 已重新订阅（第 " +
                        _resubscribes + " 次）");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] despair resubscribe failed: " + ex);
            }
        }

        /// <summary>核心：玩家基础攻击命中记一次；满层时对被击中的敌人补一次额外伤害</summary>
        private static void OnGaveDamage(ITarget target, in Damage originalDamage,
            in Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (_player == null || target == null) return;
                // Counts every hit the player deals, including non-basic ones and this class's own
                // extra hits.
                _calls++;
                // 记录 motionType 分布
                Damage.MotionType mt = originalDamage.motionType;
                string key = mt.ToString();
                int c;
                if (_byMotion.TryGetValue(key, out c)) _byMotion[key] = c + 1;
                else _byMotion[key] = 1;
                if (_calls % 50 == 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var kv in _byMotion)
                    {
                        if (sb.Length > 0) sb.Append("，");
                        sb.Append(kv.Key).Append("=").Append(kv.Value);
                    }
                    Probe.Append("despair & pain: 命中计数（累计 " + _calls +
                        "）-> " + sb);
                }
                // 只有基础攻击才补刀（补刀本身以 Item 类型记，不会再次触发）
                if (originalDamage.motionType != Damage.MotionType.Basic)
                {
                    // Non-basic hits, including the Item-tagged extra hits, end here; only the
                    // first eight are reported.
                    if (_gateReports < 8)
                    {
                        _gateReports++;
                        Probe.Append("despair & pain: 被 motionType 门槛挡住（本击=" +
                            originalDamage.motionType + "，stack=" +
                            (_ability != null ? _ability.stack : -1) +
                            "）—— 若你的普攻一直被挡，就是它以 " +
                            originalDamage.motionType + " 记的 ✓");
                    }
                    return;
                }
                StackableStatBonus ability = _ability;
                if (ability == null) return;
                // With a maxStack of 0 or less, 20 stacks are required.
                int max = ability.maxStack > 0 ? ability.maxStack : ExtraDamageMax;
                if (ability.stack < max)
                {
                    if (_stackReports < 8)
                    {
                        _stackReports++;
                        Probe.Append("despair & pain: 普攻命中但层数不够（" +
                            ability.stack + "/" + max + "）-> 这次不补刀");
                    }
                    return;
                }
                if (_okReports < 8)
                {
                    _okReports++;
                    Probe.Append("despair & pain: 普攻命中且满层 -> 补一次独立伤害（第 " +
                        _okReports + " 次）");
                }
                Character victim = target.character;
                // The victim is checked once before the loop, not between copies, so every copy
                // still fires even if an earlier extra hit kills the target.
                if (victim == null || victim.health == null || victim.health.dead)
                    return;
                // 持有多份 -> 每份各额外补一次
                int copies = ItemCopies.CountAtLeastOne(ItemName);
                if (copies > 1 && _copyReports < 8)
                {
                    _copyReports++;
                    Probe.Append("despair & pain: 持有 " + copies +
                        " 份 -> 本次补 " + copies + " 次独立伤害 ✓");
                }
                for (int i = 0; i < copies; i++)
                {
                    // A fresh HitInfo per copy keeps each extra hit independent of the others and
                    // of the original damage.
                    HitInfo hitInfo = new HitInfo(Damage.AttackType.Melee);
                    // motionType 没有公开构造器 → 直接写私有字段；未找到字段时保持原类型
                    if (_motionTypeField == null)
                        _motionTypeField = AccessTools.Field(typeof(HitInfo), "_motionType");
                    _motionTypeField?.SetValue(hitInfo, Damage.MotionType.Item);
                    // Sets the hit's damage attribute from the player before the damage value is
                    // built.
                    hitInfo.ChangeAdaptiveDamageAttribute(_player);
                    // 用攻击者走 GetDamage，基础值在 15~20 之间随机
                    double extra = UnityEngine.Random.Range(ExtraDamageMin, ExtraDamageMax + 1);
                    Vector2 origin = target.transform.position;
                    // The rolled base value goes through the player's stat.GetDamage, with the
                    // target's position as the hit origin.
                    Damage extraDamage = _player.stat.GetDamage(extra, origin, hitInfo);
                    // The damage struct is passed by ref.
                    _player.TryAttackCharacter(target, ref extraDamage);
                    _extraHits++;
                    // Logs the first ten extra hits, then every 25th (25, 50, …).
                    if (_extraHits <= 10 || _extraHits % 25 == 0)
                    {
                        Probe.Append(string.Format(
                            "despair & pain: extra hit #{0}（第 {1}/{2} 次） - base {3:0.#} as {4} {5} on '{6}' " +
                            "(independent, stacks {7}/{8})",
                            _extraHits, i + 1, copies, extra, extraDamage.attribute, extraDamage.motionType,
                            victim.name, ability.stack, max));
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    "[STRONGERITEMS] despair & pain extra hit failed: " + ex);
            }
        }

        private static bool Held()
        {
            try
            {
                // Any missing link from player to item list counts as not held.
                if (_player == null || _player.playerComponents == null || _player.playerComponents.inventory == null) return false;
                var inv = _player.playerComponents.inventory;
                var list = inv.item != null ? inv.item.items : null;
                if (list == null) return false;
                for (int i = 0; i < list.Count; i++)
                {
                    Item it = list[i];
                    if (it == null || it.name == null) continue;
                    string n = it.name;
                    if (n.EndsWith("(Clone)", StringComparison.Ordinal))
                        n = n.Substring(0, n.Length - "(Clone)".Length);
                    // Exact match after the "(Clone)" suffix is removed; returns on the first hit.
                    // Any exception also yields false.
                    if (n == ItemName) return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>沿类型层级找字段值（含非 public）</summary>
        private static object GetField(object target, string name)
        {
            if (target == null) return null;
            Type t = target.GetType();
            while (t != null)
            {
                // DeclaredOnly searches one class level at a time while walking up BaseType. This
                // reaches private fields declared on base classes, and the most derived
                // declaration wins.
                FieldInfo fi = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (fi != null)
                    return fi.GetValue(target);
                t = t.BaseType;
            }
            // Returns null both when no field is found and when the field's value is null.
            return null;
        }

        /// <summary>自检：HitInfo._motionType、Character.onGaveDamage、Character.TryAttackCharacter 是否可见</summary>
        internal static void SelfCheck()
        {
            try
            {
                FieldInfo field = AccessTools.Field(typeof(HitInfo), "_motionType");
                FieldInfo stackField = AccessTools.Field(typeof(Character), "onGaveDamage");
                MethodInfo dmgMethod = AccessTools.Method(typeof(Character), "TryAttackCharacter");
                // PASS requires all three members to resolve.
                bool ok = field != null && stackField != null && dmgMethod != null;
                string report =
                    "self-check despair & pain: HitInfo._motionType=" + (field != null ? "ok" : "MISSING") +
                    ", Character.onGaveDamage=" + (stackField != null ? "ok" : "MISSING") +
                    ", Character.TryAttackCharacter=" + (dmgMethod != null ? "ok" : "MISSING") + " " +
                    string.Format("-> {0} (max stacks -> extra independent {1}~{2} adaptive hit on basic attacks)",
                        ok ? "PASS" : "FAIL", ExtraDamageMin, ExtraDamageMax);
                Probe.Append(report);
                // A failure is also sent to the plugin log as an error.
                if (!ok) Plugin.Log?.LogError("[STRONGERITEMS] " + report);
            }
            catch (Exception ex)
            {
                // Exceptions during the check go only to Probe, as a message without a stack
                // trace.
                Probe.Append("self-check despair & pain failed: " + ex.Message);
            }
        }
    }
}
