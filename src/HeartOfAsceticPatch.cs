/*
 * Lowers the player's incoming damage as health drops, while the HeartOfAscetic item is in the
 * inventory. A Harmony postfix on Character.Awake records the player-type character and hands Tick
 * to Ticker. Tick runs its work at most once per 0.25 s. It turns the current health percent into
 * a reduction with ReductionFor, multiplies that by the ItemCopies count and clamps the result to
 * 1. ApplyStat then keeps a single shared Stat.Values entry (Percent, TakingDamage, 1 - reduction)
 * attached to the player's stat and updates the badge. Detach removes that entry when the item is
 * gone, the reduction is near zero, the player changes or ResetRun is called.
 */
using System;
using Characters;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace StrongerItems
{
    // 苦行者之心 (HeartOfAscetic)：血条越低，受到的伤害越低；面板直接标出来
    // (TakingDamage)，和 "Damage taken" 用的是同一个面板。
    //
    //   hp 100% -> 0%      hp 30% -> 30%      hp <=30% -> 保持 30%
    //
    // 曲线（max 30% at <=30%）：
    //   mult = 1 - 0.3 / 0.7 * (1 - hp%)   (hp>=0.3)
    //        = 1 - 0.3                       (hp<0.3，封顶)
    // 没覆盖的 hp∈(0.3,1) 用线性插值：mult = 1 - 0.3*(1-hp)/0.7。
    //
    // 挂在 Stat.Kind.TakingDamage（面板里的 "Damage taken"）上，传 `1 - reduction`。
    internal static class HeartOfAsceticPatch
    {
        /// <summary>
        /// Tick drives this badge. Its fill is reduction / MaxReduction and its label is the
        /// rounded percent. With two copies at 30% HP the reduction is 0.6, so the fill is 2.0 and
        /// the label is 60.
        /// </summary>
        static readonly Badge AsceticBadge = new Badge(
            "heart of ascetic (damage reduction)",
            () => Badge.ItemIcon(ItemName),
            Badge.Glyph.Flame, new Color(0.9f, 0.7f, 0.4f, 1f));

        internal const string ItemName = "HeartOfAscetic";
        internal const double MaxReduction = 0.30;   // 30% 减伤
        internal const double PeakHealthPercent = 0.30;
        static Characters.Character _player;
        /// <summary>
        /// The one Stat.Values instance attached to the player's stat while the reduction is
        /// active. Null means nothing is attached, and the next ApplyStat attaches a fresh
        /// instance.
        /// </summary>
        static Characters.Stat.Values _values;
        static float _lastReduction;
        /// <summary>
        /// Countdown in seconds that throttles Tick. Tick refills it to 0.25 whenever it does its
        /// work.
        /// </summary>
        static float _badgeTimer;
        /// <summary>
        /// Set once a reduction has been applied. Only after that does losing the item detach the
        /// badge.
        /// </summary>
        static bool _badgeSeen;
        /// <summary>
        /// Counts stat refreshes made by ApplyStat. SelfCheck reports it.
        /// </summary>
        static int _applied;
        /// <summary>
        /// Unscaled time before which ApplyStat writes no further Probe report.
        /// </summary>
        static float _nextReport;

        [HarmonyPostfix, HarmonyPatch(typeof(Characters.Character), "Awake")]
        static void AttachToPlayer(Characters.Character __instance)
        {
            try
            {
                // Awake of any non-player character is ignored.
                if (__instance == null || __instance.type != Characters.Character.Type.Player) return;
                // When a different player instance appears, the modifier is removed from the old
                // one first. _values is cleared, so the next ApplyStat attaches to the new player.
                if (_player != null && _player != __instance) Detach(_player);
                _player = __instance;
                Ticker.Register(Tick);
                Probe.Append($"heart of ascetic: watching player '{__instance.name}' (TakingDamage 面板显示，max {MaxReduction * 100:0.#}% at {PeakHealthPercent * 100:0.#}% HP)");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[STRONGERITEMS] heart of ascetic attach failed: {ex}");
            }
        }

        internal static void Install(Harmony harmony)
        {
            Probe.Append("heart of ascetic: 使用 Stat.Kind.TakingDamage 挂减伤（面板显示 Damage taken）");
        }

        internal static void ResetRun()
        {
            // Only the stat modifier is removed. _player stays set, and the next Tick detaches
            // again if the item is no longer held.
            Detach(_player);
            _lastReduction = 0f;
            _badgeSeen = false;
            _applied = 0;
        }

        static void Tick(float deltaTime)
        {
            try
            {
                _badgeTimer -= deltaTime;
                // The work below runs only when the countdown has expired, so at most every 0.25 s
                // however often Tick is called.
                if (_badgeTimer > 0f) return;
                _badgeTimer = 0.25f;
                var pl = _player;
                // A missing player, missing health or the item not being held takes the stat
                // modifier off. The badge is also hidden if it was ever shown.
                if (pl == null || pl.health == null || !Held())
                {
                    Detach(pl);
                    _lastReduction = 0f;
                    if (_badgeSeen) AsceticBadge.Detach();
                    return;
                }
                // At 65% HP, t = 0.35 / 0.7 = 0.5, so the reduction is 0.15; with two copies it
                // becomes 0.30.
                double reduction = ReductionFor(pl.health.percent) * ItemCopies.CountAtLeastOne(ItemName);
                // The clamp keeps the TakingDamage factor at or above 0. For example, four copies
                // at 30% HP would give 1.2, which is clamped to 1.0, so the factor becomes 0.
                if (reduction > 1.0) reduction = 1.0;
                _lastReduction = (float)reduction;
                _badgeSeen = true;
                ApplyStat(pl, reduction);
                AsceticBadge.Attach(pl);
                AsceticBadge.Update((float)(reduction / MaxReduction), (int)Math.Round(reduction * 100.0));
                AsceticBadge.SetActive(reduction > 0);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[STRONGERITEMS] heart of ascetic tick failed: {ex}");
            }
        }

        static void ApplyStat(Characters.Character pl, double reduction)
        {
            try
            {
                if (pl == null || pl.stat == null) return;
                // At full health ReductionFor returns 0. Below this threshold the entry is removed
                // rather than kept at a factor of ×1.
                if (reduction <= 0.0001)
                {
                    Detach(pl);
                    return;
                }
                // A reduction of 0.15 gives a factor of 0.85.
                double taken = 1.0 - reduction;  // Stat.Kind.TakingDamage 的累乘系数
                // The entry is created and attached only once. Later calls change values[0].value
                // in place, so repeated ticks never attach duplicates.
                if (_values == null)
                {
                    _values = new Characters.Stat.Values(new Characters.Stat.Value[]
                    {
                        new Characters.Stat.Value(Characters.Stat.Category.Percent,
                            Characters.Stat.Kind.TakingDamage, taken)
                    });
                    pl.stat.AttachValues(_values);
                }
                else _values.values[0].value = taken;
                // The stat is recomputed so the value changed in place takes effect.
                pl.stat.Update();
                _applied++;
                float now = Time.unscaledTime;
                // Unscaled time keeps the five-second report interval running even when the game's
                // time scale is changed.
                if (now >= _nextReport)
                {
                    _nextReport = now + 5f;
                    Probe.Append($"heart of ascetic: hp {pl.health.percent * 100:0.#}% -> 减伤 {reduction * 100:0.#}% ⇒ Damage taken ×{taken:0.###}（面板）");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[STRONGERITEMS] heart of ascetic stat failed: {ex}");
            }
        }

        static void Detach(Characters.Character pl)
        {
            try
            {
                // With nothing attached there is nothing to remove.
                if (_values == null) return;
                // A null argument falls back to the remembered player.
                var target = pl != null ? pl : _player;
                if (target != null && target.stat != null)
                {
                    target.stat.DetachValues(_values);
                    target.stat.Update();
                }
                // _values is cleared even when there was no stat to detach from, so the next
                // ApplyStat always attaches a new entry.
                _values = null;
            }
            catch { _values = null; }
        }

        /// <summary>
        /// The curve is linear between the two endpoints. At 70% HP, t = 0.3 / 0.7 ≈ 0.4286, so the
        /// result is 0.3 × t ≈ 0.12857. Health above 1 returns 0, and any value at or below 0.3,
        /// including negative ones, returns the 0.3 cap.
        /// </summary>
        internal static double ReductionFor(double healthPercent)
        {
            if (healthPercent >= 1.0) return 0.0;
            if (healthPercent <= PeakHealthPercent) return MaxReduction;  // 封顶
            // 线性插值：0.3/0.7*(1-hp)，hp 从 30% 到 100% 对应 30% -> 0%。
            double t = (1.0 - healthPercent) / (1.0 - PeakHealthPercent);
            return MaxReduction * t;
        }

        static bool Held()
        {
            try
            {
                // A break anywhere in the player → components → inventory → items chain counts as
                // not held.
                var inv = _player != null && _player.playerComponents != null ? _player.playerComponents.inventory : null;
                var items = inv != null && inv.item != null ? inv.item.items : null;
                if (items == null) return false;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.name == null) continue;
                    string n = it.name;
                    // Unity appends "(Clone)" to instantiated objects. The suffix is stripped so
                    // the exact ordinal comparison with ItemName can match.
                    if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - "(Clone)".Length);
                    if (n == ItemName) return true;
                }
                return false;
            }
            catch { return false; }
        }

        internal static void SelfCheck()
        {
            try
            {
                // Looking up the enum member as a static field confirms that TakingDamage exists
                // in this game build.
                bool statOk = AccessTools.Field(typeof(Characters.Stat.Kind), "TakingDamage") != null;
                // 曲线：100%->0, 70%->12.857%, 30%->30%, 10%->30% (封顶)
                double at100 = ReductionFor(1.00);
                double at70 = ReductionFor(0.70);
                double at30 = ReductionFor(0.30);
                double at10 = ReductionFor(0.10);
                // The 70% case expects 0.3 / 0.7 × 0.3 ≈ 0.12857. Each point must match within
                // 1e-9.
                bool curveOk = Math.Abs(at100 - 0.0) < 1e-9
                             && Math.Abs(at70 - (0.30 / 0.70 * 0.30)) < 1e-9
                             && Math.Abs(at30 - 0.30) < 1e-9
                             && Math.Abs(at10 - 0.30) < 1e-9;
                bool ok = statOk && curveOk;
                string line = $"self-check heart of ascetic: TakingDamage={(statOk ? "ok" : "MISSING")}, "
                    + $"curve 100%->{at100 * 100:0.##}% 70%->{at70 * 100:0.##}% 30%->{at30 * 100:0.##}% 10%->{at10 * 100:0.##}% "
                    + $"=> {(ok ? "PASS" : "FAIL")} (max {MaxReduction * 100:0.#}% at {PeakHealthPercent * 100:0.#}% HP, applied={_applied})";
                Probe.Append(line);
                // A failing check is also written to the BepInEx error log, not only to Probe.
                if (!ok) Plugin.Log?.LogError($"[STRONGERITEMS] {line}");
            }
            catch (Exception ex) { Probe.Append($"self-check heart of ascetic failed: {ex.Message}"); }
        }
    }
}
