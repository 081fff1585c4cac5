/*
 * Strengthens three weapons recognised by name: on mark explosions they may inflict a random
 * status, the strongest one also charges an energy gauge that replays its skills when full, and
 * backward steps inside combo attacks are cancelled. Tick, registered with Ticker in Install,
 * drives the work: it writes description notes, installs the deferred Harmony prefixes once a
 * player exists, classifies the current weapon into the shared static fields _chance, _isJoker and
 * _clownFamily, and plays queued skills. The Harmony prefixes only read those fields, so they
 * follow whichever weapon the last tick saw. Energy flows OnStackPrefix → AddEnergy → QueueShow →
 * ShowQueue → RunSkillEffects, and SyncGauge mirrors _energy into the ValueGauge that EnsureGauge
 * attaches and BindHud displays.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Characters;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Abilities.Triggers;
using Characters.Marks;
using Characters.Operations.Movement;
using GameResources;
using HarmonyLib;
using UI.Hud;
using UnityEngine;
using Random = UnityEngine.Random;

namespace StrongerItems
{
    internal static class ClownSkullPatch
    {
        /// <summary>
        /// NoteOpen begins with the marker that AppendNoteByKey searches for, so a description that
        /// already carries a note is never appended to a second time.
        /// </summary>
        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";
        private const string PierrotNote = "标记爆炸造成伤害时有 20% 概率附加随机负面状态；普通攻击不再后退";
        private const string ClownNote = "普通攻击不再后退";
        private const string JokerNote = "标记爆炸造成伤害时有 60% 概率附加随机负面状态；每次施加负面获得 7 能量（上限 100），能量满时自动消耗全部能量，进行一场盛大的魔术演出；普通攻击不再后退";
        /// <summary>
        /// With EnergyPerDebuff at 7, fourteen applied debuffs reach 98, and the fifteenth makes
        /// 105, which triggers the show and resets energy to 0; the extra 5 is dropped.
        /// </summary>
        private const int MaxEnergy = 100;
        private const int EnergyPerDebuff = 7;

        private static Harmony _harmony;
        private static bool _patched;
        private static float _chance;
        private static bool _isJoker;
        private static bool _clownFamily;
        private static bool _barLogged;
        private static int _moveDiag;
        private static float _lastWarnLog;
        /// <summary>
        /// Instance id of the player seen on the last tick; when a different player object appears,
        /// energy and pending shows are cleared so they don't carry over.
        /// </summary>
        private static int _playerId;

        private static int _energy;
        /// <summary>
        /// Skills waiting to be replayed, consumed one per tick and at least 0.45 seconds apart;
        /// _showNextAt holds the earliest time the next one may run.
        /// </summary>
        private static readonly List<SkillInfo> ShowQueue = new List<SkillInfo>();
        private static float _showNextAt;

        /// <summary>
        /// The gauge currently attached to the weapon, the HUD bar showing it, and retry and log
        /// flags for gauge and note setup.
        /// </summary>
        private static ValueGauge _gauge;
        private static GaugeBar _hudBar;
        private static GameObject _barClone;
        private static bool _gaugeLogged;
        private static int _noteTries;
        private static bool _notesDone;

        /// <summary>
        /// The ValueGauge prefix is installed at once because it has to be in place before any
        /// gauge's Awake runs; the mark and movement prefixes wait for EnsurePatched on a later
        /// tick.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            _harmony = harmony;
            Ticker.Register(Tick);
            try { harmony.PatchAll(typeof(ValueGaugeAwakePatch)); }
            catch (Exception e) { Probe.Append("clown skull: 能量条补丁挂载失败 ✗ " + e.GetType().Name); }
            Probe.Append("clown skull: 已注册（皮埃罗 20%/皇牌小丑 60% 随机负面；皇牌小丑每次负面 +7 能量，满 100 演出）");
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Runs before the player check so description notes can be written while no player
                // exists; TryNotes returns immediately once _notesDone is set.
                TryNotes();
                var player = ItemCopies.CurrentPlayer();
                if (player == null)
                {
                    return;
                }

                EnsurePatched();
                // A new player instance resets per-run state, so energy and queued shows never
                // carry over to a different character object.
                if (player.GetInstanceID() != _playerId)
                {
                    _playerId = player.GetInstanceID();
                    _energy = 0;
                    ShowQueue.Clear();
                }

                var weapon = player.playerComponents != null && player.playerComponents.inventory != null && player.playerComponents.inventory.weapon != null
                    ? player.playerComponents.inventory.weapon.current
                    : null;
                if (weapon == null)
                {
                    // With no weapon, mark explosions do nothing extra; _clownFamily keeps its
                    // last value here.
                    _chance = 0f;
                    _isJoker = false;
                    return;
                }

                // Joins the internal and display names so a keyword in either one matches; Chinese
                // keywords compare ordinally and the English ones ignore case.
                var name = weapon.name + "|" + weapon.displayName;
                var isPierrot = name.IndexOf("皮埃罗", StringComparison.Ordinal) >= 0
                    || name.IndexOf("Pierrot", StringComparison.OrdinalIgnoreCase) >= 0;
                var isJoker = name.IndexOf("皇牌小丑", StringComparison.Ordinal) >= 0
                    || name.IndexOf("皇家小丑", StringComparison.Ordinal) >= 0
                    || name.IndexOf("丑角", StringComparison.Ordinal) >= 0
                    || name.IndexOf("Joker", StringComparison.OrdinalIgnoreCase) >= 0;
                // The strongest weapon's keyword 皇牌小丑 itself contains 小丑, so Joker and Pierrot are
                // excluded first; otherwise they would also be classified as the plain clown.
                var isClown = !isJoker && !isPierrot && (name.IndexOf("小丑", StringComparison.Ordinal) >= 0
                    || name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0);
                // The plain clown gets a chance of 0 and so no debuffs, but it still counts in
                // _clownFamily, which keeps the backward-step cancel in BeforeMove.
                _chance = isJoker ? 0.6f : (isPierrot ? 0.2f : 0f);
                _isJoker = isJoker;
                _clownFamily = isClown || isPierrot || isJoker;

                // Only the strongest weapon gets a gauge; EnsureGauge reuses the existing one
                // unless the weapon object has changed.
                if (isJoker)
                {
                    EnsureGauge(player, weapon);
                    SyncGauge();
                }

                // Replays one queued skill per tick. After QueueShow sets _showNextAt to the
                // current time, four skills play at about 0, 0.45, 0.9 and 1.35 seconds.
                if (ShowQueue.Count > 0 && Time.time >= _showNextAt)
                {
                    var ev = ShowQueue[0];
                    ShowQueue.RemoveAt(0);
                    _showNextAt = Time.time + 0.45f;
                    RunSkillEffects(player, ev);
                }
            }
            catch (Exception e)
            {
                // Limits exception logging to one message every 5 seconds, because Tick runs every
                // frame.
                if (Time.time > _lastWarnLog)
                {
                    _lastWarnLog = Time.time + 5f;
                    Probe.Append("clown skull: Tick 异常 " + e.GetType().Name + "：" + e.Message);
                }
            }
        }

        private static void EnsurePatched()
        {
            if (_patched || _harmony == null)
            {
                return;
            }

            // Set before patching so a failing PatchAll is not retried, and logged again, on every
            // tick.
            _patched = true;
            try
            {
                _harmony.PatchAll(typeof(OnMarkMaxStackPatch));
                _harmony.PatchAll(typeof(MoveRunPatch));
                Probe.Append("clown skull: 已挂 Move.Run 前缀（普攻后撤会被跳过）✓");
                Probe.Append("clown skull: 已挂 OnMarkMaxStack.OnStack 前缀 ✓（标记爆炸时按概率施加随机负面）");
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: 挂载失败 ✗ " + e.GetType().Name + "：" + e.Message);
            }
        }

        [HarmonyPatch(typeof(OnMarkMaxStack), "OnStack")]
        private static class OnMarkMaxStackPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Trigger __instance, Mark mark, float stack)
            {
                return OnStackPrefix(__instance, mark, stack);
            }
        }

        [HarmonyPatch(typeof(Move), "Run", new[] { typeof(Character) })]
        private static class MoveRunPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Move __instance, Character owner)
            {
                return BeforeMove(__instance, owner);
            }
        }

        /// <summary>
        /// Always returns true, so the original OnStack still runs; it only adds a random status
        /// when the stack has reached the mark's maxStack, the watcher can trigger, and the roll
        /// succeeds.
        /// </summary>
        private static bool OnStackPrefix(Trigger __instance, Mark mark, float stack)
        {
            try
            {
                if (_chance <= 0f || mark == null || mark.owner == null)
                {
                    return true;
                }

                if (!(__instance is OnMarkMaxStack watcher))
                {
                    return true;
                }

                var info = watcher._mark;
                if (info == null || stack < info.maxStack)
                {
                    return true;
                }

                if (!watcher.canBeTriggered)
                {
                    return true;
                }

                // Random.value lies in [0, 1], so at a chance of 0.6 rolls below 0.6 pass, which
                // is about 60% of explosions.
                if (Random.value >= _chance)
                {
                    return true;
                }

                var player = ItemCopies.CurrentPlayer();
                if (player == null)
                {
                    return true;
                }

                // The int overload of Random.Range excludes its upper bound, so kind is one of the
                // values 0 to 4, the first five CharacterStatus.Kind entries.
                var kind = (CharacterStatus.Kind)Random.Range(0, 5);
                var applied = player.GiveStatus(mark.owner, new CharacterStatus.ApplyInfo(kind));
                Probe.Append("clown skull: 标记爆炸 ⇒ 随机负面 " + kind + (applied ? " ✓" : " ✗（被挡下）") + "（目标 '" + mark.owner.name + "'，概率 " + (_chance * 100f).ToString("0") + "%）");
                // Only debuffs that GiveStatus reports as applied add energy, and only while the
                // strongest weapon is held.
                if (applied && _isJoker)
                {
                    AddEnergy(EnergyPerDebuff);
                }
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: OnStack 前缀异常 " + e.GetType().Name + "：" + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Adds energy and syncs the gauge; on reaching MaxEnergy it resets to 0 before queueing
        /// the show, so one full bar gives exactly one show.
        /// </summary>
        private static void AddEnergy(int amount)
        {
            try
            {
                _energy += amount;
                if (_energy < MaxEnergy)
                {
                    Probe.Append("clown skull: 能量 +" + amount + " ⇒ " + _energy + "/" + MaxEnergy);
                    SyncGauge();
                }
                else
                {
                    _energy = 0;
                    SyncGauge();
                    Probe.Append("clown skull: 能量满 100 ⇒ 进行一场盛大的魔术演出 ✓");
                    var player = ItemCopies.CurrentPlayer();
                    if (player != null)
                    {
                        QueueShow(player);
                    }
                }
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: 能量处理异常 " + e.GetType().Name + "：" + e.Message);
            }
        }

        /// <summary>
        /// Clears any pending show and queues the first four skills that have an action, in the
        /// weapon's own order; skills that are null or have no action are skipped without using up
        /// a slot.
        /// </summary>
        private static void QueueShow(Character pl)
        {
            try
            {
                var weapon = pl.playerComponents != null && pl.playerComponents.inventory != null && pl.playerComponents.inventory.weapon != null
                    ? pl.playerComponents.inventory.weapon.current
                    : null;
                if (weapon == null || weapon.skills == null)
                {
                    Probe.Append("clown skull: 演出失败：拿不到武器技能列表 ✗");
                    return;
                }

                ShowQueue.Clear();
                for (var i = 0; i < weapon.skills.Length && ShowQueue.Count < 4; i++)
                {
                    var ev = weapon.skills[i];
                    if (ev == null || ev.action == null)
                    {
                        continue;
                    }
                    ShowQueue.Add(ev);
                }

                if (ShowQueue.Count == 0)
                {
                    Probe.Append("clown skull: 演出失败：0 个可用技能 ✗");
                    return;
                }

                // Setting the next time to now lets the first skill play on the very next tick.
                _showNextAt = Time.time;
                var sb = new StringBuilder();
                foreach (var ev in ShowQueue)
                {
                    sb.Append(ev.key).Append(' ');
                }

                Probe.Append("clown skull: 演出排队 " + ShowQueue.Count + " 个技能：" + sb);
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: 演出排队异常 " + e.GetType().Name + "：" + e.Message);
            }
        }

        /// <summary>
        /// Replays a skill by running the operations of all its motions directly on the player,
        /// without playing the skill itself.
        /// </summary>
        private static void RunSkillEffects(Character pl, SkillInfo skill)
        {
            try
            {
                if (skill == null || skill.action == null)
                {
                    return;
                }

                var motions = skill.action.motions;
                if (motions == null || motions.Length == 0)
                {
                    return;
                }

                var ops = 0;
                foreach (var mo in motions)
                {
                    if (mo == null)
                    {
                        continue;
                    }

                    var infos = mo._operationInfos;
                    if (infos == null)
                    {
                        continue;
                    }

                    foreach (var oi in infos)
                    {
                        if (oi == null)
                        {
                            continue;
                        }

                        // Each operation is guarded on its own, so one that throws doesn't stop
                        // the rest; ops counts only the operations that finished.
                        try
                        {
                            var op = oi.operation;
                            if (op == null)
                            {
                                continue;
                            }

                            var typeName = op.GetType().Name;
                            // Operations whose type name mentions movement, jumping, gauges,
                            // cooldowns or animators are skipped, so the replay moves nothing,
                            // leaves cooldowns and gauges alone and plays no animation.
                            if (typeName.IndexOf("Move", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("Jump", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("Gauge", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("Cooldown", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("Animator", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }

                            op.Run(pl);
                            ops++;
                        }
                        catch
                        {
                        }
                    }
                }

                Probe.Append("clown skull: 技能 '" + skill.key + "' 演出执行操作 " + ops + " 个 ✓");
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: 技能演出异常 " + e.GetType().Name + "：" + e.Message);
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original Move.Run. That happens only for the
        /// three weapons, only for moves inside a combo attack, and only when the horizontal push
        /// points away from where the owner faces.
        /// </summary>
        private static bool BeforeMove(Move __instance, Character owner)
        {
            try
            {
                if (__instance == null || owner == null || !_clownFamily)
                {
                    return true;
                }

                if (owner.playerComponents == null)
                {
                    return true;
                }

                if (!InCombo(__instance.transform))
                {
                    return true;
                }

                var force = __instance._force;
                if (force == null)
                {
                    return true;
                }

                // The force is evaluated at time 0 only to read its direction; an x below 0.0001
                // in magnitude counts as no horizontal push and is left alone.
                var v = force.Evaluate(owner, 0f);
                if (Math.Abs(v.x) < 0.0001f)
                {
                    return true;
                }

                // Example: facing Right with v.x = -3 is a step backwards and is cancelled; facing
                // Right with v.x = 3 is a lunge forward and runs normally.
                var awayX = owner.lookingDirection == Character.LookingDirection.Right && v.x < 0f
                            || owner.lookingDirection == Character.LookingDirection.Left && v.x > 0f;
                if (!awayX)
                {
                    return true;
                }

                // Only the first six cancels are logged, because combo attacks fire this very
                // often.
                if (_moveLog < 6)
                {
                    _moveLog++;
                    Probe.Append("clown skull: 取消普攻后撤 ✓（" + owner.name + " 朝向 " + owner.lookingDirection + "，推力 x=" + v.x.ToString("0.##") + "）");
                }

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Checks the transform itself and up to seven parents for a name containing ComboAttack;
        /// anything deeper, or any exception, counts as not in a combo.
        /// </summary>
        private static bool InCombo(Transform t)
        {
            try
            {
                for (var depth = 0; t != null && depth < 8; t = t.parent, depth++)
                {
                    if (!string.IsNullOrEmpty(t.name) && t.name.IndexOf("ComboAttack", StringComparison.OrdinalIgnoreCase) >= 0)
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

        [HarmonyPatch(typeof(ValueGauge), "Awake")]
        private static class ValueGaugeAwakePatch
        {
            [HarmonyPrefix]
            private static void Prefix(ValueGauge __instance)
            {
                BeforeValueGaugeAwake(__instance);
            }
        }

        private static int _moveLog;

        /// <summary>
        /// Fills the two gauge-colour fields when they are null. Unity runs Awake as soon as a
        /// component is added to an active object, so the gauge made in EnsureGauge has these set
        /// before its own Awake.
        /// </summary>
        private static void BeforeValueGaugeAwake(ValueGauge __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                if (__instance._baseBarGaugeColor == null)
                {
                    __instance._baseBarGaugeColor = new Gauge.GaugeInfo();
                }

                if (__instance._scoundBarGaugeColor == null)
                {
                    __instance._scoundBarGaugeColor = new Gauge.GaugeInfo();
                }
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: ValueGauge 前缀补字段失败 ✗ " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Reuses the weapon's existing ValueGauge or adds one, sets its maximum to 100 and stores
        /// it in w._gauge. The weapon's object is compared against _gauge on every tick, so
        /// switching weapons builds a new one.
        /// </summary>
        private static void EnsureGauge(Character pl, Weapon w)
        {
            try
            {
                if (w == null || w.gameObject == null)
                {
                    return;
                }

                if (_gauge == null || _gauge.gameObject != w.gameObject)
                {
                    var g = w.gameObject.GetComponent<ValueGauge>();
                    if (g == null)
                    {
                        g = w.gameObject.AddComponent<ValueGauge>();
                    }

                    g._maxValue = MaxEnergy;
                    try { g.defaultBarColor = new Color(1f, 0.65f, 0.15f, 1f); } catch {}
                    w._gauge = g;
                    // Starts the new gauge empty; SyncGauge right below then writes the current
                    // energy into it.
                    g.Set(0f);
                    _gauge = g;
                }

                BindHud();
                SyncGauge();

                if (!_gaugeLogged)
                {
                    _gaugeLogged = true;
                    Probe.Append("clown skull: 已给 '" + w.displayName + "' 挂能量条（上限 100，写回 weapon._gauge）✓");
                }
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: 能量条创建失败 ✗ " + e.GetType().Name + "：" + e.Message);
            }
        }

        /// <summary>
        /// Finds the HUD gauge bar once and caches it, makes it visible, and points it at _gauge;
        /// it runs on every tick while the strongest weapon is held.
        /// </summary>
        private static void BindHud()
        {
            try
            {
                if (_hudBar == null)
                {
                    var hud = UnityEngine.Object.FindObjectOfType<HeadupDisplay>();
                    if (hud != null)
                    {
                        _hudBar = hud._gaugeBar;
                    }
                }

                if (_hudBar == null)
                {
                    // Fallback: FindObjectsOfTypeAll also returns inactive objects, which
                    // FindObjectOfType skips, so a hidden bar can still be found; the first
                    // GaugeBar in the result is taken.
                    var found = Resources.FindObjectsOfTypeAll(typeof(GaugeBar));
                    if (found != null)
                    {
                        for (var i = 0; i < found.Length; i++)
                        {
                            var b = found[i] as GaugeBar;
                            if (b != null)
                            {
                                _hudBar = b;
                                break;
                            }
                        }
                    }
                }

                if (_hudBar == null)
                {
                    Probe.Append("clown skull: 找不到 HUD GaugeBar ✗");
                    return;
                }

                var act = 0;
                Transform t = _hudBar.transform;
                // Activates every inactive object from the bar up to the root, so
                // activeInHierarchy can become true; act counts how many were switched on.
                while (t != null)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        t.gameObject.SetActive(true);
                        act++;
                    }

                    t = t.parent;
                }

                // Reassigns only when different, so a bar already showing this gauge is left
                // untouched.
                if (_hudBar.gauge != _gauge)
                {
                    _hudBar.gauge = _gauge;
                }

                Probe.Append("clown skull: [条诊断] bar='" + _hudBar.name + "' active=" + _hudBar.gameObject.activeInHierarchy
                    + " path=" + PathOf(_hudBar.transform) + " 激活父级=" + act
                    + " gauge=" + (_gauge != null ? _gauge.displayText : "null"));
            }
            catch (Exception e)
            {
                Probe.Append("clown skull: 绑定 HUD 失败 ✗ " + e.GetType().Name + "：" + e.Message);
            }
        }

        /// <summary>
        /// Builds a slash-separated path from at most eight ancestors down to t for the diagnostic
        /// log, and returns "?" if anything throws.
        /// </summary>
        private static string PathOf(Transform t)
        {
            try
            {
                var sb = new StringBuilder(t.name);
                var p = t.parent;
                var n = 0;
                while (p != null && n++ < 8)
                {
                    sb.Insert(0, p.name + "/");
                    p = p.parent;
                }

                return sb.ToString();
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Writes the current _energy into the gauge if one exists and ignores any exception, so
        /// the gauge only mirrors state and never owns it.
        /// </summary>
        private static void SyncGauge()
        {
            try
            {
                if (_gauge != null)
                {
                    _gauge.Set(_energy);
                }
            }
            catch
            {
            }
        }

        private static void TryNotes()
        {
            if (_notesDone)
            {
                return;
            }

            try
            {
                var loc = LocalizationStringResource.instance;
                if (loc == null)
                {
                    return;
                }

                // The same fixed column of each localisation row receives the note.
                var column = 3;

                var done = 0;
                if (AppendNoteByKey("weapon/Clown/desc", ClownNote, column))
                {
                    done++;
                }

                if (AppendNoteByKey("weapon/Clown_2/desc", PierrotNote, column))
                {
                    done++;
                }

                if (AppendNoteByKey("weapon/Clown_3/desc", JokerNote, column))
                {
                    done++;
                }

                // Stops once at least one description has been changed, even if the other keys
                // didn't match; after more than 40 ticks with no match, or more than 40
                // exceptions, it gives up.
                if (done > 0)
                {
                    _notesDone = true;
                    Probe.Append("clown skull: 头骨介绍旁注已写入 " + done + " 行 ✓（按 Clown/Clown_2/Clown_3 精确 key）");
                }
                else if (++_noteTries > 40)
                {
                    _notesDone = true;
                    Probe.Append("clown skull: 头骨介绍旁注没找到匹配行 ✗");
                }
            }
            catch (Exception e)
            {
                if (++_noteTries > 40)
                {
                    _notesDone = true;
                }

                Probe.Append("clown skull: 旁注写入异常 " + e.GetType().Name + "：" + e.Message);
            }
        }

        private static bool AppendNoteByKey(string key, string note, int column)
        {
            try
            {
                var loc = LocalizationStringResource.instance;
                if (loc == null)
                {
                    return false;
                }

                // Looks rows up by the case-insensitive ordinal hash of the key string rather than
                // by the string itself.
                var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(key);
                if (!loc.TryGetStrings(hash, out var strings) || strings == null || column >= strings.Length)
                {
                    return false;
                }

                var cur = strings[column];
                // An empty text or one already containing the marker returns false, which keeps
                // repeated calls from stacking notes.
                if (string.IsNullOrEmpty(cur) || cur.IndexOf("（本模组", StringComparison.Ordinal) >= 0)
                {
                    return false;
                }

                // Appends the coloured note after a space and writes it back into the row's array.
                strings[column] = cur + " " + NoteOpen + note + NoteClose;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
