using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Operations.Attack;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 金鬃刀痕 (GoldenManeSlash)：每次触发都发动三次斩击。
    /// SweepAttack.Run 后置：刀痕（对象名或 _attackDamage 对象名含 GoldenMane）跑完后，
    /// 隔 0.15 秒、0.3 秒再各跑一次；补跑自身不再触发补跑。伤害 ×1.5 归 AttackDamageBoostPatch。
    /// </summary>
    internal static class GoldenManeSlashPatch
    {
        internal const string SlashName = "GoldenMane";
        internal const int Slashes = 3;
        internal const float Gap = 0.15f;
        private static readonly List<(float at, SweepAttack sweep, Character owner)> Pending = new List<(float, SweepAttack, Character)>();
        private static bool _repeating;
        private static bool _installed;
        private static int _triggers;

        internal static void Install(Harmony harmony)
        {
            MethodInfo run = AccessTools.Method(typeof(SweepAttack), "Run");
            if (run == null) { Probe.Append("golden mane slash: SweepAttack.Run NOT FOUND ✗（三连斩没法生效）"); return; }
            harmony.Patch(run, postfix: new HarmonyMethod(typeof(GoldenManeSlashPatch), nameof(AfterRun)));
            Ticker.Register(Tick);
            _installed = true;
            Probe.Append("golden mane slash: 已挂 SweepAttack.Run 后缀 ✓（每次触发 " + Slashes + " 斩，间隔 " + Gap + " 秒）");
        }

        private static bool IsGoldenSlash(SweepAttack sweep)
        {
            if (sweep.gameObject != null && sweep.gameObject.name != null && sweep.gameObject.name.IndexOf(SlashName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            AttackDamage ad = sweep._attackDamage;
            return ad != null && ad.gameObject != null && ad.gameObject.name != null && ad.gameObject.name.IndexOf(SlashName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void AfterRun(SweepAttack __instance, Character owner)
        {
            try
            {
                if (_repeating || __instance == null || !IsGoldenSlash(__instance)) return;
                for (int i = 1; i < Slashes; i++)
                    Pending.Add((Time.time + Gap * i, __instance, owner));
                _triggers++;
                Probe.Append("golden mane slash: 刀痕触发 ⇒ 追加 " + (Slashes - 1) + " 斩（'" + __instance.gameObject.name + "'，第 " + _triggers + " 次）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] golden mane slash hook failed: " + e); }
        }

        private static void Tick(float dt)
        {
            for (int i = 0; i < Pending.Count; i++)
            {
                if (Pending[i].at > Time.time) continue;
                var (_, sweep, owner) = Pending[i];
                Pending.RemoveAt(i--);
                if (sweep == null || owner == null) continue;
                _repeating = true;
                try { sweep.Run(owner); }
                catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] golden mane slash repeat failed: " + e); }
                finally { _repeating = false; }
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(SweepAttack), "Run") != null;
                Probe.Append("self-check golden mane slash: SweepAttack.Run=" + (ok ? "ok" : "MISSING") + ", patched=" + _installed
                    + " -> " + (ok ? "PASS" : "FAIL") + "（每次 " + Slashes + " 斩，已触发 " + _triggers + " 次）");
            }
            catch (Exception e) { Probe.Append("self-check golden mane slash failed: " + e.Message); }
        }
    }
}
