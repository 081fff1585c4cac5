/*
 * Two static classes change a fire quintessence and an imp quintessence at runtime, mostly through
 * reflection. IfritPatch registers a per-frame tick that works at most twice a second: it finds
 * the player's Balrog quintessence behaviour and lowers any cooldown float above 60 down to 60,
 * and once adds a note to matching localized lines. ImpPatch hooks Quintessence.Use with a manual
 * postfix and Character.Awake with attribute patches. Imp characters get their status-on-damage
 * chance set to 100, and using the imp essence burns enemies within a radius of the player. Its
 * note is retried once a second until a line matches or retrying cannot help, and progress goes to
 * Probe and failures to Plugin.Log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Characters;

namespace StrongerItems
{
    // 炎魔精华：冷却时间压到 60 秒，并在说明文字后追加一行提示。
    internal static class IfritPatch
    {
        /// <summary>
        /// Matched case-insensitively against the GameObject name of each behaviour under the
        /// player.
        /// </summary>
        private const string QuintName = "Balrog";
        /// <summary>
        /// Upper bound in seconds; values at or below it are never raised.
        /// </summary>
        private const float TargetCooldown = 60f;
        private const float SampleInterval = 0.5f;
        private const BindingFlags DeclaredFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Guards InstallOnce so a second call does not register Tick a second time.
        /// </summary>
        private static bool _installed;
        private static Character _player;
        /// <summary>
        /// Time.time before which Tick returns at once; it starts at 0, so the first tick after
        /// install does work.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Shared by both branches of Apply; after 30 reports, values are still changed but no
        /// longer logged.
        /// </summary>
        private static int _reports;
        /// <summary>
        /// Used as a one-shot flag: AppendNote runs on the first sample that has a player and is
        /// not retried, even if it matched nothing.
        /// </summary>
        private static int _noteDone;

        internal static void InstallOnce(Harmony harmony)
        {
            if (_installed) return;
            _installed = true;
            try
            {
                // The frame delta passed to Tick is ignored; throttling is based on Time.time.
                Ticker.Register(Tick);
                Probe.Append("balrog: 已启动 ✓（炎魔 CD 目标 60 秒；每 0.5 秒核一次 ✓）");
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] balrog install failed: " + e); }
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next) return;
                // Example: a tick at 10.2 sets the next sample to 10.7, and every tick before then
                // returns early.
                _next = Time.time + SampleInterval;
                // Read on every sample instead of cached, so the current player object is always
                // the one scanned.
                Character player = Singletons.Singleton<Services.Service>.Instance.levelManager.player;
                if (player == null) return;
                _player = player;

                if (_noteDone < 1)
                {
                    _noteDone++;
                    AppendNote();
                }

                // Passing true includes inactive children in the scan.
                foreach (MonoBehaviour behaviour in player.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null || behaviour.gameObject == null) continue;
                    if (behaviour.gameObject.name.IndexOf(QuintName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Both checks must pass: the GameObject name contains Balrog and the
                    // component's type name contains Quintessence.
                    if (behaviour.GetType().Name.IndexOf("Quintessence", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    object cooldown = null;
                    // DeclaredOnly hides inherited fields, so the loop walks up the base types and
                    // stops at the first type that declares _cooldown.
                    for (Type t = behaviour.GetType(); t != null && t != typeof(object) && cooldown == null; t = t.BaseType)
                    {
                        FieldInfo field = t.GetField("_cooldown", DeclaredFlags);
                        if (field != null) cooldown = field.GetValue(behaviour);
                    }
                    // Only the first matching behaviour is handled, and the scan ends whether or
                    // not it had a cooldown.
                    if (cooldown == null) return;
                    Apply(cooldown, DeclaredFlags);
                    return;
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] balrog tick failed: " + e); }
        }

        // 在含「地狱火/炎魔」的说明行后追加本模组的说明，只做一次。
        private static void AppendNote()
        {
            try
            {
                // Tries the namespace-qualified type name first, then the bare name.
                Type resType = AccessTools.TypeByName("GameResources.LocalizationStringResource") ?? AccessTools.TypeByName("LocalizationStringResource");
                // Each step passes null along, so any missing member ends at languages == null and
                // a silent return.
                PropertyInfo instanceProp = resType != null ? resType.GetProperty("instance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static) : null;
                object instance = instanceProp != null ? instanceProp.GetValue(null, null) : null;
                PropertyInfo languagesProp = instance != null ? instance.GetType().GetProperty("stringsByLanguage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) : null;
                Array languages = languagesProp != null ? languagesProp.GetValue(instance, null) as Array : null;
                if (languages == null) return;

                // The marker text in this note is what the check before appending looks for, which
                // keeps the note from being added twice.
                string note = "<color=#F25D1C>（本模组：冷却时间降为 60 秒）</color>";
                int found = 0;
                for (int i = 0; i < languages.Length; i++)
                {
                    object lang = languages.GetValue(i);
                    if (lang == null) continue;
                    FieldInfo stringsField = lang.GetType().GetField("strings", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    string[] strings = stringsField != null ? stringsField.GetValue(lang) as string[] : null;
                    // Only column 3 (Simplified Chinese) of each row is checked. Rows with three or
                    // fewer entries are skipped.
                    if (strings == null || strings.Length <= 3) continue;
                    string line = strings[3];
                    // Lines under 20 characters are skipped, so short labels that only contain a
                    // name stay unchanged.
                    if (string.IsNullOrEmpty(line) || line.Length < 20) continue;
                    if (line.IndexOf("地狱火", StringComparison.Ordinal) < 0 && line.IndexOf("炎魔", StringComparison.Ordinal) < 0) continue;
                    // Counts every matching line, including ones that already carry the note, so
                    // the not-found message is only logged when nothing matched.
                    found++;
                    if (line.IndexOf("（本模组", StringComparison.Ordinal) < 0)
                    {
                        // Assigning the element changes the same array object that the reflected
                        // field holds, so the resource's text changes in place.
                        strings[3] = line + note;
                        Probe.Append("balrog: [文案] ★已往第 " + i + " 行追加说明 ✓（" + strings[3].Length + " 字 ✓）");
                    }
                }
                if (found == 0) Probe.Append("balrog: [文案] 没找到含「地狱火/炎魔」的说明行 ✗");
            }
            catch (Exception e) { Probe.Append("balrog: [文案] 出错：" + e.GetType().Name + " ✗"); }
        }

        /// <summary>
        /// serializer is the object read from _cooldown. With the DeclaredOnly flags, GetField only
        /// sees fields declared on its exact runtime type.
        /// </summary>
        private static void Apply(object serializer, BindingFlags flags)
        {
            try
            {
                Type type = serializer.GetType();
                FieldInfo timeField = type.GetField("_cooldownTime", flags);
                if (timeField != null)
                {
                    float current = 0f;
                    // If the conversion throws, current stays 0, which is not above 60, so the
                    // field is left alone.
                    try { current = Convert.ToSingle(timeField.GetValue(serializer)); }
                    catch { }
                    // Example: a stored 90 becomes 60, while a stored 45 is left as is.
                    if (current > TargetCooldown)
                    {
                        timeField.SetValue(serializer, TargetCooldown);
                        if (_reports < 30)
                        {
                            _reports++;
                            Probe.Append("balrog: ★CD 序列化值 " + current.ToString("0.##") + " -> " + TargetCooldown.ToString("0.##") + " 秒 ✓（第 " + _reports + " 次）");
                        }
                    }
                }

                // The runtime cooldown object comes from the backing field of an auto-property
                // named cooldown.
                FieldInfo runtimeField = type.GetField("<cooldown>k__BackingField", flags);
                object runtime = runtimeField != null ? runtimeField.GetValue(serializer) : null;
                if (runtime == null) return;

                // The whole base-type chain is walked because the flags only return fields
                // declared on each level.
                for (Type t = runtime.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(flags))
                    {
                        if (field.FieldType != typeof(float)) continue;
                        string name = field.Name.ToLowerInvariant();
                        // This is a name test only: any float field whose lower-cased name
                        // contains cool, time or duration is capped, so a field named remainTime
                        // holding 75 becomes 60 as well.
                        if (name.IndexOf("cool") < 0 && name.IndexOf("time") < 0 && name.IndexOf("duration") < 0) continue;
                        object value = null;
                        try { value = field.GetValue(runtime); }
                        catch { }
                        if (value == null) continue;
                        // The unboxing cast cannot fail because FieldType was checked to be float.
                        float old = (float)value;
                        if (old <= TargetCooldown) continue;
                        field.SetValue(runtime, TargetCooldown);
                        if (_reports < 30)
                        {
                            _reports++;
                            Probe.Append("balrog: ★运行时冷却 " + t.Name + "." + field.Name + " " + old.ToString("0.##") + " -> " + TargetCooldown.ToString("0.##") + " 秒 ✓");
                        }
                    }
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] balrog apply failed: " + e); }
        }
    }

    // 小鬼精华：小鬼火球的火伤概率改成 100%；使用精华时对周围敌人施加火伤。
    internal static class ImpPatch
    {
        /// <summary>
        /// Used by IsImpEssence, first as a plain substring match against the active description.
        /// </summary>
        private const string DescHintZh = "小鬼";
        /// <summary>
        /// Matched as a whole word with an optional plural s.
        /// </summary>
        private const string DescHintEn = "Imp";
        private const string ImpNameHint = "Imp";
        /// <summary>
        /// Radius in world units for the overlap circle around the player.
        /// </summary>
        private const float NovaRadius = 8f;
        /// <summary>
        /// Seconds that must pass before the same enemy can be burned again.
        /// </summary>
        private const float BurnCooldownPerEnemy = 1f;
        private const int EnemyLayerMask = 1024;
        /// <summary>
        /// Text that a description line must contain before the imp note is appended to it.
        /// </summary>
        private const string TextHint = "将小鬼召唤至玩家位置";
        private const string Note = "火球命中时必定施加火伤；使用精华时，对周围敌人施加火伤";
        private const BindingFlags DeclaredFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Kept so that SelfCheck can report whether the postfix target was resolved.
        /// </summary>
        private static MethodInfo _use;
        private static long _impBoosted;
        private static long _novaApplied;
        private static long _skipped;
        private static int _impReports;
        private static int _novaReports;
        private static int _useReports;
        private static int _noteTries;
        private static float _nextNoteTry;
        private static bool _noteDone;
        private static bool _installed;

        /// <summary>
        /// Preallocated result array for OverlapCircle; at most 96 colliders per use are handled
        /// and any further hits are dropped.
        /// </summary>
        private static readonly Collider2D[] Buffer = new Collider2D[96];
        /// <summary>
        /// Maps an enemy's instance ID to the time it was last burned. It is cleared all at once
        /// when it grows past 1024 entries, which also resets every enemy's cooldown.
        /// </summary>
        private static readonly Dictionary<int, float> LastBurn = new Dictionary<int, float>(64);
        /// <summary>
        /// One ApplyInfo instance is reused for every burn that is given.
        /// </summary>
        private static readonly CharacterStatus.ApplyInfo BurnInfo = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Burn);

        internal static void Install(Harmony harmony)
        {
            if (_installed) return;
            _installed = true;

            // Only the parameterless overload of Use is looked up.
            _use = AccessTools.Method(typeof(Characters.Gear.Quintessences.Quintessence), "Use", Type.EmptyTypes);
            // Patched by hand rather than by attribute, so a missing method only produces a Probe
            // line instead of failing the whole patch.
            if (_use != null)
                harmony.Patch(_use, postfix: new HarmonyMethod(typeof(ImpPatch).GetMethod("AfterEssenceUsed", BindingFlags.NonPublic | BindingFlags.Static)));
            else
                Probe.Append("imp: Quintessence.Use NOT FOUND - 使用精华那一下不会上火伤 ✗");

            // Applies the attribute-declared postfix on Character.Awake.
            try { harmony.PatchAll(typeof(ImpPatch)); }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] imp awake patch FAILED: " + e); }

            // AppendNote returns false while the resource or its array is still missing, so the
            // text is retried from a tick.
            Ticker.Register(NoteTick);
            Probe.Append("imp: 已启动 ✓（小鬼的火伤概率 -> 100% ✓；使用精华时对半径 " + NovaRadius.ToString("0.#") + " 内的敌人施加火伤 ✓）");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void AfterCharacterAwake(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.gameObject == null) return;
                string name = __instance.gameObject.name ?? string.Empty;
                // Any character whose GameObject name contains Imp, in any case, counts as an imp;
                // player-type characters are rejected next.
                if (name.IndexOf(ImpNameHint, StringComparison.OrdinalIgnoreCase) < 0) return;
                if (__instance.type == Character.Type.Player) return;

                int boosted = 0;
                MonoBehaviour[] behaviours = __instance.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours != null)
                {
                    for (int i = 0; i < behaviours.Length; i++)
                    {
                        // Adds up, across all child behaviours, how many chance fields were
                        // changed.
                        if (behaviours[i] != null) boosted += BoostStatusChanceOn(behaviours[i]);
                    }
                }
                _impBoosted += boosted;
                // Only the first 10 boosted characters are reported.
                if (boosted > 0 && _impReports < 10)
                {
                    _impReports++;
                    Probe.Append("imp: 小鬼 '" + name + "' 的火伤概率改成 100% ✓（" + boosted + " 处，累计 " + _impBoosted + "）");
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] imp awake hook failed: " + e); }
        }

        /// <summary>
        /// Returns how many _chance fields were set to 100. An exception is swallowed, and the
        /// count gathered so far is returned.
        /// </summary>
        private static int BoostStatusChanceOn(Component component)
        {
            int changed = 0;
            try
            {
                // Each level of the hierarchy that declares its own _ability is checked, so
                // _ability fields on a base type and on a derived type are both handled.
                for (Type t = component.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    FieldInfo abilityField = t.GetField("_ability", DeclaredFlags);
                    if (abilityField == null) continue;
                    object ability = null;
                    try { ability = abilityField.GetValue(component); }
                    catch { }
                    if (ability == null) continue;

                    string abilityName = ability.GetType().Name;
                    // Ability types are recognized by substring in their type name; a type name
                    // that matches none of the three is skipped.
                    if (abilityName.IndexOf("ApplyStatusOnGaveDamage", StringComparison.Ordinal) < 0 &&
                        abilityName.IndexOf("GiveStatusOnGaveDamage", StringComparison.Ordinal) < 0 &&
                        abilityName.IndexOf("ApplyStatusOnGaveEmberDamage", StringComparison.Ordinal) < 0) continue;

                    for (Type at = ability.GetType(); at != null && at != typeof(object); at = at.BaseType)
                    {
                        FieldInfo chanceField = at.GetField("_chance", DeclaredFlags);
                        // Only a _chance field of type int is touched.
                        if (chanceField == null || chanceField.FieldType != typeof(int)) continue;
                        int chance = 0;
                        // If the read throws, chance stays 0 and is therefore still overwritten
                        // with 100.
                        try { chance = (int)chanceField.GetValue(ability); }
                        catch { }
                        // Fields already at 100 are not counted, so the reported totals only
                        // reflect real changes.
                        if (chance != 100)
                        {
                            chanceField.SetValue(ability, 100);
                            changed++;
                        }
                    }
                }
            }
            catch { }
            return changed;
        }

        /// <summary>
        /// Runs after every Quintessence.Use, so non-imp essences are filtered out first.
        /// </summary>
        private static void AfterEssenceUsed(Characters.Gear.Quintessences.Quintessence __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!IsImpEssence(__instance)) return;
                Character player = Singletons.Singleton<Services.Service>.Instance.levelManager.player;
                if (player == null || player.transform == null) return;
                int burned = ApplyBurnAround(player.transform.position);
                _useReports++;
                if (_useReports <= 10)
                    Probe.Append("imp: ★使用小鬼精华 ⇒ 周围 " + NovaRadius.ToString("0.#") + " 内施加火伤 " + burned + " 只 ✓（第 " + _useReports + " 次）");
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] imp use hook failed: " + e); }
        }

        private static bool IsImpEssence(Characters.Gear.Quintessences.Quintessence q)
        {
            try
            {
                string desc = null;
                // A throwing getter is treated as having no description.
                try { desc = q.activeDescription; }
                catch { }
                if (!string.IsNullOrEmpty(desc))
                {
                    // The Chinese hint is a substring match; the English hint must stand as a whole word.
                    if (desc.IndexOf(DescHintZh, StringComparison.Ordinal) >= 0) return true;
                    // Example: "Summons Imps" matches through s?, while "Impact" does not, because
                    // of the word boundary.
                    if (Regex.IsMatch(desc, "\\b" + Regex.Escape(DescHintEn) + "s?\\b", RegexOptions.IgnoreCase)) return true;
                }
                // Falls back to the object's name when the description does not match.
                return (q.name ?? string.Empty).IndexOf(ImpNameHint, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the number of enemies that were given burn on this use.
        /// </summary>
        private static int ApplyBurnAround(Vector2 center)
        {
            int applied = 0;
            try
            {
                Character player = Singletons.Singleton<Services.Service>.Instance.levelManager.player;
                if (player == null) return 0;

                ContactFilter2D filter = default(ContactFilter2D);
                filter.SetLayerMask(EnemyLayerMask);
                // Trigger colliders are excluded from the overlap.
                filter.useTriggers = false;
                int count = Physics2D.OverlapCircle(center, NovaRadius, filter, Buffer);
                float now = Time.time;

                for (int i = 0; i < count; i++)
                {
                    Collider2D hit = Buffer[i];
                    if (hit == null) continue;
                    // The hit collider may sit on a child object, so ITarget is looked up in its
                    // parents.
                    ITarget target = hit.GetComponentInParent<ITarget>();
                    if (target == null) continue;
                    Character enemy = target.character;
                    // Dead enemies, enemies without health and player-type characters are skipped.
                    if (enemy == null || enemy.health == null || enemy.health.dead || enemy.type == Character.Type.Player) continue;

                    int id = 0;
                    // If the call throws, id stays 0 and that enemy bypasses the per-enemy
                    // cooldown.
                    try { id = enemy.GetInstanceID(); }
                    catch { }
                    if (id != 0)
                    {
                        float last;
                        // Example: an enemy burned at 5.0 and hit again at 5.6 is skipped because
                        // 0.6 < 1, while at 6.1 it is burned again.
                        if (LastBurn.TryGetValue(id, out last) && now - last < BurnCooldownPerEnemy)
                        {
                            _skipped++;
                            continue;
                        }
                        // The time is recorded before GiveStatus, so a failed attempt still starts
                        // that enemy's cooldown.
                        LastBurn[id] = now;
                        // The check comes after the insert, so the dictionary empties on the
                        // insert that takes it to 1025 entries.
                        if (LastBurn.Count > 1024) LastBurn.Clear();
                    }

                    // The player is passed as the giver of the status, and only a true result
                    // counts as applied.
                    if (player.GiveStatus(enemy, BurnInfo))
                    {
                        applied++;
                        _novaApplied++;
                        if (_novaReports < 8)
                        {
                            _novaReports++;
                            Probe.Append("imp: 给 '" + enemy.name + "' 施加火伤 ✓（累计 " + _novaApplied + "）");
                        }
                    }
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] imp nova failed: " + e); }
            return applied;
        }

        private static void NoteTick(float deltaTime)
        {
            try
            {
                if (_noteDone) return;
                if (Time.time < _nextNoteTry) return;
                // Limits attempts to at most one per second.
                _nextNoteTry = Time.time + 1f;
                // A true result stops all further attempts.
                if (AppendNote()) _noteDone = true;
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] imp note failed: " + e); }
        }

        // 返回 true 表示不必再试（已追加、已存在或无法追加）。
        private static bool AppendNote()
        {
            try
            {
                Type resType = AccessTools.TypeByName("GameResources.LocalizationStringResource") ?? AccessTools.TypeByName("LocalizationStringResource");
                // Returning false means the attempt is made again on the next try.
                if (resType == null) return false;
                PropertyInfo instanceProp = resType.GetProperty("instance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                    ?? resType.GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                object instance = instanceProp != null ? instanceProp.GetValue(null, null) : null;
                if (instance == null) return false;

                PropertyInfo languagesProp = instance.GetType().GetProperty("stringsByLanguage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // A missing property returns true, so the attempt is not repeated.
                if (languagesProp == null)
                {
                    Probe.Append("imp: [文案] 没有 stringsByLanguage ✗");
                    return true;
                }
                Array languages = languagesProp.GetValue(instance, null) as Array;
                if (languages == null) return false;

                string note = "<color=#F25D1C>（本模组：" + Note + "）</color>";
                int found = 0;
                for (int i = 0; i < languages.Length; i++)
                {
                    object lang = languages.GetValue(i);
                    if (lang == null) continue;
                    FieldInfo stringsField = lang.GetType().GetField("strings", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (stringsField == null) continue;
                    string[] strings = stringsField.GetValue(lang) as string[];
                    if (strings == null || strings.Length <= 3) continue;
                    string line = strings[3];
                    if (string.IsNullOrEmpty(line) || line.Length < 20 || line.IndexOf(TextHint, StringComparison.Ordinal) < 0) continue;
                    // A line that already has the marker counts as found without being appended to
                    // again, so repeated runs do not stack notes.
                    if (line.IndexOf("本模组", StringComparison.Ordinal) >= 0)
                    {
                        found++;
                    }
                    else
                    {
                        strings[3] = line + note;
                        found++;
                        Probe.Append("imp: [文案] ★已往第 " + i + " 行追加说明 ✓（" + strings[3].Length + " 字 ✓）");
                    }
                }
                // This message is appended on each failed attempt, since retries keep coming once
                // per second.
                if (found == 0) Probe.Append("imp: [文案] 没找到含「将小鬼召唤至玩家位置」的说明行 ✗");
                // False when nothing matched, which makes NoteTick try again.
                return found > 0;
            }
            catch (Exception e)
            {
                Probe.Append("imp: [文案] 出错：" + e.GetType().Name + " ✗");
                // Any exception stops further attempts.
                return true;
            }
        }

        /// <summary>
        /// Reports whether both hook targets resolve. Awake is looked up fresh here, but Use relies
        /// on _use, which is only set by Install, so before Install this reports FAIL.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                MethodInfo awake = AccessTools.Method(typeof(Character), "Awake", Type.EmptyTypes);
                bool ok = _use != null && awake != null;
                string line = "self-check imp: Quintessence.Use=" + (_use != null ? "ok" : "MISSING")
                    + ", Character.Awake=" + (awake != null ? "ok" : "MISSING")
                    + " (imp status chance -> 100, nova radius " + NovaRadius.ToString("0.#") + ") -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(line);
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception e) { Probe.Append("self-check imp failed: " + e.Message); }
        }
    }
}
