/*
 * Reworks the Chosen Thief's twin swords item through two Harmony prefixes and a throttled tick.
 * The give-damage prefix replaces the original check: an enemy not already queued on the item
 * instance is queued and armed once its per-enemy 15-second cooldown has passed, with no
 * full-health requirement. The gave-damage prefix then dequeues it. For an armed enemy hit for
 * nonzero damage, it strips earlier target abilities, reapplies the owner and target abilities and
 * starts a 5-second window in _buffUntil. Tick reads that window to attach or detach the attack
 * bonus and drive a badge, and once per run rewrites the recorded-damage ratio and cap on the
 * item's HitBomb. ResetRun clears the per-enemy state between runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class ChosenThiefTwinSwordsPatch
    {
        /// <summary>
        /// Used as the key for ItemCopies counts, the runtime note and the badge icon, and matched
        /// case-insensitively as a substring of inventory item names in PatchHitBombFields.
        /// </summary>
        internal const string ItemName = "TheChosenThiefsTwinSwords";
        private const double AttackBonus = 0.7;          // 持续期间额外物/魔攻，多件叠加
        private const float BuffDuration = 5f;           // 持续时间（秒）
        private const float RetriggerCooldown = 15f;     // 同一敌人重新触发冷却（秒）
        private const float DamageCapRemoved = 1e9f;     // HitBomb._maxDamage 的新上限
        private const float RecordedDamageRatio = 0.4f;  // HitBomb._hitDamageMultiplier 的新值
        private const float TickInterval = 0.25f;        // 更新节拍（秒）
        private const string Note = "持续期间额外 +70% 物理/魔法攻击力；同一敌人 15 秒后可再次触发（不再要求满血）；记录伤害比例 40% 且取消上限";

        private static Character _player;
        /// <summary>
        /// Time.time from which Tick may do its next pass; it starts at zero, so the first call
        /// does a pass.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// End of the attack-bonus window. BeforeGaveDamage sets it, and Tick and UpdateBadge read
        /// it; zero means inactive.
        /// </summary>
        private static float _buffUntil;
        /// <summary>
        /// Stat values now attached to the player, or null when none are; Tick detaches them before
        /// replacing or dropping them.
        /// </summary>
        private static Stat.Values _values;
        private static Badge _badge;
        /// <summary>
        /// Stays false until a HitBomb has been found, so Tick keeps retrying; ResetRun clears it
        /// so the fields are written again in the next run.
        /// </summary>
        private static bool _fieldsDone;
        private static bool _noteDone;
        private static int _noteTries;
        /// <summary>
        /// These counters cap how many diagnostic lines each path writes to Probe. ResolveAbilities
        /// and PatchHitBombFields share _logFields.
        /// </summary>
        private static int _logTrigger;
        private static int _logApply;
        private static int _logFields;
        private static int _logSkip;
        private static int _logStale;
        private static FieldInfo _targetsField;
        private static FieldInfo _ownerAbilityField;
        private static FieldInfo _targetAbilityField;
        /// <summary>
        /// Last owner ability resolved from an item config. It persists across calls because
        /// ResolveAbilities only overwrites it with a non-null value.
        /// </summary>
        private static IAbility _ownerAbility;
        /// <summary>
        /// For each enemy, the Time.time before which BeforeGiveDamage will not queue it again;
        /// entries live until ResetRun.
        /// </summary>
        private static readonly Dictionary<Character, float> NextTrigger = new Dictionary<Character, float>();
        /// <summary>
        /// Enemies queued by BeforeGiveDamage; the first gave-damage call for an enemy consumes its
        /// entry.
        /// </summary>
        private static readonly HashSet<Character> Armed = new HashSet<Character>();
        /// <summary>
        /// -1 means no values are attached, so any real copy count differs from it and forces a
        /// rebuild.
        /// </summary>
        private static int _valuesCopies = -1;
        /// <summary>
        /// Refilled by every ResolveAbilities call; the gave-damage prefix and PatchHitBombFields
        /// both read it.
        /// </summary>
        private static readonly List<IAbility> TargetAbilities = new List<IAbility>();

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Registered before the type lookup, so the tick is in place even when the nested
            // Instance type is not found.
            Ticker.Register(Tick);
            Type instanceType = typeof(ChosenThiefDaggers).GetNestedType("Instance",
                BindingFlags.Public | BindingFlags.NonPublic);
            if (instanceType == null)
            {
                Probe.Append("chosen thief twin swords: 找不到 ChosenThiefDaggers.Instance ✗");
                return;
            }
            _targetsField = AccessTools.Field(instanceType, "_targets");
            // The lookups use exact parameter lists, including by-ref Damage. A mismatch gives
            // null, that hook is left unpatched, and the summary line reports it as MISSING.
            MethodInfo giveDamage = AccessTools.Method(instanceType, "HandleOnGiveDamage",
                new[] { typeof(ITarget), typeof(Damage).MakeByRefType() });
            MethodInfo gaveDamage = AccessTools.Method(instanceType, "HandleOnGaveDamage",
                new[] { typeof(ITarget), typeof(Damage).MakeByRefType(), typeof(Damage).MakeByRefType(), typeof(double) });
            if (giveDamage != null)
            {
                try
                {
                    // A bool prefix that returns false makes Harmony skip the original method, so
                    // BeforeGiveDamage fully replaces the original queueing logic.
                    harmony.Patch(giveDamage, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChosenThiefTwinSwordsPatch), "BeforeGiveDamage")));
                    Probe.Append("chosen thief twin swords: HandleOnGiveDamage 前缀已挂 ✓（15 秒冷却可重触发）");
                }
                catch (Exception ex)
                {
                    Probe.Append("chosen thief twin swords: HandleOnGiveDamage 前缀挂载失败 ✗ " + ex.GetType().Name + ": " + ex.Message);
                    if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] chosen thief GiveDamage patch failed: " + ex);
                }
            }
            if (gaveDamage != null)
            {
                try
                {
                    harmony.Patch(gaveDamage, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChosenThiefTwinSwordsPatch), "BeforeGaveDamage")));
                    Probe.Append("chosen thief twin swords: HandleOnGaveDamage 前缀已挂 ✓（先清旧实例再挂新的）");
                }
                catch (Exception ex)
                {
                    Probe.Append("chosen thief twin swords: HandleOnGaveDamage 前缀挂载失败 ✗ " + ex.GetType().Name + ": " + ex.Message);
                    if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] chosen thief GaveDamage patch failed: " + ex);
                }
            }
            Probe.Append("chosen thief twin swords: 已启动 ✓（同敌 " + RetriggerCooldown.ToString("0") + " 秒可再触发；持续期间 +" +
                (AttackBonus * 100d).ToString("0") + "% 物/魔攻 " + BuffDuration.ToString("0") + " 秒；记录的伤害比例 " + (RecordedDamageRatio * 100f).ToString("0") + "%、上限取消；HandleOnGiveDamage=" +
                (giveDamage != null ? "found" : "MISSING") + " HandleOnGaveDamage=" +
                (gaveDamage != null ? "found" : "MISSING") + "）");
        }

        /// <summary>
        /// Leaves the attached stat values and the badge alone. With _buffUntil at zero, the next
        /// Tick sees the window as closed and detaches them.
        /// </summary>
        internal static void ResetRun()
        {
            NextTrigger.Clear();
            Armed.Clear();
            _buffUntil = 0f;
            _fieldsDone = false;
        }

        /// <summary>
        /// Always returns false, so the original HandleOnGiveDamage never runs. Example: an enemy
        /// first triggered at Time.time 10 gets NextTrigger 25. A hit at 20 is skipped and logs 5.0
        /// seconds remaining. A hit at 25 or later queues it again, provided BeforeGaveDamage has
        /// already taken it out of _targets.
        /// </summary>
        private static bool BeforeGiveDamage(ChosenThiefDaggers.Instance __instance, ITarget target, ref Damage damage)
        {
            try
            {
                Character tc = (object)target != null ? target.character : null;
                if (tc == null || __instance == null) return false;
                // With no copy owned, the enemy is neither queued nor armed.
                if (ItemCopies.Count(ItemName) <= 0) return false;
                HashSet<Character> targets = __instance._targets;
                // An enemy already in the instance's _targets is still waiting for its gave-damage
                // call and is not queued a second time.
                if (targets == null || targets.Contains(tc)) return false;
                // 同一敌人没过冷却 ⇒ 不触发（去掉原版的「满血」条件）。
                float next;
                if (NextTrigger.TryGetValue(tc, out next) && Time.time < next)
                {
                    _logSkip++;
                    if (_logSkip <= 5) Probe.Append("chosen thief twin swords: '" + tc.name + "' 冷却中（还剩 " + (next - Time.time).ToString("0.0") + " 秒）⇒ 这次不触发 ✓");
                    return false;
                }
                // _targets is the instance's own queue; Armed tells BeforeGaveDamage which enemies
                // this prefix queued.
                targets.Add(tc);
                Armed.Add(tc);
                NextTrigger[tc] = Time.time + RetriggerCooldown;
                _logTrigger++;
                if (_logTrigger <= 10) Probe.Append("chosen thief twin swords: 触发（第 " + _logTrigger + " 次）⇒ '" + tc.name + "' 入列；同一敌人下次最早 " + RetriggerCooldown.ToString("0") + " 秒后 ✓");
                return false;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] chosen thief give-damage hook failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the abilities could not be resolved, which lets the original
        /// HandleOnGaveDamage run. Every other path, including the catch, returns false and does
        /// the work itself.
        /// </summary>
        private static bool BeforeGaveDamage(ChosenThiefDaggers.Instance __instance, ITarget target, ref Damage originalDamage, ref Damage gaveDamage, double damageDealt)
        {
            try
            {
                Character tc = (object)target != null ? target.character : null;
                if (tc == null || __instance == null) return false;
                ChosenThiefDaggers cfg = __instance.ability;
                Character owner = __instance.owner;
                if (cfg == null || owner == null) return false;
                // 能力解析失败时交给原版处理。
                ResolveAbilities(cfg, owner);
                // Disarming here means a hit the original handled cannot later be applied a second
                // time by this prefix.
                if (TargetAbilities.Count == 0 || _ownerAbility == null) { Armed.Remove(tc); return true; }
                HashSet<Character> targets = __instance._targets;
                // The enemy leaves _targets on every resolved gave-damage call, armed or not, so
                // BeforeGiveDamage can consider it again after its cooldown.
                if (targets != null) targets.Remove(tc);
                if (!Armed.Remove(tc)) return false;
                // The arm has already been consumed here, so a zero-damage hit applies nothing and
                // the enemy stays on cooldown until its NextTrigger time.
                if (damageDealt == 0d) return false;
                // 先把敌人身上的旧能力移除，再挂新一轮。
                int removedOld = 0;
                // Each earlier target ability is removed separately and errors are ignored;
                // removedOld counts only the removals that returned true.
                for (int i = 0; i < TargetAbilities.Count; i++)
                {
                    try { if (tc.ability.Remove(TargetAbilities[i])) removedOld++; }
                    catch { }
                }
                if (removedOld > 0)
                {
                    _logStale++;
                    if (_logStale <= 10) Probe.Append("chosen thief twin swords: '" + tc.name + "' 身上残留旧能力 " + removedOld + " 个 ⇒ 已先移除（旧 HitBomb 会立刻结算它记录的伤害 ✓），再挂新一轮");
                }
                // Errors from the owner Remove are swallowed, but the Add is not wrapped. A
                // failing Add jumps to the outer catch before the enemy abilities and the buff
                // timer are set.
                if (_ownerAbility != null) { try { owner.ability.Remove(_ownerAbility); } catch { } owner.ability.Add(_ownerAbility); }
                for (int i = 0; i < TargetAbilities.Count; i++)
                {
                    try { tc.ability.Add(TargetAbilities[i]); } catch { }
                }
                // The window restarts rather than extends: a trigger 3 seconds into a 5-second
                // window makes it end 5 seconds after the new trigger.
                _buffUntil = Time.time + BuffDuration;
                _logApply++;
                if (_logApply <= 10)
                {
                    // Counts at least one copy for the log, so 2 copies log +140%.
                    int n = System.Math.Max(1, ItemCopies.Count(ItemName));
                    Probe.Append("chosen thief twin swords: 效果生效 ⇒ " + BuffDuration.ToString("0") + " 秒内 +" + (AttackBonus * 100d * n).ToString("0") + "% 物/魔攻（" + n + " 件）✓（第 " + _logApply + " 次，敌人 '" + tc.name + "'）");
                }
                return false;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] chosen thief gave-damage hook failed: " + ex);
                return false;
            }
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // The _nextTick throttle lets the body run at most once per 0.25 seconds of
                // Time.time, however often Tick is called.
                if (Time.time < _nextTick) return;
                _nextTick = Time.time + TickInterval;
                Character pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.stat == null) return;
                _player = pl;

                // Without the item, the bonus is dropped at once and the badge hidden, and the
                // HitBomb patch and note are skipped.
                if (ItemCopies.Count(pl, ItemName) <= 0)
                {
                    if (_values != null) { pl.stat.DetachValues(_values); _values = null; _valuesCopies = -1; pl.stat.Update(); }
                    if (_badge != null) { _badge.SetActive(false); }
                    return;
                }

                if (!_fieldsDone) PatchHitBombFields(pl);
                TryNote();

                int copies = ItemCopies.Count(pl, ItemName);
                // The check is inclusive, so at exactly _buffUntil the bonus is still active.
                bool active = Time.time <= _buffUntil;
                if (active)
                {
                    // Values are rebuilt only when missing or when the copy count has changed, so
                    // a steady window leaves the stats untouched.
                    if (_values == null || copies != _valuesCopies)
                    {
                        if (_values != null) pl.stat.DetachValues(_values);
                        // PercentPoint bonus per copy, counting at least one: 1 copy gives 0.7 and
                        // 3 copies give 2.1, for both physical and magic attack.
                        double bonus = AttackBonus * System.Math.Max(1, copies);
                        _values = new Stat.Values(
                            new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, bonus),
                            new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, bonus));
                        _valuesCopies = copies;
                        pl.stat.AttachValues(_values);
                        pl.stat.Update();
                    }
                }
                else if (_values != null)
                {
                    pl.stat.DetachValues(_values); _values = null; _valuesCopies = -1;
                    pl.stat.Update();
                }
                UpdateBadge(pl, active);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] chosen thief tick failed: " + ex);
            }
        }

        private static void ResolveAbilities(ChosenThiefDaggers cfg, Character owner)
        {
            try
            {
                AbilityComponent oc = cfg._ownerAbility;
                if (oc != null && oc.ability != null) _ownerAbility = oc.ability;
                // The list is cleared before any lookup, so if nothing is found it stays empty and
                // BeforeGaveDamage hands the hit to the original.
                TargetAbilities.Clear();
                AbilityComponent.Subcomponents subs = cfg._targetAbility;
                string via = "?";
                if (subs != null)
                {
                    object raw = null;
                    PropertyInfo prop = subs.GetType().GetProperty("components", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (prop != null)
                    {
                        try { raw = prop.GetValue(subs, null); if (raw != null) via = "prop components(" + subs.GetType().Name + ")"; }
                        catch { }
                    }
                    if (raw == null)
                    {
                        string[] names = { "components", "_components" };
                        // The outer loop keeps the name order: components is searched through the
                        // whole type hierarchy before _components is tried.
                        for (int ni = 0; ni < names.Length && raw == null; ni++)
                        {
                            for (Type t = subs.GetType(); t != null && raw == null; t = t.BaseType)
                            {
                                // DeclaredOnly combined with the BaseType walk reaches private
                                // fields declared on base classes, which GetField on the derived
                                // type alone would not return.
                                FieldInfo fi = t.GetField(names[ni], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                                if (fi == null) continue;
                                raw = fi.GetValue(subs);
                                if (raw != null) via = "field " + names[ni] + "@" + t.Name;
                            }
                        }
                    }
                    if (raw == null)
                    {
                        // 兜底：扫描元素类型为 AbilityComponent 的数组字段。
                        for (Type t = subs.GetType(); t != null && raw == null; t = t.BaseType)
                        {
                            FieldInfo[] fis = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                            for (int fi = 0; fi < fis.Length; fi++)
                            {
                                FieldInfo f = fis[fi];
                                if (!f.FieldType.IsArray) continue;
                                Type et = f.FieldType.GetElementType();
                                if (et == null || !typeof(AbilityComponent).IsAssignableFrom(et)) continue;
                                raw = f.GetValue(subs);
                                // The break leaves only the inner loop; the outer loop then stops
                                // because raw is set.
                                if (raw != null) { via = "scan " + f.Name + "@" + t.Name; break; }
                            }
                        }
                    }
                    Array arr = raw as Array;
                    if (arr != null)
                    {
                        foreach (object el in arr)
                        {
                            AbilityComponent comp = el as AbilityComponent;
                            // Null elements and components without an ability are skipped, so the
                            // count can be lower than the array length.
                            if (comp != null && comp.ability != null) TargetAbilities.Add(comp.ability);
                        }
                    }
                }
                // _logFields is shared with PatchHitBombFields, so how many of these lines appear
                // depends on which method runs first.
                if (_logFields < 3)
                {
                    _logFields++;
                    Probe.Append("chosen thief twin swords: 能力解析 ⇒ owner=" + (_ownerAbility != null ? _ownerAbility.GetType().Name : "?") + " target=" + TargetAbilities.Count + " 个[" + DescribeAbilities() + "] via=" + via);
                    if (TargetAbilities.Count == 0)
                        Probe.Append("chosen thief twin swords: ⚠ 目标能力解析为 0 ⇒ 这次交给原版处理（不会把道具搞死）；subs 类型=" + (subs != null ? subs.GetType().FullName : "null"));
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] chosen thief resolve failed: " + ex);
            }
        }

        private static string DescribeAbilities()
        {
            try
            {
                List<string> names = new List<string>();
                // Lists the target ability type names for the log, with a question mark for null
                // entries, or for the whole list on any error.
                foreach (IAbility ab in TargetAbilities) names.Add(ab != null ? ab.GetType().Name : "?");
                return string.Join(", ", names.ToArray());
            }
            catch { return "?"; }
        }

        // 把刀上目标能力里 HitBomb 的记录比例与伤害上限改成新值。
        private static void PatchHitBombFields(Character pl)
        {
            try
            {
                // If any link in the player's inventory chain is missing, the method returns
                // without setting _fieldsDone, and the next tick tries again.
                List<Item> items = pl.playerComponents != null && pl.playerComponents.inventory != null
                    ? pl.playerComponents.inventory.item.items
                    : null;
                if (items == null) return;
                for (int idx = 0; idx < items.Count; idx++)
                {
                    Item it = items[idx];
                    if (it == null || it.name == null) continue;
                    if (it.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Passing true also finds components on inactive children.
                    ChosenThiefDaggersComponent[] comps = it.GetComponentsInChildren<ChosenThiefDaggersComponent>(true);
                    for (int c = 0; c < comps.Length; c++)
                    {
                        ChosenThiefDaggers cfg = comps[c] != null ? comps[c].ability as ChosenThiefDaggers : null;
                        if (cfg == null) continue;
                        // This call also overwrites the shared TargetAbilities, and _ownerAbility
                        // when one is found, from this inventory copy's config.
                        ResolveAbilities(cfg, pl);
                        for (int i = 0; i < TargetAbilities.Count; i++)
                        {
                            HitBomb hb = TargetAbilities[i] as HitBomb;
                            if (hb == null) continue;
                            float ratio = hb._hitDamageMultiplier;
                            // The tolerance avoids rewriting a ratio that is already 0.4 within
                            // float error.
                            if (System.Math.Abs(ratio - RecordedDamageRatio) > 0.0005f) hb._hitDamageMultiplier = RecordedDamageRatio;
                            float cap = hb._maxDamage;
                            // The cap is only ever raised; a cap already at or above 1e9 is left
                            // as it is.
                            if (cap < DamageCapRemoved) hb._maxDamage = DamageCapRemoved;
                            _fieldsDone = true;
                            _logFields++;
                            if (_logFields <= 5)
                                Probe.Append("chosen thief twin swords: HitBomb 参数 ⇒ 记录比例 " + ratio.ToString("0.###") + " -> " + RecordedDamageRatio.ToString("0.###") + " ✓，上限 " + cap.ToString("0") + " -> " + DamageCapRemoved.ToString("0") + " ✓");
                            // Returns after the first HitBomb it finds, so only that one is
                            // rewritten in this run.
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] chosen thief hitbomb fields failed: " + ex);
            }
        }

        private static void TryNote()
        {
            // Allows at most 41 attempts per session because _noteTries is never reset; at one
            // attempt per 0.25-second pass, that is about ten seconds of retries while the item is
            // held.
            if (_noteDone || _noteTries > 40) return;
            _noteTries++;
            try { ItemTextPatch.AppendNoteAtRuntime(ItemName, Note); _noteDone = true; }
            catch { }
        }

        private static void UpdateBadge(Character pl, bool active)
        {
            try
            {
                if (_badge == null) _badge = new Badge("chosen thief twin swords (buff)", () => Badge.ItemIcon(ItemName), Badge.Glyph.Arrow, new Color(1f, 0.85f, 0.35f, 1f));
                if (!_badge.attached) _badge.Attach(pl);
                // Fill is the fraction of the window left: 2 seconds of 5 remaining gives 0.4, and
                // an inactive window shows 0.
                float fill = active ? Mathf.Clamp01((_buffUntil - Time.time) / BuffDuration) : 0f;
                _badge.Update(fill, active ? 1 : 0);
                _badge.SetActive(active);
            }
            catch { }
        }

        /// <summary>
        /// PASS needs all four lookups: both hook methods with their by-ref signatures, and both
        /// HitBomb fields that PatchHitBombFields writes.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                Type instanceType = typeof(ChosenThiefDaggers).GetNestedType("Instance", BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo mGive = instanceType != null ? AccessTools.Method(instanceType, "HandleOnGiveDamage", new[] { typeof(ITarget), typeof(Damage).MakeByRefType() }) : null;
                MethodInfo mGave = instanceType != null ? AccessTools.Method(instanceType, "HandleOnGaveDamage", new[] { typeof(ITarget), typeof(Damage).MakeByRefType(), typeof(Damage).MakeByRefType(), typeof(double) }) : null;
                bool ok = mGive != null && mGave != null
                    && AccessTools.Field(typeof(HitBomb), "_hitDamageMultiplier") != null
                    && AccessTools.Field(typeof(HitBomb), "_maxDamage") != null;
                Probe.Append("self-check chosen thief twin swords: GiveDamage=" + (mGive != null ? "ok" : "MISSING") + " GaveDamage=" + (mGave != null ? "ok" : "MISSING") + " HitBomb._hitDamageMultiplier=" + (AccessTools.Field(typeof(HitBomb), "_hitDamageMultiplier") != null ? "ok" : "MISSING") + " HitBomb._maxDamage=" + (AccessTools.Field(typeof(HitBomb), "_maxDamage") != null ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL") + "（同敌 " + RetriggerCooldown.ToString("0") + " 秒可再触发；+" + (AttackBonus * 100d).ToString("0") + "% 物/魔攻；记录 " + (RecordedDamageRatio * 100f).ToString("0") + "%、无上限；重触发先清旧实例）");
            }
            catch (Exception ex) { Probe.Append("self-check chosen thief twin swords failed: " + ex.Message); }
        }
    }
}
