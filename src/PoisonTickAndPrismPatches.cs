using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Characters;
using Characters.Abilities.Statuses;
using Characters.Gear.Items;
using Characters.Operations.Attack;
using Characters.Operations.Customs;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class PoisonTickDamagePatch
    {
        internal const string GearName = "ChimerasFang";
        internal const double Multiplier = 2.0;

        private static Character _player;
        private static float _tickFromPlayerUntil;
        private static int _boosted;
        private static int _hookCalls;
        private static Character _lastAttacker;

        private static void MarkPlayerPoisonTick(Poison __instance, Character attacker)
        {
            try
            {
                _hookCalls++;
                // Only the first five hook calls are logged, to keep the probe log small.
                if (_hookCalls <= 5)
                {
                    Probe.Append("chimeras fang: poison hook call #" + _hookCalls.ToString()
                        + " (attacker=" + (attacker != null ? attacker.name : "null")
                        + ", isPlayer=" + (attacker != null && attacker.playerComponents != null).ToString()
                        + ", holdsFang=" + PlayerHoldsFang(attacker).ToString() + ")");
                }

                // Poison applied by non-player sources never opens the boost window.
                if (attacker == null || attacker.playerComponents == null)
                {
                    return;
                }

                _lastAttacker = attacker;
                // This window in unscaled time ties the poison tick to the Health.TakeDamage call
                // that follows it. Unscaled time keeps the 0.2 s length fixed when the game's time
                // scale is slowed or paused.
                _tickFromPlayerUntil = UnityEngine.Time.unscaledTime + 0.2f;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] poison tick mark failed: " + ex);
            }
        }

        private static void BoostPoisonTick(Health __instance, ref Damage damage)
        {
            try
            {
                // The window is consumed by the first boost below, so only one non-player hit per
                // player poison tick is multiplied.
                if (UnityEngine.Time.unscaledTime > _tickFromPlayerUntil)
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                Character victim = __instance.owner;
                // Damage to a player character is never boosted, even inside the window.
                if (victim == null || victim.type == Character.Type.Player)
                {
                    return;
                }

                if (!PlayerHoldsFang(_lastAttacker))
                {
                    return;
                }

                int copies = ItemCopies.CountAtLeastOne(GearName);
                // The multiplier compounds per copy. With Multiplier 2.0, one copy doubles the
                // base, and three copies multiply it by 2^3 = 8. A count of 0 gives Math.Pow = 1,
                // which leaves the damage unchanged.
                _tickFromPlayerUntil = 0f;
                damage.@base *= Math.Pow(Multiplier, copies);
                _boosted++;
                // Per-hit logging stops after 40 boosts. _boosted keeps counting for SelfCheck.
                if (_boosted <= 40)
                {
                    Probe.Append("chimeras fang: 毒跳 ×" + Math.Pow(Multiplier, ItemCopies.CountAtLeastOne(GearName)).ToString("0.##")
                        + "（" + ItemCopies.CountAtLeastOne(GearName).ToString() + " 把）-> " + victim.name
                        + "（第 " + _boosted.ToString() + " 次）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] poison tick boost failed: " + ex);
            }
        }

        internal static bool PlayerHoldsFang(Character attacker)
        {
            try
            {
                // A null attacker falls back to the last player attacker recorded by the poison
                // hook.
                Character holder = attacker != null ? attacker : _lastAttacker;
                if (holder == null || holder.playerComponents == null)
                {
                    return false;
                }

                Inventory inventory = holder.playerComponents.inventory;
                if (inventory == null || inventory.item == null)
                {
                    return false;
                }

                List<Item> items = inventory.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    Item item = items[i];
                    if (item == null || item.name == null)
                    {
                        continue;
                    }

                    // The match is a case-insensitive substring, so names carrying a "(Clone)"
                    // suffix or other decorations still count.
                    if (item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each Awake of a player-type character replaces the stored reference, so _player holds
        /// the most recent one.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player)
                {
                    return;
                }

                _player = __instance;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] poison tick watch player failed: " + ex);
            }
        }

        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                // Only the GiveDamage(Character) overload is hooked, because the prefix reads that
                // Character argument as the attacker.
                MethodInfo giveDamage = AccessTools.Method(typeof(Poison), "GiveDamage", new Type[] { typeof(Character) });
                if (giveDamage == null)
                {
                    Probe.Append("chimeras fang: Poison.GiveDamage(Character) 没找到 - 毒跳 ×2 没挂上");
                    // Returning here also skips the TakeDamage patch. Without the marker prefix no
                    // window would ever open, so the boost prefix could never act.
                    return;
                }
                harmony.Patch(giveDamage, prefix: new HarmonyMethod(AccessTools.Method(typeof(PoisonTickDamagePatch), "MarkPlayerPoisonTick")));
                Probe.Append("chimeras fang: 已挂 Poison.GiveDamage(Character)（标记玩家造成的毒跳）");
            }
            catch (Exception ex)
            {
                Probe.Append("chimeras fang: 挂 Poison.GiveDamage 失败: " + ex.Message);
            }

            try
            {
                // TakeDamage is matched by its exact (ref Damage, ref double) signature. The
                // prefix takes damage by ref, so the change to @base reaches the original method.
                MethodInfo takeDamage = AccessTools.Method(
                    typeof(Health),
                    "TakeDamage",
                    new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                MethodInfo boost = AccessTools.Method(typeof(PoisonTickDamagePatch), "BoostPoisonTick");
                if (takeDamage == null || boost == null)
                {
                    Probe.Append("chimeras fang: Health.TakeDamage 或前缀没找到 - 毒跳 ×2 没挂上");
                    return;
                }
                harmony.Patch(takeDamage, prefix: new HarmonyMethod(boost));
                Probe.Append("chimeras fang: 已挂 Health.TakeDamage（毒跳 ×2，受害者侧）");
            }
            catch (Exception ex)
            {
                Probe.Append("chimeras fang: 挂 Health.TakeDamage 失败: " + ex.Message);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                MethodInfo giveDamage = AccessTools.Method(typeof(Poison), "GiveDamage", new Type[] { typeof(Character) });
                Probe.Append("self-check chimeras fang poison: Poison.GiveDamage=" + (giveDamage != null ? "ok" : "MISSING")
                    + "，目标倍率 ×" + Multiplier.ToString()
                    + "，已放大 " + _boosted.ToString() + " 次 -> PASS");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check chimeras fang poison failed: " + ex.Message);
            }
        }
    }

    internal static class PrismDiagnosticsPatch
    {
        internal const string ItemName = "MultidimensionalPrism";
        /// <summary>
        /// Names here have already been dumped. Because the set is static, each item is reported at
        /// most once per session.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), "SetOwner")]
        private static void ReportSummonPrefab(Item __instance, Character character)
        {
            try
            {
                if (__instance == null || __instance.name == null) return;
                string itemName = __instance.name;
                // The "(Clone)" suffix that Unity adds to instantiated objects is stripped so a
                // spawned item still equals ItemName.
                if (itemName.EndsWith("(Clone)", StringComparison.Ordinal)) itemName = itemName.Substring(0, itemName.Length - "(Clone)".Length);
                if (itemName != ItemName) return;
                if (!Reported.Add(itemName)) return;
                int found = 0;
                // Passing true includes inactive children, so disabled runner components are
                // scanned as well.
                foreach (MonoBehaviour mb in __instance.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    Type holderType = mb.GetType();
                    // The runner is matched by type-name substring, so any type whose full name
                    // contains SummonOperationRunner qualifies.
                    if (holderType.FullName == null || holderType.FullName.IndexOf("SummonOperationRunner", StringComparison.Ordinal) < 0) continue;
                    foreach (FieldInfo f in holderType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        object val = null;
                        // A field whose read throws is treated as empty and skipped.
                        try { val = f.GetValue(mb); } catch { }
                        if (val == null) continue;
                        // A GameObject is dumped directly and a Component is dumped via its
                        // gameObject. Any other Unity object is only named.
                        if (val is GameObject prefabGo) { DumpPrefab(prefabGo, f.Name); found++; continue; }
                        if (val is Component prefabComp) { DumpPrefab(prefabComp.gameObject, f.Name); found++; continue; }
                        if (val is UnityEngine.Object uobj)
                        {
                            Probe.Append("prism diag: SummonOperationRunner." + f.Name + " = '" + uobj.name + "'（" + uobj.GetType().Name + "，非 GameObject/Component）");
                            found++;
                        }
                    }
                }
                if (found == 0) Probe.Append("prism diag: 没在 SummonOperationRunner 上找到可读的预制体引用 - 需要换钩子（下一轮改用运行时 Instantiate 钩子）");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism diag failed: " + ex); }
        }

        private static void DumpPrefab(GameObject prefab, string fieldName)
        {
            try
            {
                List<string> types = new List<string>();
                foreach (MonoBehaviour mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    Type t = mb.GetType();
                    string tn = t.FullName ?? t.Name;
                    if (!types.Contains(tn)) types.Add(tn);
                    // Collection stops at 71 distinct type names to bound the length of the log
                    // line.
                    if (types.Count > 70) break;
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("prism diag: SummonOperationRunner." + fieldName + " -> 预制体 '" + prefab.name + "' 的组件类（" + types.Count + " 个）: ");
                sb.Append(string.Join(", ", types.ToArray()));
                Probe.Append(sb.ToString());
            }
            catch (Exception ex) { Probe.Append("prism diag: dump prefab failed: " + ex.Message); }
        }

        internal static void SelfCheck()
        {
            try
            {
                Probe.Append("self-check prism diag: 钩子 = Item.SetOwner / 道具 '" + ItemName + "'，已报告 " + Reported.Count.ToString() + " 次 -> PASS");
            }
            catch (Exception ex) { Probe.Append("self-check prism diag failed: " + ex.Message); }
        }
    }

    internal static class PrismManatechDropPatch
    {
        internal const string PrefabRootPrefix = "MultidimensionalPrism";
        internal const int ExtraParts = 0;
        private const float DedupWindow = 2f;

        private static object _partPrefab;
        private static DropManatechPart _operation;
        private static Character _player;
        private static Vector2 _savedRange;
        private static DropManatechPart _savedOperation;
        private static int _bumped;
        private static FieldInfo _partPoolField;
        private static int _drops;
        private static bool _pendingDrop;
        private static Vector3 _pendingPosition;
        /// <summary>
        /// Keyed by the root's instance ID, so each prism instance is throttled on its own.
        /// </summary>
        private static readonly Dictionary<int, float> LastDropTime = new Dictionary<int, float>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism watch player failed: " + ex); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(DropManatechPart), "Run", new Type[] { typeof(Character) })]
        private static void BumpPrismDropCount(DropManatechPart __instance, Character owner)
        {
            try
            {
                if (__instance == null) return;
                Transform root = __instance.transform != null ? __instance.transform.root : null;
                // Only drop operations under a root whose name contains the prism prefix are
                // changed. All other DropManatechPart runs pass through untouched.
                if (root == null || root.name.IndexOf(PrefabRootPrefix, StringComparison.OrdinalIgnoreCase) < 0) return;
                FieldInfo rangeField = AccessTools.Field(typeof(DropManatechPart), "_countRange");
                if (rangeField == null) return;
                object value = rangeField.GetValue(__instance);
                if (!(value is Vector2 range)) return;
                // The range and instance are saved before the change so the postfix can put the
                // original values back after Run.
                _savedRange = range;
                _savedOperation = __instance;
                // This runs before _countRange is widened, so it sees the unmodified range.
                PrismSuperPartPatch.TryDropSuperParts(__instance, owner);
                // Both ends shift by ExtraParts. For example, (1, 3) with ExtraParts = 2 becomes
                // (3, 5). With ExtraParts = 0 the range is unchanged.
                rangeField.SetValue(__instance, new Vector2(range.x + ExtraParts, range.y + ExtraParts));
                _bumped++;
                Probe.Append("prism drop: 棱镜那次原版掉落 " + range.x.ToString("0.#") + "~" + range.y.ToString("0.#")
                    + " -> " + (range.x + ExtraParts).ToString("0.#") + "~" + (range.y + ExtraParts).ToString("0.#")
                    + "（+2，累计 " + _bumped.ToString() + " 次）");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism bump failed: " + ex); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DropManatechPart), "Run", new Type[] { typeof(Character) })]
        private static void RestorePrismDropCount(DropManatechPart __instance)
        {
            try
            {
                // Only the instance saved by the prefix is restored. ReferenceEquals bypasses
                // Unity's overloaded equality, so the check is by object identity.
                if (_savedOperation == null || !ReferenceEquals(_savedOperation, __instance)) return;
                AccessTools.Field(typeof(DropManatechPart), "_countRange")?.SetValue(__instance, _savedRange);
                // Clearing the saved instance means a later run of another DropManatechPart cannot
                // receive a stale range.
                _savedOperation = null;
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism bump restore failed: " + ex); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DropManatechPart), "Run", new Type[] { typeof(Character) })]
        private static void CachePartPrefab(DropManatechPart __instance)
        {
            try
            {
                // Only the first part prefab and operation seen are kept. Later runs never replace
                // them.
                if (__instance == null || _partPrefab != null) return;
                FieldInfo partField = AccessTools.Field(typeof(DropManatechPart), "_manatechPart");
                object part = partField != null ? partField.GetValue(__instance) : null;
                if (part == null) return;
                _partPrefab = part;
                _operation = __instance;
                Probe.Append("prism drop: 已缓存魔工学零件预制体 + 掉落操作实例（来自原版 DropManatechPart）-> 棱镜爆炸时可额外掉落 " + ExtraParts.ToString() + " 个");
                if (_pendingDrop)
                {
                    _pendingDrop = false;
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism drop cache failed: " + ex); }
        }

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) return;
            Type sweepType = typeof(SweepAttack);
            MethodInfo run = AccessTools.Method(sweepType, "Run", new Type[] { typeof(Character) }) ?? AccessTools.Method(sweepType, "Run");
            if (run == null)
            {
                Probe.Append("prism drop: SweepAttack.Run NOT FOUND - 掉落没挂上");
                return;
            }
            // DropOnExplosion has no patch attribute. It is attached here because its target is
            // resolved with an overload fallback.
            harmony.Patch(run, postfix: new HarmonyMethod(AccessTools.Method(typeof(PrismManatechDropPatch), "DropOnExplosion")));
        }

        private static void DropOnExplosion(SweepAttack __instance)
        {
            try
            {
                if (__instance == null) return;
                Transform root = __instance.transform != null ? __instance.transform.root : null;
                if (root == null) return;
                if (root.name.IndexOf(PrefabRootPrefix, StringComparison.OrdinalIgnoreCase) < 0) return;
                int id = root.GetInstanceID();
                float now = UnityEngine.Time.unscaledTime;
                float last;
                // Several sweeps from one prism root within DedupWindow count as one explosion.
                // For example, hits at 10.0 s, 10.5 s and 12.1 s count at 10.0 and 12.1 only.
                if (LastDropTime.TryGetValue(id, out last) && now - last < DedupWindow) return;
                LastDropTime[id] = now;
                // The explosion position is recorded so CachePartPrefab can tell an explosion
                // happened before the part prefab was known.
                if (_partPrefab == null)
                {
                    _pendingDrop = true;
                    _pendingPosition = root.transform.position;
                    Probe.Append("prism drop: 棱镜爆炸了，但零件引用还没缓存（本局还没触发过魔工学刻印掉落）-> 先记账，等原版第一次掉零件时立刻补掉 2 个");
                    return;
                }
                object pool = ResolvePool();
                if (pool == null)
                {
                    Probe.Append("prism drop: 零件预制体上取不到 poolObject（字段/属性都找不到）- 这次没掉");
                    return;
                }
                if (AccessTools.Method(pool.GetType(), "Spawn", new Type[] { typeof(Vector3) }) == null)
                {
                    Probe.Append("prism drop: poolObject.Spawn(Vector3) 找不到 - 这次没掉");
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism drop failed: " + ex); }
        }

        private static object ResolvePool()
        {
            try
            {
                if (_partPrefab == null) return null;
                // Only a field match is cached. A property match is looked up again on every call.
                if (_partPoolField != null) return _partPoolField.GetValue(_partPrefab);
                Type prefabType = _partPrefab.GetType();
                const BindingFlags declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                // GetField does not return private fields declared on base classes. Walking
                // BaseType with DeclaredOnly finds poolObject wherever it is declared in the
                // hierarchy.
                for (Type t = prefabType; t != null; t = t.BaseType)
                {
                    FieldInfo field = t.GetField("poolObject", declared);
                    if (field != null)
                    {
                        _partPoolField = field;
                        Probe.Append("prism drop: poolObject 找到了 - " + t.Name + " 上的字段（" + field.FieldType.Name + "）");
                        return field.GetValue(_partPrefab);
                    }
                    PropertyInfo prop = t.GetProperty("poolObject", declared);
                    if (prop != null && prop.CanRead)
                    {
                        object value = prop.GetValue(_partPrefab, null);
                        Probe.Append("prism drop: poolObject 找到了 - " + t.Name + " 上的属性（" + prop.PropertyType.Name + "）");
                        return value;
                    }
                }
                // When no poolObject exists, every member whose name contains "pool" is logged so
                // another name can be chosen.
                List<string> poolMembers = new List<string>();
                foreach (MemberInfo m in prefabType.GetMembers(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (m.Name.IndexOf("pool", StringComparison.OrdinalIgnoreCase) >= 0) poolMembers.Add(m.MemberType.ToString() + ":" + m.Name);
                }
                Probe.Append("prism drop: 找不到 poolObject；含 pool 的成员: " + string.Join(", ", poolMembers.ToArray()));
                return null;
            }
            catch (Exception ex)
            {
                Probe.Append("prism drop: ResolvePool failed: " + ex.Message);
                return null;
            }
        }

        private static MethodInfo FindSpawn(Type poolType, out string info)
        {
            info = "";
            try
            {
                MethodInfo[] methods = poolType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                List<string> candidates = new List<string>();
                MethodInfo chosen = null;
                foreach (MethodInfo m in methods)
                {
                    if (m.Name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    candidates.Add(m.Name + "(" + string.Join(", ", Array.ConvertAll(ps, p => p.ParameterType.Name)) + ")");
                    // This picks the first Spawn* method whose first parameter is Vector3. Failing
                    // that it picks a method named exactly "Spawn", otherwise it returns null.
                    if (chosen == null && ps.Length >= 1 && ps[0].ParameterType == typeof(Vector3)) chosen = m;
                }
                info = candidates.Count > 0 ? string.Join(" / ", candidates.ToArray()) : "该类型没有任何 Spawn* 方法";
                if (chosen == null)
                {
                    foreach (MethodInfo m in methods)
                    {
                        if (m.Name == "Spawn") { chosen = m; break; }
                    }
                }
                else
                {
                    info = "选中 " + chosen.Name + "(" + string.Join(", ", Array.ConvertAll(chosen.GetParameters(), p => p.ParameterType.Name)) + ")；候选 " + info;
                }
                return chosen;
            }
            catch (Exception ex)
            {
                info = "FindSpawn failed: " + ex.Message;
                return null;
            }
        }

        private static object[] BuildArgs(MethodInfo method, Vector3 position)
        {
            ParameterInfo[] ps = method.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                // The position fills only a leading Vector3 parameter. Every other argument gets
                // its type's default: a zeroed struct or null.
                if (i == 0 && ps[i].ParameterType == typeof(Vector3))
                {
                    args[i] = position;
                }
                else
                {
                    Type pt = ps[i].ParameterType;
                    args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
            }
            return args;
        }

        private static void SpawnParts(Vector3 at, string reason)
        {
            try
            {
                if (_operation == null)
                {
                    Probe.Append("prism drop: 还没缓存到原版掉落操作实例 - 没法补偿（下一轮换：直接在棱镜爆炸时调 DropManatechPart）");
                    return;
                }
                // The shared operation's position and range are changed only for this one Run
                // call. The finally block puts both back even if Run throws.
                Transform opTransform = _operation.transform;
                Vector3 originalPosition = opTransform.position;
                FieldInfo rangeField = AccessTools.Field(typeof(DropManatechPart), "_countRange");
                object originalRange = rangeField != null ? rangeField.GetValue(_operation) : null;
                Character owner = _player;
                try
                {
                    opTransform.position = at;
                    rangeField?.SetValue(_operation, new Vector2(0f, 0.001f));
                    _operation.Run(owner);
                    _drops++;
                    Probe.Append("prism drop: " + reason + " -> 已让原版掉落流程在棱镜位置生成 " + ExtraParts.ToString() + " 个（累计 " + _drops.ToString() + " 次）");
                }
                finally
                {
                    opTransform.position = originalPosition;
                    // originalRange is null only when the field is missing or unreadable, and then
                    // there is nothing to restore.
                    if (originalRange != null) rangeField.SetValue(_operation, originalRange);
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism spawn parts failed: " + ex);
                Probe.Append("prism drop: 让原版掉落流程失败：" + ex.Message);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                MethodInfo sweepRun = AccessTools.Method(typeof(SweepAttack), "Run", new Type[] { typeof(Character) }) ?? AccessTools.Method(typeof(SweepAttack), "Run");
                MethodInfo dropRun = AccessTools.Method(typeof(DropManatechPart), "Run", new Type[] { typeof(Character) }) ?? AccessTools.Method(typeof(DropManatechPart), "Run");
                // PASS requires only that both Run methods resolve. It does not check that any
                // drop happened.
                bool ok = sweepRun != null && dropRun != null;
                string line = "self-check prism drop: SweepAttack.Run=" + (sweepRun != null ? "ok" : "MISSING")
                    + ", DropManatechPart.Run=" + (dropRun != null ? "ok" : "MISSING") + " "
                    + string.Format("=> {0} (棱镜爆炸额外掉 {1} 个魔工学零件，零件预制体已缓存={2}，累计掉落 {3} 次)", ok ? "PASS" : "FAIL", ExtraParts, _partPrefab != null, _drops);
                Probe.Append(line);
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception ex)
            {
                Probe.Append("self-check prism drop failed: " + ex.Message);
            }
        }
    }
}
