/*
 * Adds effects to several top-tier items that their stat tables don't carry. A ticker callback
 * reads the current player's inventory, inscriptions and abilities on two schedules. From that it
 * keeps percent-point stat Values attached, rescaled or detached. Harmony prefixes and postfixes
 * on game methods handle the event-driven parts: stack caps and grants, enemy-count floors, damage
 * motion types, crit suppression and poison scaling. The tick and the patches share static fields
 * that are tied to the current player. A player change, or ResetRun, detaches what was attached
 * and clears caches. Nothing has effect until Install has run, and failures are logged on a
 * throttle instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Items;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Projectiles;
using static Characters.Stat;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 杰作装备：没写进 stats 的特效。
    /// - 狂战士的手套：当前血量越低，暴击率越高（血量 ≤30% 时最多 +30%）。
    /// - 资深勇士的手套：勇气刻印个数 → 伤害 +20%/个。
    /// - 盛开的刀刃碎片：失血过多刻印个数 → 暴击率 +5%/个。
    /// - 斗士的腰带：「附近的敌人」始终至少算 4 个（不超过原版上限）。判定点在 FightersBelt.GetCountWithinRange 和 StatByCountsWithinRange.GetCountWithinRange。
    /// - 血色冕旒冠（CrownOfThorns）：层数上限 = 原版 × (不幸刻印个数 + 1)，直接改能力上的 _maxStack（见 UpdateCrownCap）；暴击时按杰作刻印个数补层。
    /// - 渴望之杯（CupOfFate）：分解可分解的预兆刻印装备时额外 +2 层。
    /// - 资深猎人的靴子：箭矢与横扫伤害视为疾驰伤害（只改伤害类型 motionType=Dash，不改任何数值）。
    /// - 真品瘟疫石像（StoneOfPlague）：石像层数 → 中毒伤害 +10%/层（只改中毒本跳伤害）。
    /// - 大贤者的时间（TimeofSage）：冷却中技能层数 +2；真实冷却技能 ≥2 个时额外触发「觉悟波动」。
    /// - 恐惧木刻像（WoodStatue）：挂着的保险能力（_detachTime ≥ 9 秒）还没被摘除时，暴击率 +10% 且暴击伤害 +20pt。
    /// 挂载走 Stat.AttachValues + 运行时改 Values.value + Update，状态复位用 DetachValues。
    /// 资源就绪前安装会延后，资源就绪后补装。
    /// </summary>
    internal static class MasterpieceEffectPatch
    {
        private const string Tag = "masterpiece effect";
        /// <summary>
        /// The tick runs the health-driven glove update every 0.1 s of unscaled time, and every
        /// other update every 0.5 s.
        /// </summary>
        private const float HotInterval = 0.1f;
        private const float SlowInterval = 0.5f;
        /// <summary>
        /// Floor for the nearby-enemy count. It is itself capped by the patched component's own
        /// _max, so a _max of 2 gives a floor of 2 and a negative _max gives 0.
        /// </summary>
        private const int BeltMinEnemies = 4;
        /// <summary>
        /// Together with GloveHpCap: at or below 30% health the glove reaches its full 0.30 crit
        /// chance per copy, and above that it scales linearly with health lost (see UpdateGlove).
        /// </summary>
        private const double GloveMaxCrit = 0.30;
        private const double GloveHpCap = 0.30;
        private const double HeroDamagePerBrave = 0.20;
        private const double ShardCritPerBleed = 0.05;
        private const int CupStacksPerDiscard = 2;
        private const int SageExtraStacks = 2;
        private const double PlaguePoisonPerStack = 0.10;
        private const double WoodCritChance = 0.10;
        private const double WoodCritDamage = 0.20;
        /// <summary>
        /// Once the boot-arrow registry holds more entries than this, it is emptied in one go
        /// before the next arrow is recorded, which keeps its size bounded without pruning single
        /// entries.
        /// </summary>
        private const int SweepArrowRegistryCap = 512;

        /// <summary>
        /// The character that the attached Values belong to. When ItemCopies.CurrentPlayer returns
        /// a different object, everything is detached from this one before it is replaced.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// Each single-value effect keeps a triple: its Values, whether they are attached, and the
        /// last value written. The last value is NaN whenever nothing is attached, so no stale
        /// number can match a new target.
        /// </summary>
        private static Values _gloveValues;
        private static Values _heroValues;
        private static Values _shardValues;
        private static Values _woodValues;
        private static bool _gloveAttached;
        private static bool _heroAttached;
        private static bool _shardAttached;
        private static bool _woodAttached;
        private static double _gloveApplied = double.NaN;
        private static double _heroApplied = double.NaN;
        private static double _shardApplied = double.NaN;
        /// <summary>
        /// Copy count the wood-statue Values were last scaled by; UpdateWoodStatue rewrites the
        /// Values only when the count differs from this.
        /// </summary>
        private static int _woodCopies = 1;
        /// <summary>
        /// Wood-statue marker: -1 after DetachAll, 0 while inactive, 1 once attached and active.
        /// Rescaling in UpdateWoodStatue only happens while it is 1.
        /// </summary>
        private static int _woodLoggedActive = -1;
        private static int _woodProbe;
        private static float _nextHotTick;
        private static float _nextSlowTick;
        private static float _nextIssueLog;
        /// <summary>
        /// Number of Apply problems echoed to Probe; LogApplyIssue stops at three until ResetRun
        /// zeroes it.
        /// </summary>
        private static int _applyIssues;
        /// <summary>
        /// _installed guards against patching twice; _installWaitRegistered ensures
        /// WaitForGameReady is registered on the ticker at most once; _subscribed is cleared on a
        /// player change so the damage handler is attached to the new character.
        /// </summary>
        private static bool _installed;
        private static bool _installWaitRegistered;
        private static bool _subscribed;

        /// <summary>
        /// Handles to private game members, looked up by name through AccessTools on first use and
        /// then cached. When a handle is null, the patch that needs it returns without acting.
        /// </summary>
        private static FieldInfo _abilityField;
        private static FieldInfo _crownStackField;
        private static FieldInfo _crownMaxStackField;
        private static FieldInfo _beltMaxField;
        private static FieldInfo _beltStatMaxField;
        private static FieldInfo _hitInfoField;
        private static FieldInfo _hitInfoMotionField;
        private static FieldInfo _statPerStackField;
        private static FieldInfo _statOwnerField;
        private static MethodInfo _crownUpdateStack;
        /// <summary>
        /// Each *Probe counter caps how many times its message is sent to Probe. Most stop at 5, 8
        /// or 10, and ResetRun zeroes most of them.
        /// </summary>
        private static int _crownProbe;
        /// <summary>
        /// Original _maxStack of each crown ability, keyed by the ability object's hash code.
        /// UpdateCrownCap always multiplies this stored base and never the value it wrote on an
        /// earlier tick.
        /// </summary>
        private static readonly Dictionary<int, int> _crownBaseCap = new Dictionary<int, int>();
        private static int _cupProbe;
        /// <summary>
        /// Cup stack captured in the TryStackUp prefix and consumed by the postfix; -1 means there
        /// is no valid reading.
        /// </summary>
        private static int _fateBeforeStack = -1;
        /// <summary>
        /// Gear whose discard the TryStackUp postfix last settled; its OnDestroy adds nothing more.
        /// </summary>
        private static Gear _fateSettledGear;
        private static int _beltProbe;
        private static int _bootProbe;
        private static int _bootArrowProbe;
        private static int _bootSweepProbe;
        private static int _bootNoCritProbe;
        /// <summary>
        /// Time.time (scaled) until which the player's ranged Dash damage may not crit; it is set
        /// by a boot sweep.
        /// </summary>
        private static float _bootNoCritUntil;
        /// <summary>
        /// Projectile instance ID mapped to the Time.time at which its boot-arrow status expires,
        /// which is 4 seconds after Fire.
        /// </summary>
        private static readonly Dictionary<int, float> _bootArrows = new Dictionary<int, float>();
        /// <summary>
        /// Next allowed Probe time per stat Kind index, used by Apply to space progress messages 5
        /// seconds apart.
        /// </summary>
        private static readonly Dictionary<int, float> _nextProbe = new Dictionary<int, float>();

        /// <summary>
        /// Idempotent entry point. If the common resource singleton isn't available yet, it
        /// registers WaitForGameReady once and returns, so repeated early calls never add extra
        /// waiters.
        /// </summary>
        internal static void Install()
        {
            if (_installed)
            {
                return;
            }
            if (!GameReady())
            {
                if (!_installWaitRegistered)
                {
                    _installWaitRegistered = true;
                    Ticker.Register(WaitForGameReady);
                    Probe.Append(Tag + ": 资源未就绪，补丁延后安装（等 CommonResource）");
                }
                return;
            }
            DoInstall();
        }

        /// <summary>
        /// Any exception raised while touching the resource singleton counts as not ready rather
        /// than propagating.
        /// </summary>
        private static bool GameReady()
        {
            try
            {
                return GameResources.CommonResource.instance != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This stays registered after installation; the _installed check turns every later call
        /// into an immediate return.
        /// </summary>
        private static void WaitForGameReady(float deltaTime)
        {
            if (_installed || !GameReady())
            {
                return;
            }
            DoInstall();
        }

        private static void DoInstall()
        {
            if (_installed)
            {
                return;
            }
            // _installed is set before patching so a nested call returns at once. It is cleared
            // again in the catch, so a later Install or WaitForGameReady call can retry.
            _installed = true;
            try
            {
                // PatchAll on this type applies every [HarmonyPatch] method in it. If patching
                // throws, the Tick registration below is never reached.
                new Harmony("StrongerItems.MasterpieceEffect").PatchAll(typeof(MasterpieceEffectPatch));
                Ticker.Register(delta => Tick());
                Probe.Append(Tag + ": 已启动（狂战士手套暴击率/勇士手套伤害/刀刃碎片暴击/斗士腰带 4 敌/冕旒冠上限/渴望之杯 2 层/靴子疾驰箭/瘟疫石像毒伤/大贤者 2 层/木刻像暴击）");
            }
            catch (Exception ex)
            {
                _installed = false;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece effect install failed: " + ex);
                }
                Probe.Append(Tag + ": 安装失败 -> " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns run-scoped state to its start values. DetachAll runs first, while _player still
        /// refers to the character holding the Values. Registries, base caps, probe counters and
        /// throttles are cleared next. _player itself is kept, and clearing _subscribed makes the
        /// next tick resubscribe the damage handler. Zeroing both schedule times makes that tick
        /// run the fast and slow updates at once.
        /// </summary>
        internal static void ResetRun()
        {
            DetachAll();
            _bootFiring = false;
            _fateBeforeStack = -1;
            _bootArrows.Clear();
            _crownBaseCap.Clear();
            _nextProbe.Clear();
            _cupBefore = -1;
            _crownProbe = 0;
            _cupProbe = 0;
            _beltProbe = 0;
            _bootProbe = 0;
            _bootSweepProbe = 0;
            _bootNoCritProbe = 0;
            _bootNoCritUntil = 0f;
            _bootDetectProbe = 0;
            _poisonBonus = 0.0;
            _plagueStacks = 0;
            _plagueLoggedStacks = 0;
            _nextPlagueProbe = 0f;
            _poisonProbe = 0;
            _sageProbe = 0;
            _sageWaveProbe = 0;
            _sageIdleProbe = 0;
            _nextSageIdleProbe = 0f;
            _woodProbe = 0;
            _woodLoggedActive = -1;
            _subscribed = false;
            _nextHotTick = 0f;
            _nextSlowTick = 0f;
            _nextIssueLog = 0f;
            _applyIssues = 0;
        }

        private static void Tick()
        {
            // Unscaled time keeps the schedule running independently of the game's time scale. The
            // boot and sage code further down uses scaled Time.time instead.
            float now = Time.unscaledTime;
            bool hotDue = now >= _nextHotTick;
            bool slowDue = now >= _nextSlowTick;
            if (!hotDue && !slowDue)
            {
                return;
            }
            try
            {
                Character pl = ItemCopies.CurrentPlayer();
                // With no current player, anything attached to the previous one is detached and
                // _player is forgotten, so the next player found is treated as new.
                if (pl == null)
                {
                    if (_player != null)
                    {
                        DetachAll();
                    }
                    _player = null;
                    return;
                }
                if (!ReferenceEquals(pl, _player))
                {
                    // 新局（角色变了）：旧 Values 属于上局角色，先摘掉再换。
                    if (_player != null)
                    {
                        DetachAll();
                    }
                    _player = pl;
                    _subscribed = false;
                }
                if (!_subscribed)
                {
                    // 暴击时给血色冕旒冠补层（换角色后重新挂上）
                    SubscriptionKeeper.KeepAlive(pl, "onGaveDamage", (GaveDamageDelegate)OnPlayerGaveDamage, Tag);
                    _subscribed = true;
                }
                if (hotDue)
                {
                    _nextHotTick = now + HotInterval;
                    // Each update goes through Safe on its own, so an exception in one effect
                    // doesn't stop the others in the same tick.
                    Safe("glove", UpdateGlove);
                }
                if (slowDue)
                {
                    _nextSlowTick = now + SlowInterval;
                    Safe("hero", UpdateHeroGloves);
                    Safe("shard", UpdateBladeShards);
                    Safe("crown", UpdateCrownCap);
                    Safe("plague", UpdatePlaguePoison);
                    Safe("sagewave", UpdateSageWave);
                    Safe("wood", UpdateWoodStatue);
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the per-effect wrappers share the 10-second log throttle with
                // Safe and LogApplyIssue.
                if (now >= _nextIssueLog)
                {
                    _nextIssueLog = now + 10f;
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogError("[STRONGERITEMS] masterpiece effect tick failed: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one effect update and swallows its exception. Logging shares _nextIssueLog, so
        /// across all effects at most one error is written per 10 seconds and the rest in that
        /// window are dropped.
        /// </summary>
        private static void Safe(string label, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                float now = Time.unscaledTime;
                if (now >= _nextIssueLog)
                {
                    _nextIssueLog = now + 10f;
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogError("[STRONGERITEMS] masterpiece effect " + label + " failed: " + ex);
                    }
                }
            }
        }

        // ---------------------------------------------------------------
        // 狂战士的手套：暴击率随当前血量损失线性涨，血量降到 30% 时 +30%。
        // ---------------------------------------------------------------
        private static void UpdateGlove()
        {
            if (_player == null)
            {
                return;
            }
            // Holds matches by case-insensitive substring, so any item name containing the string
            // counts. Without it, an attached bonus is detached.
            if (!Holds("BerserkersGlove_2"))
            {
                if (_gloveAttached)
                {
                    Detach(ref _gloveValues, ref _gloveAttached, ref _gloveApplied);
                }
                return;
            }
            double percent = _player.health.percent;
            // A NaN health percent is treated as full health, which yields a zero bonus instead of
            // pushing NaN into the stat.
            if (Double.IsNaN(percent))
            {
                percent = 1.0;
            }
            // Health lost is normalised over the band from full health down to 30%. At 65% health,
            // (1 − 0.65) / 0.7 = 0.5, so one copy gives 0.5 × 0.30 = 0.15. At 30% or below it
            // clamps to 1 and gives 0.30, and values above full health clamp to 0.
            double lost = Clamp01((1.0 - percent) / (1.0 - GloveHpCap));
            // Copies needs an exact name after trimming "(Clone)", unlike the substring test in
            // Holds. With no exact match, copies is 0 and the target becomes 0 while the Values
            // stay attached.
            int copies = Copies("BerserkersGlove_2");
            double target = lost * GloveMaxCrit * copies;
            Apply(ref _gloveValues, ref _gloveAttached, ref _gloveApplied, Kind.CriticalChance, target,
                "黑暗狂战士的手套: 血量 " + (percent * 100.0).ToString("0.0") + "% ⇒ 额外暴击率 +" + (target * 100.0).ToString("0.0") + "%");
        }

        // ---------------------------------------------------------------
        // 资深勇士的手套：伤害随勇气刻印个数线性涨（+20%/个）。
        // ---------------------------------------------------------------
        private static void UpdateHeroGloves()
        {
            if (_player == null)
            {
                return;
            }
            if (!Holds("HerosGlove_2"))
            {
                if (_heroAttached)
                {
                    Detach(ref _heroValues, ref _heroAttached, ref _heroApplied);
                }
                return;
            }
            // Example: 3 Brave inscriptions and one copy give 0.20 × 3 × 1 = 0.60 as a
            // PercentPoint AttackDamage value. With no Brave inscriptions the target is 0.
            int braves = CountInscription(Inscription.Key.Brave);
            int copies = Copies("HerosGlove_2");
            double target = HeroDamagePerBrave * braves * copies;
            Apply(ref _heroValues, ref _heroAttached, ref _heroApplied, Kind.AttackDamage, target,
                "资深勇士的手套: 勇气刻印 " + braves + " 个 ⇒ 额外伤害 +" + (target * 100.0).ToString("0") + "%");
        }

        // ---------------------------------------------------------------
        // 盛开的刀刃碎片：暴击率随失血过多刻印个数线性涨（+5%/个）。
        // ---------------------------------------------------------------
        private static void UpdateBladeShards()
        {
            if (_player == null)
            {
                return;
            }
            if (!Holds("HorribleBladeShards_2"))
            {
                if (_shardAttached)
                {
                    Detach(ref _shardValues, ref _shardAttached, ref _shardApplied);
                }
                return;
            }
            // Example: 4 Bleed inscriptions and 2 copies give 0.05 × 4 × 2 = 0.40 as a
            // PercentPoint CriticalChance value.
            int bleeds = CountInscription(Inscription.Key.Bleed);
            int copies = Copies("HorribleBladeShards_2");
            double target = ShardCritPerBleed * bleeds * copies;
            Apply(ref _shardValues, ref _shardAttached, ref _shardApplied, Kind.CriticalChance, target,
                "盛开的刀刃碎片: 失血过多刻印 " + bleeds + " 个 ⇒ 额外暴击率 +" + (target * 100.0).ToString("0") + "%");
        }

        /// <summary>
        /// Shared by the three single-value effects. The first call builds a one-element
        /// PercentPoint Values, attaches it and updates the stat. Later calls rewrite that element
        /// in place and mark the stat dirty, so the stat keeps holding the same Values object. Any
        /// failure leaves the triple detached, and the next tick starts again from the attach path.
        /// </summary>
        private static void Apply(ref Values values, ref bool attached, ref double applied, Kind kind, double target, string message)
        {
            // Without a player or stat there is nothing to call DetachValues on, so the references
            // are only dropped.
            if (_player == null || _player.stat == null)
            {
                if (attached)
                {
                    values = null;
                    attached = false;
                    applied = Double.NaN;
                }
                LogApplyIssue(kind, "player/stat 为空");
                return;
            }
            if (target < 0.0)
            {
                target = 0.0;
            }
            // attached 但内层 Values 残缺时，直接写 values.values[0].value 会一直抛异常，
            // 所以先校验：残缺就摘掉，下一轮重挂。
            if (attached
                && (values == null || values.values == null
                 || values.values.Length == 0 || values.values[0] == null))
            {
                LogApplyIssue(kind, "attached 但 Values 残缺（values null=" + (values == null) + "）⇒ 重挂");
                Detach(ref values, ref attached, ref applied);
                return;
            }
            if (!attached)
            {
                try
                {
                    // The Value is created with the target already set, so no second write is
                    // needed after attaching.
                    values = new Values(new Value[] { new Value(Category.PercentPoint, kind, target) });
                    _player.stat.AttachValues(values);
                    _player.stat.Update();
                    attached = true;
                    applied = target;
                    Probe.Append(Tag + ": 挂上 " + message);
                }
                catch (Exception ex)
                {
                    // If AttachValues succeeded but Update threw, the Values are detached again.
                    // Errors in that rollback are ignored, because the fields are reset either
                    // way.
                    try
                    {
                        if (values != null)
                        {
                            _player.stat.DetachValues(values);
                        }
                    }
                    catch
                    {
                    }
                    values = null;
                    attached = false;
                    applied = Double.NaN;
                    LogApplyIssue(kind, "挂载失败 " + ex.GetType().Name + ": " + ex.Message);
                }
                return;
            }
            // 没变就短路：避免每 0.1s 一次 SetNeedUpdate + Update。
            if (Math.Abs(target - applied) < 0.0001)
            {
                return;
            }
            try
            {
                values.values[0].value = target;
                _player.stat.SetNeedUpdate();
                _player.stat.Update();
                applied = target;
                // Progress messages are throttled per stat Kind. The glove and the blade shards
                // both use CriticalChance, so they share one 5-second slot.
                int probeKey = kind.index;
                float now = Time.unscaledTime;
                float next;
                if (!_nextProbe.TryGetValue(probeKey, out next) || now >= next)
                {
                    _nextProbe[probeKey] = now + 5f;
                    Probe.Append(Tag + ": " + message);
                }
            }
            catch (Exception ex)
            {
                // A failed in-place update detaches the Values; the next tick sees attached false
                // and builds a new Values.
                Detach(ref values, ref attached, ref applied);
                LogApplyIssue(kind, "更新失败 " + ex.GetType().Name + ": " + ex.Message + " ⇒ 已摘除，稍后重挂");
            }
        }

        /// <summary>
        /// Applies two separate limits: warnings go to the plugin log at most once per 10 seconds
        /// (shared with the other error paths), and only three Probe messages are sent in total
        /// until ResetRun.
        /// </summary>
        private static void LogApplyIssue(Kind kind, string detail)
        {
            float now = Time.unscaledTime;
            if (now >= _nextIssueLog)
            {
                _nextIssueLog = now + 10f;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[STRONGERITEMS] masterpiece effect apply (" + kind + "): " + detail);
                }
            }
            if (_applyIssues < 3)
            {
                _applyIssues++;
                Probe.Append(Tag + ": apply 异常 " + kind + " -> " + detail);
            }
        }

        /// <summary>
        /// Called with or without a prior attach. Stat errors are ignored because the triple must
        /// end up reset in every case: values null, attached false, applied NaN.
        /// </summary>
        private static void Detach(ref Values values, ref bool attached, ref double applied)
        {
            try
            {
                if (_player != null && values != null)
                {
                    _player.stat.DetachValues(values);
                    _player.stat.Update();
                }
            }
            catch
            {
            }
            values = null;
            attached = false;
            applied = Double.NaN;
        }

        private static void DetachAll()
        {
            Detach(ref _gloveValues, ref _gloveAttached, ref _gloveApplied);
            Detach(ref _heroValues, ref _heroAttached, ref _heroApplied);
            Detach(ref _shardValues, ref _shardAttached, ref _shardApplied);
            // The wood statue holds a two-element Values under its own flag, so it is detached
            // here instead of through Detach. Setting _woodLoggedActive to -1 makes
            // UpdateWoodStatue go through its attach path again.
            if (_woodAttached)
            {
                try
                {
                    if (_player != null && _woodValues != null)
                    {
                        _player.stat.DetachValues(_woodValues);
                        _player.stat.Update();
                    }
                }
                catch
                {
                }
                _woodValues = null;
                _woodAttached = false;
                _woodLoggedActive = -1;
            }
            // 斗士的腰带 / 瘟疫石像的 Harmony 补丁不挂 Values，无需摘除。
        }

        // ---------------------------------------------------------------
        // 血色冕旒冠（CrownOfThorns）：不幸刻印个数 → 层数上限倍数（1 不幸=×2，4 不幸=×5）。
        // 第一次见到能力时记下原版 _maxStack；之后一律按 原版 × (不幸+1) 锚定，
        // 不在上次算过的乘积上反复相乘。
        // ---------------------------------------------------------------
        private static void UpdateCrownCap()
        {
            if (_player == null)
            {
                return;
            }
            // Needs an exact-name copy of CrownOfThorns_2. From there, every CrownOfThorns ability
            // instance the player carries gets its cap raised.
            if (Copies("CrownOfThorns_2") <= 0)
            {
                return;
            }
            List<CrownOfThorns.Instance> instances = _player.ability.GetInstancesByInstanceType<CrownOfThorns.Instance>();
            if (instances == null || instances.Count == 0)
            {
                return;
            }
            EnsureCrownReflection();
            if (_abilityField == null || _crownMaxStackField == null)
            {
                return;
            }
            // Multiplier = Unlucky count + 1, and at least 1. With no Unlucky inscriptions the cap
            // stays at base; with 2 Unlucky and a base of 10 the cap becomes 30.
            int unlucky = Math.Max(1, CountInscription(Inscription.Key.Unlucky) + 1);
            for (int i = 0; i < instances.Count; i++)
            {
                CrownOfThorns.Instance inst = instances[i];
                if (inst == null)
                {
                    continue;
                }
                object ability = _abilityField.GetValue(inst);
                if (ability == null)
                {
                    continue;
                }
                // The ability's hash code identifies it across ticks; the dictionary is emptied
                // only in ResetRun.
                int abilityKey = ability.GetHashCode();
                int baseCap;
                if (!_crownBaseCap.TryGetValue(abilityKey, out baseCap))
                {
                    // 首次：记下原版上限（之后按原版算，不会重复相乘）
                    baseCap = (int)_crownMaxStackField.GetValue(ability);
                    _crownBaseCap[abilityKey] = baseCap;
                    Probe.Append(Tag + ": 血色冕旒冠 原版层数上限 = " + baseCap);
                }
                int target = baseCap * unlucky;
                // The cap is written only when it differs from the target. When Unlucky
                // inscriptions are lost, the cap is also lowered back toward base × (count + 1).
                int current = (int)_crownMaxStackField.GetValue(ability);
                if (current != target)
                {
                    _crownMaxStackField.SetValue(ability, target);
                    if (_crownProbe < 10)
                    {
                        _crownProbe++;
                        Probe.Append(Tag + ": 血色冕旒冠 不幸刻印 ×" + unlucky + " ⇒ 层数上限 " + current + " -> " + target);
                    }
                }
            }
        }

        // 暴击时：按杰作刻印个数给血色冕旒冠补层（不超过当前上限）。
        private static void OnPlayerGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                // Runs on every damage the player deals, so non-critical hits are filtered out
                // first.
                if (!gaveDamage.critical)
                {
                    return;
                }
                Character pl = _player;
                if (pl == null)
                {
                    return;
                }
                if (Copies("CrownOfThorns_2") <= 0)
                {
                    return;
                }
                List<CrownOfThorns.Instance> instances = pl.ability.GetInstancesByInstanceType<CrownOfThorns.Instance>();
                if (instances == null || instances.Count == 0)
                {
                    return;
                }
                EnsureCrownReflection();
                // Unlike the cap update, this needs all four handles, including UpdateStack, which
                // is called after the raw _stack write.
                if (_abilityField == null || _crownStackField == null || _crownMaxStackField == null || _crownUpdateStack == null)
                {
                    return;
                }
                int masterpieces = CountInscription(Inscription.Key.Masterpiece);
                if (masterpieces <= 0)
                {
                    return;
                }
                for (int i = 0; i < instances.Count; i++)
                {
                    CrownOfThorns.Instance inst = instances[i];
                    if (inst == null)
                    {
                        continue;
                    }
                    object ability = _abilityField.GetValue(inst);
                    if (ability == null)
                    {
                        continue;
                    }
                    int stack = (int)_crownStackField.GetValue(inst);
                    int cap = (int)_crownMaxStackField.GetValue(ability);
                    // The grant equals the Masterpiece count, limited to the room left below the
                    // cap. With 3 Masterpiece, stack 8 and cap 10, add = min(3, 2) = 2 and the
                    // stack becomes 10. A stack already at or above its cap adds nothing.
                    int add = Math.Min(masterpieces, Math.Max(0, cap - stack));
                    if (add <= 0)
                    {
                        continue;
                    }
                    _crownStackField.SetValue(inst, stack + add);
                    // UpdateStack runs after _stack is set directly, so the instance recomputes
                    // whatever it derives from its stack.
                    _crownUpdateStack.Invoke(inst, null);
                    if (_crownProbe < 10)
                    {
                        _crownProbe++;
                        Probe.Append(Tag + ": 血色冕旒冠 暴击 ⇒ 杰作刻印 " + CountInscription(Inscription.Key.Masterpiece) + " 个，层数 " + stack + " -> " + (stack + add) + "（上限 " + cap + "）");
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the tick path, this handler logs every failure with no throttle.
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece crown stacks failed: " + ex);
                }
            }
        }

        /// <summary>
        /// All four handles are resolved together, gated only on _abilityField. If that one
        /// resolves and another doesn't, there is no second lookup and the callers' null checks
        /// stop them.
        /// </summary>
        private static void EnsureCrownReflection()
        {
            if (_abilityField != null)
            {
                return;
            }
            _abilityField = AccessTools.Field(typeof(AbilityInstance), "ability");
            _crownStackField = AccessTools.Field(typeof(CrownOfThorns.Instance), "_stack");
            // _maxStack 在能力（CrownOfThorns）上，_stack 在实例上。
            _crownMaxStackField = AccessTools.Field(typeof(CrownOfThorns), "_maxStack");
            _crownUpdateStack = AccessTools.Method(typeof(CrownOfThorns.Instance), "UpdateStack", Type.EmptyTypes);
        }

        // ---------------------------------------------------------------
        // 渴望之杯（CupOfFate）：
        // ① TryStackUp 收到可分解的预兆刻印装备时，层数按「加之前 + 2」结算；
        // ② 玩家持有的可分解预兆刻印物品被销毁（Item.OnDestroy）时，每个杯子实例 +2 层（杯子自身、杰作刻印物品和
        //    TryStackUp 已结算过的那件不算）。
        // ---------------------------------------------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CupOfFate.Instance), "TryStackUp")]
        private static void FateStackPrefix(CupOfFate.Instance __instance)
        {
            // Captures the stack before the game's TryStackUp runs, so the postfix can set the
            // result relative to that value.
            try
            {
                _fateBeforeStack = __instance != null ? __instance.ability.stack : -1;
            }
            catch
            {
                _fateBeforeStack = -1;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CupOfFate.Instance), "TryStackUp")]
        private static void FateStackPostfix(CupOfFate.Instance __instance, Gear gear)
        {
            // The reading is consumed and cleared before any checks, so a postfix without a valid
            // prefix reading sees -1 and does nothing.
            int before = _fateBeforeStack;
            _fateBeforeStack = -1;
            try
            {
                if (__instance == null || gear == null || before < 0)
                {
                    return;
                }
                if (_player == null || !_player.liveAndActive)
                {
                    return;
                }
                if (!gear.destructible)
                {
                    return;
                }
                if (!HasKeyword(gear, Inscription.Key.Omen))
                {
                    return;
                }
                // This is an assignment, not an increment: the result is always before + 2,
                // whatever TryStackUp did. If TryStackUp moved 5 to 6, this sets 7, and if it left
                // 5 it is still 7. It applies only to destructible gear with an Omen keyword while
                // the player is alive and active.
                __instance.ability.stack = before + CupStacksPerDiscard;
                _fateSettledGear = gear;
                if (_cupProbe < 10)
                {
                    _cupProbe++;
                    Probe.Append(Tag + ": 命运之杯 分解预兆装备 '" + gear.name + "' ⇒ 层数 " + before + " -> " + __instance.ability.stack);
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece cup discard failed: " + ex);
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Item), "OnDestroy")]
        private static void FateOmenItemDestroyPrefix(Item __instance)
        {
            // Runs for every Item destroyed. Exceptions are swallowed silently, so the prefix
            // never throws into OnDestroy.
            try
            {
                if (__instance == null)
                {
                    return;
                }
                // 只算玩家持有的可分解物品（地上的物品随关卡销毁不算），TryStackUp 已结算过的那件也不再算。
                if (!__instance.destructible || __instance.owner != _player || __instance == _fateSettledGear)
                {
                    return;
                }
                AddCupStacksForItem(__instance, "OnDestroy");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks run in order: a live and active player, a held CupOfFate (substring match), the
        /// item not being a cup itself, an Omen keyword, and no Masterpiece keyword. Each CupOfFate
        /// instance on the player then gets +2 stacks, with no cap applied.
        /// </summary>
        private static void AddCupStacksForItem(Item item, string source)
        {
            try
            {
                if (item == null || _player == null || !_player.liveAndActive)
                {
                    return;
                }
                if (!Holds("CupOfFate"))
                {
                    return;
                }
                // 渴望之杯自身不算。
                if (item.name != null && item.name.IndexOf("CupOfFate", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }
                if (!HasKeyword(item, Inscription.Key.Omen))
                {
                    return;  // 只吃「预兆」刻印物
                }
                // 带杰作刻印的物品不算。
                if (HasKeyword(item, Inscription.Key.Masterpiece))
                {
                    return;
                }
                List<CupOfFate.Instance> instances = _player.ability.GetInstancesByInstanceType<CupOfFate.Instance>();
                if (instances == null || instances.Count == 0)
                {
                    if (_cupProbe < 10)
                    {
                        _cupProbe++;
                        Probe.Append(Tag + ": 命运之杯 分解预兆装备时没找到能力实例（可能没挂上）✗");
                    }
                    return;
                }
                for (int i = 0; i < instances.Count; i++)
                {
                    CupOfFate.Instance cup = instances[i];
                    if (cup == null)
                    {
                        continue;
                    }
                    int before = cup.ability.stack;
                    // The stack is written straight onto the ability, with no bound here.
                    cup.ability.stack = before + CupStacksPerDiscard;
                    if (_cupProbe < 10)
                    {
                        _cupProbe++;
                        Probe.Append(Tag + ": 命运之杯 分解预兆装备 '" + item.name + "'（" + source + "）⇒ 层数 " + before + " -> " + cup.ability.stack);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece cup omen discard failed: " + ex);
                }
            }
        }

        private static int _cupBefore = -1;

        // ---------------------------------------------------------------
        // 真品瘟疫石像（StoneOfPlague）：玩家身上每层加物理攻击力的 StackableStatBonus 能力，
        // 层数总和 × 0.10 = 中毒伤害加成；在 Stat.GetDamage prefix 里放大玩家中毒一跳的 baseDamage。
        // ---------------------------------------------------------------
        private static double _poisonBonus;
        private static int _plagueStacks;
        private static int _plagueLoggedStacks;
        private static float _nextPlagueProbe;
        private static int _poisonProbe;

        /// <summary>
        /// Recomputed from scratch every slow tick. The bonus and stack count are zeroed first, so
        /// losing the item or all stacks stops the poison scaling by the next slow tick.
        /// </summary>
        private static void UpdatePlaguePoison()
        {
            _poisonBonus = 0.0;
            _plagueStacks = 0;
            if (_player == null)
            {
                return;
            }
            if (!Holds("StoneOfPlague_2"))
            {
                return;
            }
            int stacks = GetPlagueStacks(_player);
            if (stacks <= 0)
            {
                return;
            }
            _plagueStacks = stacks;
            // Example: 7 stacks give 0.10 × 7 = 0.70, so each poison tick's baseDamage is
            // multiplied by 1.70.
            _poisonBonus = PlaguePoisonPerStack * stacks;
            // The Probe message is sent only when the stack total changes, up to 10 times.
            if (stacks == _plagueLoggedStacks)
            {
                return;
            }
            _plagueLoggedStacks = stacks;
            if (_poisonProbe < 10)
            {
                _poisonProbe++;
                Probe.Append(Tag + ": 真品瘟疫石像 " + stacks + " 层 ⇒ 中毒伤害 +" + (_poisonBonus * 100.0).ToString("0") + "%");
            }
        }

        /// <summary>
        /// Sums the stack of every StackableStatBonus on the player whose first per-stack value is
        /// PhysicalAttackDamage, whichever item it belongs to. Any exception returns 0.
        /// </summary>
        private static int GetPlagueStacks(Character pl)
        {
            try
            {
                List<StackableStatBonus.Instance> list = pl.ability.GetInstancesByInstanceType<StackableStatBonus.Instance>();
                if (list == null)
                {
                    return 0;
                }
                int total = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    StackableStatBonus.Instance inst = list[i];
                    if (inst == null)
                    {
                        continue;
                    }
                    // 只数 _statPerStack 第一条是物理攻击力的那批。
                    StackableStatBonus ability = inst.ability as StackableStatBonus;
                    if (ability == null)
                    {
                        continue;
                    }
                    if (!IsPhysicalAttackStack(ability))
                    {
                        continue;
                    }
                    total += ability.stack;
                }
                return total;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// The field handle is cached on first call. A missing or empty Values counts as not
        /// physical, and so does any exception.
        /// </summary>
        private static bool IsPhysicalAttackStack(StackableStatBonus ability)
        {
            try
            {
                if (_statPerStackField == null)
                {
                    _statPerStackField = AccessTools.Field(typeof(StackableStatBonus), "_statPerStack");
                }
                Values v = _statPerStackField.GetValue(ability) as Values;
                if (v == null || v.values == null || v.values.Length == 0)
                {
                    return false;
                }
                return v.values[0].kindIndex == Kind.PhysicalAttackDamage.index;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefix on every Stat.GetDamage call, so it exits on the cheap checks first. A poison
        /// tick is recognised by reference identity with the shared poison hitInfo of
        /// CharacterStatusSetting. It also requires the Stat's private _owner to be the current
        /// player, so enemy stats are not affected.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Stat), "GetDamage")]
        private static void PoisonDamagePrefix(Stat __instance, ref double baseDamage, HitInfo hitInfo)
        {
            try
            {
                if (_poisonBonus <= 0.0 || hitInfo == null)
                {
                    return;
                }
                // 只改中毒的那一跳（hitInfo 即 CharacterStatusSetting 的 poison.hitInfo），且只改玩家自己的 Stat。
                CharacterStatusSetting setting = CharacterStatusSetting.instance;
                if (setting == null || setting.poison == null || setting.poison.hitInfo == null)
                {
                    return;
                }
                if (!ReferenceEquals(hitInfo, setting.poison.hitInfo))
                {
                    return;
                }
                Character pl = _player;
                if (pl == null)
                {
                    return;
                }
                if (_statOwnerField == null)
                {
                    _statOwnerField = AccessTools.Field(typeof(Stat), "_owner");
                }
                if (_statOwnerField == null || !ReferenceEquals(_statOwnerField.GetValue(__instance), pl))
                {
                    return;
                }
                // baseDamage is taken by ref and scaled before the original GetDamage runs.
                // Example: 20 with a bonus of 0.30 becomes 26.
                baseDamage *= 1.0 + _poisonBonus;
                float now = Time.unscaledTime;
                // Messages are sent at most every 5 seconds and until _poisonProbe reaches 20.
                // UpdatePlaguePoison increments the same counter but stops its own messages at 10.
                if (now >= _nextPlagueProbe && _poisonProbe < 20)
                {
                    _nextPlagueProbe = now + 5f;
                    _poisonProbe++;
                    Probe.Append(Tag + ": 真品瘟疫石像 " + _plagueStacks + " 层 ⇒ 中毒一跳 " + baseDamage.ToString("0.0") + "（×" + (1.0 + _poisonBonus).ToString("0.00") + "）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece poison damage failed: " + ex);
                }
            }
        }

        // ---------------------------------------------------------------
        // 斗士的腰带（FightersBelt）：附近敌人计数始终至少按 4 个算（不超过原版 _max）。
        //   FightersBelt.GetCountWithinRange：腰带自身的计数；
        //   StatByCountsWithinRange.GetCountWithinRange：按计数加攻击力的那条，只改玩家自己的结算。
        // ---------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(FightersBelt), "GetCountWithinRange")]
        private static void FightersBeltCountPostfix(FightersBelt __instance, ref int __result)
        {
            // Asks ItemCopies.CurrentPlayer directly instead of reading _player, and requires the
            // player to hold FightersBelt_2 (substring match).
            try
            {
                Character pl = ItemCopies.CurrentPlayer();
                if (pl == null || !Holds(pl, "FightersBelt_2"))
                {
                    return;
                }
                if (_beltMaxField == null)
                {
                    _beltMaxField = AccessTools.Field(typeof(FightersBelt), "_max");
                }
                // If _max can't be found, the floor falls back to 4. Example: a result of 1 with
                // _max 3 gives floor min(4, 3) = 3, so the result becomes 3. A result of 5 is left
                // unchanged.
                int max = _beltMaxField != null ? (int)_beltMaxField.GetValue(__instance) : BeltMinEnemies;
                int floor = Math.Min(BeltMinEnemies, Math.Max(0, max));
                if (__result >= floor)
                {
                    return;
                }
                __result = floor;
                if (_beltProbe < 5)
                {
                    _beltProbe++;
                    Probe.Append(Tag + ": 最强斗士的腰带 附近敌人计数 " + __result + " ⇒ 始终视为 " + floor + " 个");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece belt count failed: " + ex);
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StatByCountsWithinRange), "GetCountWithinRange")]
        private static void StatByCountsPostfix(StatByCountsWithinRange __instance, GameObject gameObject, ref int __result)
        {
            // Only counts computed for the player's own GameObject are raised, so other characters
            // using this component keep their real counts.
            try
            {
                Character pl = _player;
                if (pl == null || gameObject == null)
                {
                    return;
                }
                // 只改玩家自己的结算
                if (!ReferenceEquals(gameObject, pl.gameObject))
                {
                    return;
                }
                if (!Holds(pl, "FightersBelt_2"))
                {
                    return;
                }
                // Returns before any reflection when the count already meets 4. The second
                // comparison below handles a _max below 4.
                if (__result >= BeltMinEnemies)
                {
                    return;
                }
                if (_beltStatMaxField == null)
                {
                    _beltStatMaxField = AccessTools.Field(typeof(StatByCountsWithinRange), "_max");
                }
                int max = _beltStatMaxField != null ? (int)_beltStatMaxField.GetValue(__instance) : BeltMinEnemies;
                int floor = Math.Min(BeltMinEnemies, Math.Max(0, max));
                int before = __result;
                if (before >= floor)
                {
                    return;
                }
                __result = floor;
                if (_beltProbe < 8)
                {
                    _beltProbe++;
                    Probe.Append(Tag + ": 最强斗士的腰带 附近敌人 " + before + " 个 ⇒ 始终视为 " + floor + " 个（物攻 +25%×" + floor + "）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece belt stat failed: " + ex);
                }
            }
        }

        // ---------------------------------------------------------------
        // 资深猎人的靴子（HuntersBoot）：箭矢视为疾驰伤害。
        //   1. FireProjectile.Run：层级上祖先名含 HuntersBoot 时，标记「正在发射靴子的箭」。
        //   2. Projectile.Fire：标记中发射的弹道，把 _hitInfo 的 motionType 改成 Dash，并按弹道登记 4 秒。
        //   3. Stat.GetProjectileDamage：登记过且未过期的弹道，结算时 hitInfo 也改成 Dash。
        // 不改任何数值。
        // ---------------------------------------------------------------
        private static bool _bootFiring;
        private static int _bootDetectProbe;

        /// <summary>
        /// Sets _bootFiring for the length of FireProjectile.Run when the component's transform, or
        /// one of its first seven ancestors, has a name containing HuntersBoot. Every
        /// Projectile.Fire made while the flag is set is treated as a boot arrow. The player's
        /// inventory isn't checked on this path.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FireProjectile), "Run")]
        private static void BootArrowPrefix(FireProjectile __instance)
        {
            // Cleared first, so a run that isn't from a boot, or that hits an exception, never
            // inherits a flag from an earlier call.
            _bootFiring = false;
            try
            {
                if (__instance == null)
                {
                    return;
                }
                Transform t = __instance.transform;
                string soleName = null;
                for (int depth = 0; depth < 8 && t != null; t = t.parent, depth++)
                {
                    if (!String.IsNullOrEmpty(t.name) && t.name.IndexOf("HuntersBoot", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _bootFiring = true;
                        soleName = t.name;
                        break;
                    }
                }
                if (_bootFiring && _bootDetectProbe < 4)
                {
                    _bootDetectProbe++;
                    Probe.Append(Tag + ": 资深猎人的靴子 射击组件命中（祖先 '" + soleName + "'）");
                }
            }
            catch
            {
                _bootFiring = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(FireProjectile), "Run")]
        private static void BootArrowPostfix()
        {
            // Clears the flag once Run returns, so only projectiles fired inside that call are
            // marked.
            _bootFiring = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "Fire")]
        private static void ArrowDashPrefix(Projectile __instance)
        {
            // Before Fire, rewrites _motionType on the projectile's own HitInfo and records the
            // projectile, so the damage prefix can recognise it on hit.
            try
            {
                if (!_bootFiring || __instance == null)
                {
                    return;
                }
                if (_hitInfoField == null)
                {
                    _hitInfoField = AccessTools.Field(typeof(Projectile), "_hitInfo");
                }
                if (_hitInfoMotionField == null)
                {
                    _hitInfoMotionField = AccessTools.Field(typeof(HitInfo), "_motionType");
                }
                if (_hitInfoField == null || _hitInfoMotionField == null)
                {
                    return;
                }
                HitInfo hi = _hitInfoField.GetValue(__instance) as HitInfo;
                if (hi == null)
                {
                    return;
                }
                _hitInfoMotionField.SetValue(hi, Damage.MotionType.Dash);
                // 按弹道登记：GetProjectileDamage 里按弹道 InstanceID 对上
                int id = __instance.GetInstanceID();
                // Past 512 entries the whole registry is emptied, including arrows still within
                // their 4 seconds. Otherwise entries are not removed when they expire.
                if (_bootArrows.Count > SweepArrowRegistryCap)
                {
                    _bootArrows.Clear();
                }
                // Expiry uses scaled Time.time and is set to 4 seconds after firing. Refiring the
                // same instance ID overwrites its deadline.
                _bootArrows[id] = Time.time + 4f;
                if (_bootProbe < 8)
                {
                    _bootProbe++;
                    Probe.Append(Tag + ": 资深猎人的靴子 射出的箭 ⇒ 伤害视为疾驰（motionType=Dash）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece arrow dash failed: " + ex);
                }
            }
        }

        // 命中结算时，登记过且未过期的靴子箭把 hitInfo 也改成疾驰。
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Stat), "GetProjectileDamage")]
        private static void ProjectileDamageDashPrefix(IProjectile projectile, HitInfo hitInfo)
        {
            try
            {
                if (projectile == null || hitInfo == null || _bootArrows.Count == 0)
                {
                    return;
                }
                if (_bootArrowProbe < 5)
                {
                    _bootArrowProbe++;
                    Probe.Append(Tag + ": 靴子箭命中候选 #" + _bootArrowProbe + " projectile=" + projectile.GetType().Name + " 已登记=" + _bootArrows.Count);
                }
                if (_hitInfoMotionField == null)
                {
                    _hitInfoMotionField = AccessTools.Field(typeof(HitInfo), "_motionType");
                }
                if (_hitInfoMotionField == null)
                {
                    return;
                }
                // Lookup is by Unity instance ID, so projectiles that aren't Components are
                // skipped. An expired entry is ignored but stays in the dictionary.
                Component component = projectile as Component;
                if (component == null)
                {
                    return;
                }
                float arrowExpires;
                if (!_bootArrows.TryGetValue(component.GetInstanceID(), out arrowExpires) || Time.time > arrowExpires)
                {
                    return;
                }
                _hitInfoMotionField.SetValue(hitInfo, Damage.MotionType.Dash);
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------
        // 资深猎人的靴子的横扫：玩家自己、层级上祖先名含 HuntersBoot 的 SweepAttack，
        // 伤害视为疾驰，并在之后 0.25 秒内禁止玩家远程疾驰伤害暴击（见 BootArrowNoCritPrefix）。
        // ---------------------------------------------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SweepAttack), "Run")]
        private static void BootSweepPrefix(SweepAttack __instance, Character owner)
        {
            try
            {
                if (__instance == null || owner == null || _player == null)
                {
                    return;
                }
                // 只改玩家自己的横扫
                if (!ReferenceEquals(owner, _player) || !Holds("HuntersBoot_2"))
                {
                    return;
                }
                Transform t = __instance.transform;
                bool fromBoot = false;
                for (int depth = 0; depth < 8 && t != null; t = t.parent, depth++)
                {
                    if (!String.IsNullOrEmpty(t.name) && t.name.IndexOf("HuntersBoot", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        fromBoot = true;
                        break;
                    }
                }
                if (!fromBoot)
                {
                    return;
                }
                HitInfo hiB = __instance.hitInfo;
                if (hiB == null)
                {
                    return;
                }
                if (_hitInfoMotionField == null)
                {
                    _hitInfoMotionField = AccessTools.Field(typeof(HitInfo), "_motionType");
                }
                if (_hitInfoMotionField == null)
                {
                    return;
                }
                _hitInfoMotionField.SetValue(hiB, Damage.MotionType.Dash);  // 靴子横扫伤害视为疾驰
                // Each qualifying sweep moves the window end to 0.25 s of scaled time from now.
                _bootNoCritUntil = Time.time + 0.25f;  // 短窗口内禁止暴击
                if (_bootSweepProbe < 5)
                {
                    _bootSweepProbe++;
                    Probe.Append(Tag + ": 资深猎人的靴子 横扫结算 ⇒ 伤害视为疾驰（motionType=Dash）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece boot sweep failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Inside the window opened by a boot sweep, any Dash, Ranged damage from the player has
        /// canCritical turned off before TryAttackCharacter uses it. Outside the window it returns
        /// on the first check.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "TryAttackCharacter")]
        private static void BootArrowNoCritPrefix(Character __instance, ref Damage damage)
        {
            try
            {
                if (Time.time > _bootNoCritUntil)
                {
                    return;
                }
                if (__instance == null || _player == null || !ReferenceEquals(__instance, _player))
                {
                    return;
                }
                if (damage.motionType != Damage.MotionType.Dash)
                {
                    return;
                }
                if (damage.attackType != Damage.AttackType.Ranged)
                {
                    return;
                }
                damage.canCritical = false;
                if (_bootNoCritProbe < 3)
                {
                    _bootNoCritProbe++;
                    Probe.Append(Tag + ": 资深猎人的靴子 箭矢 ⇒ 不允许暴击（canCritical=false，只是疾驰伤害）");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Diagnostic only: it reads __result and never changes it. It reports the first five
        /// calls, then up to eight Dash results from the player's own Stat. It stops once
        /// _bootProbe reaches 8, a counter that ArrowDashPrefix also raises, so the two share that
        /// budget.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Stat), "GetProjectileDamage")]
        private static void ProjectileDamageDashPostfix(Stat __instance, ref Damage __result)
        {
            try
            {
                if (_projHookProbe < 5)
                {
                    _projHookProbe++;
                    Probe.Append(Tag + ": GetProjectileDamage 钩子存活 #" + _projHookProbe + " motionType=" + __result.motionType + " attackType=" + __result.attackType);
                }
                if (_bootProbe >= 8)
                {
                    return;
                }
                if (__result.motionType != Damage.MotionType.Dash)
                {
                    return;
                }
                Character owner = _player;
                if (owner == null)
                {
                    return;
                }
                if (_statOwnerField == null)
                {
                    _statOwnerField = AccessTools.Field(typeof(Stat), "_owner");
                }
                if (_statOwnerField == null || !ReferenceEquals(_statOwnerField.GetValue(__instance), owner))
                {
                    return;
                }
                _bootProbe++;
                Probe.Append(Tag + ": 资深猎人的靴子 箭矢伤害已带疾驰类型（motionType=Dash，attackType=" + __result.attackType + "）");
            }
            catch
            {
            }
        }
        private static int _projHookProbe;

        // ---------------------------------------------------------------
        // 大贤者的时间（TimeofSage）：冷却中技能层数 +2（不超过上限）后重算加成；
        // 真实冷却技能 ≥ 2 个（+2 层即视为 4 个）时，额外触发冷却约 3 秒的 OperationByTrigger（「觉悟波动」）。
        // ---------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StatBonusBySkillsInCooldown.Instance), "UpdateTime")]
        private static void SageUpdateTimePostfix(StatBonusBySkillsInCooldown.Instance __instance)
        {
            // After the game's UpdateTime, adds 2 to the instance's _stacks, capped at the
            // ability's _maxStack, and calls UpdateStat so the bonus is recomputed from the raised
            // count. Example: 1 in cooldown with max 3 gives 3; 3 of 3 stays unchanged.
            try
            {
                if (__instance == null)
                {
                    return;
                }
                Character pl = ItemCopies.CurrentPlayer();
                if (pl == null || !Holds(pl, "TimeofSage_2"))
                {
                    return;
                }
                StatBonusBySkillsInCooldown ability = __instance.ability as StatBonusBySkillsInCooldown;
                if (ability == null)
                {
                    return;
                }
                if (_sageStacksField == null)
                {
                    _sageStacksField = AccessTools.Field(typeof(StatBonusBySkillsInCooldown.Instance), "_stacks");
                }
                if (_sageMaxStackField == null)
                {
                    _sageMaxStackField = AccessTools.Field(typeof(StatBonusBySkillsInCooldown), "_maxStack");
                }
                if (_sageUpdateStat == null)
                {
                    _sageUpdateStat = AccessTools.Method(typeof(StatBonusBySkillsInCooldown.Instance), "UpdateStat", Type.EmptyTypes);
                }
                if (_sageStacksField == null || _sageMaxStackField == null || _sageUpdateStat == null)
                {
                    return;
                }
                int maxStack = (int)_sageMaxStackField.GetValue(ability);
                int before = (int)_sageStacksField.GetValue(__instance);
                // Math.Max(0, maxStack) stops a negative max from pushing the count below zero.
                // The check below also skips when the stack is already at or above the cap.
                int after = Math.Min(before + SageExtraStacks, Math.Max(0, maxStack));
                if (after <= before)
                {
                    return;
                }
                _sageStacksField.SetValue(__instance, after);
                _sageUpdateStat.Invoke(__instance, null);
                if (_sageProbe < 10)
                {
                    _sageProbe++;
                    Probe.Append(Tag + ": 大贤者的时间 冷却中技能 " + before + " 个 ⇒ 按 " + after + " 层结算（+" + SageExtraStacks + "，上限 " + maxStack + "）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] masterpiece sage stacks failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Handles for private members of StatBonusBySkillsInCooldown, OperationByTrigger and
        /// DetachAbilityByTrigger, each resolved on first use.
        /// </summary>
        private static FieldInfo _sageStacksField;
        private static FieldInfo _sageMaxStackField;
        private static MethodInfo _sageUpdateStat;
        private static FieldInfo _detachTimeField;
        private static FieldInfo _detachedField;
        private static MethodInfo _sageOnTriggered;
        private static FieldInfo _waveCooldownField;
        private static int _sageProbe;
        private static int _sageWaveProbe;
        private static int _sageMissProbe;
        private static int _sageIdleProbe;
        private static float _nextSageMiss;
        private static float _nextSageIdleProbe;

        /// <summary>
        /// Runs every slow tick. While the condition holds, it calls OnTriggered on every matching
        /// OperationByTrigger every 0.5 s. The trigger's own cooldown isn't read or set here.
        /// </summary>
        private static void UpdateSageWave()
        {
            if (_player == null || !Holds("TimeofSage_2"))
            {
                return;
            }
            if (_sageOnTriggered == null)
            {
                _sageOnTriggered = AccessTools.Method(typeof(OperationByTrigger.Instance), "OnTriggered", Type.EmptyTypes);
            }
            if (_waveCooldownField == null)
            {
                _waveCooldownField = AccessTools.Field(typeof(OperationByTrigger), "_cooldownTime");
            }
            if (_sageOnTriggered == null || _waveCooldownField == null)
            {
                return;
            }
            int realCooldown = CountCooldownSkills(_player);
            int extraInCooldown = SageExtraStacks;
            // gateCount = 4 − 2 = 2: the real skills in cooldown plus the two extra stacks must
            // reach 4.
            int gateCount = Math.Max(0, 4 - extraInCooldown);
            if (realCooldown < gateCount)
            {
                if (_sageIdleProbe < 3 && Time.time >= _nextSageIdleProbe)
                {
                    _sageIdleProbe++;
                    _nextSageIdleProbe = Time.time + 5f;
                    Probe.Append(Tag + ": 大贤者的时间 真实冷却技能 " + realCooldown + " 个（需 ≥" + gateCount + " 才波动）");
                }
                return;
            }
            List<OperationByTrigger.Instance> instances = _player.ability.GetInstancesByInstanceType<OperationByTrigger.Instance>();
            if (instances == null)
            {
                return;
            }
            int fired = 0;
            for (int i = 0; i < instances.Count; i++)
            {
                OperationByTrigger.Instance inst = instances[i];
                if (inst == null)
                {
                    continue;
                }
                OperationByTrigger opTrigger = inst.ability as OperationByTrigger;
                if (opTrigger == null)
                {
                    continue;
                }
                // 只取 trigger 是冷却类、冷却时间约 3 秒的那一挂。
                if (opTrigger.trigger == null || opTrigger.trigger.GetType().Name.IndexOf("Cooldown", StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                float cooldownTimeS = (float)_waveCooldownField.GetValue(opTrigger);
                // The 2.5–3.5 s band picks out the roughly 3-second trigger; triggers with any
                // other cooldown are skipped.
                if (cooldownTimeS < 2.5f || cooldownTimeS > 3.5f)
                {
                    continue;
                }
                // OnTriggered is invoked by reflection with no arguments, in place of the
                // trigger's own firing.
                _sageOnTriggered.Invoke(inst, null);
                fired++;
            }
            if (fired > 0 && _sageWaveProbe < 8)
            {
                _sageWaveProbe++;
                Probe.Append(Tag + ": 大贤者的时间 真实冷却技能 " + realCooldown + " 个（+" + extraInCooldown + " 层 ⇒ 视为 4）⇒ 觉悟波动 ×" + fired);
            }
            // This listing runs whenever its own throttle allows (up to 5 times, 15 s apart), even
            // after a successful firing.
            if (_sageMissProbe < 5 && Time.time >= _nextSageMiss)
            {
                _sageMissProbe++;
                _nextSageMiss = Time.time + 15f;
                // 列出前 6 个 OperationByTrigger 的 trigger 类型，便于排查
                List<OperationByTrigger.Instance> list = _player.ability.GetInstancesByInstanceType<OperationByTrigger.Instance>();
                string names = "";
                bool first = true;
                if (list != null)
                {
                    for (int li = 0; li < list.Count && li < 6; li++)
                    {
                        OperationByTrigger.Instance lin = list[li];
                        OperationByTrigger lot = lin != null ? lin.ability as OperationByTrigger : null;
                        if (lot == null)
                        {
                            continue;
                        }
                        if (!first)
                        {
                            names += "、";
                        }
                        first = false;
                        names += lot.trigger != null ? lot.trigger.GetType().Name : "null";
                    }
                }
                Probe.Append(Tag + ": 大贤者的时间 真实冷却 " + realCooldown + " 个，但没找到波动能力（OperationByTrigger 实例 " + (list != null ? list.Count : 0) + " 个，trigger=" + names + "）");
            }
        }

        /// <summary>
        /// Sums the current weapon and, if present, inv.next. Any exception on the way, such as a
        /// missing inventory, counts as zero.
        /// </summary>
        private static int CountCooldownSkills(Character pl)
        {
            try
            {
                Characters.Player.WeaponInventory inv = pl.playerComponents.inventory.weapon;
                int total = CountCooldownSkills(inv.current);
                if (inv.next != null)
                {
                    total += CountCooldownSkills(inv.next);
                }
                return total;
            }
            catch
            {
                return 0;
            }
        }

        // 冷却中 = 多层冷却没充满，或当前不可用。
        private static int CountCooldownSkills(Characters.Gear.Weapons.Weapon weapon)
        {
            if (weapon == null)
            {
                return 0;
            }
            Characters.Actions.Action[] skill = weapon.actionsByType[Characters.Actions.Action.Type.Skill];
            if (skill == null)
            {
                return 0;
            }
            int count = 0;
            for (int i = 0; i < skill.Length; i++)
            {
                Characters.Actions.Action action = skill[i];
                if (action == null || action.type != Characters.Actions.Action.Type.Skill)
                {
                    continue;
                }
                // Each skill counts at most once. A skill with maxStack 3 and 2 stacks counts; a
                // single-stack skill counts only when canUse is false.
                if (action.cooldown.maxStack > 1 && action.cooldown.stacks < action.cooldown.maxStack)
                {
                    count++;
                }
                else if (!action.cooldown.canUse)
                {
                    count++;
                }
            }
            return count;
        }

        // ---------------------------------------------------------------
        // 恐惧木刻像（WoodStatue）：保险能力（DetachAbilityByTrigger，_detachTime ≥ 9 秒）还没被摘除时，
        // 暴击率 +10%、暴击伤害 +20pt（按件数缩放）。
        // ---------------------------------------------------------------
        private static void UpdateWoodStatue()
        {
            // Each slow tick ends one of three ways. If inactive, the Values are detached. If
            // active and attached, they are rescaled only when the copy count changed. If active
            // and not attached, new two-element Values are built (crit chance and crit damage,
            // scaled by copies) and attached.
            bool active = false;
            if (_player != null && Holds("WoodStatue_2"))
            {
                if (_detachTimeField == null)
                {
                    _detachTimeField = AccessTools.Field(typeof(DetachAbilityByTrigger), "_detachTime");
                }
                if (_detachedField == null)
                {
                    _detachedField = AccessTools.Field(typeof(DetachAbilityByTrigger.Instance), "_detached");
                }
                active = IsWoodStatueActive(_player);
            }
            if (!active)
            {
                if (_woodAttached)
                {
                    DetachWoodStatue();
                }
                _woodLoggedActive = 0;
                return;
            }
            if (_woodAttached)
            {
                // A Values with fewer than two entries can't be rescaled, so it is dropped and
                // rebuilt on a later tick.
                if (_woodValues == null || _woodValues.values == null || _woodValues.values.Length < 2)
                {
                    DetachWoodStatue();
                    _woodLoggedActive = 0;
                    return;
                }
                if (_woodLoggedActive == 1)
                {
                    // 叠加多个木刻像时按件数缩放
                    int copies = Math.Max(1, Copies("WoodStatue_2"));
                    // Example: two statues give 0.20 crit chance and 0.40 crit damage as percent
                    // points.
                    if (copies != _woodCopies)
                    {
                        _woodCopies = copies;
                        _woodValues.values[0].value = WoodCritChance * copies;
                        _woodValues.values[1].value = WoodCritDamage * copies;
                        _player.stat.SetNeedUpdate();
                        _player.stat.Update();
                    }
                    return;
                }
                // When attached but the marker isn't 1 (for instance -1), this tick only sets the
                // marker, and rescaling starts on the following tick.
                _woodLoggedActive = 1;
                return;
            }
            try
            {
                // At least one copy is assumed, because Holds matched by substring even when
                // Copies finds no exact name.
                int copies = Math.Max(1, Copies("WoodStatue_2"));
                _woodCopies = copies;
                _woodValues = new Values(new Value[]
                {
                    new Value(Category.PercentPoint, Kind.CriticalChance, WoodCritChance * copies),
                    new Value(Category.PercentPoint, Kind.CriticalDamage, WoodCritDamage * copies)
                });
                _player.stat.AttachValues(_woodValues);
                _player.stat.Update();
                _woodAttached = true;
                _woodLoggedActive = 1;
                if (_woodProbe < 10)
                {
                    _woodProbe++;
                    Probe.Append(Tag + ": 恐惧木刻像 未失效 ⇒ 暴击率 +" + (WoodCritChance * copies * 100.0).ToString("0") + "%，暴击伤害 +" + (WoodCritDamage * copies * 100.0).ToString("0") + " 个百分点（" + copies + " 件）");
                }
            }
            catch (Exception ex)
            {
                _woodValues = null;
                _woodAttached = false;
                LogApplyIssue(Kind.CriticalChance, "木刻像挂载失败 " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the wood branch in DetachAll, this leaves _woodLoggedActive for the caller to
        /// set.
        /// </summary>
        private static void DetachWoodStatue()
        {
            try
            {
                if (_player != null && _woodValues != null)
                {
                    _player.stat.DetachValues(_woodValues);
                    _player.stat.Update();
                }
            }
            catch
            {
            }
            _woodValues = null;
            _woodAttached = false;
        }

        // 第一个 _detachTime ≥ 9 的 DetachAbilityByTrigger 实例决定结果：没被摘除（_detached == false）→ true。
        private static bool IsWoodStatueActive(Character pl)
        {
            try
            {
                List<DetachAbilityByTrigger.Instance> list = pl.ability.GetInstancesByInstanceType<DetachAbilityByTrigger.Instance>();
                if (list == null)
                {
                    return false;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    DetachAbilityByTrigger.Instance inst = list[i];
                    if (inst == null)
                    {
                        continue;
                    }
                    DetachAbilityByTrigger ab = inst.ability as DetachAbilityByTrigger;
                    if (ab == null)
                    {
                        continue;
                    }
                    // Without a _detachTime handle the time reads 0, every instance is skipped and
                    // the result is false. Without a _detached handle, the instance counts as not
                    // detached.
                    float t = _detachTimeField != null ? (float)_detachTimeField.GetValue(ab) : 0f;
                    if (t < 9f)
                    {
                        continue;
                    }
                    bool detached = _detachedField != null && (bool)_detachedField.GetValue(inst);
                    return !detached;
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool Holds(string gearName)
        {
            return _player != null && Holds(_player, gearName);
        }

        /// <summary>
        /// Case-insensitive substring match against names in the player's item inventory; the first
        /// hit returns true, and any exception returns false.
        /// </summary>
        private static bool Holds(Character pl, string gearName)
        {
            try
            {
                if (pl == null || pl.playerComponents == null || pl.playerComponents.inventory == null)
                {
                    return false;
                }
                List<Item> list = pl.playerComponents.inventory.item.items;
                if (list == null)
                {
                    return false;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    Item item = list[i];
                    if (item == null || item.name == null)
                    {
                        continue;
                    }
                    if (item.name.IndexOf(gearName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        // 同名去 "(Clone)" 后统计装备数；物品名 == gearName（不用 IndexOf，防 _2 名字版本混淆）。
        private static int Copies(string gearName)
        {
            if (_player == null)
            {
                return 0;
            }
            return Copies(_player, gearName);
        }

        private static int Copies(Character pl, string gearName)
        {
            try
            {
                if (pl == null || String.IsNullOrEmpty(gearName))
                {
                    return 0;
                }
                if (pl.playerComponents == null || pl.playerComponents.inventory == null)
                {
                    return 0;
                }
                List<Item> list = pl.playerComponents.inventory.item.items;
                if (list == null)
                {
                    return 0;
                }
                int count = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    Item item = list[i];
                    if (item == null || item.name == null)
                    {
                        continue;
                    }
                    // The loop removes repeated suffixes: "WoodStatue_2(Clone)" and "WoodStatue_2
                    // (Clone)" both reduce to "WoodStatue_2" and count, while "WoodStatue_2X"
                    // doesn't.
                    string name = item.name;
                    while (name.EndsWith("(Clone)", StringComparison.Ordinal))
                    {
                        name = name.Substring(0, name.Length - 7).Trim();
                    }
                    if (name.Equals(gearName, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
                return count;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Reads the count of the synergy's Inscription for this key. A missing link in the chain,
        /// or an exception, gives 0.
        /// </summary>
        private static int CountInscription(Inscription.Key key)
        {
            try
            {
                if (_player == null || _player.playerComponents == null || _player.playerComponents.inventory == null)
                {
                    return 0;
                }
                Synergy synergy = _player.playerComponents.inventory.synergy;
                if (synergy == null || synergy.inscriptions == null)
                {
                    return 0;
                }
                Inscription insts = synergy.inscriptions[key];
                if (insts == null)
                {
                    return 0;
                }
                return insts.count;
            }
            catch
            {
            }
            return 0;
        }

        // keyword1/2、prefabKeyword1/2 四个字段里任一等于 key 即真。
        private static bool HasKeyword(Gear gear, Inscription.Key key)
        {
            try
            {
                // Fields are looked up on the runtime type on every call, and names missing on
                // that type are skipped. Convert.ToInt32 lets enum-typed fields be compared with
                // the key's integer value.
                string[] names = new[] { "keyword1", "keyword2", "prefabKeyword1", "prefabKeyword2" };
                for (int i = 0; i < names.Length; i++)
                {
                    FieldInfo fi = AccessTools.Field(gear.GetType(), names[i]);
                    if (fi == null)
                    {
                        continue;
                    }
                    int value = Convert.ToInt32(fi.GetValue(gear));
                    if (value == (int)key)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0)
            {
                return 0.0;
            }
            if (value > 1.0)
            {
                return 1.0;
            }
            return value;
        }

        /// <summary>
        /// Formats the configured constants into one Probe line. It reads nothing but constants, so
        /// the line always ends in PASS.
        /// </summary>
        internal static void SelfCheck()
        {
            Probe.Append("self-check masterpiece effect: 狂战士手套≤+" + (GloveMaxCrit * 100.0).ToString("0") + "% 暴击（" + (GloveHpCap * 100.0).ToString("0") + "% 血封顶），勇士手套 +" + (HeroDamagePerBrave * 100.0).ToString("0") + "%/勇气，刀刃碎片 +" + (ShardCritPerBleed * 100.0).ToString("0") + "%/失血过多，斗士腰带最少 " + BeltMinEnemies + " 敌，冕旒冠上限 ×(不幸+1)，命运之杯分解预兆 +" + CupStacksPerDiscard + " 层，靴子箭=疾驰，瘟疫石像中毒 +" + (PlaguePoisonPerStack * 100.0).ToString("0") + "%/层，大贤者 +" + SageExtraStacks + " 层，木刻像 +" + (WoodCritChance * 100.0).ToString("0") + "% 暴击/+" + (WoodCritDamage * 100.0).ToString("0") + "pt 暴击伤害 -> PASS");
        }

        /// <summary>
        /// Reports the poison bonus and stack count from the last slow tick, and whether the
        /// wood-statue Values are attached.
        /// </summary>
        internal static void Dump(string reason)
        {
            Probe.Append(Tag + " dump (" + reason + "): 瘟疫毒素加成 +" + (_poisonBonus * 100.0).ToString("0") + "%（" + _plagueStacks + " 层），木刻像 " + (_woodAttached ? "生效" : "未生效"));
        }
    }
}
