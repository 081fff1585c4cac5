using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Actions;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Configs;
using Characters.Operations.Attack;
using Characters.Operations;
using static Characters.Stat;
using GameResources;
using HarmonyLib;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace StrongerItems
{
    // '角斗士'（集中一阶）/ '战争领主'（集中二阶）：
    //   集中精神（蓄力）速度 +300%；技能蓄力完成后仍按住 → 可额外集中精神 N 次（角斗士 1 次、战争领主 2 次，
    //   Action.DoMotion 前缀再播一次蓄力段）。
    //   每额外集中 1 次：技能伤害 +30%；释放时角色尺寸临时 ×(1+0.5N)，随后还原。
    // 取下武器即还原（速度加成 detach、角色尺寸还原）。
    // 介绍旁注：武器介绍 index 3 末尾追加一行橙字。
    internal static class GladiatorWarlordPatch
    {
        private const string GladiatorKey = "Gladiator";
        private const string WarlordKey = "Warlord";
        private const string GladiatorCn = "角斗士";
        private const string WarlordCn = "战争领主";
        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";

        private static Character _player;
        private static int _playerId;
        private static int _kind; // 0 无 / 1 角斗士（集中一阶）/ 2 战争领主（集中二阶）
        private static HarmonyLib.Harmony _harmony;
        private static bool _patched;
        private static Values _values;
        private static int _statKind = -1;
        private static float _nextTick;
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        private static readonly PropertyInfo DefaultButtonProp = AccessTools.Property(typeof(Action), "defaultButton");
        private static int _bonusExtras;
        private static float _nextNote;
        private static int _diagCount;
        private static int _stageDiag;
        private static readonly HashSet<int> _diagMotions = new HashSet<int>();
        private static Character _subscribedPlayer;
        private static bool _subscribed;
        private static int _lastWeaponId;
        private static int _dmgLogs;
        private static bool _dumpedSkills;
        private static bool _splashSubscribed;
        private static float _splashUntil;
        private static bool _inSplash;

        // 受击判定：Target 碰撞体转 trigger + ×11，持续 1.5 秒。
        private static Collider2D _hurtCollider;
        private static bool _hurtScaled;
        private static bool _hurtSawInvulnerable;   // 放大时玩家是否处于无敌
        private static float _hurtUntil;
        private static string _splashSkill = ""; // 本次攻击命中所用技能（溅射判定用）
        private static Vector2 _hurtBoxSize;
        private static float _hurtCircleRadius;
        private static Vector2 _hurtCapsuleSize;

        /// <summary>
        /// Per-action charge bookkeeping. Extras counts completed extra stages, from 0 up to
        /// Want(). ExpectExtra means a replay was requested and the next watched segment belongs to
        /// it. InExtra means an extra charging segment is running. HasPending and PendingAt hold a
        /// replay scheduled for a later tick.
        /// </summary>
        private sealed class State
        {
            public int Extras;
            public bool InExtra;
            public bool ExpectExtra;
            public bool HasPending;
            public float PendingAt;
            public Action Action;
            public float BonusUntil;
            public readonly Dictionary<int, Vector3> BoxSizes = new Dictionary<int, Vector3>();
            public readonly Dictionary<int, float> CircleRadii = new Dictionary<int, float>();
            public readonly Dictionary<int, Vector2> CapsuleSizes = new Dictionary<int, Vector2>();
            public bool CollidersScaled;
            public bool DiagRange;          // 仅对首次放大的本段写一次范围诊断
        }

        /// <summary>
        /// Only registers the tick here. The DoMotion patch is applied later from Tick.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            _harmony = harmony;
            Ticker.Register(Tick);
            Probe.Append("gladiator/warlord: 已注册（集中精神速度/额外蓄力/范围/受击判定）");
        }

        private static void EnsurePatched()
        {
            // _patched is set before PatchAll, so a failed patch is logged once and not retried
            // every frame.
            if (_patched || _harmony == null) return;
            _patched = true;
            try
            {
                _harmony.PatchAll(typeof(DoMotionPatch));
                Probe.Append("gladiator/warlord: 已挂 Action.DoMotion 前缀（额外蓄力）✓");
            }
            catch (Exception e) { Probe.Append("gladiator/warlord: 挂载失败 ✗ " + e.GetType().Name + "：" + e.Message); }
        }

        /// <summary>
        /// Runs every frame. Player lookup, the damage subscription and the patch check happen on
        /// each frame. The weapon and stat work below runs at most once per 0.25 s.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                if (_player == null) { _player = ItemCopies.CurrentPlayer(); if (_player == null) return; }
                int inst = _player.GetInstanceID();
                // A new player instance drops the damage handler from the old one and clears all
                // state. EnsureSubscribed on the next line then attaches the handler to the new
                // one.
                if (inst != _playerId) { _playerId = inst; Unsubscribe(); ResetPlayerState(); }
                EnsureSubscribed();
                EnsurePatched();

                if (Time.time < _nextTick) return;
                _nextTick = Time.time + 0.25f;

                Weapon w = _player.playerComponents != null && _player.playerComponents.inventory != null
                    && _player.playerComponents.inventory.weapon != null ? _player.playerComponents.inventory.weapon.current : null;
                if (w == null) return;
                // 换武器时还原角色尺寸
                int wid = w.GetInstanceID();
                if (wid != _lastWeaponId) { _lastWeaponId = wid; RestoreCharacterSize(); }

                string name = w.name + "|" + w.displayName;
                int kind = 0;
                // Gladiator is tested first, so a name containing both keys counts as kind 1. The
                // Latin keys match case-insensitively and the Chinese ones ordinally, against
                // "name|displayName".
                if (name.IndexOf(GladiatorKey, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(GladiatorCn, StringComparison.Ordinal) >= 0) kind = 1;
                else if (name.IndexOf(WarlordKey, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(WarlordCn, StringComparison.Ordinal) >= 0) kind = 2;
                // Any kind change, including to or from 0, removes the speed bonus and any
                // enlarged size and drops per-action states. Counts from one weapon therefore
                // never carry over to another.
                if (kind != _kind) { DetachValues(); RestoreCharacterSize(); if (kind == 0 && _player != null) _player.transform.localScale = Vector3.one; _kind = kind; _bonusExtras = 0; States.Clear(); if (kind > 0) Probe.Append("gladiator/warlord: 识别 = " + (kind == 2 ? WarlordCn : GladiatorCn) + " ✓"); }
                if (_kind == 0) return;

                // 诊断：战争领主的技能动作树（只写一次）
                if (_kind == 2 && !_dumpedSkills) { _dumpedSkills = true; DumpSkillTree(w); }

                // DetachValues sets _statKind to -1, so after a kind change this block attaches
                // the bonus again in the same pass. PercentPoint 3.0 is the +300% charging speed.
                if (_statKind != kind)
                {
                    DetachValues();
                    _values = new Values(new Value[] { new Value(Category.PercentPoint, Kind.ChargingSpeed, 3.0) });
                    _player.stat.AttachValues(_values);
                    _player.stat.Update();
                    _statKind = kind;
                    Probe.Append("gladiator/warlord: 集中精神速度 +300% ✓");
                }

                ProcessPending();
                // Size expiry is checked only on the throttled tick, so a restore can land up to
                // about 0.25 s after _sizeUntil.
                if (_sizeApplied && Time.time > _sizeUntil) RestoreCharacterSize();
                // For 2 s after each restore, any scale whose x exceeds 1.01 is forced back to
                // one. ApplyCharacterSize clears this guard so its own enlargement is not undone.
                if (_scaleGuardUntil > 0f)
                {
                    if (Time.time > _scaleGuardUntil) _scaleGuardUntil = 0f;
                    else if (_player != null && _player.transform.localScale.x > 1.01f) _player.transform.localScale = Vector3.one;
                }
                TryNotes();
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] gladiator/warlord tick failed: " + e); }
        }

        // 额外蓄力：完整的「准备→蓄力→完毕」段结束后，还在按着 ⇒ 播下一次蓄力（DoMotion 前缀会把它
        // 改成真正的额外蓄力动作）。
        private static void ProcessPending()
        {
            // Due keys are collected first and handled after the scan. DoMotion re-enters the
            // prefix, which may add entries to States while the dictionary is being enumerated.
            if (States.Count == 0) return;
            List<int> done = null;
            foreach (var kv in States)
            {
                if (!kv.Value.HasPending) continue;
                if (Time.time < kv.Value.PendingAt) continue;
                if (done == null) done = new List<int>();
                done.Add(kv.Key);
            }
            if (done == null) return;
            for (int i = 0; i < done.Count; i++)
            {
                State st = States[done[i]];
                st.HasPending = false;
                // A pending stage is dropped, not retried, when the button was released during the
                // delay.
                if (st.Action == null || !IsHeld(st.Action)) continue;
                Motion motion = null;
                ChargeAction cal = st.Action as ChargeAction;
                if (cal != null) motion = cal._charging;
                else
                {
                    MultiChargeAction mcal = st.Action as MultiChargeAction;
                    if (mcal != null)
                    {
                        var stages = mcal._chargeMotions != null ? mcal._chargeMotions.values : null;
                        // Warlord replays the stage chosen by BestStageIndex, the same stage that
                        // HandleMultiCharge watches.
                        if (stages != null && stages.Length > 0) { int stageIndex = BestStageIndex(stages); motion = stages[stageIndex].charged; }
                    }
                }
                if (motion == null) continue;
                // ExpectExtra has to be set before DoMotion is called, because the DoMotion prefix
                // reads it during that same call to tell this replay from a fresh charge. If it
                // were set afterward, the prefix would treat the replay as a new charge and reset
                // the count.
                st.ExpectExtra = true;
                // For a ChargeAction the replayed motion is the charging segment, and the count
                // rises only when the charged segment after it arrives. For a MultiChargeAction
                // the charged segment of the chosen stage is played, and it counts at once.
                st.Action.DoMotion(motion);
                Probe.Append("gladiator/warlord: 额外集中精神 第 " + (st.Extras + 1) + " 段开始（目标 " + Want() + " 段）✓");
            }
        }

        /// <summary>
        /// Runs as a Harmony prefix on every Action.DoMotion. It always returns true, so the
        /// original method always runs. Its only effect on the call is swapping the motion argument
        /// through ref. Any exception is swallowed and leaves the call unchanged.
        /// </summary>
        private static bool BeforeDoMotion(Action __instance, ref Motion motion)
        {
            try
            {
                if (_kind == 0 || __instance == null || motion == null) return true;
                // 约 40 次 DoMotion 诊断：看实际用到的 Motion 类型 / 清单名（区分 ChargeAction 与 MultiChargeAction）
                if (_diagCount < 40)
                {
                    int mid = motion.GetInstanceID();
                    // Add returns false for a motion already logged, so the cap counts distinct
                    // motions, not repeated calls.
                    if (_diagMotions.Add(mid))
                    {
                        _diagCount++;
                        ChargeAction dca = __instance as ChargeAction;
                        string which = "other";
                        if (dca != null)
                        {
                            if (motion == dca._anticipation) which = "anticipation";
                            else if (motion == dca._charging) which = "charging";
                            else if (motion == dca._charged) which = "charged";
                            else if (motion == dca._finish) which = "finish";
                            else if (motion == dca._earlyFinish) which = "earlyFinish";
                        }
                        Probe.Append("gladiator/warlord diag: DoMotion action='" + __instance.gameObject.name + "' class=" + __instance.GetType().Name
                            + " type=" + __instance.type + " motion=" + which + " isCharge=" + (dca != null)
                            + " isMulti=" + (__instance is MultiChargeAction) + " held=" + IsHeld(__instance));
                    }
                }
                // Only charge-type actions are handled. Other actions pass through, and so do
                // charge-type actions that are neither ChargeAction nor MultiChargeAction.
                if (__instance.type != Action.Type.Charge) return true; // 4
                ChargeAction ca = __instance as ChargeAction;
                if (ca != null) return HandleCharge(__instance, ca, ref motion);
                MultiChargeAction mca = __instance as MultiChargeAction;
                if (mca != null) return HandleMultiCharge(__instance, mca, ref motion);
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// States are keyed by the action's instance id. Action is refreshed on every call so that
        /// ProcessPending can replay it.
        /// </summary>
        private static State GetState(Action action)
        {
            int id = action.GetInstanceID();
            State st;
            if (!States.TryGetValue(id, out st)) { st = new State(); States[id] = st; }
            st.Action = action;
            return st;
        }

        // 角斗士（角色技能多为 ChargeAction：_anticipation/_charging/_charged/_finish）。
        private static bool HandleCharge(Action __instance, ChargeAction ca, ref Motion motion)
        {
            State st = GetState(__instance);
            // Every new use starts with the anticipation segment, so it clears all per-action
            // counters and the shared damage bonus.
            if (motion == ca._anticipation)
            {
                st.Extras = 0; st.InExtra = false; st.ExpectExtra = false; st.HasPending = false; _bonusExtras = 0;
                return true;
            }
            if (motion == ca._charging)
            {
                RestoreCharacterSize(); // 防上一下的缩放残留
                // 预期中的额外蓄力 ⇒ 标记进入额外段；否则重新计数
                if (st.ExpectExtra) { st.ExpectExtra = false; st.InExtra = true; }
                else { st.Extras = 0; st.InExtra = false; _bonusExtras = 0; }
                return true;
            }
            // Only a charged segment that follows an expected replay counts, so the first natural
            // charge leaves Extras at 0. _bonusExtras is one shared value, so the damage bonus
            // follows whichever charge action reported last.
            if (motion == ca._charged)
            {
                RestoreCharacterSize(); // 防上一下的缩放残留
                if (st.InExtra) { st.Extras++; st.InExtra = false; }
                _bonusExtras = st.Extras;
                st.BonusUntil = Time.time + 8f;
                // A next stage is queued only while the button is held and the cap from Want is
                // not yet reached. The 0.25 s delay is checked by ProcessPending from the
                // throttled tick.
                if (IsHeld(__instance) && st.Extras < Want() && ca._charging != null)
                {
                    st.PendingAt = Time.time + 0.25f; st.HasPending = true;
                    Probe.Append("gladiator/warlord: 集中精神第 " + (st.Extras + 1) + " 段完成 ⇒ 准备额外 " + (st.Extras + 1) + " 段（上限 " + Want() + " 段）");
                }
                return true;
            }
            // An early release after at least one extra stage is turned into the full finish, so
            // the extra stages still end in the complete release.
            if (motion == ca._earlyFinish && st.Extras > 0 && ca._finish != null)
            {
                motion = ca._finish; // 已有额外集中 ⇒ 提前释放改为完整释放
                return true;
            }
            // Extras is not cleared here. The next anticipation segment or fresh charging segment
            // resets it.
            if (motion == ca._finish && st.Extras > 0) ApplyCharacterSize(RangeFactor(st.Extras));
            return true;
        }

        // 战争领主 R（MultiChargeAction）：选 charging 段名末编号最大的一段（第二段蓄力档；
        // 保留两段蓄力时层级：可额外集中至第二阶段 ⇒ 最多 2 次额外蓄力）。
        private static int BestStageIndex(MultiChargeAction.ChargeMotions[] stages)
        {
            int best = 0, bestNum = -1;
            for (int i = 0; i < stages.Length; i++)
            {
                int n = TrailingNumber(stages[i].charging != null ? stages[i].charging.name : null);
                if (n > bestNum) { bestNum = n; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Reads the digits at the end of the name, weighted right to left by powers of ten.
        /// "Charging_12" gives 12, "Stage07" gives 7, and "Charge", null or empty give -1.
        /// </summary>
        private static int TrailingNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) return -1;
            int end = s.Length - 1;
            int val = 0;
            int digits = 0;
            for (int i = end; i >= 0; i--)
            {
                char c = s[i];
                if (c < '0' || c > '9') break;
                val += (c - '0') * (int)Math.Pow(10, digits++);
            }
            return digits > 0 ? val : -1;
        }

        // 战争领主（MultiChargeAction）：以选中的蓄力阶段计数额外集中，释放时按次数放大角色尺寸。
        private static bool HandleMultiCharge(Action __instance, MultiChargeAction mca, ref Motion motion)
        {
            try
            {
                State st = GetState(__instance);
                var stages = mca._chargeMotions != null ? mca._chargeMotions.values : null;
                if (stages == null || stages.Length == 0) return true;
                int stageIndex = BestStageIndex(stages);
                MultiChargeAction.ChargeMotions stage = stages[stageIndex];
                // Leftover enlargement is cleared on both the charging and the charged segment of
                // the watched stage, before any counting.
                if (motion == stage.charging || motion == stage.charged) RestoreCharacterSize();
                if (_stageDiag < 6)
                {
                    _stageDiag++;
                    string all = "";
                    for (int i = 0; i < stages.Length; i++)
                        all += "[" + i + "]" + (stages[i].charging != null ? stages[i].charging.name : "null") + " ";
                    Probe.Append("gladiator/warlord: MultiCharge 阶段数=" + stages.Length + " 全部=" + all + " 选中第 " + (stageIndex + 1)
                        + " 段 charging='" + (stage.charging != null ? stage.charging.name : "null")
                        + "' charged='" + (stage.charged != null ? stage.charged.name : "null")
                        + "' finish='" + (stage.finish != null ? stage.finish.name : "null") + "'");
                }
                if (mca._anticipation != null && motion == mca._anticipation)
                {
                    st.Extras = 0; st.InExtra = false; st.ExpectExtra = false; st.HasPending = false; _bonusExtras = 0;
                    return true;
                }
                if (stage.charging != null && motion == stage.charging)
                {
                    // A charging segment during an extra stage keeps the count. Only a charging
                    // segment outside one restarts it.
                    if (st.ExpectExtra) { st.ExpectExtra = false; st.InExtra = true; }
                    else if (!st.InExtra) { st.Extras = 0; st.HasPending = false; _bonusExtras = 0; }
                    return true;
                }
                // Counting keys on ExpectExtra here, not InExtra, because ProcessPending replays
                // this charged motion directly with no charging segment before it. Example for
                // Warlord held throughout: the first natural charged segment leaves Extras at 0,
                // the first replay makes it 1, the second makes it 2, and nothing more is queued
                // at 2.
                if (stage.charged != null && motion == stage.charged)
                {
                    if (st.ExpectExtra) { st.Extras++; st.ExpectExtra = false; }
                    else st.InExtra = false;
                    _bonusExtras = st.Extras;
                    // When the button is no longer held, the pending and in-extra flags are
                    // cleared, so a release between stages ends the chain.
                    if (IsHeld(__instance) && st.Extras < Want())
                    {
                        st.PendingAt = Time.time + 0.25f; st.HasPending = true;
                        Probe.Append("gladiator/warlord: 二段蓄力第 " + (st.Extras + 1) + " 次完成 ⇒ 准备额外 " + (st.Extras + 1) + " 次（上限 " + Want() + " 次）");
                    }
                    else if (!IsHeld(__instance)) { st.HasPending = false; st.InExtra = false; }
                    return true;
                }
                // Unlike the ChargeAction path, the finish here clears the whole state right after
                // applying the size.
                if (stage.finish != null && motion == stage.finish)
                {
                    if (st.Extras > 0) ApplyCharacterSize(RangeFactor(st.Extras));
                    st.InExtra = false; st.ExpectExtra = false; st.HasPending = false; st.Extras = 0;
                }
            }
            catch
            {
            }
            return true;
        }

        private static void Unsubscribe()
        {
            try
            {
                if (_subscribed && _subscribedPlayer != null) _subscribedPlayer.onGiveDamage.Remove(OnGiveDamage);
            }
            catch { }
            _subscribed = false;
            _subscribedPlayer = null;
        }

        private static void EnsureSubscribed()
        {
            if (_subscribed || _player == null) return;
            // Registered at priority int.MinValue. The character is stored separately so that
            // Unsubscribe removes the handler from the one it was added to, even after _player
            // changes.
            _player.onGiveDamage.Add(int.MinValue, OnGiveDamage);
            _subscribedPlayer = _player;
            _subscribed = true;
        }

        // 技能伤害：每额外集中 1 次 +30%。
        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                if (_kind == 0 || _player == null) return false;
                if (damage.motionType != Damage.MotionType.Skill) return false;
                if (_bonusExtras <= 0) return false;
                double perExtra = 0.3;
                damage.percentMultiplier *= 1.0 + perExtra * _bonusExtras;
                if (_dmgLogs < 12)
                {
                    _dmgLogs++;
                    Probe.Append("gladiator/warlord: 额外集中 " + _bonusExtras + " 段 ⇒ 技能伤害 ×" + (1.0 + perExtra * _bonusExtras).ToString("0.##") + " ✓");
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Cap on extra stages: 2 for kind 2, 1 otherwise.
        /// </summary>
        private static int Want() { return _kind == 2 ? 2 : 1; }

        // 技能按钮是否仍按住（取不到按钮时视为按住）。
        private static bool IsHeld(Action action)
        {
            try
            {
                if (DefaultButtonProp == null) return true;
                object button = DefaultButtonProp.GetValue(action);
                if (button == null) return true;
                PropertyInfo pressed = button.GetType().GetProperty("IsPressed", BindingFlags.Instance | BindingFlags.Public);
                if (pressed == null) return true;
                return (bool)pressed.GetValue(button);
            }
            catch { return true; }
        }

        // 溅射：技能命中时，对目标半径 4 内的其他敌人造成同等伤害（RisingSlash 除外）。
        private static bool OnGiveDamageSplash(Characters.ITarget target, ref Characters.Damage damage)
        {
            try
            {
                if (_inSplash || _player == null || Time.time > _splashUntil) return false;
                if (damage.motionType != Characters.Damage.MotionType.Skill) return false;
                if (string.IsNullOrEmpty(_splashSkill) || _splashSkill.IndexOf("RisingSlash", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (target == null || target.character == null) return false;
                Vector2 center = (Vector2)target.character.transform.position;
                ContactFilter2D f;
                f = default(ContactFilter2D);
                f.SetLayerMask(1024); // 敌人层
                f.useTriggers = false;
                Collider2D[] res = new Collider2D[48];
                int cnt = Physics2D.OverlapCircle(center, 4f, f, res);
                int hit = 0;
                for (int i = 0; i < cnt; i++)
                {
                    Collider2D c = res[i];
                    if (c == null) continue;
                    Characters.Target tgt = c.GetComponentInParent<Characters.Target>();
                    if (tgt == null || tgt.character == null) continue;
                    Characters.Character other = tgt.character;
                    if (other == _player || other == target.character || other.health == null) continue;
                    Characters.Damage dmg = damage;
                    _inSplash = true;
                    other.health.TakeDamage(ref dmg);
                    _inSplash = false;
                    hit++;
                }
                _splashUntil = 0f;
                if (hit > 0) Probe.Append("gladiator/warlord: " + _splashSkill + " 溅射命中 " + hit + " 个敌人（100% 伤害 / 半径 4）✓");
            }
            catch { _inSplash = false; }
            return false;
        }

        // 范围：技能攻击范围 +50%/额外集中，用碰撞体长度乘缩放（Attack 弧范围由碰撞体决定）。
        private static bool ScaleCollider(Collider2D col, float factor, State st)
        {
            if (col == null) return false;
            // 主角自身碰撞体绝不缩放
            if (_player != null && col == _player.collider) return false;
            // Target 上的碰撞体（受击判定）不缩放
            if (col.GetComponentInParent<Characters.Target>() != null) return false;
            int id = col.GetInstanceID();
            BoxCollider2D box = col as BoxCollider2D;
            if (box != null)
            {
                Vector3 baseSize;
                if (!st.BoxSizes.TryGetValue(id, out baseSize)) { baseSize = box.size; st.BoxSizes[id] = baseSize; }
                box.size = (Vector2)(baseSize * factor);
                return true;
            }
            CircleCollider2D circle = col as CircleCollider2D;
            if (circle != null)
            {
                float baseR;
                if (!st.CircleRadii.TryGetValue(id, out baseR)) { baseR = circle.radius; st.CircleRadii[id] = baseR; }
                circle.radius = baseR * factor;
                return true;
            }
            CapsuleCollider2D capsule = col as CapsuleCollider2D;
            if (capsule != null)
            {
                Vector2 baseS;
                if (!st.CapsuleSizes.TryGetValue(id, out baseS)) { baseS = capsule.size; st.CapsuleSizes[id] = baseS; }
                capsule.size = baseS * factor;
                return true;
            }
            return false;
        }

        // 放大动作树中的碰撞体、攻击组件上的碰撞检测器，以及各 Motion 操作清单里的对象。
        private static void ScaleActionTree(Action action, float factor, State st, int depth, ref int scaled, ref string opTypes)
        {
            if (action == null || depth > 4) return;
            if (action.motions == null) return;
            foreach (var motion in action.motions)
            {
                if (motion == null) continue;
                // 1) 动作自身及其孩子上的碰撞体
                foreach (var cc in motion.GetComponentsInChildren<Collider2D>(true)) if (ScaleCollider(cc, factor, st)) scaled++;
                // 2) 名含 Attack/Sweep/Hit 的组件上的 _collider / _collisionDetector 字段（反射）
                foreach (var mb in motion.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    string tname = mb.GetType().Name;
                    if (tname.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) < 0 && tname.IndexOf("Sweep", StringComparison.OrdinalIgnoreCase) < 0
                        && tname.IndexOf("Hit", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    FieldInfo fc = mb.GetType().GetField("_collider", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (fc != null)
                    {
                        Collider2D col = fc.GetValue(mb) as Collider2D;
                        if (col != null && ScaleCollider(col, factor, st)) scaled++;
                    }
                    FieldInfo fd = mb.GetType().GetField("_collisionDetector", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (fd != null)
                    {
                        object det = fd.GetValue(mb);
                        FieldInfo fdc = det != null ? det.GetType().GetField("_collider", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public) : null;
                        Collider2D col2 = fdc != null ? fdc.GetValue(det) as Collider2D : null;
                        if (col2 != null && ScaleCollider(col2, factor, st)) scaled++;
                    }
                }
                // 3) 操作清单（含开场 SpawnEffect 投射物、AttachAbility StatBonus）递归
                if (motion._operationInfos != null)
                {
                    foreach (var oi in motion._operationInfos)
                    {
                        if (oi == null || oi.operation == null) continue;
                        ScaleOperationObject(oi.operation, factor, st, depth + 1, ref scaled, ref opTypes);
                    }
                }
            }
        }

        // 递归放大操作对象（及其字段里的操作 / 能力 / 碰撞检测器）中的碰撞体，并记录操作类型供诊断。
        private static void ScaleOperationObject(object obj, float factor, State st, int depth, ref int scaled, ref string opTypes)
        {
            if (obj == null || depth > 5) return;
            if (obj is Characters.Character || obj is Characters.Target) return; // 绝不碰角色/敌身碰撞体
            var ot = obj.GetType();
            if (depth == 0 && opTypes.Length < 160) opTypes += ot.Name + "; ";
            if (depth == 0 && ot.Name == "DoAction")
            {
                FieldInfo fa = ot.GetField("_action", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                Characters.Actions.Action act = fa != null ? fa.GetValue(obj) as Characters.Actions.Action : null;
                if (act != null) { if (opTypes.Length < 260) opTypes += "->DoAction:" + act.gameObject.name + "; "; ScaleActionTree(act, factor, st, depth + 1, ref scaled, ref opTypes); }
            }
            if (depth == 0 && ot.Name == "SpawnEffect")
            {
                FieldInfo fi = ot.GetField("_info", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                object info = fi != null ? fi.GetValue(obj) : null;
                FieldInfo fe = info != null ? info.GetType().GetField("effect", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public) : null;
                Component eff = fe != null ? fe.GetValue(info) as Component : null;
                if (eff != null) foreach (var cc in eff.GetComponentsInChildren<Collider2D>(true)) if (ScaleCollider(cc, factor, st)) scaled++;
            }
            if (depth == 0 && ot.Name == "AttachAbility")
            {
                FieldInfo fa = ot.GetField("_abilityComponent", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                object ac = fa != null ? fa.GetValue(obj) : null;
                PropertyInfo pb = ac != null ? ac.GetType().GetProperty("ability") : null;
                object ab = pb != null ? pb.GetValue(ac) : null;
                if (ab != null && opTypes.Length < 200) opTypes += "->" + ab.GetType().Name + "; ";
                if (ab != null && ab.GetType().Name.IndexOf("StatBonus", StringComparison.Ordinal) >= 0)
                {
                    FieldInfo fs = ab.GetType().GetField("_stat", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    Values sv = fs != null ? fs.GetValue(ab) as Values : null;
                    if (sv != null && sv.values != null)
                    {
                        string dimg = "";
                        foreach (var v in sv.values)
                        {
                            if (v == null) continue;
                            string name = v.kindIndex >= 0 && v.kindIndex < Kind.values.Count ? Kind.values[v.kindIndex].name : "?";
                            dimg += "c" + v.categoryIndex + "/k" + v.kindIndex + "(" + name + ")=" + v.value.ToString("0.###") + "; ";
                            if (dimg.Length > 120) break;
                        }
                        if (opTypes.Length < 300) opTypes += "[" + dimg + "]";
                    }
                }
            }
            // 枚举全部字段：直接碰撞体 / CollisionDetector / 操作与能力类字段（含数组）
            foreach (var fi in ot.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public))
            {
                object value = null;
                try { value = fi.GetValue(obj); } catch { continue; }
                if (value == null) continue;
                if (typeof(Collider2D).IsAssignableFrom(fi.FieldType))
                {
                    Collider2D col = value as Collider2D;
                    if (col != null && ScaleCollider(col, factor, st)) scaled++;
                    continue;
                }
                if (fi.FieldType.Name.IndexOf("CollisionDetector", StringComparison.Ordinal) >= 0)
                {
                    FieldInfo fc = fi.FieldType.GetField("_collider", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (fc != null)
                    {
                        Collider2D c = fc.GetValue(value) as Collider2D;
                        if (c != null && ScaleCollider(c, factor, st)) scaled++;
                    }
                    continue;
                }
                if (typeof(CharacterOperation).IsAssignableFrom(fi.FieldType) || typeof(Ability).IsAssignableFrom(fi.FieldType)
                    || fi.FieldType.Name.IndexOf("OperationInfo", StringComparison.Ordinal) >= 0
                    || fi.FieldType.Name.IndexOf("Subcomponents", StringComparison.Ordinal) >= 0)
                {
                    ScaleOperationObject(value, factor, st, depth + 1, ref scaled, ref opTypes);
                    continue;
                }
                if (fi.FieldType.IsArray)
                {
                    Type et = fi.FieldType.GetElementType();
                    if (et == null) continue;
                    if (typeof(CharacterOperation).IsAssignableFrom(et) || typeof(Ability).IsAssignableFrom(et) || et.Name.IndexOf("OperationInfo", StringComparison.Ordinal) >= 0)
                    {
                        Array arr = value as Array;
                        if (arr != null) foreach (var item in arr) ScaleOperationObject(item, factor, st, depth + 1, ref scaled, ref opTypes);
                    }
                }
            }
        }

        // 诊断：列出武器各技能的动作、Motion、攻击类组件与操作类型。
        private static void DumpSkillTree(Weapon w)
        {
            try
            {
                SkillInfo[] skills = w.skills;
                if (skills == null) { Probe.Append("gladiator/warlord: w.skills=null"); return; }
                foreach (var skill in skills)
                {
                    if (skill == null) continue;
                    Action action = skill.action;
                    string line = "gladiator/warlord skill '" + skill.key + "' action="
                        + (action != null ? action.gameObject.name + "(" + action.GetType().Name + ",type=" + action.type + ")" : "null");
                    if (action != null && action.motions != null)
                    {
                        for (int i = 0; i < action.motions.Length; i++)
                        {
                            Motion m = action.motions[i];
                            if (m == null) continue;
                            string types = "";
                            int cols = 0;
                            foreach (var mb in m.GetComponentsInChildren<MonoBehaviour>(true))
                            {
                                if (mb == null) continue;
                                string tn = mb.GetType().Name;
                                if (tn.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 || tn.IndexOf("Sweep", StringComparison.OrdinalIgnoreCase) >= 0
                                    || tn.IndexOf("Hit", StringComparison.OrdinalIgnoreCase) >= 0 || tn.IndexOf("Collision", StringComparison.OrdinalIgnoreCase) >= 0)
                                    types += tn + ";";
                            }
                            line += " | m" + i + "=" + m.name + " cols=" + cols + " types=" + (types.Length > 0 ? types : "-");
                        }
                    }
                    if (action != null && action.motions != null)
                    {
                        foreach (Motion m in action.motions)
                        {
                            if (m == null || m._operationInfos == null) continue;
                            foreach (var oi in m._operationInfos)
                            {
                                if (oi != null && oi.operation != null) line += " op=" + oi.operation.GetType().Name;
                            }
                        }
                    }
                    Probe.Append(line);
                }
            }
            catch (Exception e) { Probe.Append("gladiator/warlord: dump skill tree failed " + e.GetType().Name); }
        }

        /// <summary>
        /// Setting _playerId to 0 makes Tick treat the next player it finds as new.
        /// </summary>
        internal static void ResetRun()
        {
            Unsubscribe();
            _player = null;
            _playerId = 0;
            ResetPlayerState();
        }

        // 自检：DoMotion 前缀延迟到玩家存在后才挂载。
        internal static void SelfCheck()
        {
            Probe.Append("self-check gladiator/warlord: DoMotion=ok（额外蓄力 + 范围 + 战争领主受击判定），延迟到玩家存在后挂载");
        }

        /// <summary>
        /// Scans every 0.5 s. Only column 3 (Simplified Chinese) of each row is examined, and only when it
        /// contains the Chinese focus sentence, so other text is left as it is. Entries already
        /// carrying the "（本模组" marker are skipped, so repeated passes append the note only once.
        /// </summary>
        private static void TryNotes()
        {
            if (Time.time < _nextNote) return;
            _nextNote = Time.time + 0.5f;
            LocalizationStringResource rs = LocalizationStringResource.instance;
            if (rs == null) return;
            var all = rs.stringsByLanguage;
            int idx = 3;
            int localA = 0, localB = 0;
            for (int li = 0; li < all.Length; li++)
            {
                var arr = all[li].strings;
                if (arr == null || idx < 0 || idx >= arr.Length) continue;
                string s = arr[idx];
                if (string.IsNullOrEmpty(s) || s.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                if (s.IndexOf("使用普通攻击和技能时，按下按钮可以集中精神", StringComparison.Ordinal) < 0) continue;
                string note;
                // Text that mentions the second stage gets the two-extra note. Any other matching
                // text gets the one-extra note.
                if (s.IndexOf("可集中精神至第2阶段", StringComparison.Ordinal) >= 0) { note = "集中精神速度+300%；所有技能可额外集中精神2次，每额外1段技能伤害+30%、攻击范围+50%"; localB++; }
                else { note = "集中精神速度+300%；所有技能可额外集中精神1次，每额外1段技能伤害+30%、攻击范围+50%"; localA++; }
                arr[idx] = s + " <color=#F25D1C>（本模组：" + note + "）</color>";
            }
            if (localA + localB > 0) Probe.Append("gladiator/warlord: 介绍旁注已写入 角斗士 " + localA + " 行 / 战争领主 " + localB + " 行 ✓");
        }

        // 放大某招技能动作中的碰撞体（每额外集中 1 次 +50%）。
        private static void ApplyRange(Action action, int extras)
        {
            try
            {
                if (action == null || extras <= 0) return;
                float factor = 1f + 0.5f * extras;
                State st = States[action.GetInstanceID()];
                int scaled = 0;
                string opTypes = "";
                // 放大本次攻击涉及的动作树（含开场操作/生成物）
                foreach (Motion motion in action.motions)
                {
                    if (motion == null) continue;
                    foreach (var cc in motion.GetComponentsInChildren<Collider2D>(true)) if (ScaleCollider(cc, factor, st)) scaled++;
                    foreach (var sw in motion.GetComponentsInChildren<SweepAttack>(true)) if (sw != null && sw._collisionDetector != null && ScaleCollider(sw._collisionDetector._collider, factor, st)) scaled++;
                    if (motion._operationInfos != null)
                    {
                        foreach (var info in motion._operationInfos)
                        {
                            if (info == null || info.operation == null) continue;
                            ScaleOperationObject(info.operation, factor, st, 0, ref scaled, ref opTypes);
                        }
                    }
                }
                // 武器自身组件树下的碰撞体也一并放大
                st.CollidersScaled = true;
                int wpn = 0;
                try
                {
                    Weapon w = _player != null && _player.playerComponents != null && _player.playerComponents.inventory != null
                        && _player.playerComponents.inventory.weapon != null ? _player.playerComponents.inventory.weapon.current : null;
                    if (w != null) foreach (var cc2 in w.GetComponentsInChildren<Collider2D>(true)) if (ScaleCollider(cc2, factor, st)) { scaled++; wpn++; }
                }
                catch { }
                if (!st.DiagRange)
                {
                    st.DiagRange = true;
                    string comps = "";
                    foreach (Motion dmotion in action.motions)
                    {
                        if (dmotion == null) continue;
                        foreach (var mb in dmotion.GetComponentsInChildren<MonoBehaviour>(true))
                        {
                            if (mb == null) continue;
                            string tn = mb.GetType().Name;
                            if (tn.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 || tn.IndexOf("Sweep", StringComparison.OrdinalIgnoreCase) >= 0 || tn.IndexOf("Hit", StringComparison.OrdinalIgnoreCase) >= 0) comps += tn + "@" + mb.gameObject.name + "; ";
                        }
                    }
                    Probe.Append("gladiator/warlord: 范围组件=" + (comps.Length > 0 ? comps : "无") + " 放大 " + scaled + " 个碰撞体（武器 " + wpn + "） 操作=" + (opTypes.Length > 0 ? opTypes : "无"));
                }
                if (extras > 0 && scaled > 0) Probe.Append("gladiator/warlord: 攻击范围 ×" + factor.ToString("0.##") + "（额外 " + extras + " 段，放大 " + scaled + " 个碰撞体）✓");
            }
            catch { }
        }

        /// <summary>
        /// 1 + 0.5 × extras, with a floor of one extra: 1 gives 1.5, 2 gives 2.0, and 0 also gives
        /// 1.5. Callers use it only when Extras is above 0.
        /// </summary>
        private static float RangeFactor(int extras) { return 1f + 0.5f * Math.Max(1, extras); }

        // —— 角色尺寸临时放大 ——
        private static float _sizeFactor;
        private static Vector3 _origScale = Vector3.one;
        private static Values _sizeValues;
        private static bool _sizeApplied;
        private static float _sizeUntil;
        private static float _scaleGuardUntil;

        /// <summary>
        /// Factors at or below 1.001 are ignored. While a size is already applied, another call
        /// only extends the 1 s window and does not stack or change the factor. Example: Warlord
        /// with two extras attaches CharacterSize 2.0 for 1 s.
        /// </summary>
        private static void ApplyCharacterSize(float factor)
        {
            try
            {
                if (_player == null || factor <= 1.001f) return;
                if (_sizeApplied) { _sizeUntil = Time.time + 1.0f; _scaleGuardUntil = 0f; return; }
                // Removes any leftover size values. The scale guard this starts is cancelled below
                // so the new size is not clamped.
                RestoreCharacterSize();
                _sizeValues = new Values(new Value[] { new Value(Category.Percent, Kind.CharacterSize, factor) });
                _player.stat.AttachValues(_sizeValues);
                _player.stat.Update();
                _sizeFactor = factor;
                _origScale = _player.transform.localScale;
                _sizeApplied = true;
                _sizeUntil = Time.time + 1.0f;
                _scaleGuardUntil = 0f;
                Probe.Append("gladiator/warlord: 角色尺寸临时 ×" + factor.ToString("0.##") + "（受击窗口 0.4 秒）");
            }
            catch { }
        }

        /// <summary>
        /// Can be called when nothing is applied, but it still restarts the 2 s scale guard each
        /// time. The scale is forced to one only if a size had been applied. The fields at the end
        /// are cleared even if the stat calls throw.
        /// </summary>
        private static void RestoreCharacterSize()
        {
            bool applied = _sizeApplied;
            try
            {
                if (_player != null && _sizeValues != null && _player.stat != null)
                {
                    // Setting the value to 1.0 and recomputing happens in its own try, so a
                    // failure there does not stop the detach below.
                    try { _sizeValues.values[0].value = 1.0; _player.stat.Update(); } catch { }
                    _player.stat.DetachValues(_sizeValues);
                    _player.stat.Update();
                }
                if (applied && _player != null) _player.transform.localScale = Vector3.one;
            }
            catch { }
            _sizeValues = null; _sizeFactor = 0f; _sizeApplied = false; _sizeUntil = 0f; _scaleGuardUntil = Time.time + 2.0f;
        }

        // 受击判定 ×11：Target 碰撞体转 trigger（不撞地形）并放大，持续 1.5 秒。
        private static void ApplyHurtbox()
        {
            try
            {
                if (_player == null) return;
                if (_hurtCollider == null)
                {
                    Target t = _player.GetComponentInChildren<Target>();
                    _hurtCollider = t != null ? t.collider : null;
                    if (_hurtCollider == null) return;
                    BoxCollider2D box = _hurtCollider as BoxCollider2D;
                    if (box != null) _hurtBoxSize = box.size;
                    else
                    {
                        CircleCollider2D circ = _hurtCollider as CircleCollider2D;
                        if (circ != null) _hurtCircleRadius = circ.radius;
                        else
                        {
                            CapsuleCollider2D cap = _hurtCollider as CapsuleCollider2D;
                            if (cap != null) _hurtCapsuleSize = cap.size;
                            else { _hurtCollider = null; return; }
                        }
                    }
                    _hurtCollider.isTrigger = true; // 只 trigger 不撞地形
                }
                _hurtScaled = true;
                _hurtSawInvulnerable = _player.invulnerable != null && _player.invulnerable.value;
                BoxCollider2D b = _hurtCollider as BoxCollider2D;
                if (b != null) b.size = _hurtBoxSize * 11f;
                else
                {
                    CircleCollider2D c = _hurtCollider as CircleCollider2D;
                    if (c != null) c.radius = _hurtCircleRadius * 11f;
                    else { CapsuleCollider2D k = _hurtCollider as CapsuleCollider2D; if (k != null) k.size = _hurtCapsuleSize * 11f; }
                }
                _hurtUntil = Time.time + 1.5f;
                Probe.Append("gladiator/warlord: 战争领主完成集中 ⇒ 受击判定 ×11（Target 碰撞体转 trigger，不撞地形；时长跟无敌同步）");
            }
            catch { }
        }

        private static void RestoreHurtbox()
        {
            try
            {
                if (_hurtCollider != null && _hurtScaled)
                {
                    BoxCollider2D b = _hurtCollider as BoxCollider2D;
                    if (b != null) b.size = _hurtBoxSize;
                    else
                    {
                        CircleCollider2D c = _hurtCollider as CircleCollider2D;
                        if (c != null) c.radius = _hurtCircleRadius;
                        else { CapsuleCollider2D k = _hurtCollider as CapsuleCollider2D; if (k != null) k.size = _hurtCapsuleSize; }
                    }
                    _hurtCollider.isTrigger = false;
                }
            }
            catch { }
            _hurtScaled = false; _hurtUntil = 0f; _hurtCollider = null; _hurtSawInvulnerable = false;
        }

        /// <summary>
        /// Clears _values and resets _statKind to -1 even when the player or its stat is gone, so
        /// the next matching tick attaches the bonus again.
        /// </summary>
        private static void DetachValues()
        {
            try
            {
                if (_values != null && _player != null && _player.stat != null)
                {
                    _player.stat.DetachValues(_values);
                    _player.stat.Update();
                }
            }
            catch { }
            _values = null;
            _statKind = -1;
        }

        private static void ResetPlayerState()
        {
            DetachValues();
            RestoreCharacterSize();
            _kind = 0;
            _bonusExtras = 0;
            States.Clear();
        }

        /// <summary>
        /// Applied through EnsurePatched once a player exists, not in Install. The ref Motion
        /// parameter is what lets the prefix replace the argument.
        /// </summary>
        [HarmonyPatch(typeof(Action), "DoMotion", new Type[] { typeof(Motion) })]
        private static class DoMotionPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Action __instance, ref Motion motion) { return BeforeDoMotion(__instance, ref motion); }
        }
    }
}
