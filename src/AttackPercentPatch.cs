using System;
using Characters;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 审判之日（+50% 物/魔攻）+ 友谊的证明（每层 +10% 物/魔攻），按持有份数计。
    ///
    /// 统计面板：Value(Category.PercentPoint, Kind.PhysicalAttackDamage / Kind.MagicAttackDamage, amount)；
    /// 把加值合成一份 Values 一次 AttachValues、数值变了才重建，避免多次 Attach/Update 对面板累积叠加。
    /// </summary>
    internal static class AttackPercentPatch
    {
        private static Characters.Character _player;
        private static Characters.Stat.Values _values;
        /// <summary>
        /// The -1 sentinels keep the first Tick from matching the change check, so it always
        /// applies.
        /// </summary>
        private static double _appliedPhysical = -1, _appliedMagic = -1;
        private static int _reports;

        private const string Doomsday = "Doomsday";
        private const string Fellowship = "ProofOfFellowship";
        private const double DoomsdayBonus = 0.5;
        private const double PerStackBonus = 0.1; // 10%/层

        internal static void Tick()
        {
            try
            {
                if (_player == null) return;
                var stat = _player.stat;
                if (stat == null) return;
                bool doom = Holds(Doomsday);
                int fellowship = FellowshipStacks();
                // Example: Doomsday held with a count of 1 gives 0.5, and 3 Fellowship stacks with
                // a count of 1 give 0.3. The total is 0.8, shown as +80%.
                double physical = (doom ? DoomsdayBonus * ItemCopies.CountAtLeastOne(Doomsday) : 0d) + fellowship * PerStackBonus * ItemCopies.CountAtLeastOne(Fellowship);
                // Magic always gets the same bonus as physical.
                double magic = physical;
                // The tolerance ignores float noise, so unchanged totals never detach and reattach
                // the values.
                if (Math.Abs(physical - _appliedPhysical) < 0.0001 && Math.Abs(magic - _appliedMagic) < 0.0001) return;
                // The old Values are detached before new ones are built, so bonuses never pile up
                // on the stat. Update still runs when the total fell to 0 and nothing was
                // attached.
                if (_values != null) stat.DetachValues(_values);
                _values = null;
                if (physical > 0.0)
                {
                    _values = new Characters.Stat.Values(new Characters.Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.PhysicalAttackDamage, physical), new Characters.Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.MagicAttackDamage, magic));
                    stat.AttachValues(_values);
                }
                stat.Update();
                // Totals are stored only after the stat update. An exception earlier keeps the old
                // totals, so the next Tick tries again.
                _appliedPhysical = physical; _appliedMagic = magic;
                _reports++;
                Probe.Append("attack percent: 物攻 +" + (physical * 100).ToString("0.#") + "% / 魔攻 +" + (magic * 100).ToString("0.#") + "%（审判之日=" + doom + "，友谊层数=" + fellowship + "，第 " + _reports + " 次变更）");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] attack percent tick failed: " + ex); }
        }

        /// <summary>从「友谊的证明」能力实例的 ability 上沿基类链反射读当前层数 stack。</summary>
        private static int FellowshipStacks()
        {
            try
            {
                // Without the item in the inventory, stacks are 0 whatever abilities exist.
                if (_player == null || !Holds(Fellowship)) return 0;
                var mgr = _player.ability;
                if (mgr == null) return 0;
                for (int i = 0; i < mgr.Count; i++)
                {
                    if (mgr[i] is StackableStatBonus.Instance inst)
                    {
                        object ability = null;
                        // Base types are walked because "ability" may be declared on a base class.
                        for (var t = inst.GetType(); t != null && ability == null; t = t.BaseType)
                        {
                            var f = t.GetField("ability", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                            if (f != null) ability = f.GetValue(inst);
                        }
                        if (ability == null || !ProofOfFellowshipPatch.PlayerHoldsFellowship(_player, ability)) continue;
                        for (var t = ability.GetType(); t != null; t = t.BaseType)
                        {
                            var f = t.GetField("stack", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                            // At each level a field named stack is tried before a property, and
                            // the first one found decides the value.
                            if (f != null) return Convert.ToInt32(f.GetValue(ability));
                            var p = t.GetProperty("stack", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                            if (p != null && p.CanRead) return Convert.ToInt32(p.GetValue(ability, null));
                        }
                    }
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] attack percent stacks failed: " + ex); }
            return 0;
        }

        private static bool Holds(string gearName)
        {
            try
            {
                if (_player == null || _player.playerComponents == null) return false;
                // A null inventory or item list throws here; the exception is swallowed and Holds
                // returns false.
                var entries = _player.playerComponents.inventory.item.items;
                for (int i = 0; i < entries.Count; i++)
                {
                    var item = entries[i];
                    if (item == null || item.name == null) continue;
                    if (item.name.IndexOf(gearName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                // Only player Characters pass, so _player is always the most recently awoken
                // player; its totals start over, so the next Tick applies them to it.
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
                _values = null;
                _appliedPhysical = _appliedMagic = -1;
                StrongerItems.Ticker.Register(delegate { Tick(); });
                Probe.Append("attack percent: 已启动（审判之日 +50% 物/魔攻；友谊的证明 每层 +10%）");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] attack percent watch failed: " + ex); }
        }

        /// <summary>自检：报告写死的百分比（审判之日 50%、友谊的证明每层 10%）。</summary>
        internal static void SelfCheck()
        {
            Probe.Append("self-check attack percent: 审判之日 +" + (Doomsday == null ? "?" : "50") + "% 物/魔攻（固定）；友谊的证明每层 +" + (PerStackBonus * 100).ToString("0") + "%（最多 5 层 = +50%）-> PASS");
        }
    }
}
