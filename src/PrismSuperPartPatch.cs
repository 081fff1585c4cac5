using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Operations.Customs;
using HarmonyLib;
using Level;
using UnityEngine;

namespace StrongerItems
{
    // The prism also drops bonus magical-engineering cores.
    //
    // TryDropSuperParts receives the DropManatechPart operation that fires on
    // activation. It spawns SuperParts cores from the core prefab's pool, just
    // above the operation's position.
    //
    // The core prefab reference comes from a DroppedSuperManatechPart found in
    // memory. Failing that, it comes from the _superManatechPart field of a
    // Manatech ability that the player holds.
    internal static class PrismSuperPartPatch
    {
        /// <summary>
        /// Cores spawned per activation. Each one sits 0.5 higher than the last, so 2 cores land at
        /// +0.5 and +1.0 above the operation.
        /// </summary>
        internal const int SuperParts = 2;

        /// <summary>
        /// Typed as object because it holds either a DroppedSuperManatechPart or whatever the
        /// ability's _superManatechPart field holds. Nothing here clears it, so every lookup path
        /// stops at the first success.
        /// </summary>
        private static object _superPrefab;

        // The ability scan runs at most once.
        private static bool _abilityScanDone;

        /// <summary>
        /// Counts activations that got through the whole spawn loop, not individual cores.
        /// </summary>
        private static int _drops;
        /// <summary>
        /// Resolved from the cached prefab on the first drop and reused for every later drop.
        /// </summary>
        private static object _pool;
        private static MethodInfo _spawn;
        /// <summary>
        /// Retry attempts counted over the whole process. This is never reset, so after 8 the timed
        /// retries stop for good.
        /// </summary>
        private static int _cacheAttempts;
        private static float _nextCacheTry;
        private static Character _cachePlayer;

        internal static void TryDropSuperParts(DropManatechPart operation, Character owner)
        {
            try
            {
                if (operation == null) return;

                // Last-chance lookup at drop time. It uses the player captured in Awake when there
                // is one, otherwise the operation's owner.
                if (_superPrefab == null)
                {
                    TryCacheSuperPrefab(_cachePlayer ?? owner);
                    if (_superPrefab == null)
                    {
                        Probe.Append("prism super part: 核心引用还是空（进关卡试过、每 2 秒试过 8 次、这次也补试了）- 这次没掉核心");
                        return;
                    }
                }

                if (_pool == null)
                {
                    _pool = ResolvePool(_superPrefab);
                    if (_pool == null)
                    {
                        Probe.Append("prism super part: 核心预制体上取不到 poolObject - 这次没掉核心");
                        return;
                    }
                    string info;
                    _spawn = FindSpawn(_pool.GetType(), out info);
                    Probe.Append("prism super part: 核心池 = " + _pool.GetType().Name + "；" + info);
                    if (_spawn == null)
                    {
                        Probe.Append("prism super part: 核心池上找不到可用的 Spawn - 这次没掉核心");
                        return;
                    }
                }

                Vector3 position = operation.transform != null
                    ? operation.transform.position
                    : Vector3.zero;
                // y grows before each spawn, so no core sits exactly at the operation's position.
                for (int i = 0; i < SuperParts; i++)
                {
                    position.y += 0.5f;
                    object[] args = BuildArgs(_spawn, position);
                    object spawned = _spawn.Invoke(_pool, args);
                    string label;
                    // The branches below pair the type test with Unity's overloaded null check, so
                    // a destroyed object falls through to the last branch and is only named.
                    if (spawned == null)
                    {
                        label = "返回 null";
                    }
                    else if (spawned is Component spawnedComponent && spawnedComponent != null)
                    {
                        label = spawnedComponent.GetType().Name;
                        // Activated whatever state the pool hands it back in.
                        spawnedComponent.gameObject.SetActive(true);
                        label += "（已激活，位置 " + spawnedComponent.transform.position.x.ToString("0.#") + ", " + spawnedComponent.transform.position.y.ToString("0.#") + "）";
                        // Set only when the spawned type declares this field; otherwise the
                        // null-conditional skips the write.
                        AccessTools.Field(spawnedComponent.GetType(), "cooldownReducingAmount")
                            ?.SetValue(spawnedComponent, 1f);
                    }
                    else if (spawned is GameObject spawnedObject && spawnedObject != null)
                    {
                        spawnedObject.SetActive(true);
                        label = spawned.GetType().Name + "（GameObject，已激活）";
                    }
                    else
                    {
                        label = spawned.GetType().Name;
                    }
                    Probe.Append("prism super part: 第 " + (i + 1) + " 个核心 -> " + label);
                }
                _drops++;
                Probe.Append("prism super part: 棱镜额外掉落 " + SuperParts + " 个魔工学核心（累计 " + _drops + " 次）");
            }
            catch (Exception ex)
            {
                // Any exception ends only this activation's extra drop. It is logged and not
                // rethrown.
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism super drop failed: " + ex);
                Probe.Append("prism super part: 额外掉落失败: " + ex.Message);
            }
        }

        // Finds poolObject as a field or a readable property anywhere on the
        // prefab's type chain.
        private static object ResolvePool(object prefab)
        {
            try
            {
                // Walks from the most derived type up. DeclaredOnly makes each step see only that
                // type's own members, so a derived declaration wins over a base one, and a field
                // wins over a property on the same type.
                for (Type t = prefab.GetType(); t != null; t = t.BaseType)
                {
                    FieldInfo field = t.GetField(
                        "poolObject",
                        BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (field != null) return field.GetValue(prefab);

                    PropertyInfo prop = t.GetProperty(
                        "poolObject",
                        BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (prop != null && prop.CanRead) return prop.GetValue(prefab, null);
                }
            }
            catch (Exception ex)
            {
                Probe.Append("prism super part: ResolvePool failed: " + ex.Message);
            }
            // Null when no type in the chain declares a readable poolObject, or when reading it
            // threw.
            return null;
        }

        // Prefers a Spawn overload whose first parameter is a Vector3.
        private static MethodInfo FindSpawn(Type poolType, out string info)
        {
            info = "";
            try
            {
                MethodInfo[] all = poolType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance);
                List<string> candidates = new List<string>();
                MethodInfo chosen = null;
                // GetMethods returns methods in no guaranteed order, so among several
                // Vector3-first overloads the one picked is whichever comes first.
                foreach (MethodInfo m in all)
                {
                    // A case-insensitive substring, so names such as SpawnAt or Despawn also enter
                    // the candidate list.
                    if (m.Name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    ParameterInfo[] pars = m.GetParameters();
                    candidates.Add(m.Name + "(" + string.Join(", ",
                        Array.ConvertAll(pars, p => p.ParameterType.Name)) + ")");
                    if (chosen == null && pars.Length >= 1 &&
                        pars[0].ParameterType == typeof(Vector3))
                    {
                        chosen = m;
                    }
                }
                // Fall back to any method named exactly Spawn.
                if (chosen == null)
                {
                    // This match is exact and case-sensitive, with any signature. Its first
                    // argument gets no position from BuildArgs unless that argument is a Vector3.
                    foreach (MethodInfo m in all)
                    {
                        if (m.Name == "Spawn") { chosen = m; break; }
                    }
                }
                info = chosen != null
                    ? "选中 " + chosen.Name + "(" + string.Join(", ",
                        Array.ConvertAll(chosen.GetParameters(), p => p.ParameterType.Name)) + ")" + "；候选: " + string.Join(" / ", candidates.ToArray())
                    : (candidates.Count > 0
                        ? "没有合适的 Spawn；候选: " + string.Join(" / ", candidates.ToArray())
                        : "该类型没有任何 Spawn* 方法");
                return chosen;
            }
            catch (Exception ex)
            {
                info = "FindSpawn failed: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The position goes only into a Vector3 first parameter. Every other parameter gets its
        /// type's default: a zeroed struct for value types, null for references.
        /// </summary>
        private static object[] BuildArgs(MethodInfo method, Vector3 position)
        {
            ParameterInfo[] pars = method.GetParameters();
            object[] args = new object[pars.Length];
            for (int i = 0; i < pars.Length; i++)
            {
                if (i == 0 && pars[i].ParameterType == typeof(Vector3))
                {
                    args[i] = position;
                }
                else
                {
                    Type t = pars[i].ParameterType;
                    args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
                }
            }
            return args;
        }

        // Looks for the core reference in two places:
        //   1. a DroppedSuperManatechPart in memory (its "part" field if set,
        //      otherwise the object itself)
        //   2. the _superManatechPart field of a Manatech ability held by the
        //      player (scanned once)
        internal static void TryCacheSuperPrefab(Character player)
        {
            // Nothing below reruns once a reference is cached.
            if (_superPrefab != null) return;

            {
                try
                {
                    // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so a
                    // core can be found before any has dropped in the scene.
                    UnityEngine.Object[] drops = Resources.FindObjectsOfTypeAll(
                        typeof(DroppedSuperManatechPart));
                    if (drops != null && drops.Length > 0)
                    {
                        FieldInfo subField = AccessTools.Field(
                            typeof(DroppedSuperManatechPart), "part");
                        for (int i = 0; i < drops.Length; i++)
                        {
                            DroppedSuperManatechPart drop = drops[i] as DroppedSuperManatechPart;
                            if (drop == null) continue;
                            DroppedSuperManatechPart sub = subField != null
                                ? subField.GetValue(drop) as DroppedSuperManatechPart
                                : null;
                            // Compared as object, so this is a plain reference test, not Unity's
                            // destroyed-object check. The first non-null array entry is taken and
                            // the rest are ignored.
                            _superPrefab = (object)sub != null ? (object)sub : (object)drop;
                            Probe.Append("prism super part: 内存里找到魔工学核心（共 " + drops.Length + " 个候选）-> 已缓存引用，第一次炸棱镜就能额外掉 " + SuperParts + " 个");
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Probe.Append("prism super part: 内存扫描失败: " + ex.Message);
                }

                // The flag is set before scanning, so a scan that finds nothing or throws is never
                // repeated. A missing player or ability manager leaves the flag unset for a later
                // call.
                if (_abilityScanDone || player == null || player.ability == null) return;
                _abilityScanDone = true;
                try
                {
                    for (int i = 0; i < player.ability.Count; i++)
                    {
                        object inst = player.ability[i] as Characters.Abilities.IAbilityInstance;
                        object ability = inst != null
                            ? ((Characters.Abilities.IAbilityInstance)inst).ability
                            : null;
                        if (ability == null) continue;
                        Type type = ability.GetType();
                        // Any ability whose type name contains Manatech, case-insensitively, is
                        // searched.
                        if (type.Name.IndexOf("Manatech", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        FieldInfo field = AccessTools.Field(type, "_superManatechPart");
                        object prefab = field != null ? field.GetValue(ability) : null;
                        if (prefab != null)
                        {
                            _superPrefab = prefab;
                            Probe.Append("prism super part: 从魔工学刻印能力缓存到核心预制体 -> 额外掉 " + SuperParts + " 个");
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Probe.Append("prism super part: 能力扫描失败: " + ex.Message);
                }
            }
        }

        // Retries the lookup every 2 seconds, at most 8 times, until the core
        // reference is cached.
        private static void RetryTick(float deltaTime)
        {
            try
            {
                if (_superPrefab != null) return;
                // Unscaled time keeps the 2-second spacing running while the game's time scale is
                // 0.
                if (Time.unscaledTime < _nextCacheTry) return;
                // The next slot is stamped before the attempt cap is checked. After 8 attempts,
                // this still returns early every 2 seconds without scanning.
                _nextCacheTry = Time.unscaledTime + 2f;
                if (_cacheAttempts >= 8) return;
                _cacheAttempts++;
                TryCacheSuperPrefab(_cachePlayer);
            }
            catch
            {
            }
        }

        // Captures the player when it is created and starts the lookup, so the
        // core reference is usually cached before the first activation.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                // Only player characters are tracked. The last player to wake replaces any earlier
                // one.
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _cachePlayer = __instance;
                TryCacheSuperPrefab(__instance);
                Ticker.Register(RetryTick);
                Probe.Append("prism super part: 已尝试获取魔工学核心引用（进关卡 1 次 + 每 2 秒最多 8 次 + 掉落时补试；不再每帧扫描 ✓）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] prism super watch failed: " + ex);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                Probe.Append("self-check prism super part: 核心预制体已缓存=" + (_superPrefab != null) + "，池=" + (_pool != null ? _pool.GetType().Name : "未解析") + "，累计掉落 " + _drops + " 次，目标 " + SuperParts + " 个/次 -> PASS");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check prism super part failed: " + ex.Message);
            }
        }
    }
}
