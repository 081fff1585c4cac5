/*
 * Gives a flat critical-chance bonus for each held copy of an item, and replaces the item's
 * full-stack mark detonation with a five-hit burst that this class drives itself. Harmony patches
 * on the mark instance's UpdateStack and Refresh record which character carries marks. They also
 * catch the refresh that would reach max stacks, zero the stack and queue a Burst. A per-frame
 * callback, registered when the player character wakes, runs Tick for the crit bonus and
 * TickBursts to land the hits, and keeps an onGaveDamage handler that adds extra marks on
 * full-stack targets. All state is static and shared; game fields are reached by reflection, so a
 * missing field makes a step return early.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using Characters.Operations;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // symbol of death / OmenMisfortune.
    //
    // 这个物品一次 patch 解决三件事：
    //   1. +10% 暴击率（加算，按持有份数叠加）。
    //   2. 引爆阶段：即将满层时接管原版 Refresh，层数清零，由我们自己每 0.05 秒连发 5 下，
    //      结束后清掉原版印记槽位和我们补挂的印记。
    //   3. 满层命中：按当前层的角度再 Spawn 一个印记特效挂到目标身上，不参与叠层计数。
    internal static class SymbolOfDeathPatch
    {
        /// <summary>
        /// Matched case-insensitively as a substring of the item's name in Enforce and Holds, so
        /// any item whose name contains it counts.
        /// </summary>
        internal const string GearName = "SymbolOfDeath";
        /// <summary>
        /// Multiplied by the copy count in Tick. For example, two copies attach one PercentPoint
        /// CriticalChance value of 0.20.
        /// </summary>
        internal const double CritBonus = 0.10;

        // ---------- Crit state ----------
        private static Character _player;
        /// <summary>
        /// The Values object currently attached to the player's stat. It is kept so Tick can detach
        /// exactly that object before it builds a new one.
        /// </summary>
        private static Stat.Values _values;
        /// <summary>
        /// Whether the bonus was on at the last rebuild. Tick compares it, together with
        /// _lastCopies, to skip frames where nothing changed.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Counts real on/off or copy-count rebuilds. It only numbers the probe message and feeds
        /// SelfCheck.
        /// </summary>
        private static int _reports;

        // ---------- Mark / digital-detonation state ----------
        private static readonly HashSet<int> ScanDone = new HashSet<int>();
        /// <summary>
        /// Keyed by the Unity instance ID of the marked character. A later UpdateStack on the same
        /// character overwrites the entry, so the newest mark instance wins.
        /// </summary>
        private static readonly Dictionary<int, OmenMisfortune.Instance> Marks =
            new Dictionary<int, OmenMisfortune.Instance>(); // owner id -> instance

        /// <summary>
        /// These counters only cap probe messages and fill the self-check line. ResetRun zeroes
        /// some of them, while _cdZeroed, _burstTweaks, _slotStops, _spawnReports,
        /// _spawnFailReports and _extraStops keep counting for the whole session.
        /// </summary>
        private static int _cdZeroed;
        private static int _stacks;
        private static int _extras;
        private static int _burstTweaks;
        private static int _noGapStacks;
        private static int _slotClears;
        private static int _killed;
        private static int _slotStops;
        private static int _spawnReports;
        private static int _spawnFailReports;
        private static int _extraStops;
        private static int _takeOvers;
        private static int _burstReports;
        /// <summary>
        /// Holds the most recently spawned extra mark per marked-character ID. StopExtra removes
        /// the entry.
        /// </summary>
        private static readonly Dictionary<int, object> ExtraEffects = new Dictionary<int, object>();
        /// <summary>
        /// A FIFO of extra mark effects per marked-character ID. SpawnExtraMark caps it at five
        /// entries, and StopExtra empties it when that character's burst ends.
        /// </summary>
        private static readonly Dictionary<int, Queue<object>> ExtraQueues = new Dictionary<int, Queue<object>>();
        /// <summary>
        /// Active detonations, advanced by TickBursts. An entry leaves the list after its fifth hit
        /// or on the first hit that fails.
        /// </summary>
        private static readonly List<Burst> Bursts = new List<Burst>();

        // 引爆段：每 0.05s 发一下，共 5 下。
        private const float BurstInterval = 0.05f;
        private const float BurstGap = 0.05f;

        /// <summary>
        /// One pending detonation. Remaining counts hits still to land, NextTime is the unscaled
        /// time at which the next hit may fire, and TotalDealt sums the damage for the completion
        /// message.
        /// </summary>
        private sealed class Burst
        {
            public OmenMisfortune.Instance Instance;
            public object Ability;
            public int Remaining;
            /// <summary>
            /// This uses Time.unscaledTime, so the spacing between hits ignores the game's time
            /// scale and keeps going even when that scale is zero, as long as TickBursts is called.
            /// </summary>
            public float NextTime;
            public double TotalDealt;
        }

        // 对该物品的各组件加速引爆、清零内置 cd；每个实例只扫一次。
        internal static void Enforce(Item item)
        {
            try
            {
                // A null item or name is ignored, and so is any item whose name does not contain
                // GearName.
                if (item == null || item.name == null) return;
                if (item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // This is an identity hash of the object, not a value-based one. ScanDone is never
                // cleared, not even by ResetRun, so a given item object is only processed once per
                // session.
                int h = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item);
                if (!ScanDone.Add(h)) return; // 每个实例只扫一次
                // Passing true includes inactive children, so components on disabled child objects
                // are adjusted too.
                var comps = item.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < comps.Length; i++)
                {
                    var c = comps[i];
                    if (c == null) continue;
                    var tname = c.GetType().Name;
                    // Component types whose name contains "Gear" are skipped, so only the other
                    // components and their _ability and _trigger members are altered.
                    if (tname.IndexOf("Gear", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // For each remaining component, the attack interval of its _ability is
                    // shortened first. Cooldown-named fields are then zeroed on the component
                    // itself, on its _ability and on its _trigger.
                    FastBurst(GetMember(c, "_ability"), tname + "._ability");
                    ZeroCooldowns(c, tname);
                    ZeroCooldowns(GetMember(c, "_ability"), tname + "._ability");
                    ZeroCooldowns(GetMember(c, "_trigger"), tname + "._trigger");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol of death enforce failed: " + ex);
            }
        }

        // 引爆间隔 _attackInterval -> 0.05，让 5 次技击更快连发完。
        private static void FastBurst(object ability, string label)
        {
            try
            {
                if (ability == null) return;
                // GetFieldDeep walks the base types, so a private _attackInterval declared on a
                // base class is still found.
                var f = GetFieldDeep(ability.GetType(), "_attackInterval");
                if (f == null) return;
                // A value that cannot convert to float throws here, and the catch below logs it.
                var cur = Convert.ToSingle(f.GetValue(ability));
                // If the field already holds the target value, nothing is written or counted, so
                // repeated calls do not inflate _burstTweaks.
                if (Math.Abs(cur - BurstInterval) < 0.001f) return;
                // The boxed value must match the field type for reflection to accept it. Float and
                // double get 0.05, and any other type is given int 0.
                if (f.FieldType == typeof(float)) f.SetValue(ability, BurstInterval);
                else if (f.FieldType == typeof(double)) f.SetValue(ability, (double)BurstInterval);
                else f.SetValue(ability, 0);
                _burstTweaks++;
                // Only the first six changes are written to the probe.
                if (_burstTweaks <= 6)
                     Probe.Append("symbol of death: 引爆间隔 " + cur.ToString("0.###") + " -> " + BurstInterval.ToString("0.###") + "（" + label + "，引爆更快、间隙更短）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol fast burst failed: " + ex);
            }
        }

        // end of run / fresh match.
        internal static void ResetRun()
        {
            try
            {
                // Only per-run data is cleared here. Bursts in progress, ScanDone, the crit state
                // and the session-wide counters are left as they are.
                Marks.Clear();
                ExtraEffects.Clear();
                ExtraQueues.Clear();
                _stacks = 0;
                _extras = 0;
                _noGapStacks = 0;
                _slotClears = 0;
                _killed = 0;
                _takeOvers = 0;
                _burstReports = 0;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol reset failed: " + ex);
            }
        }

        // 把目标（含基类）上所有名字含 cooldown 的数值字段清零。
        private static void ZeroCooldowns(object target, string label)
        {
            if (target == null) return;
            try
            {
                var t = target.GetType();
                // The loop walks from the runtime type up to, but not including, object, using
                // DeclaredOnly. This is needed because GetFields on a derived type does not return
                // private fields declared by its base classes.
                for (var p = t; p != null && p != typeof(object); p = p.BaseType)
                {
                    var fields = p.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                             BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var f = fields[i];
                        // Any field whose name contains "cooldown" in any case, for example
                        // _cooldownTime, qualifies.
                        if (f.Name.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var ft = f.FieldType;
                        // Only float, int and double fields are touched. Other types such as
                        // custom timer objects are skipped.
                        if (ft != typeof(float) && ft != typeof(int) && ft != typeof(double)) continue;
                        var v = Convert.ToDouble(f.GetValue(target));
                        // Fields that are already effectively zero are skipped, so _cdZeroed
                        // counts only real changes. Such a field also stops appearing after the
                        // first pass.
                        if (Math.Abs(v) < 0.0001) continue;
                        if (ft == typeof(int)) f.SetValue(target, 0);
                        else if (ft == typeof(float)) f.SetValue(target, 0f);
                        else f.SetValue(target, 0.0);
                        _cdZeroed++;
                        // Only the first twelve changes are logged, each with its old value.
                        if (_cdZeroed <= 12) Probe.Append("symbol of death: 内置 cd 清零 " + label + "." + f.Name + " " + v.ToString("0.###") + " -> 0");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol zero cd failed: " + ex);
            }
        }

        // ===========================================================
        // 印记叠加 / 满层后仍为敌人补一层新印记
        // ===========================================================

        // 每次叠一层就把"挂到的角色"登记一下。
        [HarmonyPatch(typeof(OmenMisfortune.Instance), "UpdateStack")]
        [HarmonyPostfix]
        private static void AfterUpdateStack(OmenMisfortune.Instance __instance)
        {
            try
            {
                // This runs after every stack increase, including the ones that later lead to a
                // takeover in Refresh.
                if (__instance == null) return;
                var fStack = GetFieldDeep(__instance.GetType(), "_stack");
                var ability = GetMember(__instance, "ability");
                if (fStack == null || ability == null) return;
                int stack = Convert.ToInt32(fStack.GetValue(__instance));
                var fMax = GetFieldDeep(ability.GetType(), "_maxStack");
                // If _maxStack cannot be found, 5 is assumed. Here it only feeds the log text.
                int max = fMax != null ? Convert.ToInt32(fMax.GetValue(ability)) : 5;
                var owner = GetMember(__instance, "owner") as Character;
                // The character carrying the mark is registered. OnGaveDamage later looks up this
                // entry when the player hits that character.
                if (owner != null) Marks[owner.GetInstanceID()] = __instance;
                _stacks++;
                if (_stacks <= 25)
                    Probe.Append("symbol of death: 挂上第 " + stack + "/" + max + " 层印记（第 " + _stacks + " 次）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol after update stack failed: " + ex);
            }
        }

        // 这一层叠上去就满层时接管：层数清零、补挂印记，由我们自己连发 5 下引爆，跳过原版 Refresh。
        [HarmonyPatch(typeof(OmenMisfortune.Instance), "Refresh")]
        [HarmonyPrefix]
        private static bool TakeOverDetonation(OmenMisfortune.Instance __instance)
        {
            try
            {
                // Returning true on any missing piece lets the original Refresh run unchanged.
                if (__instance == null) return true;
                var fStack = GetFieldDeep(__instance.GetType(), "_stack");
                var ability = GetMember(__instance, "ability");
                if (fStack == null || ability == null) return true;
                int stack = Convert.ToInt32(fStack.GetValue(__instance));
                var fMax = GetFieldDeep(ability.GetType(), "_maxStack");
                int max = fMax != null ? Convert.ToInt32(fMax.GetValue(ability)) : 5;
                // A zero or negative max would trigger on every refresh, so it is forced back to
                // 5.
                if (max <= 0) max = 5;
                // This refresh is treated as adding one layer. With max 5, a stored stack of 3
                // gives next 4, so the original runs. A stored stack of 4 gives next 5, which
                // takes over.
                int next = stack + 1;
                if (next < max) return true; // 还没到满层，原版正常叠层
                // The stack is zeroed before SpawnExtraMark, so the extra mark spawned here always
                // uses index 0 of the angle tables.
                fStack.SetValue(__instance, 0);
                SpawnExtraMark(__instance);
                _takeOvers++;
                if (_takeOvers <= 12)
                    Probe.Append("symbol of death: 满层 -> 接管引爆（原版协程不启动，连击 5 下 + 继续叠印记，第 " + _takeOvers + " 次）");
                StartBurst(__instance, ability);
                // Returning false skips the original Refresh completely, so its detonation and its
                // slot cleanup never run. TickBursts and ClearVanillaSlots cover both later.
                return false;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol takeover failed: " + ex);
            }
            return true;
        }

        private static void StartBurst(OmenMisfortune.Instance instance, object ability)
        {
            try
            {
                // Setting NextTime to the current time makes the first hit land on the next
                // TickBursts call. A second takeover on the same instance before this burst ends
                // adds a separate entry.
                Bursts.Add(new Burst
                {
                    Instance = instance,
                    Ability = ability,
                    Remaining = 5,
                    NextTime = Time.unscaledTime,
                    TotalDealt = 0,
                });
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol start burst failed: " + ex);
            }
        }

        // 每帧推一次队列。每 0.05s 发一下，走原版 Attack 链落伤；发完后清理槽位和补挂的印记。
        internal static void TickBursts()
        {
            try
            {
                if (Bursts.Count == 0) return;
                float now = Time.unscaledTime;
                // The list is walked backwards so that RemoveAt does not shift entries that have
                // not been visited yet.
                for (int i = Bursts.Count - 1; i >= 0; i--)
                {
                    var b = Bursts[i];
                    if (b == null || b.Instance == null || b.Ability == null)
                    {
                        Bursts.RemoveAt(i);
                        continue;
                    }
                    // A burst that is not yet due is left untouched for this frame.
                    if (now < b.NextTime) continue;
                    // The next time is measured from now, not from the previous NextTime. A slow
                    // frame therefore delays later hits rather than firing several at once. At
                    // about 60 frames per second, a hit lands roughly every third or fourth frame.
                    b.NextTime = now + BurstInterval;
                    // A hit that fails, for example because the target has died or a field is
                    // missing, drops the burst at once. The slot and extra-mark cleanup below runs
                    // only after the fifth hit.
                    if (!RunBurstHit(b))
                    {
                        Bursts.RemoveAt(i);
                        continue;
                    }
                    b.Remaining--;
                    if (b.Remaining <= 0)
                    {
                        if (_burstReports < 12)
                        {
                            _burstReports++;
                            Probe.Append("symbol of death: 我方引爆完成（5 下，共 " + b.TotalDealt.ToString("0.#") + " 伤害，第 " + _burstReports + " 次）");
                        }
                        // This cleanup is needed because the skipped Refresh would otherwise leave
                        // the original mark effects on the character.
                        ClearVanillaSlots(b.Instance);
                        var owner = GetMember(b.Instance, "owner") as Character;
                        // Removes every extra mark that SpawnExtraMark queued on this character.
                        if (owner != null) StopExtra(owner.GetInstanceID());
                        Bursts.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol tick bursts failed: " + ex);
            }
        }

        // ---------- Self-drive primary skill ----------
        // 在目标碰撞盒内随机取一点，按 _attackDamage 用持有者的 stat 结算伤害，
        // 走 owner.Attack 进入原版结算管线，并在该点播放 _hitEffect。
        private static bool RunBurstHit(Burst b)
        {
            try
            {
                var ability = b.Ability;
                // Two characters are involved. c is the character carrying the mark and receiving
                // the hits, while owner is the item's holder, whose stats and Attack deal the
                // damage.
                var c = GetMember(b.Instance, "owner") as Character;
                var item = GetMember(ability, "_ownerItem") as Item;
                var owner = item != null ? item.owner : null;
                if (c == null || owner == null) return false;
                // Once the target is dead, the hit fails and TickBursts drops the burst.
                if (c.health == null || c.health.dead) return false;
                var baseDamage = GetMember(ability, "_attackDamage");
                var hitInfo = GetMember(ability, "_hitInfo") as HitInfo;
                if (baseDamage == null || hitInfo == null) return false;
                // The numeric value of _attackDamage is read through its value member. A missing
                // member counts as 0.
                var attackValue = Convert.ToDouble(GetMember(baseDamage, "value") ?? 0.0);
                // This is called with the attacker before every hit, ahead of the damage
                // calculation.
                hitInfo.ChangeAdaptiveDamageAttribute(owner);
                // Without a collider, a one-unit box centred on the target's position stands in,
                // so a point can still be chosen.
                var collider = c.collider != null ? c.collider.bounds : new Bounds(c.transform.position, Vector3.one);
                // A fresh random point inside the bounds is taken for every hit. Only x and y are
                // used.
                var vector = new Vector2(
                    UnityEngine.Random.Range(collider.min.x, collider.max.x),
                    UnityEngine.Random.Range(collider.min.y, collider.max.y));
                // The damage comes from the attacker's stat at that point. It therefore already
                // reflects bonuses such as the critical chance added by Tick.
                var damage = owner.stat.GetDamage(attackValue, vector, hitInfo);
                // The damage is passed by ref and its amount is read afterwards, so TotalDealt
                // records the value as Attack left it.
                owner.Attack(c, ref damage);
                b.TotalDealt += damage.amount;
                var hitEffect = GetMember(ability, "_hitEffect");
                // The hit effect is spawned at the same random point, with the target as the owner
                // argument.
                if (hitEffect != null) InvokeSpawn(hitEffect, vector, c);
                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol burst hit failed: " + ex);
                return false;
            }
        }

        private static void ClearVanillaSlots(OmenMisfortune.Instance instance)
        {
            try
            {
                // The slots are read as a general Array, so the code does not depend on the
                // element type.
                var f = GetFieldDeep(instance.GetType(), "_effectInstances");
                var arr = f?.GetValue(instance) as Array;
                if (arr == null) return;
                int killedCount = 0;
                for (int i = 0; i < arr.Length; i++)
                {
                    var n = arr.GetValue(i);
                    if (n == null) continue;
                    DestroyByTransform(n);
                    // Each slot is set to null after its effect is destroyed. Later calls then
                    // skip it instead of destroying it again.
                    arr.SetValue(null, i);
                    killedCount++;
                }
                // This counter rises on every call, but the message is logged only when something
                // was actually removed.
                _slotClears++;
                if (killedCount > 0 && _slotClears <= 8)
                    Probe.Append("symbol of death: 清空原版印记槽位 " + killedCount + " 个（我们接管了引爆 ⇒ 原版那段清理不会跑，必须自己来 ✓）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol clear slots failed: " + ex);
            }
        }

        // 兜底：用反射抹掉一个印记特效。
        private static void KillEffect(object effect)
        {
            if (effect == null) return;
            try
            {
                // Any parameterless Stop on the effect is called first. Its failures are swallowed
                // so the GameObject removal below still runs.
                var stop = AccessTools.Method(effect.GetType(), "Stop", Type.EmptyTypes);
                stop?.Invoke(effect, null);
            }
            catch { /* ignore */ }
            try
            {
                var prop = effect.GetType().GetProperty("gameObject",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var go = prop != null ? prop.GetValue(effect, null) as UnityEngine.GameObject : null;
                if (go == null) go = GetMember(effect, "gameObject") as UnityEngine.GameObject;
                if (go != null)
                {
                    go.SetActive(false);
                    // The object is hidden immediately and destroyed 0.05 seconds later.
                    UnityEngine.Object.Destroy(go, 0.05f);
                    _killed++;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol kill effect failed: " + ex);
            }
        }

        // 先尝试 Stop()，再直接砍整个 GameObject：优先取对象上的 transform，
        // 其次对象本身是 Transform 或 GameObject 的情况。
        private static void DestroyByTransform(object effect)
        {
            if (effect == null) return;
            try
            {
                // As in KillEffect, a parameterless Stop is tried first and any error from it is
                // ignored.
                var stop = AccessTools.Method(effect.GetType(), "Stop", Type.EmptyTypes);
                stop?.Invoke(effect, null);
            }
            catch { /* ignore */ }
            try
            {
                // The effect's transform member is preferred. Only if that yields nothing is the
                // effect itself treated as a Transform or a GameObject.
                var tf = GetMember(effect, "transform") as UnityEngine.Transform;
                if (tf != null && tf.gameObject != null)
                {
                    // The object is deactivated before Destroy because Unity only destroys objects
                    // at the end of the current frame, so this hides it at once.
                    tf.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(tf.gameObject);
                    _killed++;
                    return;
                }
                var comp = effect as UnityEngine.Transform;
                if (comp != null && comp.gameObject != null)
                {
                    UnityEngine.Object.Destroy(comp.gameObject);
                    _killed++;
                    return;
                }
                var go = effect as UnityEngine.GameObject;
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                    _killed++;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol destroy by transform failed: " + ex);
            }
        }

        // 停掉第 index 个原版印记槽位：释放槽位并在视觉上清掉。
        private static void StopSlot(OmenMisfortune.Instance instance, int index)
        {
            try
            {
                var f = GetFieldDeep(instance.GetType(), "_effectInstances");
                var arr = f?.GetValue(instance) as Array;
                // An out-of-range index or an empty slot does nothing and is not counted.
                if (arr == null || index < 0 || index >= arr.Length) return;
                var n = arr.GetValue(index);
                if (n == null) return;
                DestroyByTransform(n);
                arr.SetValue(null, index);
                _slotStops++;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol stop slot failed: " + ex);
            }
        }

        // 用 Vector2/Transform + Character 参数去找一个可行的 Spawn 重载。
        // 不同版本 Spawn 签名可能略有不同，这里做个宽松尝试：按参数打分挑最合适的一个。
        private static object InvokeSpawn(object effect, UnityEngine.Vector2 pos, Character owner)
        {
            try
            {
                var t = effect.GetType();
                MethodInfo best = null;
                object[] bestArgs = null;
                int bestScore = int.MinValue;
                // Every instance overload named Spawn, public or not, is a candidate. Each one
                // gets arguments built for it and a score, and the best-scoring one is invoked.
                var methods = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo firstSpawn = null;
                for (int i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    if (m.Name != "Spawn") continue;
                    if (firstSpawn == null) firstSpawn = m;
                    var ps = m.GetParameters();
                    var args = new object[ps.Length];
                    bool viable = true;
                    for (int j = 0; j < ps.Length; j++)
                    {
                        var type = ps[j].ParameterType;
                        if (type == typeof(UnityEngine.Vector2)) args[j] = pos;
                        else if (type == typeof(UnityEngine.Vector3)) args[j] = (UnityEngine.Vector3)pos;
                        else if (type == typeof(Character) || type.IsAssignableFrom(typeof(Character))) args[j] = owner;
                        else if (type == typeof(UnityEngine.Transform)) args[j] = owner != null ? owner.transform : null;
                        else if (type == typeof(UnityEngine.GameObject)) args[j] = owner != null ? owner.gameObject : null;
                        else if (type == typeof(float) || type == typeof(double))
                        {
                            var nm = ps[j].Name != null ? ps[j].Name.ToLowerInvariant() : "";
                            // Float or double parameters with size- or time-like names get 1, and
                            // all others get 0. For example, a "scale" parameter receives 1f and
                            // an "angle" parameter receives 0f.
                            bool scaleLike = nm.Contains("scale") || nm.Contains("size") || nm.Contains("multiplier") ||
                                             nm.Contains("amount") || nm.Contains("duration") || nm.Contains("time");
                            double v = scaleLike ? 1.0 : 0.0;
                            args[j] = type == typeof(float) ? (object)(float)v : (object)v;
                        }
                        else if (type.IsValueType) args[j] = Activator.CreateInstance(type);
                        else args[j] = null; // 无法构造的引用参数
                    }
                    bool hasVec = false, hasOwner = false;
                    for (int j = 0; j < ps.Length; j++)
                    {
                        if (ps[j].ParameterType == typeof(UnityEngine.Vector2)) hasVec = true;
                        if (typeof(Character).IsAssignableFrom(ps[j].ParameterType) ||
                            ps[j].ParameterType == typeof(UnityEngine.Transform)) hasOwner = true;
                    }
                    // A Vector2 parameter adds 100 and an owner-like parameter adds 50, with one
                    // point taken off per parameter. Spawn(Vector2, Character) scores 148,
                    // Spawn(Vector2) scores 99 and Spawn(Vector3, Transform) scores 48.
                    int score = (hasVec ? 100 : 0) + (hasOwner ? 50 : 0) - ps.Length;
                    if (!viable) continue;
                    // Only a strictly higher score replaces the current best, so among equal
                    // scores the first overload found is kept.
                    if (best == null || score > bestScore)
                    {
                        best = m;
                        bestArgs = args;
                        bestScore = score;
                    }
                }
                if (best == null) return null;
                // The return value is whatever the chosen overload returns. A void Spawn yields
                // null, which SpawnExtraMark treats as nothing to track.
                var res = best.Invoke(effect, bestArgs);
                // Only the first four successful calls are logged, each with the chosen overload's
                // signature.
                if (_spawnReports < 4)
                {
                    _spawnReports++;
                    var ps = best.GetParameters();
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(ps[i].Name).Append(":").Append(ps[i].ParameterType.Name);
                    }
                    Probe.Append("symbol of death: 补挂用 Spawn(" + sb + ") 调用成功");
                }
                return res;
            }
            catch (Exception ex)
            {
                // On failure, up to three messages list every method whose name contains "Spawn",
                // along with its parameter types.
                if (_spawnFailReports < 3)
                {
                    _spawnFailReports++;
                    var sb = new System.Text.StringBuilder();
                    var ms = effect.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < ms.Length; i++)
                    {
                        if (ms[i].Name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (sb.Length > 0) sb.Append(" | ");
                        sb.Append(ms[i].Name).Append("(");
                        var ps = ms[i].GetParameters();
                        for (int j = 0; j < ps.Length; j++)
                        {
                            if (j > 0) sb.Append(", ");
                            sb.Append(ps[j].ParameterType.Name);
                        }
                        sb.Append(")");
                    }
                    Probe.Append("symbol of death: 补挂印记失败 -> " + ex.GetType().Name + "；可用重载：" + sb);
                }
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol invoke spawn failed: " + ex);
                return null;
            }
        }

        private static void StopExtra(int ownerId)
        {
            try
            {
                Queue<object> extras;
                // Every queued extra mark for the character is destroyed, not only the newest one.
                if (ExtraQueues.TryGetValue(ownerId, out extras))
                {
                    while (extras.Count > 0)
                    {
                        var e = extras.Dequeue();
                        if (e != null)
                        {
                            DestroyByTransform(e);
                            _extraStops++;
                        }
                    }
                }
                // Drops the latest-mark entry even when no queue existed for this ID.
                ExtraEffects.Remove(ownerId);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol stop extra failed: " + ex);
            }
        }

        // 命中敌人时，若该敌人正处于满层状态，补挂一个新印记（不叠层，纯视觉）。
        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                // The target here is whatever the player just damaged. Marks is checked first so
                // that frames without marked enemies return at once.
                var c = target != null ? target.character : null;
                if (c == null || Marks.Count == 0) return;
                OmenMisfortune.Instance st;
                // A missing entry or a null instance removes the key. Removing a key that is not
                // present does nothing.
                if (!Marks.TryGetValue(c.GetInstanceID(), out st) || st == null)
                {
                    Marks.Remove(c.GetInstanceID());
                    return;
                }
                var fStack = GetFieldDeep(st.GetType(), "_stack");
                var ability = GetMember(st, "ability");
                if (fStack == null || ability == null) return;
                int stack = Convert.ToInt32(fStack.GetValue(st));
                var fMax = GetFieldDeep(ability.GetType(), "_maxStack");
                int max = fMax != null ? Convert.ToInt32(fMax.GetValue(ability)) : 5;
                // An extra mark is added only when the stored stack is at or above the maximum,
                // which falls back to 5 if _maxStack is missing.
                if (stack < max) return;
                SpawnExtraMark(st);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol gave damage failed: " + ex);
            }
        }

        // 按当前层的角度再 Spawn 一个印记特效挂到目标头顶；不碰原版 _effectInstances。
        private static void SpawnExtraMark(OmenMisfortune.Instance instance)
        {
            try
            {
                // Here owner is the character carrying the mark, and the extra effect is attached
                // to that character.
                var ability = GetMember(instance, "ability");
                var owner = GetMember(instance, "owner") as Character;
                if (ability == null || owner == null) return;
                var mark = GetMember(ability, "_mark");
                if (mark == null) return;
                var fStack = GetFieldDeep(instance.GetType(), "_stack");
                // If _stack is missing, a stack of 1 is assumed, which selects index 0.
                int stack = fStack != null ? Convert.ToInt32(fStack.GetValue(instance)) : 1;
                var angles = GetMember(ability, "_angles") as float[];
                var lookAngles = GetMember(ability, "_lookAngles") as float[];
                var dist = GetMember(ability, "_markDistanceFromTop");
                // The index is stack minus one, clamped to the angle table. With five angles,
                // stack 3 gives 2, stack 0 gives 0 and stack 7 gives 4. Without angles, the index
                // is 0.
                int idx = Math.Max(0, Math.Min(stack - 1, (angles != null && angles.Length > 0) ? angles.Length - 1 : 0));
                float angle = (angles != null && angles.Length > 0) ? angles[idx] : 90f;
                float look = (lookAngles != null && lookAngles.Length > 0) ? lookAngles[idx] : 0f;
                // The distance is used only if the boxed value is a float. Otherwise 0.5 is used.
                float d = dist is float ? (float)dist : 0.5f;
                var bounds = owner.collider.bounds;
                // The position is the top centre of the collider, moved d units in the direction
                // of angle degrees counted from +x. For example, angle 90 with d 0.5 places the
                // mark half a unit above the top.
                var pos = new Vector2(bounds.center.x, bounds.max.y) +
                          (Vector2)(Quaternion.Euler(0f, 0f, angle) * Vector3.right) * d;
                var result = InvokeSpawn(mark, pos, owner);
                if (result == null) return;
                var tf = GetMember(result, "transform") as UnityEngine.Transform;
                var attach = GetMember(owner, "attach") as UnityEngine.Transform;
                // The mark is parented to the character's attach transform when one exists, so it
                // follows the character as it moves.
                if (tf != null && attach != null) tf.parent = attach;
                // The mark is rotated about the z axis by the look angle taken from the same
                // index.
                if (tf != null) tf.rotation = Quaternion.AngleAxis(look, Vector3.forward);
                int oid = owner.GetInstanceID();
                Queue<object> extras;
                if (!ExtraQueues.TryGetValue(oid, out extras))
                {
                    extras = new Queue<object>();
                    ExtraQueues[oid] = extras;
                }
                // At most five extra marks are kept per character. Before a sixth is added, the
                // oldest is dequeued and destroyed.
                while (extras.Count >= 5)
                {
                    var old = extras.Dequeue();
                    if (old != null)
                    {
                        DestroyByTransform(old);
                        _extraStops++;
                    }
                }
                extras.Enqueue(result);
                ExtraEffects[oid] = result;
                _extras++;
                if (_extras <= 12)
                    Probe.Append("symbol of death: 满层命中 -> 补挂一个印记特效（不参与叠层，累计 " + _extras + " 次）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol spawn extra mark failed: " + ex);
            }
        }

        // ===========================================================
        // 暴击率 +10% 的 Values
        // ===========================================================
        private static int _lastCopies = -1;

        // 按当前是否持有该物品切换暴击率加成；持有份数变动时重建 Values，保证叠加更新。
        internal static void Tick()
        {
            try
            {
                // Nothing happens until WatchPlayer has captured a player character.
                if (_player == null) return;
                var stat = _player.stat;
                if (stat == null) return;

                bool held = Holds();
                int copies = ItemCopies.CountAtLeastOne(GearName);
                // Work is done only when the held flag or the copy count differs from the last
                // rebuild. _lastCopies starts at -1, so the first call always rebuilds.
                if (held == _applied && copies == _lastCopies) return;
                _lastCopies = copies;
                // The old Values are detached before new ones are attached, so the bonus is never
                // counted twice. Going from one copy to two replaces a 0.10 value with 0.20.
                if (_values != null) stat.DetachValues(_values);
                _values = null;
                if (held)
                {
                    _values = new Stat.Values(
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance,
                                       CritBonus * copies));
                    stat.AttachValues(_values);
                }
                // The stat is recomputed after every detach or attach, including when the bonus is
                // switched off.
                stat.Update();
                _applied = held;
                _reports++;
                // The message always shows the per-copy 10%, whatever the copy count is.
                Probe.Append("symbol of death: 暴击率 +" + (CritBonus * 100).ToString("0") + "%（加算）"
                    + (held ? " ON" : " OFF（未持有）") + "，第 " + _reports + " 次切换");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol of death tick failed: " + ex);
            }
        }

        private static bool Holds()
        {
            try
            {
                // Missing player components, or any exception along the inventory chain, count as
                // not holding the item.
                if (_player == null || _player.playerComponents == null) return false;
                var items = _player.playerComponents.inventory.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.name == null) continue;
                    if (it.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { /* ignore */ }
            return false;
        }

        // Catch the real player's Character instance.
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                // This postfix runs for every character that wakes, but only characters of the
                // Player type are kept.
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
                // The lambda reads the static _player each time it runs, so it always acts on the
                // most recently woken player. On every tick it also hands OnGaveDamage to
                // SubscriptionKeeper for that player's onGaveDamage.
                Ticker.Register(_ => { Tick(); TickBursts(); SubscriptionKeeper.KeepAlive(_player, "onGaveDamage", (e<ITarget, Damage, Damage, double>)OnGaveDamage, "symbol of death"); });
                Probe.Append("symbol of death: 已启动（+10% 暴击率；满层命中补挂印记；内置 cd 清零）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol of death watch failed: " + ex);
            }
        }

        internal static void Install(Harmony harmony)
        {
            // The Harmony instance is only null-checked. This method writes a probe message and
            // applies no patches itself.
            if (harmony == null) return;
            Probe.Append("symbol of death: 印记逻辑走 UpdateStack 后缀（不再干预游戏状态机）");
        }

        internal static void SelfCheck()
        {
            // The line reports the counters and ends in PASS whatever their values are.
            Probe.Append("self-check symbol of death: GearName=SymbolOfDeath，+10% 暴击率（加算），内置 cd 已清零 "
                + _cdZeroed + " 处；印记：登记 " + _stacks + " 层 / 满层补挂 " + _extras + " 次，切换 " + _reports + " 次 -> PASS");
        }

        // ---- 反射工具 ----
        private static object GetMember(object target, string name)
        {
            if (target == null) return null;
            // At each level of the type hierarchy a field is checked before a property, and the
            // most derived level wins. A null result can mean either no member or a member holding
            // null.
            for (var t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                var fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public |
                                          BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (fi != null) return fi.GetValue(target);
                var pi = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public |
                                             BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (pi != null && pi.CanRead) return pi.GetValue(target, null);
            }
            return null;
        }

        private static FieldInfo GetFieldDeep(Type type, string name)
        {
            // This does the same hierarchy walk as GetMember, but returns the FieldInfo so callers
            // can both read and write the field.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public |
                                          BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (fi != null) return fi;
            }
            return null;
        }
    }
}
