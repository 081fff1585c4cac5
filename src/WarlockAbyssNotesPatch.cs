/*
 * Appends a colored mod note to two passive description texts in every loaded language instead of
 * rewriting them. A ticker callback every 0.5 seconds makes up to 81 passes; each scans slot 3 of
 * each language's string array, matches the two texts by Chinese fragments and writes the note
 * into that array. It stops after the first pass that edits any entry.
 */
using System;
using GameResources;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // 大魔导师 / 深渊君主 的介绍文本：不全量重写（易和其它模组/翻译包冲突），只在末尾挂
    // “（本模组：…）”旁注，补上原文没写的变化。
    internal static class WarlockAbyssNotesPatch
    {
        /// <summary>
        /// Open contains the marker TryNotes checks for, so an entry that already has a note is
        /// skipped and never gets a second one.
        /// </summary>
        private const string Open = "<color=#F25D1C>（本模组：";
        private const string Close = "）</color>";
        private static bool _done;
        private static int _tries;
        private static float _next;

        internal static void Install()
        {
            Ticker.Register(Tick);
            Probe.Append("warlock/abyss: 介绍旁注补丁已启动");
        }

        private static void Tick(float deltaTime)
        {
            // _tries is checked before it is raised, so at most 81 passes run, about 40 seconds.
            if (_done || _tries > 80) return;
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            _tries++;
            try { TryNotes(); }
            catch (Exception ex)
            {
                // Only the first two failures are logged.
                if (_tries < 3) Probe.Append("warlock/abyss: 介绍旁注失败 ✗ " + ex.GetType().Name);
            }
        }

        // LocalizationStringResource.StringsByLanguage.strings: [momentum, special, skill, passive]
        private static void TryNotes()
        {
            LocalizationStringResource r = LocalizationStringResource.instance;
            if (r == null) return;
            var langs = r.stringsByLanguage;
            const int Passive = 3;
            int warlock = 0, abyss = 0;
            for (int i = 0; i < langs.Length; i++)
            {
                string[] strs = langs[i].strings;
                // Skips languages whose array has no passive slot.
                if (strs == null || Passive >= strs.Length) continue;
                string cur = strs[Passive];
                if (string.IsNullOrEmpty(cur) || cur.Length < 8) continue;
                if (cur.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                string note = null;
                // Here both fragments must appear; the second text matches on one fragment or on a
                // pair of others.
                if (cur.IndexOf("根据蓄力的时间强化技能", StringComparison.Ordinal) >= 0
                    && cur.IndexOf("蓄力完成时可以获得进一步强化", StringComparison.Ordinal) >= 0)
                {
                    note = "技能冷却速度达到200%且不低于攻击速度时，集中精神速度+300%；"
                         + "攻击速度达到160%且不低于技能冷却速度时，普通攻击有30%概率额外造成一次普通攻击伤害";
                    warlock++;
                }
                else if (cur.IndexOf("被普通攻击击中的敌人将陷入深渊", StringComparison.Ordinal) >= 0
                    || (cur.IndexOf("陷入深渊", StringComparison.Ordinal) >= 0 && cur.IndexOf("蓄力速度", StringComparison.Ordinal) >= 0))
                {
                    note = "技能冷却速度达到200%且不低于攻击速度时，集中精神速度+500%、技能伤害+30%；"
                         + "攻击速度达到160%且不低于技能冷却速度时，普通攻击有60%概率额外造成一次普通攻击伤害；"
                         + "普通攻击使敌人陷入深渊，深渊不再持续造成伤害，改为使敌人受到的技能伤害+30%；"
                         + "四个技能的蓄力期间效果已取消";
                    abyss++;
                }
                // strs refers to the resource's own array, so this assignment changes the text the
                // resource holds.
                if (note != null) strs[Passive] = cur + " " + Open + note + Close;
            }
            // _done is set only when this pass edited something; otherwise the next tick tries
            // again.
            if (warlock + abyss > 0)
            {
                _done = true;
                Probe.Append("warlock/abyss: 介绍旁注已写入 大魔导师 " + warlock
                    + " 行 / 深渊君主 " + abyss + " 行 ✓");
            }
        }
    }
}
