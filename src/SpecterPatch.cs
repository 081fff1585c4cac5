/*
 * Refreshes the player's skill cooldowns when an enemy carrying the specter status dies. It does
 * this through two Harmony postfixes that Install applies once: one on the status instance's
 * detach, and one on Health.TakeDamage that is filtered by the essence's damage key. Both paths
 * count their kills and then call RefreshSkillCooldowns, which zeroes the remaining time on every
 * skill Action under the player. The damage key is read by reflection from the player's
 * SpectorOwner ability and cached until ResetRun clears it. Separately, a ticker retries once a
 * second until a mod note has been appended to the matching localized description. Every hook
 * catches its own exceptions, so the game's own logic keeps running.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Essences;
using Characters.Cooldowns;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace StrongerItems
{
    /// <summary>用户的要求：<b>被「恶灵」攻击的敌人在 1 秒内死亡</b>时，<b>技能冷却刷新</b>。两种触发方式都覆盖：
    /// <list type="bullet">
    ///   <item>①状态「恶灵」结束时（<c>Specter.Instance.OnDetach</c> 的后缀）宿主已经死亡；</item>
    ///   <item>②被精华自己打死的那一下：挂 <c>Health.TakeDamage</c> 的后缀，目标已死且这一下的伤害 key 等于 <c>SpectorOwner._attackKey</c>。</item>
    /// </list>
    /// 刷新的是玩家的技能冷却（<see cref="CooldownSerializer"/> 的剩余时间清零）。
    /// 另外把一句本模组说明追加到物品文案的末尾（<see cref="AppendNote"/>）。
    ///
    /// fail-open：任何环节找不到 ⇒ 打日志、不抛出、不影响原版。</summary>
    internal static class SpecterPatch
    {
        /// <summary>用于定位文案的说明（zh-CN/zh-TW）。</summary>
        private const string TextHintZh = "被恶灵攻击的敌人在1秒内死亡";
        /// <summary>
        /// Only the sentence itself. AppendNote wraps it in a colored tail that also carries the
        /// marker used to detect an earlier append.
        /// </summary>
        private const string Note = "被恶灵命中的敌人在 1 秒内被击杀时，还会刷新技能冷却";

        /// <summary>
        /// The reflection targets resolved in Install. A null value means that path's patch was
        /// never applied, and SelfCheck reports each one as ok or MISSING.
        /// </summary>
        private static MethodInfo _onDetach;
        private static MethodInfo _takeDamage;
        private static FieldInfo _attackKeyField;
        /// <summary>
        /// Holds a non-empty key once one has been read. An empty read is never stored here, so the
        /// lookup is repeated until a usable key appears.
        /// </summary>
        private static string _cachedKey;
        /// <summary>
        /// Trigger counters. They only feed the probe messages and never gate behaviour.
        /// </summary>
        private static long _refreshes;
        private static long _statusKills;
        private static long _essenceKills;
        /// <summary>
        /// Caps the refresh probe messages at 8. Later triggers still refresh, just without
        /// logging.
        /// </summary>
        private static int _refreshReports;
        private static int _noteTries;
        /// <summary>
        /// The earliest Time.time at which NoteTick may try AppendNote again.
        /// </summary>
        private static float _nextNoteTry;
        /// <summary>
        /// Set once AppendNote reports done. Every later NoteTick then returns immediately.
        /// </summary>
        private static bool _noteDone;
        private static bool _installed;

        internal static void Install(Harmony harmony)
        {
            // Makes Install idempotent. Without this guard a second call would patch both methods
            // again, and each postfix would run twice per call.
            if (_installed)
            {
                return;
            }
            _installed = true;

            // Asks explicitly for the parameterless overload, so only that OnDetach is matched.
            _onDetach = AccessTools.Method(typeof(Specter.Instance), "OnDetach", Type.EmptyTypes);
            // Both parameters are by-ref. The postfix declares only `ref Damage damage`, which
            // Harmony binds by parameter name.
            _takeDamage = AccessTools.Method(typeof(Health), "TakeDamage", new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
            _attackKeyField = AccessTools.Field(typeof(SpectorOwner), "_attackKey");

            // Each patch is applied independently, so a missing target disables only its own kill
            // path.
            if (_onDetach != null)
            {
                harmony.Patch(_onDetach, postfix: new HarmonyMethod(typeof(SpecterPatch), nameof(AfterSpecterDetached)));
            }
            else
            {
                Probe.Append("specter: Specter.Instance.OnDetach NOT FOUND - 状态击杀路径不会生效 ✗");
            }

            if (_takeDamage != null)
            {
                harmony.Patch(_takeDamage, postfix: new HarmonyMethod(typeof(SpecterPatch), nameof(AfterSpecterDamage)));
            }
            else
            {
                Probe.Append("specter: Health.TakeDamage NOT FOUND - 精华击杀路径不会生效 ✗");
            }

            // The tick runs through Ticker, but NoteTick throttles itself to one attempt per
            // second.
            Ticker.Register(NoteTick);
            Probe.Append("specter: 已启动 ✓（两条路径都刷新技能冷却：①状态 `Specter` 在期被击杀 ✓ ②被精华自己打死的当下一击 ✓；"
                + "钩子=Detach:" + (_onDetach != null ? "ok" : "MISSING") + " TakeDamage:" + (_takeDamage != null ? "ok" : "MISSING")
                + " _attackKey:" + (_attackKeyField != null ? "ok" : "MISSING") + "）");
        }

        /// <summary>状态「恶灵」的存续期结束（自然到时、被取消、被打死）。
        /// 若此刻宿主已死 ⇒ 即为「被恶灵攻击中的敌人死亡」 ⇒ 刷新玩家的技能冷却。
        /// 存续期正常结束时宿主活着 ⇒ 不刷新。</summary>
        private static void AfterSpecterDetached(Specter.Instance __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                // The status's owner is the character it sits on, which is the host whose death
                // counts as a kill.
                Character host = __instance.owner;
                if (host == null)
                {
                    return;
                }
                if (host.health == null || !host.health.dead)
                {
                    return;
                }
                _statusKills++;
                RefreshSkillCooldowns(host, "状态在期被击杀");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] specter detach hook failed: " + e);
                }
            }
        }

        /// <summary>把玩家全部技能（<see cref="Action.Type.Skill"/>）的冷却剩余时间清零。</summary>
        private static void RefreshSkillCooldowns(Character killed, string why)
        {
            try
            {
                // The player is always resolved globally. The killed character is only used for
                // the log label.
                Character player = Singleton<Service>.Instance.levelManager.player;
                if (player == null)
                {
                    return;
                }
                int cleared = 0;
                // Passing true includes Actions on inactive child objects as well.
                Action[] actions = player.GetComponentsInChildren<Action>(true);
                if (actions != null)
                {
                    for (int i = 0; i < actions.Length; i++)
                    {
                        Action action = actions[i];
                        if (action == null)
                        {
                            continue;
                        }
                        if (action.type != Action.Type.Skill)
                        {
                            continue;
                        }
                        CooldownSerializer cd = action.cooldown;
                        if (cd == null || cd.time == null)
                        {
                            continue;
                        }
                        // Skills that are already ready are skipped, so `cleared` counts only real
                        // resets. For example, remaining times of 4s, 0s and 2.5s give cleared =
                        // 2.
                        if (cd.time.remainTime <= 0f)
                        {
                            continue;
                        }
                        cd.time.remainTime = 0f;
                        cleared++;
                    }
                }
                // Counted on every trigger, even when cleared is 0 because every skill was already
                // ready.
                _refreshes++;
                if (_refreshReports < 8)
                {
                    _refreshReports++;
                    Probe.Append("specter: ★" + why + " '"
                        + (killed != null ? killed.name : "?") + "' ⇒ 刷新技能冷却 " + cleared + " 个（累计状态击杀 " + _statusKills + " / 精华击杀 " + _essenceKills + "，第 " + _refreshes + " 次触发 ✓）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] specter refresh failed: " + e);
                }
            }
        }

        /// <summary>取精华（<see cref="SpectorOwner"/>）的伤害 key（<c>_attackKey</c>），取到后缓存；
        /// 取不到返回 <c>null</c>（不影响状态路径）。</summary>
        private static string SpecterKey()
        {
            try
            {
                // A cache hit short-circuits all reflection for the rest of the run.
                if (!string.IsNullOrEmpty(_cachedKey))
                {
                    return _cachedKey;
                }
                if (_attackKeyField == null)
                {
                    return null;
                }
                Character player = Singleton<Service>.Instance.levelManager.player;
                if (player == null || player.ability == null)
                {
                    return null;
                }
                // Finds the owner instance on the player's ability manager. The field is then read
                // from inst.ability, which is the SpectorOwner itself.
                SpectorOwner.Instance inst = player.ability.GetInstanceByInstanceType<SpectorOwner.Instance>();
                if (inst == null)
                {
                    return null;
                }
                string key = _attackKeyField.GetValue(inst.ability) as string;
                if (!string.IsNullOrEmpty(key))
                {
                    _cachedKey = key;
                    Probe.Append("specter: 拿到恶灵的命中 key '" + key + "' ✓");
                }
                // Returns the cache rather than `key`, so an empty read yields null.
                return _cachedKey;
            }
            catch
            {
                // Any reflection failure falls back to the cache, which is null until the first
                // successful read.
                return _cachedKey;
            }
        }

        /// <summary>Health.TakeDamage 后缀：受击的敌人已经死亡、且这一下的伤害 key 是恶灵的 ⇒ 就是这一下打死的
        /// ⇒ 刷新玩家的技能冷却。</summary>
        private static void AfterSpecterDamage(Health __instance, ref Damage damage)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                Character host = __instance.owner;
                // The postfix runs after the damage has been applied. Only hosts that are dead at
                // that point go on.
                if (host == null || host.health == null || !host.health.dead)
                {
                    return;
                }
                if (host.type == Character.Type.Player)
                {
                    return; // 自己死了
                }
                // The key is resolved lazily, only when a non-player character is found dead after
                // a hit.
                string key = SpecterKey();
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }
                string dkey = null;
                // The read is guarded separately, so a failure here just leaves dkey null and the
                // hit is ignored.
                try
                {
                    dkey = damage.key;
                }
                catch
                {
                }
                // Ordinal, case-insensitive comparison: "Abc" and "abc" match, while an empty
                // damage key never does.
                if (string.IsNullOrEmpty(dkey) || !string.Equals(dkey, key, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _essenceKills++;
                RefreshSkillCooldowns(host, "精华那一下打死");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] specter essence-kill hook failed: " + e);
                }
            }
        }

        private static void NoteTick(float deltaTime)
        {
            try
            {
                if (_noteDone)
                {
                    return;
                }
                // Limits attempts to one per second of scaled game time.
                if (Time.time < _nextNoteTry)
                {
                    return;
                }
                // The next slot is scheduled before the attempt, so even a throw inside AppendNote
                // waits a second before the retry.
                _nextNoteTry = Time.time + 1f;
                // Only a true result stops retrying. False means the table or a matching line is
                // not ready yet.
                if (AppendNote())
                {
                    _noteDone = true;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] specter note failed: " + e);
                }
            }
        }

        /// <summary>把一句本模组说明拼到物品文案的末尾。
        /// 遍历整张 <c>stringsByLanguage</c> 表，按子串匹配；已经追加过的不重复追加。
        /// 找到说明行（含已追加过的）就返回 true；表或字符串还没就绪、或一行都没找到返回 false ⇒ 下一个 1 秒周期重试。</summary>
        private static bool AppendNote()
        {
            try
            {
                // Tries the type name with and without its namespace.
                Type resType = AccessTools.TypeByName("GameResources.LocalizationStringResource") ?? AccessTools.TypeByName("LocalizationStringResource");
                if (resType == null)
                {
                    return false;
                }
                // Looks for the static singleton property under either capitalization.
                PropertyInfo instProp = resType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? resType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object res = instProp != null ? instProp.GetValue(null, null) : null;
                if (res == null)
                {
                    return false;
                }
                PropertyInfo byLangProp = res.GetType().GetProperty("stringsByLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (byLangProp == null)
                {
                    Probe.Append("specter: [文案] 没有 stringsByLanguage ✗");
                    // Returns true to give up for good, because later ticks cannot succeed without
                    // this property.
                    return true;
                }
                Array byLang = byLangProp.GetValue(res, null) as Array;
                if (byLang == null)
                {
                    return false;
                }
                // The tail contains the marker checked below. That makes appending idempotent
                // across retries and repeated table passes.
                string tail = "<color=#F25D1C>（本模组：" + Note + "）</color>";
                int appended = 0;
                // Each element is one language's chunk. Only entry 3 of its strings array is
                // examined.
                for (int li = 0; li < byLang.Length; li++)
                {
                    object chunk = byLang.GetValue(li);
                    if (chunk == null)
                    {
                        continue;
                    }
                    FieldInfo stringsField = chunk.GetType().GetField("strings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (stringsField == null)
                    {
                        continue;
                    }
                    string[] lines = stringsField.GetValue(chunk) as string[];
                    // At least four entries are needed for index 3 to exist.
                    if (lines == null || lines.Length <= 3)
                    {
                        continue;
                    }
                    string line = lines[3];
                    if (string.IsNullOrEmpty(line) || line.Length < 20)
                    {
                        continue;
                    }
                    // An ordinal search for the Chinese hint, so only languages whose line
                    // contains it are changed.
                    if (line.IndexOf(TextHintZh, StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }
                    if (line.IndexOf("本模组", StringComparison.Ordinal) >= 0)
                    {
                        appended++; // 已经是本模组自己的说明 ⇒ 不重复追加
                        continue;
                    }
                    // `lines` is the chunk's own array object, so this assignment edits the live
                    // table in place.
                    lines[3] = line + tail;
                    appended++;
                    Probe.Append("specter: [文案] ★已往第 " + li + " 行追加说明 ✓（" + lines[3].Length + " 字 ✓）");
                }
                if (appended == 0)
                {
                    Probe.Append("specter: [文案] 没找到含「" + TextHintZh + "」的说明行 ✗");
                }
                // For example, one language appended now and one already appended earlier gives
                // appended = 2, which returns true and ends retries.
                return appended > 0;
            }
            catch (Exception e)
            {
                Probe.Append("specter: [文案] 出错：" + e.GetType().Name + " ✗");
                // Also returns true after an exception, so a failing table does not raise an error
                // every second.
                return true;
            }
        }

        internal static void ResetRun()
        {
            // Clears the cached key so it is read again from the player's SpectorOwner in the next
            // run.
            _cachedKey = null;
        }

        internal static void SelfCheck()
        {
            try
            {
                // PASS needs all three reflection targets, even though each kill path only needs
                // its own.
                bool ok = _onDetach != null && _takeDamage != null && _attackKeyField != null;
                string line = "self-check specter: Specter.Instance.OnDetach=" + (_onDetach != null ? "ok" : "MISSING") + ", Health.TakeDamage=" + (_takeDamage != null ? "ok" : "MISSING")
                    + ", SpectorOwner._attackKey=" + (_attackKeyField != null ? "ok" : "MISSING")
                    + " (两路：状态在期击杀 + 精华那一下打死 ⇒ 刷新 SKILL 冷却) -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(line);
                if (!ok && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + line);
                }
            }
            catch (Exception e)
            {
                Probe.Append("self-check specter failed: " + e.Message);
            }
        }
    }
}
