/*
 * Strengthens the mithril armor items on a half-second timer: a dash adds a stack without having
 * to hit, a basic armor is replaced by MithrilArmor_2 once the Chase inscription reaches five, and
 * the upgraded grade gets a Percent PhysicalAttackDamage value of 1.10 as its max-stack bonus.
 * Install registers Tick with Ticker. OnStartAction only sets _dashPending, and the next Tick
 * consumes it, so stacking happens on the timer rather than inside the action event. Tick also
 * re-subscribes when the player object changes, appends notes to item descriptions and writes one
 * inscription diagnostic line. Private StackableStatBonus fields are read and written by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class MithrilArmorPatch
    {
        /// <summary>
        /// Tick does its work at most once per 0.5 s of Time.time, whatever the frame rate.
        /// </summary>
        private const float TickInterval = 0.5f;
        private const double MaxStackAmplify = 1.10;
        private const int ChaseCountForUpgrade = 5;

        /// <summary>
        /// Time.time at which Tick next does work; it starts at 0, so the first call runs.
        /// </summary>
        private static float _next;

        /// <summary>
        /// Instance ID of the player that currently has OnStartAction attached. The value 0 matches
        /// no player, which forces a subscribe on the next Tick.
        /// </summary>
        private static int _subscribedPlayerId;
        private static Characters.Character _subscribedPlayer;
        /// <summary>
        /// Set by OnStartAction and cleared by Tick, so several dashes within one interval collapse
        /// into a single stack.
        /// </summary>
        private static bool _dashPending;
        /// <summary>
        /// Counters capping repeated probe lines at ten each; _logDash is shared by the dash
        /// message and the attach message.
        /// </summary>
        private static int _logDash;
        private static int _logBonus;
        private static int _logConvert;

        /// <summary>
        /// Wrapping for appended description notes. TryNotes skips any text already containing the
        /// opening phrase, so a row is never annotated twice.
        /// </summary>
        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";
        /// <summary>
        /// _notesDone stops TryNotes after a successful pass. _noteTries allows 41 attempts, about
        /// 20 seconds of ticks, before giving up.
        /// </summary>
        private static bool _notesDone;
        private static int _noteTries;

        private static bool _diagDone;

        /// <summary>
        /// Resolved once when the class is first used. A null field makes the code that uses it
        /// fail inside its own try block; Install and SelfCheck report it.
        /// </summary>
        private static readonly FieldInfo StatPerStackField =
            AccessTools.Field(typeof(Characters.Abilities.CharacterStat.StackableStatBonus),
                              "_statPerStack");
        private static readonly FieldInfo MaxStackField =
            AccessTools.Field(typeof(Characters.Abilities.CharacterStat.StackableStatBonus),
                              "_maxStack");
        private static readonly FieldInfo BonusOnMaxField =
            AccessTools.Field(typeof(Characters.Abilities.CharacterStat.StackableStatBonus),
                              "_bonusStatOnMaxStack");

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            Ticker.Register(Tick);
            // Registration happens even when fields are missing; the probe line only flags it.
            bool ok = StatPerStackField != null && MaxStackField != null &&
                      BonusOnMaxField != null;
            Probe.Append("mithril: 已启动 ✓（疾驰就叠层；绝对秘银满层 +10% 物攻增幅；" +
                         "秘银护具在追踪刻印 5 层时也享受同档）" +
                         (ok ? "" : " ⚠ StackableStatBonus 字段解析不全"));
        }

        /// <summary>
        /// The subscription is dropped here, so the next Tick treats the current player as new
        /// and subscribes to it once.
        /// </summary>
        internal static void ResetRun()
        {
            _dashPending = false;
            if (_subscribedPlayer != null) _subscribedPlayer.onStartAction -= OnStartAction;
            _subscribedPlayerId = 0;
            _subscribedPlayer = null;
        }

        /// <summary>
        /// Only column 3 (Simplified Chinese) of each row is examined. A note is appended only when
        /// that text contains the phrases of the basic or the upgraded armor description.
        /// </summary>
        private static void TryNotes()
        {
            // A null resource or a pass with no matching row still counts as a try, so later ticks
            // retry until the limit.
            if (_notesDone || _noteTries > 40) return;
            _noteTries++;
            try
            {
                var res = GameResources.LocalizationStringResource.instance;
                if (res == null) return;
                var langs = res.stringsByLanguage;
                int column = 3;
                int doneBase = 0, doneAbs = 0;
                // Each language entry's strings array is treated as one row and indexed by column.
                for (int i = 0; i < langs.Length; i++)
                {
                    var arr = langs[i].strings;
                    if (arr == null || column < 0 || column >= arr.Length) continue;
                    string cur = arr[column];
                    if (string.IsNullOrEmpty(cur) || cur.Length < 8) continue;
                    if (cur.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;

                    // A row is annotated only if both phrases of one description are present. The
                    // first match wins, so the basic and upgraded notes never land on the same
                    // row.
                    if (cur.IndexOf("对敌人进行疾驰攻击时，6秒内", StringComparison.Ordinal) >= 0
                        && cur.IndexOf("受到的伤害减少20%", StringComparison.Ordinal) >= 0)
                    {
                        arr[column] = cur + " " + NoteOpen +
                            "疾驰即叠层（不用命中）；追踪刻印 5 层时变为绝对秘银护具" +
                            NoteClose;
                        doneBase++;
                        continue;
                    }
                    if (cur.IndexOf("使用疾驰时，6秒内", StringComparison.Ordinal) >= 0
                        && cur.IndexOf("受到的伤害减少25%", StringComparison.Ordinal) >= 0)
                    {
                        arr[column] = cur + " " + NoteOpen +
                            "疾驰即叠层（不用命中）；满层时额外 +10% 物理攻击力增幅" +
                            NoteClose;
                        doneAbs++;
                        continue;
                    }
                }
                // Only a pass that annotated at least one row ends the retries.
                if (doneBase + doneAbs > 0)
                {
                    _notesDone = true;
                    Probe.Append("mithril: 介绍旁注已写入 秘银护具 " + doneBase
                        .ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " 行 / 绝对秘银护具 " + doneAbs
                        .ToString(System.Globalization.CultureInfo.InvariantCulture) + " 行 ✓");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] mithril notes failed: " + e);
            }
        }

        /// <summary>
        /// Every 0.5 s, retries the notes and keeps the dash subscription on the current player. If
        /// a mithril armor is owned, it either swaps a basic armor for the upgraded one (Chase at 5
        /// or more) or turns a pending dash into a stack and, for grade 2, applies the max-stack
        /// bonus. The whole body is guarded, so an exception only skips this tick.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                // Calls before _next return without any work, TryNotes included.
                if (Time.time < _next) return;
                TryNotes();
                _next = Time.time + TickInterval;

                var player = ItemCopies.CurrentPlayer();
                if (player == null || player.stat == null || player.ability == null) return;

                // A new instance ID means a different player object. The handler is detached from
                // the old one first, so dashes are not counted through a stale character.
                if (_subscribedPlayerId != player.GetInstanceID())
                {
                    if (_subscribedPlayer != null)
                    {
                        try { _subscribedPlayer.onStartAction -= OnStartAction; } catch { }
                    }
                    _subscribedPlayer = player;
                    _subscribedPlayerId = player.GetInstanceID();
                    try { player.onStartAction += OnStartAction; } catch { }
                    Probe.Append("mithril: 已订阅 onStartAction ✓（疾驰开始就叠一层）");
                }

                string name;
                int grade = GetArmorGrade(player, out name);
                // Grade 0 means no mithril armor. A pending dash stays set and is consumed once an
                // armor appears.
                if (grade == 0) return;

                DumpInscriptionDiag(player, name);

                bool chase5 = HasChaseFive(player);

                // The swap returns early; the new item is handled on a later tick, when
                // GetArmorGrade reports 2.
                if (chase5 && grade == 1)
                {
                    TrySwapToAbsolute(player);
                    return;
                }

                bool maxUpgrade = grade >= 2;

                // Before the first dash the player may have no stack instance. AttachArmorStack
                // then adds the armor's ability so Refresh and UpdateStack have something to act
                // on.
                var stack = FindMithrilStack(player);
                if (_dashPending)
                {
                    // Cleared before the work, so a failure while attaching or stacking does not
                    // retry the same dash on every tick.
                    _dashPending = false;
                    try
                    {
                        if (stack == null) stack = AttachArmorStack(player, name);
                        if (stack != null)
                        {
                            stack.Refresh();
                            stack.UpdateStack();
                        }
                        if (_logDash < 10)
                        {
                            _logDash++;
                            Probe.Append("mithril: 疾驰 ⇒ 叠一层 ✓（'" + name + "'，第 " +
                                _logDash + " 次）");
                        }
                    }
                    catch (Exception e)
                    {
                        Probe.Append("mithril: 叠层调用失败 ✗ " + e.GetType().Name);
                    }
                }

                if (stack == null) return;

                // The bonus is applied only once a stack instance exists, and only for grade 2.
                if (maxUpgrade)
                    ApplyMaxStackAmplify(stack, name, chase5);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] mithril tick failed: " + e);
            }
        }

        /// <summary>
        /// Runs inside the game's action event and only flags a Dash, leaving all item work to
        /// Tick.
        /// </summary>
        private static void OnStartAction(Characters.Actions.Action action)
        {
            try
            {
                if (action == null || action.type != Characters.Actions.Action.Type.Dash)
                    return;
                _dashPending = true;
            }
            catch { }
        }

        /// <summary>
        /// Scans every item and returns the grade of the last one whose object name contains
        /// MithrilArmor: 2 if the name also contains MithrilArmor_2, else 1. name receives that
        /// object's name, or "?" when none matches. Example: an item named MithrilArmor_2 after one
        /// named MithrilArmor gives 2; the reverse order gives 1.
        /// </summary>
        private static int GetArmorGrade(Characters.Character pl, out string name)
        {
            int grade = 0;
            name = "?";
            try
            {
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                var itemInv = inv != null ? inv.item : null;
                if (itemInv == null || itemInv.items == null) return 0;

                for (int i = 0; i < itemInv.items.Count; i++)
                {
                    var it = itemInv.items[i];
                    if (it == null || it.gameObject == null) continue;
                    string nm = it.gameObject.name;
                    if (nm.IndexOf("MithrilArmor", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    name = nm;
                    bool isU = nm.IndexOf("MithrilArmor_2",
                                          StringComparison.OrdinalIgnoreCase) >= 0;
                    grade = isU ? 2 : 1;
                }
            }
            catch { }
            return grade;
        }

        /// <summary>
        /// Writes one line listing up to 12 inscriptions with a positive count, as Key=count/step
        /// followed by the step value. _diagDone is set even when listing fails and is not reset in
        /// this class, so the line appears once per process.
        /// </summary>
        private static void DumpInscriptionDiag(Characters.Character pl, string armorName)
        {
            if (_diagDone) return;
            try
            {
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                var syn = inv != null ? inv.synergy : null;
                if (syn == null) return;

                var sb = new System.Text.StringBuilder();
                var keys = Enum.GetValues(typeof(Characters.Gear.Synergy.Inscriptions
                    .Inscription.Key));
                int shown = 0;
                for (int i = 0; i < keys.Length; i++)
                {
                    var k = (Characters.Gear.Synergy.Inscriptions.Inscription.Key)keys.GetValue(i);
                    if (k == Characters.Gear.Synergy.Inscriptions.Inscription.Key.NONE) continue;
                    try
                    {
                        var ins = syn.inscriptions[k];
                        if (ins == null || ins.count <= 0) continue;
                        // shown keeps counting past 12, so the all-zero text appears only when no
                        // inscription has a count.
                        if (shown++ < 12)
                            sb.Append(k).Append('=').Append(ins.count).Append("/step").Append(ins.step)
                              .Append(' ');
                    }
                    catch { }
                }
                _diagDone = true;
                Probe.Append("mithril diag: '" + armorName + "' 在场，当前刻印 ⇒ " +
                    (shown == 0 ? "（全 0）" : sb.ToString()));
            }
            catch (Exception e)
            {
                _diagDone = true;
                Probe.Append("mithril diag: 列刻印失败 " + e.GetType().Name);
            }
        }

        /// <summary>
        /// True when the Chase inscription count is at least 5; any missing link or exception
        /// yields false.
        /// </summary>
        private static bool HasChaseFive(Characters.Character pl)
        {
            try
            {
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                var syn = inv != null ? inv.synergy : null;
                if (syn == null) return false;
                var ins = syn.inscriptions[Characters.Gear.Synergy.Inscriptions.Inscription
                    .Key.Chase];
                return ins != null && ins.count >= ChaseCountForUpgrade;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first ability instance whose ability is a StackableStatBonus accepted by
        /// LooksLikeMithril, or null.
        /// </summary>
        private static Characters.Abilities.CharacterStat.StackableStatBonus.Instance
            FindMithrilStack(Characters.Character pl)
        {
            try
            {
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    var inst = pl.ability[i];
                    if (inst == null) continue;
                    var ab = inst.ability as Characters.Abilities.CharacterStat.StackableStatBonus;
                    if (ab == null || !LooksLikeMithril(ab)) continue;
                    var typed = inst as Characters.Abilities.CharacterStat
                        .StackableStatBonus.Instance;
                    if (typed != null) return typed;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Identifies the stack ability by its data rather than by name. The max stack read by
        /// reflection must equal a boxed Int32 10, since object Equals compares type as well as
        /// value. The first per-stack value must lie within 0.001 of 0.08.
        /// </summary>
        private static bool LooksLikeMithril(
	            Characters.Abilities.CharacterStat.StackableStatBonus ability)
        {
            try
            {
                var maxV = MaxStackField.GetValue(ability);
                if (!Equals(maxV, 10)) return false;
                var stats = StatPerStackField.GetValue(ability) as Characters.Stat.Values;
                if (stats == null || stats.values == null || stats.values.Length == 0)
                    return false;
                double v0 = stats.values[0].value;
                return Math.Abs(v0 - 0.08) < 0.001;
            }
            catch { return false; }
        }

        /// <summary>
        /// If the ability already has a max-stack bonus, its first value is set to 1.10, or left
        /// alone when already within 0.0001. Otherwise a new single-value Values is written. Either
        /// way, later ticks take the early return.
        /// </summary>
        private static void ApplyMaxStackAmplify(
            Characters.Abilities.CharacterStat.StackableStatBonus.Instance instance,
            string armorName, bool fromChase)
        {
            try
            {
                var ability = instance.ability;
                if (ability == null) return;

                var existing = BonusOnMaxField.GetValue(ability)
                    as Characters.Stat.Values;
                if (existing != null && existing.values != null
                    && existing.values.Length > 0)
                {
                    if (Math.Abs(existing.values[0].value - MaxStackAmplify)
                        < 0.0001) return;
                    // Only the number is replaced; the entry's category and kind stay as they
                    // were.
                    existing.values[0].value = MaxStackAmplify;
                    return;
                }

                var vals = new Characters.Stat.Values(new Characters.Stat.Value(
                    Characters.Stat.Category.Percent,
                    Characters.Stat.Kind.PhysicalAttackDamage,
                    MaxStackAmplify));
                BonusOnMaxField.SetValue(ability, vals);
                if (_logBonus < 10)
                {
                    _logBonus++;
                    Probe.Append("mithril: '" + armorName + "' 满层追加 +10% 物理攻击力增幅 ✓" +
                        (fromChase ? "（因追踪刻印 5 层，基础版也享受绝对档）" : "") +
                        "（第 " + _logBonus + " 次）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] mithril bonus failed: " + e);
            }
        }

        /// <summary>
        /// Searches each mithril item, including inactive children, for a MonoBehaviour whose type
        /// name contains StackableStatBonus, and reads its _ability field from the type or its
        /// direct base. It adds that ability to the player and returns the instance created for it.
        /// Returns null when no component yields an ability that then appears in the list.
        /// </summary>
        private static Characters.Abilities.CharacterStat.StackableStatBonus.Instance
            AttachArmorStack(Characters.Character pl, string armorName)
        {
            try
            {
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                var itemInv = inv != null ? inv.item : null;
                if (itemInv == null || itemInv.items == null) return null;
                for (int i = 0; i < itemInv.items.Count; i++)
                {
                    var it = itemInv.items[i];
                    if (it == null || it.gameObject == null) continue;
                    if (it.gameObject.name.IndexOf("MithrilArmor",
                            StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var mbs = it.GetComponentsInChildren<MonoBehaviour>(true);
                    for (int m = 0; m < mbs.Length; m++)
                    {
                        var mb = mbs[m];
                        if (mb == null) continue;
                        var t = mb.GetType();
                        if (t.Name.IndexOf("StackableStatBonus", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        var ab = AccessTools.Field(t, "_ability")
                                 ?? AccessTools.Field(t.BaseType, "_ability");
                        var stackAbility = ab != null
                            ? ab.GetValue(mb) as
                                Characters.Abilities.CharacterStat.StackableStatBonus
                            : null;
                        if (stackAbility == null) continue;

                        // The new instance is found afterwards by comparing each entry's ability
                        // with stackAbility by reference.
                        pl.ability.Add(stackAbility);
                        if (_logDash < 10)
                        {
                            _logDash++;
                            Probe.Append("mithril: 第一次疾驰 ⇒ 主动挂上叠层能力（'" + armorName +
                                "'，第 " + _logDash + " 次）");
                        }
                        for (int k = 0; k < pl.ability.Count; k++)
                        {
                            var ins2 = pl.ability[k] as
                                Characters.Abilities.CharacterStat
                                    .StackableStatBonus.Instance;
                            if (ins2 != null && ins2.ability == stackAbility) return ins2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Probe.Append("mithril: 主动挂叠层失败 ✗ " + e.GetType().Name);
            }
            return null;
        }

        /// <summary>
        /// Replaces the first basic mithril armor (name containing MithrilArmor but not
        /// MithrilArmor_2) with MithrilArmor_2 through ReplaceInSlot. The item's instance ID goes
        /// into Swapped before the attempt, so each item is tried at most once, even when the
        /// replacement fails.
        /// </summary>
        private static void TrySwapToAbsolute(Characters.Character pl)
        {
            try
            {
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                var itemInv = inv != null ? inv.item : null;
                if (itemInv == null || itemInv.items == null) return;

                for (int i = 0; i < itemInv.items.Count; i++)
                {
                    var it = itemInv.items[i];
                    if (it == null || it.gameObject == null) continue;
                    string nm = it.gameObject.name;
                    if (nm.IndexOf("MithrilArmor_2",
                                   StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (nm.IndexOf("MithrilArmor", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    int instId = it.GetInstanceID();
                    // HashSet.Add returns false for an item already tried; the method then stops
                    // instead of looking at further items.
                    if (!Swapped.Add(instId)) return;

                    // The tag "mithril" prefixes any failure line ReplaceInSlot writes.
                    var spawned = ReplaceInSlot(it, "MithrilArmor_2", "mithril");
                    if (spawned == null) return;

                    Probe.Append("mithril: 追踪刻印 5 层 ⇒ '" + nm + "' 真正换成绝对秘银护具 ✓" +
                        "（新道具 '" + spawned.gameObject.name +
                        "'，刻印 '" + spawned.keyword1 + "/" + spawned.keyword2 + "'）");
                    return;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] mithril swap failed: " + e);
            }
        }

        /// <summary>
        /// Loads <paramref name="to"/> synchronously, drops it at the world origin, copies the two
        /// inscription keywords of <paramref name="it"/> and hands its slot over with
        /// ChangeOnInventory. Null, with a probe line under <paramref name="tag"/>, when it cannot.
        /// MasterpieceTransformPatch swaps the same way.
        /// </summary>
        internal static Characters.Gear.Items.Item ReplaceInSlot(Characters.Gear.Items.Item it, string to, string tag)
        {
            if (!GameResources.GearResource.instance.TryGetItemReferenceByName(
                    to, out var itemRef)
                || itemRef == null)
            {
                Probe.Append(tag + ": 找不到 " + to + " 的 ItemReference ✗" +
                    "（无法真正换道具）");
                return null;
            }

            var req = itemRef.LoadAsync();
            req.WaitForCompletion();

            var spawned = Singletons.Singleton<Services.Service>.Instance
                .levelManager.DropItem(req, UnityEngine.Vector3.zero);
            if (spawned == null)
            {
                Probe.Append(tag + ": DropItem 返回空 ✗");
                return null;
            }

            // The new item keeps the same two inscription keywords the old one contributed.
            spawned.keyword1 = it.keyword1;
            spawned.keyword2 = it.keyword2;

            // Runs after the keywords are copied, so the new item takes the slot with them already
            // set.
            it.ChangeOnInventory(spawned);
            return spawned;
        }

        /// <summary>
        /// Reports PASS only when the StackableStatBonus type resolves by name and all three
        /// reflected fields were found.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                bool typeOk = AccessTools.TypeByName(
                    "Characters.Abilities.CharacterStat.StackableStatBonus") != null;
                bool fieldsOk = StatPerStackField != null && MaxStackField != null
                                && BonusOnMaxField != null;
                Probe.Append("self-check mithril: StackableStatBonus=" +
                    (typeOk ? "ok" : "MISSING") + " 字段=" + (fieldsOk ? "ok" : "MISSING") +
                    " -> " + (typeOk && fieldsOk ? "PASS" : "FAIL"));
            }
            catch (Exception ex)
            {
                Probe.Append("self-check mithril failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Instance IDs of items already passed to TrySwapToAbsolute. It is not cleared in this
        /// class, ResetRun included, so it spans runs.
        /// </summary>
        private static readonly HashSet<int> Swapped = new HashSet<int>();
    }
}
