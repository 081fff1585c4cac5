/*
 * Logs the configuration of a samurai-type weapon's mark-stack damage and spin skill to Probe,
 * reading everything by reflection and writing no values. Install only registers Tick with Ticker.
 * Tick polls every half second for a bounded number of ticks, takes the player's current weapon,
 * and matches it by name. For each weapon instance it dumps the skill table once. It then searches
 * the weapon's child components and the player's ability list for the two target type names until
 * some value has been written. SelfCheck separately reports whether those two types resolve by
 * full name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // 诊断：装备武士/真·武士后，把一闪的数值 —— 每层伤害 _damagePercents、
    // 层数上限 maxStack、_attackDamage.amount —— 以及回旋斩相关的技能/动作/组件
    // 写进 probe。只读、只发日志，不改任何数值。
    internal static class SamuraiDiagPatch
    {
        /// <summary>
        /// Weapon instance IDs whose damage values were found; a matched weapon that is not in this
        /// set is searched again on each tick.
        /// </summary>
        private static readonly HashSet<int> _dumped = new HashSet<int>();
        /// <summary>
        /// Kept separate from _dumped, so the skill table prints once per weapon even when the
        /// damage search keeps repeating.
        /// </summary>
        private static readonly HashSet<int> _skillsDumped = new HashSet<int>();
        private const float TickInterval = 0.5f;
        private static float _next;
        /// <summary>
        /// Counts ticks that passed the throttle, shared by all weapons and counted even when no
        /// player exists.
        /// </summary>
        private static int _tries;

        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            Probe.Append("samurai diag: 已启动 ✓（装备武士/真·武士后会把一闪的 _damagePercents / maxStack / amount 打出来）");
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Tick 401 is the last to run, because the counter is checked before it is
                // incremented; at 0.5 s spacing that is roughly 200 seconds of polling.
                if (_tries > 400) return;          // 大约 200 秒后不再盯
                if (Time.time < _next) return;
                _next = Time.time + TickInterval;
                _tries++;

                Characters.Character player = ItemCopies.CurrentPlayer();
                if (player == null) return;
                Weapon w = (player.playerComponents != null && player.playerComponents.inventory != null && player.playerComponents.inventory.weapon != null)
                         ? player.playerComponents.inventory.weapon.current : null;
                if (w == null) return;

                // A weapon matches when its internal or display name contains "Samurai" (ignoring
                // case) or the literal Chinese text, compared ordinally.
                string nm = (w.name ?? "") + "|" + (w.displayName ?? "");
                bool isSamurai = nm.IndexOf("Samurai", StringComparison.OrdinalIgnoreCase) >= 0
                              || nm.IndexOf("武士", StringComparison.Ordinal) >= 0;
                if (!isSamurai) return;

                // The skill dump is keyed to this instance, so re-equipping the same weapon object
                // does not repeat it.
                int id = w.GetInstanceID();
                if (!_skillsDumped.Contains(id))
                {
                    _skillsDumped.Add(id);
                    DumpSkills(w);
                }
                if (_dumped.Contains(id)) return;

                int hits = 0;
                // includeInactive is true, so disabled child objects are searched too.
                MonoBehaviour[] all = w.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (MonoBehaviour mb in all)
                {
                    if (mb == null) continue;
                    string tn = mb.GetType().Name;
                    // Substring match on the type name, so any component whose name contains these
                    // strings is dumped.
                    if (tn.IndexOf("Samurai2Ilseom", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits += DumpIlseom(mb);
                    }
                    else if (tn.IndexOf("ModifyDamageByMarkCount", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits += DumpMarkModifier(mb);
                    }
                }
                // 玩家能力表也扫一遍（万一一闪不挂在武器子树下）
                if (player.ability != null)
                {
                    for (int i = 0; i < player.ability.Count; i++)
                    {
                        // Ability entries that are null, or that wrap no ability, are skipped.
                        IAbility a = player.ability[i] != null ? player.ability[i].ability : null;
                        if (a == null) continue;
                        if (a.GetType().Name.IndexOf("ModifyDamageByMarkCount", StringComparison.OrdinalIgnoreCase) >= 0)
                            hits += DumpMarkModifier(a);
                    }
                }

                // With zero hits the weapon stays unmarked and is searched again next tick. The
                // not-found message prints only on the tick where the counter reaches exactly 400.
                if (hits > 0)
                {
                    _dumped.Add(id);
                    Probe.Append("samurai diag: '" + w.displayName + "' 一闪数值已 dump（" + hits + " 处）✓");
                }
                else if (_tries == 400)
                    Probe.Append("samurai diag: 仍没找到一闪组件 ✗");
            }
            catch (Exception e)
            {
                // The failed tick has already been counted against the cap.
                Probe.Append("samurai diag: 失败 ✗ " + e.GetType().Name + "：" + e.Message);
            }
        }

        // Samurai2IlseomInstantAttack 的配置
        private static int DumpIlseom(object op)
        {
            // Returns 1 once the damage line is written. An exception anywhere later resets it to
            // 0, so the caller treats the component as not found even though some lines were
            // already logged.
            int n = 0;
            try
            {
                Type t = op.GetType();
                string where = "?";
                try
                {
                    var comp = op as Component;
                    if (comp != null)
                    {
                        var sb = new StringBuilder();
                        Transform tr = comp.transform;
                        // Walks at most five transforms upward, inserting each name at the front,
                        // so the path reads root-most first, e.g. "Weapon/Skills/Ilseom/". The key
                        // of the nearest parent SkillInfo is appended when one exists.
                        for (int i = 0; tr != null && i < 5; i++, tr = tr.parent)
                            sb.Insert(0, tr.name + "/");
                        var skill = comp.GetComponentInParent<SkillInfo>();
                        where = sb + (skill != null ? " skill=" + skill.key : "");
                    }
                }
                catch { }

                // A missing or non-array field gives null, which prints length 0 and "[]".
                Array dmg = AccessTools.Field(t, "_damagePercents")?.GetValue(op) as Array;
                Probe.Append("samurai diag: [真·武士一闪] " + t.Name + " @" + where + " _damagePercents[" + (dmg != null ? dmg.Length : 0) + "] = " + ArrayText(dmg));
                n++;

                object mark = AccessTools.Field(t, "_mark")?.GetValue(op);
                // maxStack is read as a property on the mark's runtime type; a missing property or
                // mark prints "?".
                object maxStack = mark != null ? AccessTools.Property(mark.GetType(), "maxStack")?.GetValue(mark, null) : null;
                Probe.Append("samurai diag: [真·武士一闪] _mark.maxStack = " + (maxStack ?? "?"));

                object atk = AccessTools.Field(t, "_attackDamage")?.GetValue(op);
                object amount = atk != null ? AccessTools.Property(atk.GetType(), "amount")?.GetValue(atk, null) : null;
                Probe.Append("samurai diag: [真·武士一闪] _attackDamage.amount = " + (amount ?? "?"));

                foreach (string key in new[] { "_attack1", "_attack2" })
                {
                    object oi = AccessTools.Field(t, key)?.GetValue(op);
                    if (oi == null) continue;
                    // hitInfo is tried first as a field, then as a property.
                    object hi = AccessTools.Field(oi.GetType(), "hitInfo")?.GetValue(oi)
                             ?? AccessTools.Property(oi.GetType(), "hitInfo")?.GetValue(oi, null);
                    object dm = hi != null ? AccessTools.Property(hi.GetType(), "damageMultiplier")?.GetValue(hi, null) : null;
                    // With no hitInfo, attackType prints "?". If the property itself is missing,
                    // the null concatenates as empty text.
                    object at = hi != null ? AccessTools.Property(hi.GetType(), "attackType")?.GetValue(hi, null) : "?";
                    Probe.Append("samurai diag: [真·武士一闪] " + key + ".hitInfo.damageMultiplier = " + (dm ?? "?") + "，attackType = " + at);
                }
            }
            catch { n = 0; }
            return n;
        }

        // ModifyDamageByMarkCount 的配置
        private static int DumpMarkModifier(object o)
        {
            // Writes one combined line per component and returns 1, or 0 if reading throws before
            // the line is written.
            int n = 0;
            try
            {
                Type t = o.GetType();
                Array dmg = AccessTools.Field(t, "_damagePercents")?.GetValue(o) as Array;
                object mark = AccessTools.Field(t, "_mark")?.GetValue(o);
                object maxStack = mark != null ? AccessTools.Property(mark.GetType(), "maxStack")?.GetValue(mark, null) : null;
                object key = AccessTools.Field(t, "_key")?.GetValue(o);
                Probe.Append("samurai diag: [武士一闪] " + t.Name + " key='" + (key ?? "?") + "' maxStack=" + (maxStack ?? "?")
                             + " _damagePercents[" + (dmg != null ? dmg.Length : 0) + "] = " + ArrayText(dmg));
                n++;
            }
            catch { }
            return n;
        }

        // 技能表，以及回旋斩候选技能的动作和组件
        private static void DumpSkills(Weapon w)
        {
            try
            {
                SkillInfo[] skills = w.GetComponentsInChildren<SkillInfo>(true);
                var sb = new StringBuilder();
                // Skill keys are joined with ", "; a null key adds empty text.
                for (int i = 0; i < skills.Length; i++) { if (i > 0) sb.Append(", "); sb.Append(skills[i].key); }
                Probe.Append("samurai diag: 技能表 = [" + sb + "]");

                for (int i = 0; i < skills.Length; i++)
                {
                    SkillInfo si = skills[i];
                    string k = si.key ?? "";
                    // A skill is a spin candidate when its key or its action's name contains
                    // "Spin", ignoring case.
                    bool isSpin = k.IndexOf("Spin", StringComparison.OrdinalIgnoreCase) >= 0
                               || (si.action != null && si.action.name != null && si.action.name.IndexOf("Spin", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!isSpin) continue;
                    Probe.Append("samurai diag: 回旋斩候选 key=" + k + " action=" + (si.action != null ? si.action.name + "/" + si.action.type : "null"));
                    // Candidates without an action or motion array get only the header line.
                    if (si.action == null || si.action.motions == null) continue;

                    Characters.Actions.Motion[] motions = si.action.motions;
                    for (int m = 0; m < motions.Length; m++)
                    {
                        if (motions[m] == null) continue;
                        // 单步的 blockMovement / speed
                        Probe.Append("samurai diag: 回旋斩 motion[" + m + "] key=" + motions[m].key
                            + " blockMove=" + motions[m].blockMovement + " speed=" + motions[m].speed);
                    }

                    // 扫每个 motion 下的组件
                    for (int m = 0; m < motions.Length; m++)
                    {
                        if (motions[m] == null) continue;
                        // Each motion's child components, inactive ones included, are filtered by
                        // type-name substrings.
                        MonoBehaviour[] comps = motions[m].GetComponentsInChildren<MonoBehaviour>(true);
                        for (int c = 0; c < comps.Length; c++)
                        {
                            if (comps[c] == null) continue;
                            string tn = comps[c].GetType().Name;
                            // 碰撞体、移动、扫描、攻击、操作、重复器、推力类组件
                            if (tn.IndexOf("Collider") >= 0 || tn.IndexOf("Move") >= 0
                             || tn.IndexOf("Sweep") >= 0    || tn.IndexOf("Attack") >= 0
                             || tn.IndexOf("Operation") >= 0 || tn.IndexOf("Repeater") >= 0
                             || tn.IndexOf("Force") >= 0)
                            {
                                string extra = "";
                                // The collider is looked up on the same GameObject as the
                                // component; the bounds are world-space, and the "offset" label
                                // prints their centre.
                                Collider2D col = comps[c].GetComponent<Collider2D>();
                                if (col != null)
                                    extra = " bounds=" + col.bounds.size + " offset=" + col.bounds.center;
                                Probe.Append("samurai diag: 回旋斩 组件 " + tn + " @motion[" + m + "]" + extra);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception type name is logged, not its message.
                Probe.Append("samurai diag: 技能表失败 ✗ " + e.GetType().Name);
            }
        }

        private static string ArrayText(Array a)
        {
            if (a == null || a.Length == 0) return "[]";
            var sb = new StringBuilder();
            // At most 12 elements are printed, each formatted with up to three decimals and
            // trailing zeros dropped. Example: 0.12345 gives 0.123 and 2.0 gives 2; a 15-element
            // array shows 12 values followed by an ellipsis.
            int lim = Math.Min(a.Length, 12);
            for (int i = 0; i < lim; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Convert.ToDouble(a.GetValue(i)).ToString("0.###"));
            }
            if (a.Length > lim) sb.Append(", …");
            return "[" + sb + "]";
        }

        // 自检：真·武士 / 武士的两个相关类型在不在
        internal static void SelfCheck()
        {
            try
            {
                // Full type names are used here only for the report; Tick itself matches by
                // substring of the short type name.
                bool ilseom = AccessTools.TypeByName("Characters.Operations.Customs.Samurai2IlseomInstantAttack") != null;
                bool mark = AccessTools.TypeByName("Characters.Abilities.ModifyDamageByMarkCount") != null;
                Probe.Append("self-check samurai diag: Ilseom=" + (ilseom ? "ok" : "MISSING") + " MarkMod=" + (mark ? "ok" : "MISSING"));
            }
            catch (Exception e)
            {
                Probe.Append("self-check samurai diag failed: " + e.Message);
            }
        }
    }
}
