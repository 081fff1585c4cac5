/*
 * Replaces the Absolute Zero inscription's built-in freeze with a chance-based freeze plus a
 * stacking magic-attack bonus. A Harmony postfix on AbsoluteZero.UpdateBonus removes the
 * inscription's step-one ability from the player after every recalculation. Tick runs every 0.25
 * seconds and finds the current player. It resets state when the player instance changes and
 * subscribes the freeze and damage handlers. It then expires or reapplies the buff and refreshes
 * the badge. OnGaveDamage rolls the freeze. OnFreezeApplied adds stacks, and ApplyBuff turns
 * stacks and inscription count into a single attached Stat.Values entry.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // ===== 绝对零度刻印：取消原版「每 15 秒结冰」⇒ 改为「造成本体魔法伤害时 8% 结冰」+「结冰后获得魔法攻击力加成」 =====
    //
    // 修改策略：
    //   1) Harmony postfix 挂在 AbsoluteZero.UpdateBonus(bool,bool)，
    //      把 _step1Ability 的能力从玩家的能力列表里移除（幂等）；
    //   2) Ticker 每 0.25 秒：用 CurrentPlayer() 始终指向当下真玩家；检测到新玩家实例 ⇒ 重置层数、加成与徽标；
    //      每个玩家实例订阅一次 onApplyFreeze / onRefreshFreeze，并保持 onGaveDamage 订阅；
    //   3) 造成本体魔法伤害（道具伤害、状态伤害不算）⇒ 8% 概率给目标结冰；
    //   4) 当前玩家造成结冰 ⇒ 层数 +1（最多 5 层），持续时间刷新为 7 秒；
    //      每层魔法攻击力 +5% + 刻印数×3%（刻印数这部分最多 +30%）；刻印清零或超时 ⇒ 加成撤掉。
    // 鲁棒性：hook 缺失/异常不崩游戏。
    internal static class AbsoluteZeroPatch
    {
        /// <summary>
        /// The same number is cast to Inscription.Key to look up the inscription's count and icon,
        /// and it also appears in the localization key that TryNote probes.
        /// </summary>
        internal const int Keyword = 20;                                     // AbsoluteZero
        const double FreezeChance = 0.08;                                    // 结冰概率 8%
        const double BasePerLayer = 0.05;                                    // 每层魔法攻击力基础 +5%
        const double PerInscriptionPerLayer = 0.03;                          // 每个刻印在该层上再 +3%
        const double MaxExtraPerLayer = 0.30;                                // 「刻印数贡献」部分最多每层 +30%，避免无限滚雪球
        const int MaxStacks = 5;                                             // 最多叠 5 层
        const float Duration = 7f;                                           // 持续 7 秒，叠层刷新全部层数
        const float TickInterval = 0.25f;                                    // 属性刷新节奏
        const string NoteFragment = "从地面涌出冰块";                          // 刻印描述原文片段（行定位用，免写死行号）
        const string Note = "取消原版「普攻时每 15 秒结冰」；改为每次造成本体魔法伤害（不含道具伤害）有 8% 概率结冰；每次结冰使魔法攻击力 +5%（每个绝对零度刻印每层再 +3%，这部分最多 +30%），持续 7 秒，最多 5 层，叠层刷新全部层数";

        /// <summary>
        /// A single ApplyInfo is built once and reused for every freeze roll.
        /// </summary>
        static readonly CharacterStatus.ApplyInfo FreezeInfo = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze);

        /// <summary>
        /// This is the player cached by Tick. OnFreezeApplied only accepts freezes whose attacker
        /// is exactly this object.
        /// </summary>
        static Character _player;
        static float _nextTick;
        static float _until;             // 当前层数的剩余持续时间截止（stacks>0 时有效）
        static int _stacks;              // 0..MaxStacks
        /// <summary>
        /// This is the one values object attached to the player's stat; null means nothing is
        /// attached. ApplyBuff changes its first entry in place instead of attaching a new one.
        /// </summary>
        static Stat.Values _values;        // 持续性属性增幅（MagicAttackDamage）
        /// <summary>
        /// NaN means no bonus is applied, so the next ApplyBuff with stacks always writes its value
        /// instead of taking the near-equal shortcut.
        /// </summary>
        static double _appliedValue = double.NaN;
        static Badge _badge;
        static bool _noteDone;
        static int _noteAttempts;
        /// <summary>
        /// Zero means no player has been seen yet, so the first instance is only recorded and does
        /// not trigger the reset branch in Tick.
        /// </summary>
        static int _playerId;            // 当前玩家实例 ID（检测新的一局）
        static int _subscribedPlayerId;  // 已挂 onApplyFreeze 的玩家实例 ID
        static FieldInfo _step1Field;    // AbsoluteZero._step1Ability

        // 日志/附注限流计数
        static int _removedReports;
        /// <summary>
        /// These counters cap how many probe lines each event writes, so frequent events don't
        /// flood the log.
        /// </summary>
        static int _freezeReports;
        static int _stackReports;
        static int _expireReports;
        static int _itemSkipped;

        // ========================= 安装 =========================
        internal static void Install(Harmony harmony)
        {
            try
            {
                // The exact (bool, bool) signature is looked up; if it is absent, install goes on
                // without the postfix and reports it.
                var update = AccessTools.Method(typeof(AbsoluteZero), "UpdateBonus", new Type[] { typeof(bool), typeof(bool) });
                if (update != null)
                    harmony.Patch(update, postfix: new HarmonyMethod(AccessTools.Method(typeof(AbsoluteZeroPatch), nameof(AfterUpdateBonus))));
                else
                    Probe.Append("absolute zero: AbsoluteZero.UpdateBonus NOT FOUND - 原版每 15 秒结冰可能取消不了 ✗");
                // A null result here is tolerated, because AfterUpdateBonus tries the lookup again
                // on every call.
                _step1Field = AccessTools.Field(typeof(AbsoluteZero), "_step1Ability");
                Ticker.Register(Tick);
                Probe.Append("absolute zero: 已启动 ✓（取消原版 15 秒普攻结冰 ✓；本体魔法伤害 8% 结冰（道具伤害不触发）✓；每次结冰 +" + (BasePerLayer * 100).ToString("0") + "% 魔法攻击/层（每个刻印每层再 +" + (PerInscriptionPerLayer * 100).ToString("0") + "%，最多 +" + (MaxExtraPerLayer * 100).ToString("0") + "%），最多 " + MaxStacks + " 层、" + Duration + " 秒、叠层刷新；" + "UpdateBonus=" + (update != null ? "ok" : "MISSING") + " _step1Ability=" + (_step1Field != null ? "ok" : "MISSING") + "）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] absolute zero install failed: " + e);
            }
        }

        // ========================= 刻印重算时移除原版每 15 秒结冰能力 =========================
        // 在 AbsoluteZero.UpdateBonus(bool,bool) 之后把 _step1Ability 的能力从玩家能力列表里移除：幂等（始终保持不挂）。
        static void AfterUpdateBonus(AbsoluteZero __instance)
        {
            try
            {
                // The removal needs the ability held in the instance's _step1Ability; with no
                // field, no component or no ability there is nothing to remove, and it returns
                // early.
                if (__instance == null) return;
                if (_step1Field == null)
                    _step1Field = AccessTools.Field(typeof(AbsoluteZero), "_step1Ability");
                AbilityComponent step1 = _step1Field != null ? _step1Field.GetValue(__instance) as AbilityComponent : null;
                IAbility ability = step1 != null ? step1.ability : null;
                if (ability == null) return;
                // The live player is preferred; the last player Tick cached is used only when
                // CurrentPlayer returns null.
                Character pl = ItemCopies.CurrentPlayer() ?? _player;
                if (pl == null || pl.ability == null) return;
                // This runs after every UpdateBonus, so if the game adds the ability again during
                // a recalculation, it is taken off again right away.
                pl.ability.Remove(ability);
                _removedReports++;
                if (_removedReports <= 10)
                    Probe.Append("absolute zero: 已移除原版「普攻每 15 秒结冰」能力 ✓（第 " + _removedReports + " 次，刻印重算时幂等移除）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] absolute zero update-bonus hook failed: " + e);
            }
        }
        /// <summary>
        /// Clears stack count, expiry and the applied marker, but leaves _values alone. ApplyBuff
        /// detaches it the next time it runs with zero stacks.
        /// </summary>
        internal static void ResetRun()
        {
            _stacks = 0;
            _until = 0f;
            _appliedValue = double.NaN;
        }

        // ========================= Ticker 循环 =========================
        static void Tick(float deltaTime)
        {
            try
            {
                // This throttles the work to one pass per TickInterval of game time, whatever the
                // deltaTime.
                if (Time.time < _nextTick) return;
                _nextTick = Time.time + TickInterval;
                Character pl = ItemCopies.CurrentPlayer() ?? _player;
                if (pl == null) return;
                _player = pl;
                // 检测新的一局（玩家实例变了）⇒ 重置层数与加成
                int playerId = pl.GetInstanceID();
                // A different Unity instance ID means a new player object. The old values and
                // badge refer to the previous instance, so they are dropped and rebuilt for the
                // new one.
                if (playerId != _playerId)
                {
                    if (_playerId != 0)
                    {
                        _stacks = 0;
                        _until = 0f;
                        _values = null;
                        _appliedValue = double.NaN;
                        _badge = null;
                        Probe.Append("absolute zero: 检测到新玩家实例（新的一局）⇒ 层数/加成/徽标已重置，重新订阅结冰事件 ✓");
                    }
                    _playerId = playerId;
                }
                // Tick runs this on every pass, but TryNote itself gives up once it succeeds or
                // after its attempt limit.
                TryNote();
                // onApplyFreeze / onRefreshFreeze 订阅（每个玩家实例只订阅一次）
                if (pl.status != null && _subscribedPlayerId != playerId)
                {
                    // Both first freezes and refreshed freezes go to the same handler, so
                    // refreshing a frozen target also adds a stack. _subscribedPlayerId keeps this
                    // to one subscription per player instance.
                    pl.status.onApplyFreeze += OnFreezeApplied;
                    pl.status.onRefreshFreeze += OnFreezeApplied;
                    _subscribedPlayerId = playerId;
                    Probe.Append("absolute zero: 已挂 onApplyFreeze + onRefreshFreeze（结冰/刷新结冰都叠层 ✓，玩家实例 " + playerId + "）");
                }
                // 保持 onGaveDamage 订阅
                try { SubscriptionKeeper.KeepAlive(pl, "onGaveDamage", OnGaveDamage, "absolute zero"); } catch { }
                // 以刻印层数为准：没有刻印 ⇒ 清零一切
                int inscriptions = CountInscription(pl);
                // The inscription count is checked before the expiry check. If the inscription is
                // lost, the buff is removed at once, even if time remains.
                if (inscriptions <= 0)
                {
                    if (_stacks > 0) ResetBuff(pl, "已没有绝对零度刻印");
                    return;
                }
                // Expiry clears every stack at once, not one at a time; ApplyBuff on the next line
                // then sees zero stacks and detaches nothing further.
                if (_stacks > 0 && Time.time > _until)
                    ResetBuff(pl, Duration + " 秒内没有再结冰 ⇒ 层数清零");
                ApplyBuff(pl, inscriptions);
                UpdateBadge(pl);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] absolute zero tick failed: " + e);
            }
        }

        // ========================= 造成本体魔法伤害 ⇒ 8% 结冰 =========================
        static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                // The order here is the reverse of Tick: the cached player comes first, and
                // CurrentPlayer is used only before Tick has cached anyone.
                Character pl = _player ?? ItemCopies.CurrentPlayer();
                if (pl == null) return;
                if (CountInscription(pl) <= 0) return;
                // Only hits that stay magic after the game's adjustments count, because the check
                // reads gaveDamage, not originalDamage.
                if (gaveDamage.attribute != Damage.Attribute.Magic) return;             // 只算魔法伤害
                if (gaveDamage.motionType == Damage.MotionType.Status) return;         // 状态伤害不算
                // Item hits are rejected after the magic check, so only magic item hits are
                // counted in _itemSkipped.
                if (gaveDamage.motionType == Damage.MotionType.Item)
                {
                    _itemSkipped++;
                    if (_itemSkipped <= 5)
                        Probe.Append("absolute zero: 这一下是道具伤害（motionType=Item）⇒ 不触发 8% 结冰 ✓（第 " + _itemSkipped + " 次）");
                    return;
                }
                Character victim = target != null ? target.character : null;
                // The Health cast reads the dead flag, so no freeze is rolled on a target the hit
                // already killed.
                if (victim == null || victim.health == null || ((Health)victim.health).dead) return;
                // Random.value lies in 0..1, so the roll passes only when it is below 0.08, about
                // one hit in twelve on average.
                if (UnityEngine.Random.value >= FreezeChance) return;
                // The freeze goes through the game's own status system. Stacking happens
                // separately in OnFreezeApplied, which listens on the player's freeze events.
                pl.GiveStatus(victim, FreezeInfo);                                                   // 走原机制结冰
                _freezeReports++;
                if (_freezeReports <= 10)
                    Probe.Append("absolute zero: 魔法伤害触发 8% 结冰 ⇒ '" + victim.name + "' ✓（第 " + _freezeReports + " 次）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] absolute zero gave-damage failed: " + e);
            }
        }

        // ========================= onApplyFreeze ⇒ 叠层 =========================
        static void OnFreezeApplied(Character attacker, Character target)
        {
            try
            {
                // Any other attacker is ignored, including null, so freezes from other sources
                // give no stacks.
                if (attacker == null || attacker != _player) return;                 // 只算当前玩家结冰的怪
                if (_player == null) return;
                if (CountInscription(_player) <= 0) return;                          // 没有绝对零度刻印的机制不触发
                // At 5 stacks the count stays put, but the next line still pushes the expiry
                // forward, so each freeze keeps a full stack alive.
                if (_stacks < MaxStacks) _stacks++;
                _until = Time.time + Duration;                                       // 叠层刷新全部层数
                if (_stackReports < 15)
                {
                    _stackReports++;
                    Probe.Append("absolute zero: 结冰叠层 ⇒ " + _stacks + "/" + MaxStacks + " 层（" + Duration.ToString("0") + " 秒，叠层刷新全部层数 ✓）");
                }
                // The buff is applied at once instead of waiting for the next tick. The
                // inscription count is read again here because ApplyBuff needs it for the
                // per-stack value.
                ApplyBuff(_player, CountInscription(_player));                       // 立即应用新层数加成
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] absolute zero freeze hook failed: " + e);
            }
        }

        // ========================= 增幅维护 =========================
        // 归零：撤掉魔法攻击力加成/层数
        static void ResetBuff(Character pl, string why)
        {
            // Stacks and expiry are cleared even when no values are attached, so a reset with
            // nothing to detach still leaves a clean state.
            _stacks = 0;
            _until = 0f;
            if (pl != null && pl.stat != null && _values != null)
            {
                // Detaching and then Update is needed for the stat's totals to drop the bonus.
                // Nulling _values makes the next ApplyBuff attach a fresh object.
                pl.stat.DetachValues(_values);
                _values = null;
                pl.stat.Update();
            }
            // NaN marks the bonus as gone, so the next nonzero value is written even if it equals
            // the old one.
            _appliedValue = double.NaN;
            if (_expireReports < 10)
            {
                _expireReports++;
                Probe.Append("absolute zero: " + why + " ⇒ 魔法攻击力加成撤掉 ✓");
            }
        }

        // 魔法攻击力 +MagicAttackDamage = 每层（5% + 刻印数×3%，后者上限 30%）× 层数
        static void ApplyBuff(Character pl, int inscriptions)
        {
            try
            {
                if (pl == null || pl.stat == null) return;
                // Zero stacks means the bonus should not exist. Anything still attached is
                // detached, and the method returns without building a value.
                if (_stacks <= 0)
                {
                    if (_values != null)
                    {
                        pl.stat.DetachValues(_values);
                        _values = null;
                        pl.stat.Update();
                        _appliedValue = double.NaN;
                    }
                    return;
                }
                // Example with 2 inscriptions: 0.05 + min(0.06, 0.30) = 0.11 per stack, and 3
                // stacks give 0.33. With 12 inscriptions, 0.36 is capped to 0.30, so each stack
                // gives 0.35.
                double per = BasePerLayer + Math.Min(PerInscriptionPerLayer * inscriptions, MaxExtraPerLayer);  // 每层：基础 5% + 刻印数×3%（上限 30%）
                double value = per * _stacks;
                // The first stack attaches a new PercentPoint value for MagicAttackDamage. Later
                // stacks take the else branch and change that same value in place.
                if (_values == null)
                {
                    _values = new Stat.Values(new Stat.Value[] { new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, value) });
                    pl.stat.AttachValues(_values);
                    pl.stat.Update();
                    _appliedValue = value;
                }
                else
                {
                    // Changes under 0.0005 are skipped, which spares a full stat Update on the
                    // many ticks where stacks and inscriptions are unchanged.
                    if (!double.IsNaN(_appliedValue) && Math.Abs(value - _appliedValue) < 0.0005) return;
                    // Writing into values[0] only works because the object is built with exactly
                    // one entry; Update then folds the new number into the totals.
                    if (_values.values != null && _values.values.Length > 0) _values.values[0].value = value;
                    pl.stat.Update();
                    _appliedValue = value;
                    if (_stackReports <= Keyword)
                        Probe.Append("absolute zero: 魔法攻击力 +" + (value * 100).ToString("0.#") + "%（每层 " + (per * 100).ToString("0.#") + "% × " + _stacks
                            + " 层，刻印 " + inscriptions + " 个）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] absolute zero apply failed: " + e);
            }
        }

        // 徽标：显示层数（绝对零度刻印的游戏图标 + 结冰层数字母徽标）
        static void UpdateBadge(Character pl)
        {
            try
            {
                if (pl == null) return;
                // The badge is built once and reused. Its icon callback captures the player passed
                // on that first call; Tick clears _badge when the player instance changes.
                if (_badge == null)
                    _badge = new Badge("absolute zero (freeze stacks)", () => InscriptionIcon(pl), Badge.Glyph.Cross, new Color(0.60f, 0.85f, 1.00f, 1f));
                // Attach runs again whenever the badge reports it is detached, so it is attached
                // again to the current player.
                if (!_badge.attached) _badge.Attach(pl);
                bool active = _stacks > 0;
                // The fill is the share of the 7-second window still left, for example 3.5 seconds
                // remaining gives 0.5. The Clamp01 call keeps it within 0..1 once the time is
                // past.
                float fill = active ? Mathf.Clamp01((_until - Time.time) / Duration) : 0f;   // 这一层的剩余时间
                _badge.Update(fill, _stacks);
                _badge.SetActive(active);
            }
            catch { }
        }

        static Sprite InscriptionIcon(Character pl)
        {
            try
            {
                var synergy = pl != null && pl.playerComponents != null && pl.playerComponents.inventory != null ? pl.playerComponents.inventory.synergy : null;
                if (synergy == null || synergy.inscriptions == null) return null;
                // The inscription is found by casting Keyword to Inscription.Key. Any null in the
                // chain gives null, and an exception also gives null, leaving the badge with no
                // icon.
                var ins = synergy.inscriptions[(Inscription.Key)Keyword];
                return ins != null ? ins.icon : null;
            }
            catch { return null; }
        }

        static int CountInscription(Character pl)
        {
            try
            {
                var synergy = pl != null && pl.playerComponents != null && pl.playerComponents.inventory != null ? pl.playerComponents.inventory.synergy : null;
                if (synergy == null || synergy.inscriptions == null) return 0;
                // The count read here is the only check for whether the mechanic is on. Every
                // handler treats a result of 0, including a failed lookup, as no inscription.
                var ins = synergy.inscriptions[(Inscription.Key)Keyword];
                return ins != null ? ins.count : 0;
            }
            catch { return 0; }
        }

        // 给刻印描述末尾追加说明（通过 ItemTextPatch 的统一路径）
        static void TryNote()
        {
            // This allows at most 41 attempts. After that it stops, even if the note was never
            // written.
            if (_noteDone || _noteAttempts > 40) return;
            _noteAttempts++;
            try
            {
                // Only a non-null result is checked, as a sign that localization is loaded. The
                // text is not used, and the string key carries the same 20 as Keyword.
                string probe = GameResources.Localization.GetLocalizedString("synergy/key/20/desc");
                if (probe == null) return;
                // Success means at least one row containing the fragment got the note. Until then,
                // the next tick tries again.
                if (ItemTextPatch.AppendNoteToRowsContaining(NoteFragment, Note) > 0)
                    _noteDone = true;
            }
            catch { }
        }

        // 通用 Harmony 方法校验（诊断附注）
        internal static void SelfCheck()
        {
            try
            {
                var update = AccessTools.Method(typeof(AbsoluteZero), "UpdateBonus", new Type[] { typeof(bool), typeof(bool) });
                bool hasField = _step1Field != null;
                // PASS needs both the UpdateBonus method and the _step1Ability field, since the
                // removal postfix can do nothing without either.
                bool hasHook = update != null && hasField;
                Probe.Append("self-check absolute zero: AbsoluteZero.UpdateBonus=" + (update != null ? "ok" : "MISSING") + "，_step1Ability=" + (hasField ? "ok" : "MISSING")
                    + "，本体魔法伤害 8% 结冰（道具伤害不触发），每层 +" + (BasePerLayer * 100).ToString("0") + "% + " + (PerInscriptionPerLayer * 100).ToString("0") + "%×刻印数（上限 +" + (MaxExtraPerLayer * 100).ToString("0") + "%），最多 " + MaxStacks + " 层 / " + Duration.ToString("0") + " 秒 -> " + (hasHook ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check absolute zero failed: " + e.Message); }
        }
    }
}
