/*
 * Appends this mod's notes to in-game description strings once the localization resource is
 * available. Install registers Tick, which calls TryNotes every 0.5 s of game time. This continues
 * until a pass writes at least one note or 81 attempts have run. TryNotes edits the strings arrays
 * in place and picks each note by keyword matches on the existing text.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // 给游戏里的武士旁注**追加**本模组的数值说明（头骨介绍 + 技能介绍）。
    //
    // 在本地化表每一行的第 3 列（简体中文），按原文关键字匹配后追加说明。
    internal static class SamuraiNotesPatch
    {
        /// <summary>
        /// Open contains "（本模组", the marker TryNotes looks for so that a string is never given a
        /// second note.
        /// </summary>
        private const string Open = "<color=#F25D1C>（本模组：";
        private const string Close = "）</color>";
        private static bool _done;
        private static int _tries;
        private static float _next;

        internal static void Install()
        {
            Ticker.Register(Tick);
            Probe.Append("[武士] 旁注补丁已启动（头骨介绍 + 技能介绍）");
        }

        private static void Tick(float deltaTime)
        {
            // With 0.5 s between attempts, _tries passes 80 after about 40 seconds, and Tick then
            // stops for good even if nothing matched.
            if (_done || _tries > 80) return;
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            _tries++;
            try { TryNotes(); }
            catch (Exception ex)
            {
                // Only the first two failed attempts are logged.
                if (_tries < 3)
                    Probe.Append("[武士] 旁注失败 ✗ " + ex.GetType().Name);
            }
        }

        private static void TryNotes()
        {
            var loc = GameResources.LocalizationStringResource.instance;
            // Returning without writing leaves _done false, so the next tick tries again.
            if (loc == null) return;
            var byLang = loc.stringsByLanguage;
            // Only column 3 (Simplified Chinese) of each row is examined.
            int idx = 3;
            int skuWrote = 0, orbWrote = 0, impactWrote = 0, whirlwindWrote = 0;
            // For each entry in stringsByLanguage, only element idx of its strings array is
            // checked.
            for (int lang = 0; lang < byLang.Length; lang++)
            {
                var arr = byLang[lang].strings;
                if (arr == null) continue;

                // 按原文关键字匹配要追加的说明
                if (idx >= 0 && idx < arr.Length)
                {
                    var s = arr[idx];
                    // Skips empty or very short strings and any string that already has a note, so
                    // repeated passes never stack notes.
                    if (!string.IsNullOrEmpty(s) && s.Length >= 8 && s.IndexOf("（本模组", StringComparison.Ordinal) < 0)
                    {
                        string add = null;
                        // The checks run in order and the first match wins. The second branch's
                        // looser test excludes text with 能量值, so that text goes to the first
                        // branch only if it contains 能量值达到最大值时.
                        if (s.IndexOf("能量值达到最大值时", StringComparison.Ordinal) >= 0) { add = "攻击施加的标记数量随攻击速度和技能冷却速度之和提高；标记上限随物理攻击力提高，最多99层"; skuWrote++; }
                        else if (s.IndexOf("此小骨自带”一闪“技能。", StringComparison.Ordinal) >= 0
                              || (s.IndexOf("此小骨自带", StringComparison.Ordinal) >= 0 && s.IndexOf("一闪", StringComparison.Ordinal) >= 0 && s.IndexOf("能量值", StringComparison.Ordinal) < 0)) { add = "攻击施加的标记数量随攻击速度和技能冷却速度之和提高"; skuWrote++; }
                        else if (s.IndexOf("必杀的拔刀术", StringComparison.Ordinal) >= 0) { add = "超出9层的印记每层使此技能伤害倍率提高0.05；满月一闪不再回复能量"; impactWrote++; }
                        else if (s.IndexOf("击中印记为最大值的敌人时冷却时间重置", StringComparison.Ordinal) >= 0) { add = "印记上限随物理攻击力提高（最多99层），消耗9层以上印记时重置冷却；每消耗1层印记回复5能量；超出9层的印记每层使伤害倍率提高0.1"; orbWrote++; }
                        else if (s.IndexOf("突进后斩击路径上的敌人并收刀", StringComparison.Ordinal) >= 0) { add = "标记数量随攻击速度和技能冷却速度之和提高"; orbWrote++; }
                        else if (s.IndexOf("向前旋转斩击造成物理伤害", StringComparison.Ordinal) >= 0) { add = "取消技能位移，释放时可以移动，伤害范围扩大为2倍"; whirlwindWrote++; }
                        else if (s.IndexOf("连点按钮最多进行3次旋转后，突进斩击", StringComparison.Ordinal) >= 0) { add = "取消技能位移，释放时可以移动，伤害范围扩大为3倍"; whirlwindWrote++; }
                        // The result is the original text, a space, Open, the note and Close.
                        if (add != null) arr[idx] = s + " " + Open + add + Close;
                    }
                }
            }
            // A single write anywhere ends the retries; strings that did not match stay unchanged
            // from then on.
            if (skuWrote + orbWrote + impactWrote + whirlwindWrote > 0)
            {
                _done = true;
                Probe.Append("[武士] 介绍旁注已写入 头骨 " + skuWrote.ToString()
                    + " 行 / 一闪 " + orbWrote.ToString() + " 行 / 满月一闪 " + impactWrote.ToString()
                    + " 行 / 回旋斩 " + whirlwindWrote.ToString() + " 行");
            }
        }
    }
}
