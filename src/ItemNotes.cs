using System;
using System.Collections.Generic;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Writes the item notes that no other writer owns (the vanilla-number wordings NoteEnglish
    /// translates) through <see cref="ItemTextPatch.AppendNoteAtRuntime"/>, so a row that already
    /// carries a note is skipped. Waits for the localization table, once a second, 40 tries;
    /// NoteRetryFix re-arms it through <c>_notesDone</c>/<c>_noteTries</c>.
    /// </summary>
    internal static class ItemNotes
    {
        private static readonly KeyValuePair<string, string>[] Notes =
        {
            new KeyValuePair<string, string>("HerosHolySword", "效果持续时间从 2 秒提高到 6 秒"),
            new KeyValuePair<string, string>("HorribleBladeShards", "效果持续时间从 4 秒提高到 10 秒"),
            new KeyValuePair<string, string>("WorldTreeSeed", "冷却时间从 60 秒降低到 20 秒"),
            new KeyValuePair<string, string>("OldSpellBookCover", "转化为恶魔集所需层数从 500 降低到 300"),
            new KeyValuePair<string, string>("StigmaLeg", "额外伤害从 8~12 提高到 16~24"),
            new KeyValuePair<string, string>("WitchesBrew", "效果持续时间从 4 秒提高到 9 秒"),
            new KeyValuePair<string, string>("VictoryBaton", "效果持续时间从 5 秒提高到 10 秒"),
        };

        private static bool _notesDone;
        private static int _noteTries;
        private static float _next;

        internal static void Install()
        {
            Ticker.Register(Tick);
            Probe.Append("item notes: 已启动（" + Notes.Length + " 条道具旁注，等本地化表就绪后写入）");
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (_notesDone || _noteTries >= 40 || Time.time < _next) return;
                _next = Time.time + 1f;
                _noteTries++;
                if (GameResources.LocalizationStringResource.instance == null) return;
                // 已有旁注的行由 AppendNoteAtRuntime 自己跳过
                foreach (var kv in Notes) ItemTextPatch.AppendNoteAtRuntime(kv.Key, kv.Value);
                _notesDone = true;
                Probe.Append("item notes: 已处理 " + Notes.Length + " 条道具旁注 ✓");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] item notes failed: " + e); }
        }
    }
}
