using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace StrongerItems
{
    /// <summary>
    /// 冠军头骨（武器名含 Champion），气力 = 武器的能量条：
    ///   替换动作开始时回满气力；气力获取 × 技能冷却速度，命中挑战者（名字或身上标记含 Challenger）的那一帧再 ×2；
    ///   暴走状态（武器名、显示名或身上能力类型名含 Rage / 暴走）下：技能扣气力减半，技能不进冷却。
    /// 旁注写到 weapon/&lt;武器名&gt;/desc。
    /// </summary>
    internal static class ChampionPatch
    {
        private const string SkullName = "Champion";
        private const string Note = "替换时回满气力；攻击挑战者时气力获取翻倍；气力获取随技能冷却速度提高；暴走状态下使用技能气力消耗减半且没有冷却";

        private static Character _player;
        private static Weapon _weapon;           // 当前是冠军时才有值
        private static ValueGauge _gauge;
        private static bool _rage;
        private static int _challengerFrame = -1;
        private static Action _rageSkill;        // 暴走中放的技能：冷却一直清零
        private static bool _patched;
        private static readonly HashSet<string> NoteKeys = new HashSet<string>();

        internal static void Install(Harmony harmony)
        {
            var add = AccessTools.Method(typeof(ValueGauge), "Add", new[] { typeof(float) });
            if (add != null)
            {
                harmony.Patch(add, prefix: new HarmonyMethod(typeof(ChampionPatch), nameof(BeforeGaugeAdd)));
                _patched = true;
            }
            Ticker.Register(Tick);
            Probe.Append("champion: 已启动 ✓（替换回满气力；气力获取 × 技能冷却速度，打挑战者 ×2；暴走中技能气力减半、无冷却）"
                + (_patched ? "" : " ⚠ ValueGauge.Add 不在，气力获取不变"));
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                Character pl = ItemCopies.CurrentPlayer();
                if (pl != _player)
                {
                    if (_player != null) { _player.onStartAction -= OnStartAction; _player.onGaveDamage -= OnGaveDamage; }
                    _player = pl;
                    if (pl != null) { pl.onStartAction += OnStartAction; pl.onGaveDamage += OnGaveDamage; }
                }
                Weapon w = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory.weapon.current : null;
                _weapon = w != null && (w.name ?? "").IndexOf(SkullName, StringComparison.OrdinalIgnoreCase) >= 0 ? w : null;
                _gauge = _weapon != null ? _weapon.gauge as ValueGauge : null;
                _rage = _weapon != null && IsRage(pl, _weapon);
                if (_weapon == null) return;
                ItemTextPatch.AppendNoteOnce(NoteKeys, "weapon", _weapon.name, Note);
                if (_rage && _rageSkill != null && _rageSkill.cooldown != null && _rageSkill.cooldown.time != null)
                    _rageSkill.cooldown.time.remainTime = 0f;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] champion tick failed: " + e); }
        }

        private static bool IsRage(Character pl, Weapon w)
        {
            string id = w.name + "|" + w.displayName;
            if (id.IndexOf("Rage", StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf("暴走", StringComparison.Ordinal) >= 0) return true;
            for (int i = 0; pl.ability != null && i < pl.ability.Count; i++)
            {
                var a = pl.ability[i] != null ? pl.ability[i].ability : null;
                if (a != null && a.GetType().Name.IndexOf("Rage", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void OnStartAction(Action action)
        {
            try
            {
                if (action == null || _weapon == null) return;
                if (action.type == Action.Type.Swap && _gauge != null)
                {
                    _gauge.FillUp();
                    Probe.Append("champion: 替换 ⇒ 气力回满（" + _gauge.currentValue + "）");
                }
                else if (action.type == Action.Type.Skill && _rage)
                {
                    _rageSkill = action;
                    if (action.cooldown != null && action.cooldown.time != null) action.cooldown.time.remainTime = 0f;
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] champion action failed: " + e); }
        }

        // 记下命中挑战者的那一帧：这一帧里的气力获取翻倍
        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                Character c = target != null ? target.character : null;
                if (_weapon == null || c == null || c == _player) return;
                bool challenger = c.name.IndexOf("Challenger", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!challenger && c.mark != null)
                    foreach (var info in c.mark._stacks.Keys)
                        if (info != null && c.mark._stacks[info] > 0 && info.name.IndexOf("Challenger", StringComparison.OrdinalIgnoreCase) >= 0) { challenger = true; break; }
                if (challenger) _challengerFrame = Time.frameCount;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] champion hit failed: " + e); }
        }

        // 冠军气力条：获取 × 技能冷却速度（打挑战者再 ×2）；暴走中扣减减半
        private static void BeforeGaugeAdd(ValueGauge __instance, ref float amount)
        {
            try
            {
                if (__instance == null || __instance != _gauge || _player == null) return;
                if (amount < 0f) { if (_rage) amount *= 0.5f; return; }
                double cd = _player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed);
                amount *= (float)(cd > 0 ? cd : 1.0) * (_challengerFrame == Time.frameCount ? 2f : 1f);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] champion gauge failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool swap = Enum.IsDefined(typeof(Action.Type), Action.Type.Swap);
                Probe.Append("self-check champion: ValueGauge.Add=" + (_patched ? "ok" : "MISSING") + " Action.Type.Swap=" + (swap ? "ok" : "MISSING")
                    + " -> " + (_patched && swap ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check champion failed: " + e.Message); }
        }
    }
}
