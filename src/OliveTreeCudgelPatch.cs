/*
 * Makes an item named OliveTreeCudgel follow whichever of the player's physical or magic attack
 * damage is higher, and logs diagnostics about its trials. A ticker callback runs twice a second,
 * swaps the item's Brave inscriptions to Wisdom while magic is higher, and moves the third trial's
 * attack bonus to the higher side. It also reaches into the second trial's summon and turns on
 * adaptive force for its attacks. It records the summon's hit keys in a shared set, which a
 * Harmony prefix on Stat.GetDamage then reads to pick the damage attribute. The static collections
 * are keyed by player, item and trial instance, and are cleared when the run resets or the player
 * object changes.
 */
using System;
using System.Collections.Generic;

namespace StrongerItems
{
    internal static class OliveTreeCudgelPatch
    {
        /// <summary>
        /// Matched as a case-insensitive substring of each inventory item's name, so any item whose
        /// name contains it is handled.
        /// </summary>
        internal const string ItemName = "OliveTreeCudgel";
        /// <summary>
        /// Seconds of game time between two passes of Tick; with 0.5, a pass at time 10.2 sets the
        /// next one to 10.7, and calls in between return at once.
        /// </summary>
        private const float TickInterval = 0.5f;
        /// <summary>
        /// Text added to the item's description rows by TryNote; it restates in-game that the
        /// higher of physical and magic decides the inscription, the second trial's damage and the
        /// third trial's bonus.
        /// </summary>
        private const string Note = "物理/魔法谁高就按谁走：魔法更高时勇气刻印变智慧；第二试炼的地震伤害与第三试炼的攻击力加成也取较高一方";
        /// <summary>
        /// Set once the note has landed in at least one row; after that TryNote does nothing.
        /// </summary>
        private static bool _noteDone;
        private static int _noteTries;
        /// <summary>
        /// Game time before which Tick returns early; it starts at 0, so the first Tick always
        /// runs.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Unity instance ID of the last player seen; a different ID makes Tick clear the
        /// per-player caches.
        /// </summary>
        private static int _playerId;
        /// <summary>
        /// Counts inscription swaps, so only the first 20 are written to the probe log.
        /// </summary>
        private static int _logSwap;
        private static int _logDiag;
        private static bool _dutyDumpDone;
        private static System.Reflection.FieldInfo _hitInfoAttributeField;
        private static int _logAdaptive;
        private static int _logReward3;
        private static bool _reward2Dumped;
        private static bool _summonScanned;

        /// <summary>
        /// Registers Tick before trying the Harmony hook, so inscription swapping and the
        /// trial-three bonus keep working even when the GetDamage hook cannot be set up.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            Ticker.Register(Tick);
            Probe.Append("olive tree cudgel: 已启动 ✓（实时按物/魔较高值切换 勇气↔智慧；试炼奖励诊断开）");
            try
            {
                // Looks up the GetDamage overload that takes (double, Vector2, HitInfo); the
                // prefix below reads its hitInfo parameter by name, so it needs this exact
                // overload.
                var getDamage = HarmonyLib.AccessTools.Method(
                    typeof(Characters.Stat),
                    "GetDamage",
                    new Type[] { typeof(double), typeof(UnityEngine.Vector2), typeof(Characters.Operations.HitInfo) });
                // Without the method, the second-trial damage cannot follow the higher stat, but
                // everything driven by Tick still runs.
                if (getDamage == null)
                {
                    Probe.Append("olive tree cudgel: Stat.GetDamage NOT FOUND ✗（试炼2 伤害取较高做不了）");
                    return;
                }
                // Harmony resolves the prefix by the method name string, so renaming
                // BeforeGetDamage without changing this string leaves the hook unattached.
                harmony.Patch(getDamage,
                    prefix: new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(
                        typeof(OliveTreeCudgelPatch), "BeforeGetDamage")));
                Probe.Append("olive tree cudgel: Stat.GetDamage 前缀已挂 ✓（试炼2 召唤伤害按物/魔较高一侧结算）");
            }
            catch (Exception ex)
            {
                Probe.Append("olive tree cudgel: Stat.GetDamage 前缀挂载失败 ✗ "
                    + ex.GetType().Name + ": " + ex.Message);
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel getdamage patch failed: " + ex);
            }
        }

        /// <summary>
        /// Harmony prefix on Stat.GetDamage; __instance is the stat being asked for damage and
        /// hitInfo is matched by parameter name. For hit keys that ScanReward2Summon has recorded,
        /// it overwrites the hit's attribute with the stat's adaptive-force attribute before the
        /// game computes damage.
        /// </summary>
        private static bool BeforeGetDamage(Characters.Stat __instance, Characters.Operations.HitInfo hitInfo)
        {
            try
            {
                // A null stat or hit leaves the call untouched.
                if (__instance == null || hitInfo == null) return true;
                string key = hitInfo.key;
                // AdaptiveKeys is empty until ScanReward2Summon has run for a trial instance, so
                // hits before the first Tick after pickup are left unchanged.
                if (string.IsNullOrEmpty(key) || !AdaptiveKeys.Contains(key)) return true;

                // The stat object picks the attribute itself, so this prefix holds no rule of its
                // own for which side is higher.
                Characters.Damage.Attribute attribute = __instance.GetAdaptiveForceAttribute();
                hitInfo._attribute = attribute;

                _logAdaptive++;
                if (_logAdaptive <= 8)
                    Probe.Append("olive tree cudgel: 试炼2 伤害取较高一侧 ⇒ " + attribute
                        + "（key='" + key + "'，第 " + _logAdaptive + " 次）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel adaptive failed: " + ex);
            }

            // Returning true in every path tells Harmony to run the original GetDamage, now with
            // the rewritten attribute.
            return true;
        }

        /// <summary>
        /// Clears the per-run caches so inscriptions are re-read and trials are re-scanned;
        /// AdaptiveKeys and the log counters are kept.
        /// </summary>
        internal static void ResetRun()
        {
            _dutyDumpDone = false;
            Originals.Clear();
            Reward2DumpedIds.Clear();
            SummonScannedIds.Clear();
        }

        /// <summary>
        /// Per-frame callback from Ticker, cut down to one pass per TickInterval. Each pass updates
        /// every matching item's inscriptions, then, only while at least one such item is held,
        /// rewrites the third trial's bonus and scans the second trial of every Duty ability.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                // Time.time is game time, so the interval stretches or pauses with the game's time
                // scale.
                if (UnityEngine.Time.time < _nextTick) return;
                _nextTick = UnityEngine.Time.time + TickInterval;

                // No player, or a player without stats, means nothing can be compared, so the pass
                // ends here without touching any item.
                Characters.Character pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.stat == null) return;

                int id = pl.GetInstanceID();
                // A new player object brings new item and ability instances, so the cached
                // originals and the sets of scanned trials are dropped, the same way ResetRun
                // drops them.
                if (id != _playerId)
                {
                    _playerId = id;
                    _dutyDumpDone = false;
                    Originals.Clear();
                    Reward2DumpedIds.Clear();
                    SummonScannedIds.Clear();
                }

                // Called on each pass until the note lands; TryNote limits itself to 41 attempts,
                // about twenty seconds of passes.
                TryNote();
                List<Characters.Gear.Items.Item> keeps = FindAllItems(pl);
                for (int i = 0; i < keeps.Count; i++) ApplyKeyword(pl, keeps[i]);
                // Without the cudgel held, the Duty abilities are left alone, so trial rewards
                // change only while the item is in the inventory.
                if (keeps.Count == 0) return;

                // Every Duty instance is handled, in case the player has more than one; each gets
                // its third-trial bonus rewritten, then its second trial dumped and scanned.
                List<Characters.Abilities.Items.Duty.Instance> duties = FindAllDuties(pl);
                for (int i = 0; i < duties.Count; i++)
                {
                    SwapReward3Stat(pl, duties[i]);
                    DumpReward2Detail(pl, duties[i]);
                    ScanReward2Summon(pl, duties[i]);
                }
                // The threshold and reward dump is written once per player, using the first Duty
                // found.
                if (duties.Count > 0) DumpDuty(pl, duties[0]);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel tick failed: " + ex);
            }
        }

        /// <summary>
        /// Returns every inventory item whose name contains ItemName, ignoring case. On any
        /// exception the list gathered so far is returned, and an empty list means no cudgel is
        /// held.
        /// </summary>
        private static List<Characters.Gear.Items.Item> FindAllItems(Characters.Character pl)
        {
            var result = new List<Characters.Gear.Items.Item>();
            try
            {
                if (pl == null || pl.playerComponents == null) return result;
                List<Characters.Gear.Items.Item> items = pl.playerComponents.inventory.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    Characters.Gear.Items.Item it = items[i];
                    if (it == null || it.name == null) continue;
                    if (it.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    result.Add(it);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Collects the player's ability instances whose ability is a Duty and whose instance is a
        /// Duty.Instance. Instances of any other type are skipped, and on an exception the list
        /// gathered so far is returned.
        /// </summary>
        private static List<Characters.Abilities.Items.Duty.Instance> FindAllDuties(
            Characters.Character pl)
        {
            var result = new List<Characters.Abilities.Items.Duty.Instance>();
            try
            {
                if (pl == null || pl.ability == null) return result;
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    Characters.Abilities.IAbilityInstance inst = pl.ability[i];
                    if (inst == null || !(inst.ability is Characters.Abilities.Items.Duty)) continue;
                    var duty = inst as Characters.Abilities.Items.Duty.Instance;
                    if (duty != null) result.Add(duty);
                }
            }
            catch { }
            return result;
        }

        private static Characters.Gear.Items.Item FindItem(Characters.Character pl)
        {
            try
            {
                List<Characters.Gear.Items.Item> keeps = FindAllItems(pl);
                return keeps.Count > 0 ? keeps[0] : null;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Sets the item's two inscriptions from the originals stored for this item instance. Each
        /// slot that was originally Brave becomes Wisdom while magic damage is strictly higher, and
        /// goes back to the original otherwise. Example: originals Brave/Heal with physical 80 and
        /// magic 120 give Wisdom/Heal; once physical reaches 120 or more, Brave/Heal returns.
        /// </summary>
        private static void ApplyKeyword(Characters.Character pl, Characters.Gear.Items.Item item)
        {
            try
            {
                // 记住该道具实例的原版刻印配置，只记第一次
                int key = item.GetInstanceID();
                // The originals are taken before any swap, so reverting always goes back to the
                // item's own inscriptions and never to an earlier swapped pair.
                Characters.Gear.Synergy.Inscriptions.Inscription.Key[] orig;
                if (!Originals.TryGetValue(key, out orig))
                {
                    orig = new Characters.Gear.Synergy.Inscriptions.Inscription.Key[]
                    {
                        item.keyword1, item.keyword2
                    };
                    Originals[key] = orig;
                    Probe.Append("olive tree cudgel: 记住原版刻印[实例 " + key
                        + "] —— keyword1=" + orig[0] + " keyword2=" + orig[1]);
                }

                // Final values, so buffs and items already applied count toward the choice.
                double physical = pl.stat.GetFinal(Characters.Stat.Kind.PhysicalAttackDamage);
                double magic = pl.stat.GetFinal(Characters.Stat.Kind.MagicAttackDamage);
                // A strict comparison: when both are equal, the original inscriptions are kept.
                bool magicHigher = magic > physical;

                Characters.Gear.Synergy.Inscriptions.Inscription.Key want0 = orig[0];
                Characters.Gear.Synergy.Inscriptions.Inscription.Key want1 = orig[1];
                if (magicHigher)
                {
                    if (want0 == Characters.Gear.Synergy.Inscriptions.Inscription.Key.Brave)
                        want0 = Characters.Gear.Synergy.Inscriptions.Inscription.Key.Wisdom;
                    if (want1 == Characters.Gear.Synergy.Inscriptions.Inscription.Key.Brave)
                        want1 = Characters.Gear.Synergy.Inscriptions.Inscription.Key.Wisdom;
                }

                // Leaving early when nothing changes keeps UpdateSynergy from running on every
                // pass.
                if (item.keyword1 == want0 && item.keyword2 == want1) return;

                Characters.Gear.Synergy.Inscriptions.Inscription.Key old0 = item.keyword1;
                Characters.Gear.Synergy.Inscriptions.Inscription.Key old1 = item.keyword2;
                item.keyword1 = want0;
                item.keyword2 = want1;
                // Recomputes inscription totals so the new pair takes effect; if that fails, the
                // keywords are still set and the swap is still logged.
                try { pl.playerComponents.inventory.UpdateSynergy(); } catch { }

                _logSwap++;
                if (_logSwap <= 20)
                    Probe.Append("olive tree cudgel: 刻印切换[实例 " + key + "]["
                        + (magicHigher ? "魔法更高" : "物理更高/持平") + "] "
                        + old0 + "/" + old1 + " -> " + want0 + "/" + want1
                        + "（物 " + physical.ToString("0.##") + " vs 魔 " + magic.ToString("0.##")
                        + "）✓ 第 " + _logSwap + " 次");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel keyword failed: " + ex);
            }
        }

        /// <summary>
        /// Logs, once per player, the Duty thresholds read by reflection and the fields of each
        /// trial's reward abilities. The flag is set before reading, so a failure part-way through
        /// is logged once and not retried.
        /// </summary>
        private static void DumpDuty(Characters.Character pl, Characters.Abilities.Items.Duty.Instance inst)
        {
            try
            {
                if (_dutyDumpDone || _logDiag > 30) return;
                Characters.Abilities.Items.Duty duty = inst != null ? inst.ability : null;
                if (duty == null) return;
                _dutyDumpDone = true;

                // Reflect returns null for a field it cannot find, and unboxing null to int
                // throws, which the catch below logs.
                int lostHealth = (int)Reflect(duty, "_lostHealth");
                int enemyKills = (int)Reflect(duty, "_enemyKills");
                int bossKills  = (int)Reflect(duty, "_bossKills");
                int revive     = (int)Reflect(duty, "_revive");
                Probe.Append("olive tree cudgel diag: 试炼阈值 1=损失生命 " + lostHealth
                    + " / 2=击杀 " + enemyKills + " / 3=首领 " + bossKills + " / 4=复活 " + revive);

                // _rewards is a private array on the instance with one entry per trial; entry i is
                // logged as trial i + 1.
                var rewardsField = typeof(Characters.Abilities.Items.Duty.Instance)
                    .GetField("_rewards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                System.Array rewards = (inst != null && rewardsField != null)
                    ? rewardsField.GetValue(inst) as System.Array
                    : null;

                if (rewards != null)
                {
                    for (int i = 0; i < rewards.Length; i++)
                    {
                        object[] comps = GetComponentsArray(rewards.GetValue(i));
                        var names = new System.Collections.Generic.List<string>();
                        var details = new System.Collections.Generic.List<string>();
                        if (comps != null)
                        {
                            for (int j = 0; j < comps.Length; j++)
                            {
                                // A reward component that carries an "ability" member is described
                                // through that member; if it has none, the component itself is
                                // described.
                                object store = Reflect(comps[j], "ability") ?? comps[j];
                                if (store == null) continue;
                                Type sType = store.GetType();
                                names.Add(sType.Name);
                                details.Add(DescribeAbility(sType, store));
                            }
                        }
                        Probe.Append("olive tree cudgel diag: 试炼 " + (i + 1) + " 奖励能力 = [" + string.Join(", ", names)
                            + "]" + (details.Count > 0 ? " | " + string.Join(" ; ", details) : ""));
                    }
                }
                else
                {
                    Probe.Append("olive tree cudgel diag: _rewards 取不到 ✗");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel diag failed: " + ex);
            }
        }

        private static Characters.Abilities.Items.Duty.Instance FindDuty(
            Characters.Character pl, out Characters.Abilities.Items.Duty duty)
        {
            duty = null;
            try
            {
                if (pl == null || pl.ability == null) return null;
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    Characters.Abilities.IAbilityInstance inst = pl.ability[i];
                    if (inst == null) continue;
                    Characters.Abilities.Items.Duty d = inst.ability as Characters.Abilities.Items.Duty;
                    if (d == null) continue;
                    duty = d;
                    return inst as Characters.Abilities.Items.Duty.Instance;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads the private _rewards array of a Duty instance, or returns null when the instance,
        /// the field or the value is missing.
        /// </summary>
        private static System.Array Rewards(Characters.Abilities.Items.Duty.Instance inst)
        {
            try
            {
                if (inst == null) return null;
                var field = typeof(Characters.Abilities.Items.Duty.Instance)
                    .GetField("_rewards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                return field != null ? field.GetValue(inst) as System.Array : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the first component of the reward at the given index (0 for trial one, 1 for
        /// trial two, 2 for trial three), or null when the index is out of range or the reward has
        /// no components.
        /// </summary>
        private static object RewardComponent(Characters.Abilities.Items.Duty.Instance inst, int index)
        {
            try
            {
                System.Array rewards = Rewards(inst);
                if (rewards == null || index < 0 || index >= rewards.Length) return null;
                object[] comps = GetComponentsArray(rewards.GetValue(index));
                return (comps != null && comps.Length > 0) ? comps[0] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Points the third trial's attack-damage bonus at the higher of physical and magic damage
        /// by rewriting the kind index of each matching entry in the reward's stat values. Example:
        /// with physical 100 and magic 150, an entry of PhysicalAttackDamage becomes
        /// MagicAttackDamage, and entries of other kinds are left as they are.
        /// </summary>
        private static void SwapReward3Stat(Characters.Character pl, Characters.Abilities.Items.Duty.Instance inst)
        {
            try
            {
                if (pl == null || pl.stat == null || inst == null) return;

                object comp3 = RewardComponent(inst, 2);
                if (comp3 == null) return;

                // Walks component → ability → _stat → values; a missing link gives null, so this
                // quietly does nothing for rewards built differently.
                object stat = Reflect(Reflect(Reflect(comp3, "ability"), "_stat"), "values");
                System.Array values = stat as System.Array;
                if (values == null) return;

                // Kind indices are the positions compared against each value's kindIndex field.
                int physIdx = Characters.Stat.Kind.PhysicalAttackDamage.index;
                int magIdx = Characters.Stat.Kind.MagicAttackDamage.index;
                if (physIdx < 0 || magIdx < 0) return;

                double physical = pl.stat.GetFinal(Characters.Stat.Kind.PhysicalAttackDamage);
                double magic = pl.stat.GetFinal(Characters.Stat.Kind.MagicAttackDamage);
                // A strict comparison, as in ApplyKeyword: a tie points the bonus at physical.
                int want = magic > physical ? magIdx : physIdx;

                bool changed = false;
                System.Reflection.FieldInfo kindField = typeof(Characters.Stat.Value)
                    .GetField("kindIndex", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Once the bonus is on the higher side it adds to that side, so later passes keep
                // the same choice and do not flip back and forth.
                for (int i = 0; i < values.Length; i++)
                {
                    object v = values.GetValue(i);
                    if (v == null || kindField == null) continue;
                    int ki = (int)kindField.GetValue(v);
                    // Only attack-damage entries of either side are moved; others such as health
                    // or speed keep their kind.
                    if (ki != physIdx && ki != magIdx) continue;
                    if (ki == want) continue;
                    kindField.SetValue(v, want);
                    changed = true;
                }

                if (!changed) return;
                // The player's stats are recomputed only when an entry was actually moved.
                pl.stat.Update();

                _logReward3++;
                if (_logReward3 <= 12)
                    Probe.Append("olive tree cudgel: 试炼3 攻击力加成改到 "
                        + (want == magIdx ? "魔法" : "物理") + " 一侧 ✓（物 "
                        + physical.ToString("0.##") + " vs 魔 " + magic.ToString("0.##")
                        + "）第 " + _logReward3 + " 次");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel reward3 failed: " + ex);
            }
        }

        /// <summary>
        /// Appends Note to localized text rows containing the item's description phrase. It retries
        /// on later passes until at least one row is changed or 41 attempts are used up.
        /// </summary>
        private static void TryNote()
        {
            if (_noteDone || _noteTries > 40) return;
            _noteTries++;
            try
            {
                // The return value is the number of rows changed; zero means the text was not
                // found yet, so the attempt is repeated on a later pass.
                int n = ItemTextPatch.AppendNoteToRowsContaining("获得四项可完成的试炼", Note);
                if (n > 0)
                {
                    _noteDone = true;
                    Probe.Append("olive tree cudgel: 道具介绍旁注已写入 " + n + " 行 ✓（物理/魔法谁高就按谁走：魔法更高时勇气刻印变智慧；第二试炼的地震伤害与第三试炼的攻击力加成也取较高一方）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs once per Duty instance the second trial's reward component, its trigger's simple
        /// fields and the damage-related fields of each operation, for use as diagnostics.
        /// </summary>
        private static void DumpReward2Detail(Characters.Character pl,
            Characters.Abilities.Items.Duty.Instance inst)
        {
            try
            {
                if (inst == null || _logDiag > 40) return;
                // RuntimeHelpers.GetHashCode is the identity hash, so the same instance is skipped
                // on later passes even if its type overrides GetHashCode.
                int id = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(inst);
                if (!Reward2DumpedIds.Add(id)) return;

                object comp2 = RewardComponent(inst, 1);
                if (comp2 == null) return;

                Type compType = comp2.GetType();
                // The trigger is logged by type name and simple fields only; "?" marks a missing
                // trigger.
                object trigger = Reflect(comp2, "_triggerComponent");
                Probe.Append("olive tree cudgel diag2: 组件=" + compType.Name
                    + " 触发器=" + (trigger != null ? trigger.GetType().Name : "?")
                    + " 触发字段=" + DumpNumbers(trigger));

                // GetComponentsArray is reused on the _operations holder because it also accepts
                // anything exposing a components array.
                object[] ops = GetComponentsArray(Reflect(comp2, "_operations"));
                if (ops == null) { Probe.Append("olive tree cudgel diag2: _operations 取不到 ✗"); return; }

                for (int j = 0; j < ops.Length; j++)
                {
                    object op = ops[j];
                    if (op == null) continue;
                    Probe.Append("olive tree cudgel diag2: 操作[" + j + "] = " + op.GetType().FullName
                        + " | " + DumpOperationFields(op));
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel diag2 failed: " + ex);
            }
        }

        /// <summary>
        /// Finds the second trial's summon-runner operations and walks every CharacterOperation
        /// under the summoned object. It turns on _adaptiveForce where such a bool field exists and
        /// records each HitInfo key in AdaptiveKeys for BeforeGetDamage. This runs once per Duty
        /// instance.
        /// </summary>
        private static void ScanReward2Summon(Characters.Character pl,
            Characters.Abilities.Items.Duty.Instance inst)
        {
            try
            {
                if (inst == null) return;
                int id = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(inst);
                // HashSet.Add returns false for an instance already scanned, so each trial
                // instance is scanned once.
                if (!SummonScannedIds.Add(id)) return;

                object comp2 = RewardComponent(inst, 1);
                if (comp2 == null) return;

                object[] ops = GetComponentsArray(Reflect(comp2, "_operations"));
                if (ops == null) return;

                for (int i = 0; i < ops.Length; i++)
                {
                    var runner = ops[i] as UnityEngine.Component;
                    if (runner == null) continue;
                    // Runners are matched by a type-name substring, so any operation type whose
                    // name contains SummonOperationRunner is treated the same way.
                    if (runner.GetType().Name.IndexOf("SummonOperationRunner", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    // _operationRunner is the summoned object's component; its children hold the
                    // operations that actually deal the damage.
                    var runnerComponent = Reflect(runner, "_operationRunner") as UnityEngine.Component;
                    if (runnerComponent == null) { Probe.Append("olive tree cudgel diag2b: SummonOperationRunner._operationRunner 取不到 ✗"); continue; }

                    Characters.Operations.CharacterOperation[] operations;
                    try
                    {
                        // Passing true also returns operations on inactive children, which would
                        // otherwise be missed while the summon is not active.
                        operations = runnerComponent.GetComponentsInChildren<Characters.Operations.CharacterOperation>(true);
                    }
                    catch { operations = null; }

                    if (operations == null || operations.Length == 0)
                    {
                        Probe.Append("olive tree cudgel diag2b: 召唤物 '" + runnerComponent.name + "' 里没有 CharacterOperation ✗");
                        continue;
                    }

                    for (int j = 0; j < operations.Length; j++)
                    {
                        Characters.Operations.CharacterOperation op = operations[j];
                        if (op == null) continue;

                        Type opType = op.GetType();
                        string note = "";

                        // SweepAttack exposes _adaptiveForce directly; other operation types are
                        // set through reflection only when they declare a bool field of that exact
                        // name.
                        var sweep = op as Characters.Operations.Attack.SweepAttack;
                        if (sweep != null)
                        {
                            sweep._adaptiveForce = true;
                            note += " _adaptiveForce=true";
                        }
                        else
                        {
                            System.Reflection.FieldInfo f = opType.GetField(
                                "_adaptiveForce",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                            if (f != null && f.FieldType == typeof(bool))
                            {
                                f.SetValue(op, true);
                                note += " _adaptiveForce=true";
                            }
                        }

                        // Keys are collected from every operation, not only those that got
                        // _adaptiveForce, so BeforeGetDamage also covers hits whose operation has
                        // no such flag.
                        CollectHitInfoKeys(op, opType, ref note);
                        Probe.Append("olive tree cudgel diag2b: 召唤物 '" + runnerComponent.name + "' 内 " + opType.FullName + note);
                    }
                }

                // Lists every key recorded so far, across all scanned trials, not only the ones
                // added here.
                Probe.Append("olive tree cudgel diag2b: 已登记自适应 key = ["
                    + (AdaptiveKeys.Count > 0 ? string.Join(", ", new System.Collections.Generic.List<string>(AdaptiveKeys) ) : "空") + "]");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] olive tree cudgel scan summon failed: " + ex);
            }
        }

        /// <summary>
        /// Adds to AdaptiveKeys the key of every HitInfo field and HitInfo array element on obj,
        /// walking from t up through its base types. New keys and empty single keys are appended to
        /// note for the log line.
        /// </summary>
        private static void CollectHitInfoKeys(object obj, Type t, ref string note)
        {
            try
            {
                // With DeclaredOnly at each level, private fields declared on base classes are
                // found too; a single GetFields on the derived type does not return those.
                for (Type cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                {
                    foreach (var fi in cur.GetFields(
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        // A single HitInfo with an empty key is reported as "empty" and not
                        // recorded, since BeforeGetDamage ignores empty keys anyway.
                        if (fi.FieldType == typeof(Characters.Operations.HitInfo))
                        {
                            var hit = fi.GetValue(obj) as Characters.Operations.HitInfo;
                            if (hit == null) continue;
                            string key = hit.key;
                            if (string.IsNullOrEmpty(key)) { note += " " + fi.Name + ".key=空"; continue; }
                            if (AdaptiveKeys.Add(key)) note += " 登记key=" + key;
                        }
                        else if (fi.FieldType.IsArray
                            && fi.FieldType.GetElementType() == typeof(Characters.Operations.HitInfo))
                        {
                            var arr = fi.GetValue(obj) as System.Array;
                            if (arr == null) continue;
                            for (int i = 0; i < arr.Length; i++)
                            {
                                var hit = arr.GetValue(i) as Characters.Operations.HitInfo;
                                if (hit == null || string.IsNullOrEmpty(hit.key)) continue;
                                if (AdaptiveKeys.Add(hit.key)) note += " 登记key=" + hit.key;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Formats fields whose names mention adaptive, hitInfo, minAttack, maxAttack or damage.
        /// Simple numbers and bools are printed directly and other objects through DumpNumbers; the
        /// result stops at eight entries, "-" means none matched and "?" means an error.
        /// </summary>
        private static string DumpOperationFields(object obj)
        {
            try
            {
                if (obj == null) return "?";
                var parts = new System.Collections.Generic.List<string>();
                for (Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var fi in t.GetFields(
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        Type ft = fi.FieldType;
                        string name = fi.Name;
                        // The name match ignores case, so fields such as _damageMultiplier and
                        // HitInfo both count.
                        if (name.IndexOf("adaptive", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("hitInfo", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("minAttack", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("maxAttack", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("damage", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            object v = fi.GetValue(obj);
                            if (ft == typeof(bool) || ft == typeof(int) || ft == typeof(float) || ft == typeof(double))
                                parts.Add(name + "=" + (v != null ? v.ToString() : null));
                            else if (v != null)
                                parts.Add(name + "=" + DumpNumbers(v));
                        }

                        // Each field adds at most one entry, so checking after each field caps the
                        // list at exactly eight.
                        if (parts.Count >= 8) break;
                    }
                    if (parts.Count >= 8) break;
                }

                return parts.Count > 0 ? string.Join(", ", parts) : "-";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Formats up to twelve bool, int, float, double and enum fields of obj, base types
        /// included, as "{name=value, ...}"; "{}" means none and "?" means null or an error.
        /// </summary>
        private static string DumpNumbers(object obj)
        {
            try
            {
                if (obj == null) return "?";
                var parts = new System.Collections.Generic.List<string>();
                for (Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var fi in t.GetFields(
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        Type ft = fi.FieldType;
                        // A field holding null prints as an empty value thanks to the
                        // null-conditional ToString.
                        if (ft == typeof(bool) || ft == typeof(int) || ft == typeof(float)
                            || ft == typeof(double) || ft.IsEnum)
                            parts.Add(fi.Name + "=" + fi.GetValue(obj)?.ToString());
                        if (parts.Count >= 12) break;
                    }
                    if (parts.Count >= 12) break;
                }
                return parts.Count > 0 ? "{" + string.Join(", ", parts) + "}" : "{}";
            }
            catch { return "?"; }
        }

        private static int KindIndexOf(string name)
        {
            try
            {
                var prop = typeof(Characters.Stat.Kind).GetField("values",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                System.Collections.IList all = prop != null ? prop.GetValue(null) as System.Collections.IList : null;
                if (all == null) return -1;

                for (int i = 0; i < all.Count; i++)
                {
                    object k = all[i];
                    if (k == null) continue;
                    var nameField = k.GetType().GetField("name",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    string nm = nameField != null ? nameField.GetValue(k) as string : null;
                    if (string.Equals(nm, name, StringComparison.Ordinal)) return i;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Describes an ability object with up to ten of its int, float and double fields, base
        /// types included. A field named _stat or stat is expanded into its stat values; bool and
        /// enum fields are not listed here.
        /// </summary>
        private static string DescribeAbility(Type t, object ability)
        {
            try
            {
                var parts = new System.Collections.Generic.List<string>();
                for (Type cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                {
                    foreach (var fi in cur.GetFields(
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        Type ft = fi.FieldType;
                        if (ft == typeof(int) || ft == typeof(float) || ft == typeof(double))
                            parts.Add(fi.Name + "=" + fi.GetValue(ability)?.ToString());
                        else if (fi.Name == "_stat" || fi.Name == "stat")
                        {
                            object st = fi.GetValue(ability);
                            object vals = Reflect(st, "values");
                            parts.Add(fi.Name + "=" + DescribeStatValues(vals));
                        }
                        if (parts.Count >= 10) break;
                    }
                    if (parts.Count >= 10) break;
                }
                return parts.Count > 0 ? string.Join(", ", parts) : "-";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Formats at most the first eight stat values as "Category/Kind=value" joined by " + ".
        /// Example: category index 0 with name "Constant" and kind index 2 with name "AttackSpeed"
        /// would read "Constant/AttackSpeed=0.2"; "empty" means no non-null entries.
        /// </summary>
        private static string DescribeStatValues(object values)
        {
            try
            {
                System.Array arr = values as System.Array;
                if (arr == null) return "?";
                var sb = new System.Text.StringBuilder();
                for (int k = 0; k < arr.Length && k < 8; k++)
                {
                    object v = arr.GetValue(k);
                    if (v == null) continue;
                    // A missing index field becomes -1, which CategoryName and KindName print as
                    // "#-1".
                    int ci = Convert.ToInt32(Reflect(v, "categoryIndex") ?? -1);
                    int ki = Convert.ToInt32(Reflect(v, "kindIndex") ?? -1);
                    object num = Reflect(v, "value");
                    if (sb.Length > 0) sb.Append(" + ");
                    sb.Append(CategoryName(ci)).Append('/').Append(KindName(ki))
                      .Append('=').Append(num);
                }
                return sb.Length > 0 ? sb.ToString() : "empty";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Looks up the public name of the stat category at index in Stat.Category's static values
        /// list, read by reflection.
        /// </summary>
        private static string CategoryName(int index)
        {
            try
            {
                var valuesField = typeof(Characters.Stat.Category).GetField("values",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                System.Collections.IList list = valuesField != null
                    ? valuesField.GetValue(null) as System.Collections.IList : null;
                // Any index with no entry in the list comes back as "#index", so the log still
                // shows the raw number.
                if (list == null || index < 0 || index >= list.Count) return "#" + index;
                var nameField = list[index].GetType().GetField("name",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                string name = nameField != null ? nameField.GetValue(list[index]) as string : null;
                return string.IsNullOrEmpty(name) ? "#" + index : name;
            }
            catch { return "#" + index; }
        }

        /// <summary>
        /// Same lookup as CategoryName, over Stat.Kind's static values list; an out-of-range index
        /// or empty name gives "#index".
        /// </summary>
        private static string KindName(int index)
        {
            try
            {
                var valuesField = typeof(Characters.Stat.Kind).GetField("values",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                System.Collections.IList list = valuesField != null
                    ? valuesField.GetValue(null) as System.Collections.IList : null;
                if (list == null || index < 0 || index >= list.Count) return "#" + index;
                var nameField = list[index].GetType().GetField("name",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                string name = nameField != null ? nameField.GetValue(list[index]) as string : null;
                return string.IsNullOrEmpty(name) ? "#" + index : name;
            }
            catch { return "#" + index; }
        }

        /// <summary>
        /// Returns the elements of a holder's "components" member as object[], or null when none is
        /// found. It tries a property first, then fields named components or _components on each
        /// type level.
        /// </summary>
        private static object[] GetComponentsArray(object holder)
        {
            try
            {
                if (holder == null) return null;
                Type t = holder.GetType();

                // Only a property whose value is an array counts; a non-array property falls
                // through to the field search.
                var prop = t.GetProperty("components",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                if (prop != null)
                {
                    System.Array a = prop.GetValue(holder) as System.Array;
                    if (a != null) return ToObjects(a);
                }

                // DeclaredOnly per level lets a private backing field declared on a base class be
                // found.
                for (Type cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                {
                    foreach (string n in new[] { "components", "_components" })
                    {
                        var fi = cur.GetField(n,
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                        if (fi == null) continue;
                        System.Array a = fi.GetValue(holder) as System.Array;
                        if (a != null) return ToObjects(a);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies any array into object[] so callers can index it the same way whatever its element
        /// type; value-type elements are boxed by Array.Copy.
        /// </summary>
        private static object[] ToObjects(System.Array array)
        {
            if (array == null) return null;
            var objects = new object[array.Length];
            Array.Copy(array, objects, array.Length);
            return objects;
        }

        /// <summary>
        /// Reads a field or property by name from target or its base types, checking the field
        /// before the property at each level. It returns null when target is null, when nothing
        /// matches or when reading throws, so calls can be chained, as in SwapReward3Stat.
        /// </summary>
        private static object Reflect(object target, string name)
        {
            try
            {
                if (target == null) return null;
                // The walk stops below object, so members declared on System.Object are never
                // read.
                for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    var f = t.GetField(name,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                    if (f != null) return f.GetValue(target);
                    var p = t.GetProperty(name,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                    if (p != null) return p.GetValue(target);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Logs PASS only when the Duty type resolves by name and the inscription key enum defines
        /// both Brave and Wisdom, the two values ApplyKeyword relies on.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                Type dutyType = HarmonyLib.AccessTools.TypeByName("Characters.Abilities.Items.Duty");
                bool hasDuty = dutyType != null;

                Type keyType = typeof(Characters.Gear.Synergy.Inscriptions.Inscription.Key);
                // Enum.IsDefined with a string checks by member name, so a renamed enum member
                // reports MISSING here.
                bool hasKey = keyType != null
                    && Enum.IsDefined(keyType, "Brave")
                    && Enum.IsDefined(keyType, "Wisdom");

                Probe.Append("self-check olive tree cudgel: Duty=" + (hasDuty ? "ok" : "MISSING")
                    + " Inscription.Key(Brave/Wisdom)=" + (hasKey ? "ok" : "MISSING")
                    + " -> " + (hasDuty && hasKey ? "PASS" : "FAIL")
                    + "（① 魔法更高 ⇒ 勇气→智慧；②③ 待诊断）");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check olive tree cudgel failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Original inscription pair per item, keyed by Unity instance ID; written once per
        /// instance by ApplyKeyword and cleared on run reset or player change.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Characters.Gear.Synergy.Inscriptions.Inscription.Key[]> Originals
            = new System.Collections.Generic.Dictionary<int, Characters.Gear.Synergy.Inscriptions.Inscription.Key[]>();
        /// <summary>
        /// Identity hashes of Duty instances already dumped by DumpReward2Detail; SummonScannedIds
        /// does the same for ScanReward2Summon.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Reward2DumpedIds = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int> SummonScannedIds = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Hit keys shared between ScanReward2Summon, which adds them, and BeforeGetDamage, which
        /// reads them during damage calls; nothing in this class removes entries.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> AdaptiveKeys = new System.Collections.Generic.HashSet<string>();
    }
}
