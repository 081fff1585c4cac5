/*
 * Runs a shared per-frame ticker and several game patches that hook into it. A hidden
 * MonoBehaviour calls Ticker.Pump every frame, and Pump invokes each registered callback, times
 * it, and reports a cost summary every five seconds. The patch classes register their own
 * callbacks. Together they auto-open treasure chests, grant a timed critical-damage bonus after a
 * matching quintessence is used, re-apply item tweaks once a second, rewrite a cast in
 * UIManager.Update, and scale mana gain for one weapon's gauge. Each class keeps its own static
 * state, and the ResetRun methods clear part of it between runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Characters;
using Characters.Player;
using static Characters.Stat;
using Characters.Gear;
using Characters.Gear.Bonuses;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Quintessences.Key;
using Characters.Gear.Quintessences.Options.Change;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Status;
using Characters.Projectiles.Enemy;
using GameResources;
using Level;
using Level.Chapter.Tower;
using Platforms;
using Singletons;
using Steam;
using UI.Adventure;
using UI.Upgrades;
using Runnables;
using Runnables.AreaEffects;
using Scenes;
using Services;
using Characters.Abilities;
using Characters.AI.Behaviours;
using FX;
using Characters.Gear.Weapons.Projectiles;
using Characters.Markers;
using Characters.Projectiles;
using UnityEngine;
using UI;
using TMPro;

namespace StrongerItems
{
    /// <summary>
    /// Keeps a registry of Action&lt;float&gt; callbacks that the Driver component calls once per
    /// Unity frame. Each callback is timed with Stopwatch, and an aggregated cost report is
    /// produced at most every five seconds of unscaled time.
    /// </summary>
    internal static class Ticker
    {
        /// <summary>
        /// Callbacks and Names are parallel lists: Names[i] labels Callbacks[i]. Both are only
        /// appended inside the lock in Register and are never removed here.
        /// </summary>
        private static readonly List<System.Action<float>> Callbacks = new List<System.Action<float>>();
        private static readonly List<string> Names = new List<string>();
        /// <summary>
        /// Cached array copy of Callbacks that Pump iterates. Register sets it to null so the next
        /// Pump rebuilds it.
        /// </summary>
        private static System.Action<float>[] _snapshot;
        private static GameObject _host;

        /// <summary>
        /// Stopwatch ticks accumulated per callback since the last report, indexed the same way as
        /// the snapshot.
        /// </summary>
        private static long[] _accTicks;
        private static long _frameCount;
        private static double _frameTotalMs;
        private static double _frameMaxMs;
        private static float _nextReportAt;
        private static int _reports;
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, with a Frequency of 10,000,000
        /// one tick is 0.0001 ms.
        /// </summary>
        private static double _msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// Null and duplicate callbacks are ignored. Delegate equality compares target and method,
        /// so registering the same static method group twice keeps a single entry.
        /// </summary>
        internal static void Register(System.Action<float> callback)
        {
            if (callback == null)
            {
                return;
            }
            lock (Callbacks)
            {
                if (Callbacks.Contains(callback))
                {
                    return;
                }
                Callbacks.Add(callback);

                // The label prefers the runtime type of the delegate's target and falls back to
                // the method's declaring type. Lambdas compiled into a nested "<>c" class are
                // attributed to the enclosing type, so TrollPatch.Tick is labelled
                // "TrollPatch.Tick". Any reflection failure yields "?".
                string name;
                try
                {
                    System.Reflection.MethodInfo method = callback.Method;
                    System.Type declaring = null;
                    try
                    {
                        object target = callback.Target;
                        if (target != null)
                        {
                            declaring = target.GetType();
                        }
                    }
                    catch
                    {
                    }
                    if (declaring == null)
                    {
                        declaring = method.DeclaringType;
                    }
                    if (declaring != null && declaring.Name.StartsWith("<>c", System.StringComparison.Ordinal) && declaring.DeclaringType != null)
                    {
                        declaring = declaring.DeclaringType;
                    }
                    name = (declaring != null ? declaring.Name : "?") + "." + method.Name;
                }
                catch
                {
                    name = "?";
                }
                Names.Add(name);

                // Dropping the snapshot forces Pump to copy the list again, so the new callback
                // runs from the next frame.
                _snapshot = null;
            }
            // Called outside the lock. The host is created on the first registration and skipped
            // after that.
            EnsureHost();
        }

        /// <summary>
        /// Creates the single GameObject that carries Driver, keeps it across scene loads, and
        /// hides it from the hierarchy and from saving. If the failure happens before _host is
        /// assigned, the next Register tries again.
        /// </summary>
        private static void EnsureHost()
        {
            try
            {
                if (_host != null)
                {
                    return;
                }
                _host = new GameObject("StrongerItems.Ticker");
                UnityEngine.Object.DontDestroyOnLoad(_host);
                _host.hideFlags = HideFlags.HideAndDontSave;
                _host.AddComponent<Driver>();
                Probe.Append("ticker: shared per-frame driver created (own MonoBehaviour, DontDestroyOnLoad)");
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] ticker host failed: " + exception);
            }
        }

        /// <summary>
        /// Copies the callback array under the lock and invokes the callbacks outside it, so the
        /// lock is held only briefly. Each call's duration is added to its slot, and frame total
        /// and peak are tracked before ReportIfDue runs.
        /// </summary>
        private static void Pump(float deltaTime)
        {
            System.Action<float>[] snapshot;
            lock (Callbacks)
            {
                if (Callbacks.Count == 0)
                {
                    return;
                }
                // Register always nulls the snapshot. The length comparison is a second trigger
                // for rebuilding the array.
                if (_snapshot == null || _snapshot.Length != Callbacks.Count)
                {
                    _snapshot = Callbacks.ToArray();
                }
                snapshot = _snapshot;
            }

            long frameStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // Reallocating when the callback count changes zeroes every accumulator, so the costs
            // gathered so far in that window are lost.
            if (_accTicks == null || _accTicks.Length != snapshot.Length)
            {
                _accTicks = new long[snapshot.Length];
            }
            for (int index = 0; index < snapshot.Length; index++)
            {
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                // A throwing callback is logged and the loop continues, so one failure does not
                // stop the others from running. Its elapsed time is still counted.
                try
                {
                    snapshot[index](deltaTime);
                }
                catch (System.Exception exception)
                {
                    Plugin.Log?.LogError("[STRONGERITEMS] ticker callback failed: " + exception);
                }
                _accTicks[index] += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            }
            // The whole loop's cost for this frame feeds the window average and the peak.
            double totalMs = (System.Diagnostics.Stopwatch.GetTimestamp() - frameStart) * _msPerTick;
            _frameTotalMs += totalMs;
            if (totalMs > _frameMaxMs)
            {
                _frameMaxMs = totalMs;
            }
            _frameCount++;

            ReportIfDue(snapshot.Length);
        }

        /// <summary>
        /// Because _nextReportAt starts at 0, the first frame reports immediately. After that,
        /// reports are at least five seconds of unscaled time apart, so pausing or changing the
        /// timescale does not delay them.
        /// </summary>
        private static void ReportIfDue(int count)
        {
            try
            {
                if (UnityEngine.Time.unscaledTime < _nextReportAt)
                {
                    return;
                }
                _nextReportAt = UnityEngine.Time.unscaledTime + 5f;
                if (_frameCount <= 0)
                {
                    return;
                }

                // For example, 300 frames totalling 150 ms give an average of 0.5 ms per frame.
                double avgTotal = _frameTotalMs / _frameCount;
                List<int> order = new List<int>(count);
                for (int i = 0; i < count && i < _accTicks.Length; i++)
                {
                    order.Add(i);
                }
                // Indices are sorted by accumulated ticks, most expensive first.
                order.Sort((a, b) => _accTicks[b].CompareTo(_accTicks[a]));

                System.Text.StringBuilder text = new System.Text.StringBuilder(160);
                text.Append("ticker: ").Append(_frameCount).Append(" 帧 | 本模组每帧回调平均 ")
                    .Append(avgTotal.ToString("0.###")).Append(" ms/帧（峰 ")
                    .Append(_frameMaxMs.ToString("0.##")).Append(" ms）| 回调 ")
                    .Append(count).Append(" 个 | 最贵：");
                int shown = 0;
                // Lists at most five callbacks. Because the order is descending, the first one
                // below 0.005 ms per frame ends the list, since every later one is cheaper. The
                // break happens before shown increments.
                for (int n = 0; n < order.Count && shown < 5; shown++, n++)
                {
                    int idx = order[n];
                    double avg = _accTicks[idx] * _msPerTick / _frameCount;
                    if (avg < 0.005)
                    {
                        break;
                    }
                    string name = idx < Names.Count ? Names[idx] : ("# " + idx);
                    if (shown > 0)
                    {
                        text.Append("、");
                    }
                    text.Append(name).Append(' ').Append(avg.ToString("0.###")).Append("ms");
                }
                // Reached when nothing was listed, meaning every callback averaged under 0.005 ms
                // per frame.
                if (shown == 0)
                {
                    text.Append("（都低于 0.005ms ⇒ 本模组每帧几乎不耗时 ✓）");
                }

                _reports++;
                // Probe output stops after 60 reports, about five minutes at five-second spacing.
                // The warning for averages above 2 ms has no cap.
                if (_reports <= 60)
                {
                    Probe.Append(text.ToString());
                }
                if (avgTotal > 2.0)
                {
                    Plugin.Log?.LogWarning("[STRONGERITEMS] ticker 平均 " + avgTotal.ToString("0.##") + " ms/帧（本模组每帧回调），偏高 ⚠ " + text.ToString());
                }

                // Clearing the counters means each report covers only the frames since the
                // previous one.
                System.Array.Clear(_accTicks, 0, _accTicks.Length);
                _frameTotalMs = 0.0;
                _frameMaxMs = 0.0;
                _frameCount = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unity calls Update once per frame on the hidden host. Pump receives the scaled
        /// deltaTime.
        /// </summary>
        internal sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                Ticker.Pump(UnityEngine.Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// A postfix on TreasureChest.Awake starts a coroutine on the chest itself. After one second it
    /// interacts with the chest on behalf of the current player.
    /// </summary>
    [HarmonyPatch]
    internal static class TreasureChestAutoOpenPatch
    {
        private const float Delay = 1f;

        /// <summary>
        /// Counts successful auto-opens. It is used only to cap Probe messages and is zeroed by
        /// ResetRun.
        /// </summary>
        private static int _autoOpened;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TreasureChest), "Awake")]
        private static void OnAwake(TreasureChest __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                // The coroutine is owned by the chest, so Unity stops it if the chest object is
                // destroyed or deactivated.
                __instance.StartCoroutine(OpenLater(__instance));
                if (_autoOpened < 10)
                {
                    Probe.Append("auto chest: 宝物宝箱生成，1 秒后自动开启（" + __instance.transform.position + "）");
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] auto chest awake failed: " + exception);
            }
        }

        private static System.Collections.IEnumerator OpenLater(TreasureChest chest)
        {
            // WaitForSeconds uses scaled time, so the delay stretches while the game is slowed or
            // paused.
            yield return new WaitForSeconds(Delay);
            // Unity's null comparison also catches a chest destroyed during the wait.
            if (chest == null)
            {
                yield break;
            }
            // The chest is opened only if activated is true when the second elapses. Otherwise the
            // coroutine ends and never retries.
            if (!chest.activated)
            {
                yield break;
            }

            Characters.Character player = null;
            try
            {
                // If looking up the player throws, player stays null, and the interaction call
                // below is still made with it.
                player = ItemCopies.CurrentPlayer();
            }
            catch
            {
            }

            try
            {
                chest.InteractWithByPressing(player);
                // Incremented only when the interaction did not throw.
                _autoOpened++;
                if (_autoOpened <= 10)
                {
                    Probe.Append("auto chest: 已自动开启宝物宝箱 ✓（累计 " + _autoOpened + "）");
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] auto chest open failed: " + exception);
            }
        }

        internal static void ResetRun()
        {
            _autoOpened = 0;
        }
    }

    /// <summary>
    /// After a quintessence matching the troll hints is used, a critical-damage bonus is held for
    /// five seconds. A 0.25-second tick attaches and detaches the stat values, a badge shows the
    /// remaining time, and a separate tick appends a note to the matching description text once per
    /// session.
    /// </summary>
    internal static class TrollPatch
    {
        private const string DescHintZh = "所有攻击都赋予暴击伤害";
        private const string DescHintEn = "Troll";
        private const string NameHint = "Troll";
        private const float Duration = 5f;
        /// <summary>
        /// Added as a PercentPoint value to Kind.CriticalDamage while the window is open.
        /// </summary>
        private const double CritDamageBonus = 0.30;
        private const string TextHint = "秒内所有攻击都赋予暴击伤害";
        private const string Note = "持续期间额外 +30% 暴击伤害";

        /// <summary>
        /// Kept so SelfCheck can report whether the hook target was found.
        /// </summary>
        private static System.Reflection.MethodInfo _use;
        private static string _entityName;
        /// <summary>
        /// Non-null exactly while the bonus is attached. The same instance is passed to
        /// DetachValues to remove it.
        /// </summary>
        private static Values _values;
        private static Character _player;
        private static Badge _badge;
        private static long _applies;
        private static int _useReports;
        private static int _noteTries;
        private static float _nextNoteTry;
        private static float _nextSample;
        private static bool _noteDone;
        private static bool _installed;

        /// <summary>
        /// Guarded by _installed so a second call does nothing. Both tick callbacks are registered
        /// even when Use cannot be found.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // Type.EmptyTypes selects the parameterless overload of Use.
            _use = AccessTools.Method(typeof(Quintessence), "Use", Type.EmptyTypes);
            if (_use != null)
            {
                // The postfix is looked up by its string name, so renaming AfterEssenceUsed
                // requires changing this string.
                harmony.Patch(_use, postfix: new HarmonyMethod(typeof(TrollPatch).GetMethod("AfterEssenceUsed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            }
            else
            {
                Probe.Append("troll: Quintessence.Use NOT FOUND - 认不出精华 ✗");
            }

            Ticker.Register(Tick);
            Ticker.Register(NoteTick);
            Probe.Append("troll: 已启动 ✓（巨魔精华持续期间额外 +" + (CritDamageBonus * 100).ToString("0") + "% 暴击伤害 ✓，PercentPoint[CriticalDamage] +" + CritDamageBonus.ToString("0.##") + "）");
        }

        /// <summary>
        /// Runs after every quintessence use. A repeat use during the window resets the expiry to
        /// five seconds from now instead of stacking, and Tick picks the change up within 0.25
        /// seconds.
        /// </summary>
        private static void AfterEssenceUsed(Quintessence __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                if (!IsTroll(__instance))
                {
                    return;
                }

                // Example: a use at Time.time 100 sets _until to 105, and Tick treats the bonus as
                // active while time ≤ 105.
                _until = UnityEngine.Time.time + Duration;
                // The first matching quintessence's name is kept for the badge icon until ResetRun
                // clears it.
                if (_entityName == null)
                {
                    _entityName = __instance.name;
                }

                _useReports++;
                if (_useReports <= 8)
                {
                    Probe.Append("troll: ★使用巨魔精华 ⇒ " + Duration.ToString("0.#") + " 秒内额外 +" + (CritDamageBonus * 100).ToString("0") + "% 暴击伤害 ✓（第 " + _useReports + " 次）");
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] troll use hook failed: " + exception);
            }
        }

        /// <summary>
        /// Checks three things in order and returns true on the first hit: the description contains
        /// the Chinese hint, the description contains "Troll" ignoring case, or the object name
        /// contains "Troll". Any exception returns false.
        /// </summary>
        private static bool IsTroll(Quintessence q)
        {
            try
            {
                string description = null;
                // A throwing getter is swallowed so the name check still runs.
                try { description = q.activeDescription; } catch { }
                if (!string.IsNullOrEmpty(description))
                {
                    if (description.IndexOf(DescHintZh, System.StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                    if (description.IndexOf(DescHintEn, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                string entityName = q.name ?? string.Empty;
                return entityName.IndexOf(NameHint, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moving _until far into the past makes the next Tick see the window as closed and detach
        /// any attached values. _values and the badge are left for Tick to handle.
        /// </summary>
        internal static void ResetRun()
        {
            _until = -1000f;
            _entityName = null;
        }

        private static float _until = -1000f;

        /// <summary>
        /// Sampled four times per second of scaled game time, so the five-second window also
        /// freezes while time is stopped.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                if (UnityEngine.Time.time < _nextSample)
                {
                    return;
                }
                _nextSample = UnityEngine.Time.time + 0.25f;

                Character player = Singleton<global::Services.Service>.Instance.levelManager.player;
                if (player == null || player.stat == null)
                {
                    return;
                }
                // Remembered so UpdateBadge and the detach path can reach the player between
                // samples.
                _player = player;

                bool active = UnityEngine.Time.time <= _until;

                if (active)
                {
                    // The values are attached once per window. Stat.Update is called so that
                    // GetFinal reflects the bonus immediately.
                    if (_values == null)
                    {
                        _values = new Values(new Value[] { new Value(Category.PercentPoint, Kind.CriticalDamage, CritDamageBonus) });
                        _player.stat.AttachValues(_values);
                        _player.stat.Update();
                        _applies++;
                        // Only the first ten applications are written to Probe.
                        if (_applies <= 10)
                        {
                            Probe.Append("troll: 暴击伤害 +" + (CritDamageBonus * 100).ToString("0") + "% 生效 ✓（剩 " + UnityEngine.Mathf.Max(0f, _until - UnityEngine.Time.time).ToString("0.#") + " 秒，暴击伤害 " + _player.stat.GetFinal(Kind.CriticalDamage).ToString("0.###") + "）");
                        }
                    }
                }
                else if (_values != null)
                {
                    // When the window closes, the same Values instance is detached and cleared, so
                    // the next use attaches a fresh one.
                    if (_player.stat != null)
                    {
                        _player.stat.DetachValues(_values);
                        _player.stat.Update();
                    }
                    _values = null;
                    Probe.Append("troll: 持续结束，暴击伤害加成已撤掉 ✓（现 " + _player.stat.GetFinal(Kind.CriticalDamage).ToString("0.###") + "）");
                }

                // The badge is refreshed on every sample, whether the bonus is active or not, so
                // it hides when the window ends.
                UpdateBadge(active);
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] troll tick failed: " + exception);
            }
        }

        /// <summary>
        /// Does nothing until a troll use has recorded _entityName. The badge is created once, with
        /// the name captured for its icon lookup, and is attached whenever it is not currently
        /// attached. Errors are swallowed.
        /// </summary>
        private static void UpdateBadge(bool active)
        {
            try
            {
                if (_player == null || _entityName == null)
                {
                    return;
                }
                if (_badge == null)
                {
                    string name = _entityName;
                    _badge = new Badge("troll (crit damage)", () => Badge.QuintessenceIcon(name), Badge.Glyph.Flame, new Color(0.95f, 0.55f, 0.35f));
                }
                if (!_badge.attached)
                {
                    _badge.Attach(_player);
                }
                // Example: _until 105 at time 102.5 gives 2.5 / 5 = 0.5. The value is clamped to
                // 0–1.
                float remainingFraction = active ? Mathf.Clamp01((_until - UnityEngine.Time.time) / Duration) : 0f;
                _badge.Update(remainingFraction, 0);
                _badge.SetActive(active);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries once per second until AppendNote reports done. _noteDone is not reset by ResetRun,
        /// so the note is handled once per session.
        /// </summary>
        private static void NoteTick(float deltaTime)
        {
            try
            {
                if (_noteDone)
                {
                    return;
                }
                if (UnityEngine.Time.time < _nextNoteTry)
                {
                    return;
                }
                _nextNoteTry = UnityEngine.Time.time + 1.0f;
                if (AppendNote())
                {
                    _noteDone = true;
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] troll note failed: " + exception);
            }
        }

        /// <summary>
        /// Reaches the localization string sets through reflection. Returning false means "retry
        /// later", used when the type, instance or array is not ready or no matching line exists
        /// yet. Returning true means stop, either because the note was placed or because the
        /// structure cannot be used.
        /// </summary>
        private static bool AppendNote()
        {
            try
            {
                Type resource = AccessTools.TypeByName("GameResources.LocalizationStringResource") ?? AccessTools.TypeByName("LocalizationStringResource");
                if (resource == null)
                {
                    return false;
                }
                // Tries a lowercase property name first, then a capitalised one, at any
                // visibility.
                System.Reflection.PropertyInfo instanceProperty = resource.GetProperty("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) ?? resource.GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                object instance = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;
                if (instance == null)
                {
                    return false;
                }
                System.Reflection.PropertyInfo byLanguageProperty = instance.GetType().GetProperty("stringsByLanguage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (byLanguageProperty == null)
                {
                    Probe.Append("troll: [文案] 没有 stringsByLanguage ✗");
                    // Returns true because a missing property will not appear later, so retrying
                    // is pointless.
                    return true;
                }
                Array sets = byLanguageProperty.GetValue(instance, null) as Array;
                if (sets == null)
                {
                    return false;
                }
                string suffix = "<color=#F25D1C>（本模组：持续期间额外 +30% 暴击伤害）</color>";
                int matched = 0;
                for (int setIndex = 0; setIndex < sets.Length; setIndex++)
                {
                    object set = sets.GetValue(setIndex);
                    if (set == null)
                    {
                        continue;
                    }
                    System.Reflection.FieldInfo stringsField = set.GetType().GetField("strings", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (stringsField == null)
                    {
                        continue;
                    }
                    string[] strings = stringsField.GetValue(set) as string[];
                    // Only column 3 (Simplified Chinese) of each row is examined, so rows with 3 or
                    // fewer entries are skipped.
                    if (strings == null || strings.Length <= 3)
                    {
                        continue;
                    }
                    string line = strings[3];
                    // Lines shorter than 20 characters are skipped.
                    if (string.IsNullOrEmpty(line) || line.Length < 20)
                    {
                        continue;
                    }
                    // Only lines containing TextHint are treated as the troll description.
                    if (line.IndexOf(TextHint, StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }
                    // A line that already carries the marker counts as matched without appending
                    // again, so repeated passes never stack the suffix.
                    if (line.IndexOf("本模组", StringComparison.Ordinal) >= 0)
                    {
                        matched++;
                        continue;
                    }
                    // The element is replaced inside the array obtained from the set, so anything
                    // reading that array afterwards sees the extended text.
                    strings[3] = line + suffix;
                    matched++;
                    Probe.Append("troll: [文案] ★已往第 " + setIndex + " 行追加说明 ✓（" + strings[3].Length + " 字 ✓）");
                }
                if (matched == 0)
                {
                    Probe.Append("troll: [文案] 没找到含「" + TextHint + "」的说明行 ✗");
                }
                // True when at least one line was found, whether newly extended or already marked.
                return matched > 0;
            }
            catch (System.Exception exception)
            {
                Probe.Append("troll: [文案] 出错：" + exception.GetType().Name + " ✗");
                // An exception also ends the retries.
                return true;
            }
        }

        /// <summary>
        /// The result depends only on whether Quintessence.Use was found.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                bool ok = _use != null;
                string line = "self-check troll: Quintessence.Use=" + (_use != null ? "ok" : "MISSING") + ", crit damage +" + (CritDamageBonus * 100).ToString("0") + "% (PercentPoint) for " + Duration.ToString("0.#") + "s -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(line);
                if (!ok)
                {
                    Plugin.Log?.LogError("[STRONGERITEMS] " + line);
                }
            }
            catch (Exception exception)
            {
                Probe.Append("self-check troll failed: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// A postfix on Character.Awake remembers the latest player character and registers a tick.
    /// Once a second, while BalanceSettings.Items is on, the tick passes every named inventory item
    /// to a fixed list of per-item Enforce methods.
    /// </summary>
    internal static class TweakEnforcementPatch
    {
        private static Character _player;
        private static float _timer;
        private static int _reapplies;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void AttachToPlayer(Character __instance)
        {
            try
            {
                // Non-player characters are ignored. Each later player Awake replaces the stored
                // character.
                if (__instance == null || __instance.type != Character.Type.Player)
                {
                    return;
                }
                _player = __instance;
                // Register ignores the duplicate, so repeated player spawns keep a single
                // callback.
                Ticker.Register(Tick);
                Probe.Append("tweak enforcement: 已启动（每 1 秒核对一次背包里的道具，换图/读档被重置会自动改回）");
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] tweak enforcement attach failed: " + exception);
            }
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (_player == null || !BalanceSettings.Items)
                {
                    return;
                }
                // The countdown uses scaled deltaTime. Because _timer starts at 0, the first pass
                // runs immediately and later passes are one second apart.
                _timer -= deltaTime;
                if (_timer > 0f)
                {
                    return;
                }
                _timer = 1f;

                Inventory inventory = _player.playerComponents != null ? _player.playerComponents.inventory : null;
                IList<Item> items = inventory != null && inventory.item != null ? inventory.item.items : null;
                if (items == null)
                {
                    return;
                }

                for (int index = 0; index < items.Count; index++)
                {
                    Item item = items[index];
                    // Entries without a name are skipped before any Enforce call.
                    if (item == null || item.name == null)
                    {
                        continue;
                    }
                    // An exception from any Enforce call reaches the outer catch and ends this
                    // whole pass, including items not yet visited. The next pass runs a second
                    // later.
                    ItemDataTweaksPatch.Enforce(item);
                    DoomsdayPatch.Enforce(item);
                    ChimerasFangPatch.Enforce(item);
                    ContaminatedCorePatch.Enforce(item);
                    HolyFootstepsPatch.Enforce(item);
                    SylphidsWingPatch.Enforce(item);
                    DarkCloudsPatch.Enforce(item);
                    BattlefieldCupPatch.Enforce(item);
                    IronArmorPatch.Enforce(item);
                    EvilSwordPatch.Enforce(item);
                    ScepterOfWhispersPatch.Enforce(item);
                    DesairPatch.Enforce(item);
                    SymbolOfDeathPatch.Enforce(item);
                    DecadenceSwordPatch.Enforce(item);
                    RedStarPatch.Enforce(item);
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] tweak enforcement failed: " + exception);
            }
        }
    }

    /// <summary>
    /// A transpiler rewrites each castclass to UI.Upgrades.Panel in UIManager.Update into isinst.
    /// isinst yields null instead of throwing InvalidCastException when the object is of a
    /// different type.
    /// </summary>
    internal static class UIManagerCastPatch
    {
        private static bool _installed;
        /// <summary>
        /// Counts rewritten instructions. Harmony enumerates the transpiler while Patch runs, so
        /// the value is final by the time the Probe line after Patch reports it.
        /// </summary>
        private static int _replaced;

        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            System.Reflection.MethodInfo method = AccessTools.Method(typeof(UI.UIManager), "Update", Type.EmptyTypes);
            if (method == null)
            {
                Probe.Append("ui-cast: UI.UIManager.Update NOT FOUND - 原版强转没法修（不影响其它功能）");
                return;
            }

            // The transpiler is looked up by its string name, so renaming Transpiler requires
            // changing this string.
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(UIManagerCastPatch).GetMethod("Transpiler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
            Probe.Append("ui-cast: 已修 UI.UIManager.Update 的 (UI.Upgrades.Panel)dialogue 强转（改成安全转换 castclass -> isinst，命中 " + _replaced + " 处）⇒ 按 Esc 关背包不再抛 InvalidCastException ✓");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // castclass and isinst both pop one reference and push one, so swapping the opcode
            // keeps the stack balanced. Every other instruction passes through unchanged.
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Castclass)
                {
                    Type typeOperand = instruction.operand as Type;
                    if (typeOperand != null && typeOperand == typeof(UI.Upgrades.Panel))
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Isinst;
                        _replaced++;
                        Probe.Append("ui-cast: [IL] castclass UI.Upgrades.Panel -> isinst（第 " + _replaced + " 处 ✓）");
                    }
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Passes only if Update exists and at least one cast was rewritten.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                System.Reflection.MethodInfo method = AccessTools.Method(typeof(UI.UIManager), "Update", Type.EmptyTypes);
                bool ok = method != null && _replaced > 0;
                string line = "self-check ui-cast: UIManager.Update=" + (method != null ? "ok" : "MISSING") + ", transpiled=" + _replaced + " (castclass UI.Upgrades.Panel -> isinst) -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(line);
                if (!ok)
                {
                    Plugin.Log?.LogError("[STRONGERITEMS] " + line);
                }
            }
            catch (Exception exception)
            {
                Probe.Append("self-check ui-cast failed: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// A 0.25-second tick locks onto the current weapon's ValueGauge when the weapon's names match.
    /// A prefix on ValueGauge.Add(float) then multiplies amounts added to that gauge by the sum of
    /// skill cooldown speed and attack speed.
    /// </summary>
    internal static class UnknownKingManaPatch
    {
        private const float TickInterval = 0.25f;

        private static float _next;

        private static int _playerId;

        private static ValueGauge _gauge;

        private static Character _owner;

        private static int _log;

        /// <summary>
        /// Tick is registered before patching, so the lock-on keeps running even if the patch
        /// fails.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);

            try
            {
                // The explicit parameter list selects the Add(float) overload.
                System.Reflection.MethodInfo addFloat = AccessTools.Method(typeof(ValueGauge), "Add", new Type[] { typeof(float) });
                if (addFloat == null)
                {
                    Probe.Append("unknown king: 找不到 ValueGauge.Add ✗");
                    return;
                }
                harmony.Patch(addFloat, prefix: new HarmonyMethod(AccessTools.Method(typeof(UnknownKingManaPatch), "BeforeAdd")));
                Probe.Append("unknown king: 已挂 ValueGauge.Add 前缀 ✓（无名之王魔力获取随技能冷却速度 × 攻击速度）");
            }
            catch (Exception exception)
            {
                Probe.Append("unknown king: 安装失败 ✗ " + exception.GetType().Name + "：" + exception.Message);
            }
        }

        internal static void ResetRun()
        {
            _gauge = null;
            _owner = null;
            _playerId = 0;
        }

        /// <summary>
        /// Because amount is passed by ref, the original Add receives the scaled value. The prefix
        /// returns void, so the original always runs. Example: cooldown speed 1.2 and attack speed
        /// 1.5 give a multiplier of 2.7, turning an amount of 10 into 27.
        /// </summary>
        private static void BeforeAdd(ValueGauge __instance, ref float amount)
        {
            try
            {
                // Scaling applies only when the gauge is the same instance that Tick locked, and
                // an owner is set.
                if (__instance == null || _gauge == null || __instance != _gauge || _owner == null)
                {
                    return;
                }

                double cooldown = _owner.stat.GetFinal(Kind.SkillCooldownSpeed);
                double attackSpeed = _owner.stat.GetFinal(Kind.AttackSpeed);
                // Non-positive stat values count as 1.0, so with both unset the multiplier is 2.
                if (cooldown <= 0.0) cooldown = 1.0;
                if (attackSpeed <= 0.0) attackSpeed = 1.0;
                float multiply = (float)(cooldown + attackSpeed);
                amount = amount * multiply;
                if (_log < 12)
                {
                    _log++;
                    Probe.Append("unknown king: 魔力获取 ×" + multiply.ToString("0.###") + "（技能冷却速度 " + cooldown.ToString("0.##") + " + 攻速 " + attackSpeed.ToString("0.##") + "，本段 " + amount.ToString("0.##") + "，第 " + _log + " 次）");
                }
            }
            catch
            {
            }
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (UnityEngine.Time.time < _next)
                {
                    return;
                }
                _next = UnityEngine.Time.time + TickInterval;

                // Any missing link in the chain from player to current weapon clears the lock,
                // which stops scaling.
                Character player = ItemCopies.CurrentPlayer();
                if (player == null || player.playerComponents == null || player.playerComponents.inventory == null
                    || player.playerComponents.inventory.weapon == null || player.playerComponents.inventory.weapon.current == null)
                {
                    _gauge = null;
                    _owner = null;
                    return;
                }

                Weapon weapon = player.playerComponents.inventory.weapon.current;
                // The match uses either the object name or the display name, joined into one
                // string.
                string probeName = weapon.name + "|" + weapon.displayName;
                bool isKing = probeName.IndexOf("无名之王", System.StringComparison.Ordinal) >= 0
                    || probeName.IndexOf("UnknownKing", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isKing)
                {
                    _gauge = null;
                    _owner = null;
                    return;
                }

                // If the weapon's gauge is not a ValueGauge, the method returns without touching
                // the existing lock.
                ValueGauge gauge = weapon.gauge as ValueGauge;
                if (gauge == null)
                {
                    return;
                }

                // The lock is only re-set when the gauge or the player changes, so the Probe line
                // appears once per change.
                if (_gauge != gauge || _owner != player)
                {
                    _gauge = gauge;
                    _owner = player;
                    Probe.Append("unknown king: 已锁定 '" + weapon.displayName + "' 的魔力条 ✓（之后每次加魔力都会按 技能冷却速度 × 攻击速度 放大）");
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] unknown king tick failed: " + exception);
            }
        }

        /// <summary>
        /// Checks that the gauge type resolves by name and that both stat kinds are non-null.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                bool gaugeClass = AccessTools.TypeByName("Characters.Gear.Weapons.Gauges.ValueGauge") != null;
                bool kinds = Kind.SkillCooldownSpeed != null && Kind.AttackSpeed != null;
                Probe.Append("self-check unknown king: 类型=" + (gaugeClass ? "ok" : "MISSING") + " Stat.Kind=" + (kinds ? "ok" : "MISSING") + " -> " + ((gaugeClass && kinds) ? "PASS" : "FAIL"));
            }
            catch (Exception exception)
            {
                Probe.Append("self-check unknown king failed: " + exception.Message);
            }
        }
    }
}
