/*
 * Adds an item effect: when the player freezes or refreshes a freeze on an enemy while holding the
 * item, the enemy takes one extra magic hit and is marked so that its later magic damage is scaled
 * up. AttachToPlayer runs after every Character Awake. When a new player instance appears, it
 * subscribes OnFreeze to that player's freeze events, and it registers Tick. OnFreeze checks Held,
 * calls DealFreezeDamage and writes an expiry time into Marked. AmplifyMagicOnFrozen is installed
 * by Install as a prefix on Health.TakeDamage and reads Marked through IsMarked. All of this state
 * is static and shared, and both Tick and IsMarked remove expired marks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using HarmonyLib;
using UnityEngine;
using Characters.Operations;

namespace StrongerItems
{
    /// <summary>
    /// 冰霜破坏锤（GlacierBreaker）：持有时，玩家冻结（或刷新冻结）一名敌方单位 ⇒
    ///   ① 立即额外命中 1 次 <c>MinFreezeDamage~MaxFreezeDamage</c>（默认 20~40）**魔法**伤害
    ///      （目标当前生命值低于 50% ⇒ 该伤害乘 {@link LowHealthBonus}；同一目标 {@link FreezeHitCooldown} 秒冷却）；
    ///   ② 该单位在 {@link MarkDuration} 秒内受到的魔法伤害乘 {@link MagicDamageMultiplier}（每件物品乘一次，可刷新）。
    /// </summary>
    internal static class GlacierBreakerPatch
    {
        /// <summary>
        /// Held compares this against item names after stripping a "(Clone)" suffix, and the same
        /// name is passed to ItemCopies.CountAtLeastOne to get the exponent for the magic
        /// multiplier.
        /// </summary>
        internal const string ItemName = "GlacierBreaker";
        /// <summary>被标记目标受到的魔法伤害倍率（每件物品乘一次）。</summary>
        internal const double MagicDamageMultiplier = 1.3;
        /// <summary>被冻结目标被标记为"受到魔法伤害增加"的持续时间（秒，可刷新）。</summary>
        internal const float MarkDuration = 3f;

        /// <summary>额外魔法命中的伤害区间（含两端，随机取 1）。</summary>
        internal const int MinFreezeDamage = 20;
        internal const int MaxFreezeDamage = 40;
        /// <summary>低生命加成：命中时目标 <c>health.percent</c> &lt; <see cref="LowHealthThreshold"/> 则 ×<see cref="LowHealthBonus"/>。</summary>
        internal const double LowHealthBonus = 1.5;
        /// <summary>
        /// The comparison is strict, so a target at exactly 50% health gets no bonus.
        /// </summary>
        internal const double LowHealthThreshold = 0.5;
        /// <summary>同一目标两次额外命中之间的最短间隔（秒）。</summary>
        internal const float FreezeHitCooldown = 0.1f;

        /// <summary>
        /// Maps each marked character to its expiry time, measured in Time.unscaledTime. An entry
        /// can stay after it expires until Tick or IsMarked removes it.
        /// </summary>
        private static readonly Dictionary<Character, float> Marked = new Dictionary<Character, float>();
        /// <summary>目标 instanceID → 上次额外命中的时间。</summary>
        private static readonly Dictionary<int, float> LastFreezeHit = new Dictionary<int, float>();
        /// <summary>
        /// A reused buffer for Tick, because Marked cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Character> Expired = new List<Character>();

        private static Character _player;           // 当前玩家 Character
        /// <summary>
        /// This flag is set after the first reflection lookup even if that lookup returned null, so
        /// a failed lookup is not retried from DealFreezeDamage.
        /// </summary>
        private static bool _hitInfoReady;
        private static int _subscribedPlayerId; // 已订阅 status 事件的 Character instanceID
        private static FieldInfo _motionTypeField;
        private static FieldInfo _attributeField;
        private static int _freezes;
        private static int _hits;
        private static int _nullTargetReports;
        /// <summary>
        /// Holds the next unscaled time at which the amplify log may be written, which limits that
        /// log to one line per 3 seconds.
        /// </summary>
        private static float _nextReport;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void AttachToPlayer(Character __instance)
        {
            try
            {
                // Awake fires for every character, so everything except the player is ignored
                // here.
                if (__instance == null || __instance.type != Character.Type.Player) return;
                var id = __instance.GetInstanceID();
                // 换了个 Character 实例 ⇒ 上一局的标记已全部失效
                bool replaced = id != _subscribedPlayerId;
                _player = __instance;
                if (replaced)
                {
                    Marked.Clear();
                    LastFreezeHit.Clear();
                    _subscribedPlayerId = id;
                }
                // Subscribing only on a replacement keeps a repeated Awake of the same instance
                // from adding OnFreeze a second time.
                if (__instance.status != null && replaced)
                {
                    __instance.status.onApplyFreeze += OnFreeze;
                    __instance.status.onRefreshFreeze += OnFreeze;
                    Probe.Append($"glacier breaker: subscribed to '{__instance.name}'.status.onApplyFreeze + onRefreshFreeze " +
                        $"(freeze/refresh -> magic taken x{MagicDamageMultiplier:0.##} for {MarkDuration:0.#}s + {MinFreezeDamage}~{MaxFreezeDamage} magic hit, {FreezeHitCooldown:0.##}s/敌人冷却)");
                }
                Ticker.Register(Tick);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] glacier breaker attach failed: " + ex);
            }
        }

        /// <summary>把 <see cref="AmplifyMagicOnFrozen"/> 作为前缀挂到 Health.TakeDamage(ref Damage, out double)。</summary>
        internal static void Install(Harmony harmony)
        {
            if (harmony == null) return;
            // The out double parameter is matched as a by-ref double, because out and ref share
            // the same reflected type.
            var takeDamage = AccessTools.Method(typeof(Health), "TakeDamage", new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
            if (takeDamage == null)
            {
                Probe.Append("glacier breaker: Health.TakeDamage(ref Damage, out double) NOT FOUND - 魔法增伤没挂上");
                return;
            }
            // As a prefix, this runs before the original method and can change the damage that
            // TakeDamage then applies.
            harmony.Patch(takeDamage, new HarmonyMethod(AccessTools.Method(typeof(GlacierBreakerPatch), nameof(AmplifyMagicOnFrozen))));
        }

        private static void AmplifyMagicOnFrozen(Health __instance, ref Damage damage)
        {
            try
            {
                var victim = __instance != null ? __instance.owner : null;
                // The empty-dictionary check skips all further work on every hit while nothing is
                // marked.
                if (victim == null || Marked.Count == 0) return;
                if (damage.attribute != Damage.Attribute.Magic) return;
                if (!IsMarked(victim)) return;

                double before = damage.percentMultiplier;
                // The existing multiplier is multiplied, not replaced. For example, with a count
                // of 2 the factor is 1.3^2 = 1.69, so a percentMultiplier of 1.0 becomes 1.69.
                damage.percentMultiplier = before * Math.Pow(MagicDamageMultiplier, ItemCopies.CountAtLeastOne(ItemName));
                float now = Time.unscaledTime;
                if (now >= _nextReport)
                {
                    _nextReport = now + 3f;
                    Probe.Append($"glacier breaker: frozen '{victim.name}' takes magic damage x{MagicDamageMultiplier:0.##} (percentMultiplier {before:0.###} -> {damage.percentMultiplier:0.###})");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] glacier breaker amplify failed: " + ex);
            }
        }

        private static void OnFreeze(Character attacker, Character target)
        {
            try
            {
                // Only freezes caused by the current player count, even though the events come
                // from the player's own status.
                if (target == null || attacker == null || attacker != _player) return;
                if (!Held()) return;
                _freezes++;
                // The hit is dealt before the mark is written. On a first freeze the target is not
                // yet marked when the hit lands, but on a refresh the earlier unexpired mark is
                // still in place.
                DealFreezeDamage(target);
                // This overwrites any earlier expiry, so a refresh restarts the full 3 seconds
                // from now.
                Marked[target] = Time.unscaledTime + MarkDuration;
                Probe.Append($"glacier breaker: froze '{target.name}' -> {MinFreezeDamage}~{MaxFreezeDamage} 魔法伤害 + magic damage taken x{MagicDamageMultiplier:0.##} for {MarkDuration:0.#}s (freeze #{_freezes})");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] glacier breaker freeze hook failed: " + ex);
            }
        }

        /// <summary>对刚被冻结的目标额外造成一次魔法伤害。</summary>
        private static void DealFreezeDamage(Character target)
        {
            try
            {
                if (_player == null || target == null || target.health == null) return;
                int id = target.GetInstanceID();
                // The cooldown uses scaled Time.time. It stops apply and refresh events that
                // arrive close together from doubling the hit; for example, a hit at 5.00 blocks a
                // second one at 5.05.
                if (LastFreezeHit.TryGetValue(id, out var last) && Time.time - last < FreezeHitCooldown) return;
                // The timestamp is stored before the damage is built, so a hit that later fails
                // still uses up the cooldown.
                LastFreezeHit[id] = Time.time;

                // Once the table holds more than 512 targets, entries older than 10 seconds are
                // dropped to keep it bounded.
                if (LastFreezeHit.Count > 512)
                {
                    var stale = new List<int>();
                    foreach (var kv in LastFreezeHit)
                        if (Time.time - kv.Value > 10f) stale.Add(kv.Key);
                    for (int i = 0; i < stale.Count; i++) LastFreezeHit.Remove(stale[i]);
                }

                // Random.Range with integers excludes its upper bound, so the +1 makes 40
                // possible.
                int baseDamage = UnityEngine.Random.Range(MinFreezeDamage, MaxFreezeDamage + 1);
                bool lowHealth = target.health.percent < LowHealthThreshold;
                // For example, a base of 30 against a target at 40% health gives 45.
                double amount = lowHealth ? baseDamage * LowHealthBonus : baseDamage;

                var hitTarget = target.GetComponentInChildren<ITarget>();
                if (hitTarget == null)
                {
                    // This warning is logged at most 5 times per process, because the counter is
                    // never reset.
                    if (_nullTargetReports < 5)
                    {
                        _nullTargetReports++;
                        Probe.Append("glacier breaker: 取不到 ITarget（'" + target.name + "' 身上没有 Target 组件？）⇒ 这次额外伤害没打出去");
                    }
                    return;
                }

                // The hit starts as a melee HitInfo, and reflection then overwrites its private
                // motion type and attribute fields.
                var hitInfo = new HitInfo(Damage.AttackType.Melee);
                if (!_hitInfoReady)
                {
                    _motionTypeField = AccessTools.Field(typeof(HitInfo), "_motionType");
                    _attributeField = AccessTools.Field(typeof(HitInfo), "_attribute");
                    _hitInfoReady = true;
                }
                _motionTypeField?.SetValue(hitInfo, Damage.MotionType.Item);
                // If the _attribute field was not found, the attribute is set through
                // ChangeAdaptiveDamageAttribute instead of being forced to Magic.
                if (_attributeField != null) _attributeField.SetValue(hitInfo, Damage.Attribute.Magic);
                else hitInfo.ChangeAdaptiveDamageAttribute(_player);

                // The amount goes through the player's stat, so the player's damage modifiers
                // apply to it, with the target's position as the hit point.
                var damage = _player.stat.GetDamage(amount, (Vector2)target.transform.position, hitInfo);
                _player.TryAttackCharacter(hitTarget, ref damage);
                _hits++;
                Probe.Append($"glacier breaker: freeze hit #{_hits} - base {baseDamage} ({(lowHealth ? "hp<50% -> x1.5 = " + amount.ToString("0.#") : "hp>=50%")}) as independent Item damage on '{target.name}'");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] glacier breaker freeze damage failed: " + ex);
            }
        }

        private static bool IsMarked(Character victim)
        {
            // Marks that have expired are removed lazily here as well as in Tick.
            if (!Marked.TryGetValue(victim, out var until)) return false;
            if (Time.unscaledTime >= until)
            {
                Marked.Remove(victim);
                return false;
            }
            return true;
        }

        internal static void ResetRun()
        {
            // Only marks are cleared; the hit cooldown table and the counters keep their values.
            Marked.Clear();
        }

        /// <summary>移除已到期或已销毁目标的标记。</summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                if (Marked.Count == 0) return;
                Expired.Clear();
                var now = Time.unscaledTime;
                foreach (var kv in Marked)
                    if (kv.Key == null || now >= kv.Value) Expired.Add(kv.Key);
                foreach (var c in Expired) Marked.Remove(c);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] glacier breaker tick failed: " + ex);
            }
        }

        /// <summary>玩家物品栏中是否持有本物品。</summary>
        private static bool Held()
        {
            try
            {
                // Every link in the chain is checked for null, and any missing link means the item
                // is not held.
                Characters.Player.Inventory inventory = _player != null && _player.playerComponents != null ? _player.playerComponents.inventory : null;
                List<Characters.Gear.Items.Item> items = inventory != null && inventory.item != null ? inventory.item.items : null;
                if (items == null) return false;
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item == null || item.name == null) continue;
                    string name = item.name;
                    // Instantiated Unity objects carry a "(Clone)" suffix, which is stripped here
                    // with an ordinal comparison.
                    if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                        name = name.Substring(0, name.Length - "(Clone)".Length);
                    if (name == ItemName) return true;
                }
                return false;
            }
            catch
            {
                // Any exception is treated as the item not being held, which disables the effect
                // instead of breaking the freeze event.
                return false;
            }
        }

        /// <summary>只读自检：验证 TakeDamage 挂点与 HitInfo 的反射字段可用；结论写进日志。</summary>
        internal static void SelfCheck()
        {
            try
            {
                var healthTakeDamage = AccessTools.Method(typeof(Health), "TakeDamage", new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                // These fields reuse the cached values or look them up again, and the results are
                // shared with DealFreezeDamage.
                _motionTypeField = _motionTypeField ?? AccessTools.Field(typeof(HitInfo), "_motionType");
                _attributeField = _attributeField ?? AccessTools.Field(typeof(HitInfo), "_attribute");
                var motionField = _motionTypeField;
                // A missing _attribute field does not fail the check, because DealFreezeDamage has
                // a fallback for it.
                bool ok = healthTakeDamage != null && motionField != null;
                string msg = "self-check glacier breaker: Health.TakeDamage=" + (healthTakeDamage != null ? "ok" : "MISSING") +
                    ", HitInfo._motionType=" + (motionField != null ? "ok" : "MISSING") +
                    ", HitInfo._attribute=" + (_attributeField != null ? "ok" : "MISSING") + " " +
                    $"=> {(ok ? "PASS" : "FAIL")} (magic x{MagicDamageMultiplier:0.##} for {MarkDuration:0.#}s, {MinFreezeDamage}~{MaxFreezeDamage} **魔法**伤害 {FreezeHitCooldown:0.##}s/敌人冷却(apply+refresh), hp<{LowHealthThreshold * 100:0.#}% x{LowHealthBonus:0.##}, freezes={_freezes}, hits={_hits})";
                Probe.Append(msg);
                // Only a failing check is also sent to the error log; a passing one goes to Probe
                // alone.
                if (!ok) Plugin.Log?.LogError("[STRONGERITEMS] " + msg);
            }
            catch (Exception ex) { Probe.Append("self-check glacier breaker failed: " + ex.Message); }
        }
    }
}
