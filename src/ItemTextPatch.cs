/*
 * Adds the mod's notes to item and weapon descriptions by editing the loaded localization table's
 * string arrays in place. A Harmony postfix on LocalizationStringResource.Initialize calls
 * InjectAll, which reads the private _keyHashToIndex map through reflection, hashes each key in
 * the static Notes dictionary to find its row, and appends the note to column 3. AddNotes merges
 * more notes and reruns InjectAll if the table was already processed. AppendNoteAtRuntime,
 * AppendNoteByKey and AppendNoteToRowsContaining edit single rows or matching rows later without
 * going through Notes. Every path runs the same marker check, so none of them gives a row a second
 * note, and each step is reported through Probe.Append.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace StrongerItems
{
    // Appends a parenthetical note in the mod's colour to the Simplified Chinese column (3) of the
    // localization table for every item whose effect this mod changes, e.g.
    //
    //     原文...（本模组：增加了 40% 物理、魔法攻击。）
    //
    // Rows already carrying a note are skipped; the result is read back through Localization.GetLocalizedString.
    internal static class ItemTextPatch
    {
        /// <summary>
        /// Every path searches a row for the （本模组 text before writing to it, so if this prefix
        /// changes, the literal in those checks must change with it or rows that already have a
        /// note would get another.
        /// </summary>
        private const string NoteOpen  = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";

        /// <summary>
        /// Postfix: runs after the patched Initialize returns and receives the same resource
        /// instance that Initialize worked on.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(GameResources.LocalizationStringResource), "Initialize")]
        private static void Inject(GameResources.LocalizationStringResource __instance)
        {
            // Every failure is caught and logged here, so an exception from writing notes does not
            // escape into the patched Initialize call.
            try
            {
                if (__instance == null) return;
                InjectAll(__instance);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] item text inject failed: " + e);
            }
        }

        // Adds notes to the table; if the localization has already been patched, applies them right away.
        internal static void AddNotes(IDictionary<string, string> extra)
        {
            try
            {
                // Entries are merged one by one; a later entry replaces an existing key that
                // matches ignoring case, and entries with an empty key or note are dropped without
                // a log line.
                foreach (var kv in extra)
                    if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        Notes[kv.Key] = kv.Value;

                // If the table was already processed, the guard is cleared and InjectAll runs
                // again; rows that already carry a note fail the marker check, so only newly added
                // keys get written. If it was not processed yet, the merged notes wait for the
                // Initialize postfix.
                if (_injected)
                {
                    var resource = GameResources.LocalizationStringResource.instance;
                    if (resource != null)
                    {
                        // The flag must be cleared before the call because InjectAll returns at
                        // once while it is set. When instance is null the flag stays set and this
                        // call writes nothing.
                        _injected = false;
                        InjectAll(resource);
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] add notes failed: " + e);
            }
        }

        private static void InjectAll(GameResources.LocalizationStringResource resource)
        {
            // The flag is set before any lookup, so even a run that stops on a missing key map
            // counts as done; only AddNotes clears it again.
            if (_injected) return;
            _injected = true;

            // If the field is absent or holds something other than a Dictionary<int, int>, the run
            // logs once and stops without touching any row.
            var field = typeof(GameResources.LocalizationStringResource).GetField("_keyHashToIndex", BindingFlags.Instance | BindingFlags.NonPublic);
            var map = field != null ? field.GetValue(resource) as Dictionary<int, int> : null;
            if (map == null) { Probe.Append("item text: _keyHashToIndex NOT FOUND - 原版文案没能改写（不影响效果）"); return; }

            var column = 3;
            // These copies are used only in log lines; they stay -1 until a run gets past the key
            // map.
            _columns = resource.columnCount;
            _rows = resource.rowCount;

            foreach (var kv in Notes)
            {
                try
                {
                    var key = kv.Key; var note = kv.Value;
                    // The map is keyed by a hash, not by the key text, so a row is found only if
                    // the table built its map with this same case-insensitive ordinal hash; for
                    // example item/rosary/desc and item/Rosary/desc give the same hash.
                    var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(key);
                    // A key with no row is logged and skipped, and the loop carries on with the
                    // remaining keys; an out-of-range column below is handled the same way.
                    if (!map.TryGetValue(hash, out var rowIndex)) { Probe.Append("item text: key '" + key + "' NOT FOUND in the localization table - skipped"); continue; }

                    // row is the array held by the resource itself, with one entry per language
                    // column, so assigning into it changes the text the table holds without
                    // rebuilding anything.
                    var row = resource.stringsByLanguage[rowIndex].strings;
                    if (row == null || column < 0 || column >= row.Length) { Probe.Append($"item text: '{key}' row {rowIndex} has no column {column} (columns={_columns}) - skipped"); continue; }

                    var before = row[column];
                    // The marker check makes reruns harmless: a second InjectAll, or a row already
                    // edited by one of the runtime methods, leaves the text unchanged.
                    if (!string.IsNullOrEmpty(before) && before.Contains("（本模组")) { Probe.Append($"item text: '{key}' already carries a note - skipped"); continue; }

                    // Example: an original "ABC" becomes "ABC" + " " + NoteOpen + note +
                    // NoteClose; a null or empty original gives just a space followed by the
                    // coloured note.
                    var after = (before ?? string.Empty) + " " + NoteOpen + note + NoteClose;
                    row[column] = after;
                    // _written is never reset, so after AddNotes reruns InjectAll it totals the
                    // writes from every run.
                    _written++;
                    Probe.Append($"item text: '{key}' row {rowIndex} col {column} appended note - before[{Truncate(before)}] -> after[{Truncate(after)}]");
                }
                catch (Exception e) { Probe.Append("item text: '" + kv.Key + "' write failed: " + e.Message); }
            }

            // The summary sets the number written against all entries in Notes, so keys not found
            // and rows that already had a note make up the difference.
            Probe.Append($"item text: done - {_written}/{Notes.Count} appended (table {_rows} keys x {_columns} languages, column {column} = Chinese_Simplifed, note style = 原文 + （本模组：…）)");

            // The live read-back.
            try
            {
                // Reads one known key back through the game's public lookup to show whether the
                // edited array is what the game returns; ClericsCrossStaff is one of the Notes
                // entries.
                var sample = GameResources.Localization.GetLocalizedString("item/ClericsCrossStaff/desc");
                Probe.Append("item text: read-back via Localization.GetLocalizedString -> [" + Truncate(sample) + "]");
            }
            catch (Exception e) { Probe.Append("item text: read-back failed: " + e.Message); }
        }

        // Appends a note to the description row of the given item ("item/<name>/desc").
        internal static void AppendNoteAtRuntime(string itemName, string note)
        {
            try
            {
                // An empty name or note returns without a log line, unlike the other early exits.
                if (string.IsNullOrEmpty(itemName) || string.IsNullOrEmpty(note)) return;
                var resource = GameResources.LocalizationStringResource.instance;
                if (resource == null) { Probe.Append("item text: runtime note skipped - localization resource is null"); return; }
                // Repeats InjectAll's lookup on its own, so this works whether or not the postfix
                // has run, as long as instance is set and its key map is present.
                var field = typeof(GameResources.LocalizationStringResource).GetField("_keyHashToIndex", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) { Probe.Append("item text: runtime note skipped - _keyHashToIndex missing"); return; }
                // Here the map is read through the non-generic IDictionary, so the row index comes
                // back as object and is converted with Convert.ToInt32.
                var map = field.GetValue(resource) as IDictionary;
                if (map == null) { Probe.Append("item text: runtime note skipped - key map is null"); return; }
                // For example, itemName "Rosary" gives the key "item/Rosary/desc".
                var key = "item/" + itemName + "/desc";
                var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(key);
                if (!map.Contains(hash)) { Probe.Append("item text: runtime note '" + key + "' 没找到对应行（该道具可能没有 desc）- 跳过"); return; }
                var rowIndex = Convert.ToInt32(map[hash]);
                var col = 3;
                var row = resource.stringsByLanguage[rowIndex].strings;
                // An out-of-range column returns without a log line.
                if (row == null || col < 0 || col >= row.Length) return;
                var before = row[col];
                if (!string.IsNullOrEmpty(before) && before.Contains("（本模组")) { Probe.Append("item text: runtime note '" + key + "' 已有旁注 - 跳过"); return; }
                // Neither Notes nor _written is touched, so the appended count in SelfCheck leaves
                // out notes written here.
                row[col] = (before ?? string.Empty) + " " + NoteOpen + note + NoteClose;
                Probe.Append($"item text: runtime note appended - '{key}' row {rowIndex} col {col} -> [{Truncate(row[col])}]");
            }
            catch (Exception e) { Probe.Append("item text: runtime note failed: " + e.Message); }
        }

        // Appends a note to the row with the given localization key.
        internal static void AppendNoteByKey(string key, string note)
        {
            try
            {
                // Same steps as AppendNoteAtRuntime, but the caller supplies the full key, so rows
                // outside the item/<name>/desc pattern, such as weapon/ or quintessence/ keys, can
                // be reached.
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(note)) return;
                var resource = GameResources.LocalizationStringResource.instance;
                if (resource == null) { Probe.Append("item text: runtime note skipped - localization resource is null"); return; }
                var field = typeof(GameResources.LocalizationStringResource).GetField("_keyHashToIndex", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) { Probe.Append("item text: runtime note skipped - _keyHashToIndex missing"); return; }
                var map = field.GetValue(resource) as IDictionary;
                if (map == null) { Probe.Append("item text: runtime note skipped - key map is null"); return; }
                // The key is hashed exactly as given, with no prefix or suffix added.
                var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(key);
                if (!map.Contains(hash)) { Probe.Append("item text: runtime note '" + key + "' 没找到对应行（该道具可能没有 desc）- 跳过"); return; }
                var rowIndex = Convert.ToInt32(map[hash]);
                var col = 3;
                var row = resource.stringsByLanguage[rowIndex].strings;
                if (row == null || col < 0 || col >= row.Length) return;
                var before = row[col];
                if (!string.IsNullOrEmpty(before) && before.Contains("（本模组")) { Probe.Append("item text: runtime note '" + key + "' 已有旁注 - 跳过"); return; }
                row[col] = (before ?? string.Empty) + " " + NoteOpen + note + NoteClose;
                Probe.Append($"item text: runtime note appended - '{key}' row {rowIndex} col {col} -> [{Truncate(row[col])}]");
            }
            catch (Exception e) { Probe.Append("item text: runtime note failed: " + e.Message); }
        }

        // Appends a note to the <kind>/<name>/desc row (a skull's weapon/, an essence's quintessence/),
        // once per key in the caller's set.
        internal static void AppendNoteOnce(HashSet<string> done, string kind, string name, string note)
        {
            if (GameResources.LocalizationStringResource.instance == null) return;
            string key = kind + "/" + name.Replace("(Clone)", "").Trim() + "/desc";
            if (done.Add(key)) AppendNoteByKey(key, note);
        }

        /// <summary>
        /// Shortens text for log lines: null or empty becomes "&lt;empty&gt;", line breaks become
        /// spaces, and text over 42 characters is cut, so a 50-character description logs as its
        /// first 42 characters plus "…".
        /// </summary>
        private static string Truncate(string text)
        {
            if (string.IsNullOrEmpty(text)) return "<empty>";
            var one = text.Replace("\n", " ");
            return one.Length <= 42 ? one : one.Substring(0, 42) + "…";
        }

        // Appends a note to every row whose display text contains the given fragment; returns the number of rows touched.
        internal static int AppendNoteToRowsContaining(string textFragment, string note)
        {
            // Declared outside the try so that a failure part-way through the scan still returns
            // the count of rows already changed.
            var touched = 0;
            try
            {
                if (string.IsNullOrEmpty(textFragment) || string.IsNullOrEmpty(note)) return 0;
                var resource = GameResources.LocalizationStringResource.instance;
                if (resource == null) return 0;
                var rows = resource.stringsByLanguage;
                // If stringsByLanguage is null this throws, the catch below logs it, and the
                // method returns 0.
                var n = rows.Length;
                const int column = 3;
                // Every row is scanned rather than looked up through the key map, so a fragment
                // that occurs in three descriptions gives all three a note.
                for (var r = 0; r < n; r++)
                {
                    var line = rows[r].strings;
                    if (line == null || column < 0 || column >= line.Length) continue;
                    var before = line[column];
                    // Matching is ordinal and case-sensitive and looks at column 3 only; rows
                    // shorter than 8 characters are skipped even when they contain the fragment.
                    if (string.IsNullOrEmpty(before) || before.Length < 8 || before.IndexOf(textFragment, StringComparison.Ordinal) < 0) continue;
                    // The same marker check as the other paths, here ordinal, so this scan never
                    // adds a second note to a row.
                    if (before.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                    line[column] = before + " " + NoteOpen + note + NoteClose;
                    touched++;
                    Probe.Append($"item text: 按原文「{textFragment}」追加旁注 ✓ 第 {r} 行（第 {touched} 行）");
                }
            }
            catch (Exception e) { Probe.Append("item text: 按原文追加失败: " + e.Message); }
            return touched;
        }

        /// <summary>
        /// Reports only whether the private key-map field exists, together with the note count, the
        /// injected flag and the running write total; it looks inside neither the map nor the rows.
        /// A missing field is also sent to Plugin.Log as an error.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                var field = typeof(GameResources.LocalizationStringResource).GetField("_keyHashToIndex", BindingFlags.Instance | BindingFlags.NonPublic);
                var ok = field != null;
                var message = "self-check item text: LocalizationStringResource._keyHashToIndex=" + (ok ? "ok" : "MISSING")
                    + ", " + $"Chinese_Simplifed column={3}, notes={Notes.Count} "
                    + $"(injected={_injected}, appended={_written}, style=原文+（本模组：…）) -> {(ok ? "PASS" : "FAIL")}";
                Probe.Append(message);
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + message);
            }
            catch (Exception e) { Probe.Append("self-check item text failed: " + e.Message); }
        }

        /// <summary>
        /// _injected is the run guard shared by InjectAll and AddNotes. _written counts successful
        /// InjectAll writes; _columns and _rows start at -1 and hold the table size from the latest
        /// run that got past the key map.
        /// </summary>
        private static bool _injected;
        private static int _written, _columns = -1, _rows = -1;

        /// <summary>
        /// Keys are localization keys under item/, weapon/ and quintessence/ prefixes, compared
        /// ignoring case so AddNotes replaces an entry whose key differs only in case; InjectAll
        /// writes an entry only if its hash is in the table's key map and logs the others as not
        /// found.
        /// </summary>
        private static readonly Dictionary<string, string> Notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["item/GunpowderSword/desc"] = "拾取时刻印改为 武具+不幸；火焰爆炸伤害 1.3 倍（固定，不随持有数叠加）；每持有一把 +10% 暴击率",
            ["item/Aftershocks/desc"] = "已取消伤害效果的 1 秒冷却",
            ["item/BoneOfSpeed/desc"] = "伤害 1.5 倍",
            ["item/ChestOfFlames/desc"] = "内置冷却改为 0.5 秒；持有期间处于火伤状态的敌人受到的魔法伤害 (1.1 倍 + 0.1持有份数)",
            ["item/CursedLiveEmbers/desc"] = "取消内置冷却；伤害数值 2 倍",
            ["item/ClericsCrossStaff/desc"] = "效果改为 生命低于 30% 时瞬间回复最大生命的 40%（每持有一件 +40%，最多 100%），冷却 120 秒",
            ["item/CowardMarksmansBow/desc"] = "附近没有敌人时，投掷物/远程伤害 (1.0 倍 + 0.4持有把数)，并保证真正生效",
            ["item/DarkPriestsRobes/desc"] = "已取消「生命低于 30 才获得护盾」的限制，护盾与 30 秒冷却不变",
            ["item/CretanBull/desc"] = "取消原效果；刻印改为宝物/神秘；每个房间额外让一个敌人携带宝藏（需宝物刻印满 2 件）",
            ["item/VeiledMask/desc"] = "取消原效果；固定 +70% 暴击伤害，每次暴击命中 -4%（最多 -40%），1 秒未造成伤害后每秒回复 10%",
            ["item/DespairAndPain/desc"] = "叠满 20 层后，普通攻击额外造成 15~20 点独立伤害（取物理/魔法攻击力较高者，独立成一次伤害）",
            ["item/Doomsday/desc"] = "持有期间物理/魔法攻击力 +50%；对敌人造成伤害后触发天启，触发后立即进入 22 秒冷却；天启期间预计爆炸伤害（累计池 × 50%）超过场上当前生命值最高的敌人时立刻爆炸，否则 11 秒结束时爆炸；物理/魔法/固定伤害都计入，爆炸为累计伤害的 50%，无上限",
            ["item/FrostGiantsLeather/desc"] = "冰霜巨人保护时间 到 20 秒、冷却 到 10 秒；持有保护期间每次造成冻结使魔法攻击力增幅 +4%（乘算，最多 1.12 倍），保护消失时一并失效",
            ["item/GunpowderArrow/desc"] = "取消内置冷却（原 0.3 秒）",
            ["item/HerosHolySword/desc"] = "效果持续时间 到 6 秒",
            ["item/HorribleBladeShards/desc"] = "持续时间 到 10 秒；失血过多刻印满 4 层时变为盛开的刀刃碎片",
            ["item/HorribleBladeShards_2/desc"] = "持续时间 到 10 秒；施加创伤概率 10% 到 20%；每有 1 个失血过多刻印，暴击率 +5%",
            ["item/WorldTreeSeed/desc"] = "冷却 到 20 秒",
            ["item/WitchesBrew/desc"] = "效果持续时间 +5 秒",
            ["item/MagicalPocketWatch/desc"] = "额外 +40% 魔法攻击力（加算）",
            ["item/VictoryBaton/desc"] = "效果持续时间 +5 秒",
            ["item/ManeOfBeastKing/desc"] = "印记改为受到 3 次攻击后才会消失（原版第 1 次就消失）",
            ["item/Rosary/desc"] = "落地后效果再持续 1 秒才消失",
            ["item/WingArmor/desc"] = "落地后效果再持续 1 秒才消失",
            ["item/StigmaLeg/desc"] = "附加伤害数值 2 倍（8~12 到 16~24）",
            ["item/HeartOfAscetic/desc"] = "新增：血量越低受到的伤害越少，30% 血量时达到最大 30% 减伤",
            ["item/RevelationOfTheRedStar/desc"] = "冷却时间降为 7 秒；红星区域会随玩家移动",
            ["item/Deicide/desc"] = "伏击命中敌人时，额外对敌人施加一次暗器印记",
            ["item/SoulKiller/desc"] = "数值 1.5 倍",
            ["item/SwordOfSun/desc"] = "物理攻击力增加 40%；持有 6 件武具刻印时自动转变为深红太阳的黎明",
            ["item/RingOfMoon/desc"] = "魔法攻击力增加 40%；持有 6 件魔导工具刻印时自动转变为严寒月光的黎明",
            ["item/ShardOfDarkness/desc"] = "物理/魔法攻击力增加 80%；持有 3 件预兆刻印时自动转变为预兆：未知黑暗",
            ["quintessence/RavenLord/desc"] = "每3秒召唤一只乌鸦士兵，士兵持续30秒；士兵造成的伤害为技能伤害；场上每有一名士兵，你的魔法攻击增幅 2%；使用精华时士兵不会回到黄泉，且20秒内该增幅翻倍",
            ["item/RavenLord/desc"] = "每3秒召唤一只乌鸦士兵，士兵持续30秒；士兵造成的伤害为技能伤害；场上每有一名士兵，你的魔法攻击增幅 2%；使用精华时士兵不会回到黄泉，且20秒内该增幅翻倍",
            ["item/DecadenceSword/desc"] = "腐化区域扩大 50%；冷却时间降为 15 秒；站在腐化区域内每秒 +4% 暴击伤害（至多 +40%），离开后每秒 -4%",
            ["item/SymbolOfDeath/desc"] = "暴击率 +10%；取消内置触发冷却",
            ["item/Desair/desc"] = "自带精灵的攻击间隔减半；持有期间所有精灵伤害 2 倍",
            ["item/CoinOfExtinction/desc"] = "「不祥」状态下技能伤害 1.4 倍；「灾难征兆」状态下魔法攻击力 +65%",
            ["item/SwordOfChaos/desc"] = "每持有一个预兆或武具刻印，荆棘伤害 +20%",
            ["item/ScepterOfWhispers/desc"] = "冷却时间降为 3 秒；每持有一个预兆或魔导工具刻印，荆棘伤害 +20%",
            ["item/EvilSwordoftheEnd/desc"] = "魔法攻击力 +50%；神秘刻印改为神速刻印",
            ["item/IronArmor/desc"] = "神秘刻印改为魔力循环刻印；技能护盾持续时间延长为 5 秒；取消原护盾加魔法攻击力，改为每 5 点护盾 +4% 物理/魔法攻击力（增幅，至多 20%）",
            ["item/BattlefieldCup/desc"] = "神秘刻印改为处刑刻印；释放技能后附带的劈斩不需要普攻命中即可触发；处刑刻印满 6 层时变为恒温酒樽",
            ["item/BattlefieldCup_2/desc"] = "神秘刻印改为处刑刻印；释放技能后附带的劈斩不需要普攻命中即可触发",
            ["item/DarkClouds/desc"] = "进入终极充能状态的冷却降为 10 秒；冷却期间每释放一个技能使冷却减少 1 秒；神秘刻印改为魔力循环刻印",
            ["item/MagesManaBracelet/desc"] = "效果生效期间额外 +60% 魔法攻击力",
            ["item/SylphidsWing/desc"] = "在空中时物理/魔法攻击力 +100%；发射风刃所需疾驰次数降为 8 次；风刃按技能判定，可以暴击",
            ["item/GoldenManeRapier/desc"] = "攻击速度 +20%；金色刀痕伤害 1.5 倍，且每次触发都会发动三次斩击",
            ["item/ProofOfFellowship/desc"] = "一次替换即叠满 5 层；每层额外 +10% 物理/魔法攻击力",
            ["item/HolyFootsteps/desc"] = "圣物刻印改为智慧刻印",
            ["item/ChimerasFang/desc"] = "持有期间中毒伤害 2 倍；每有一个毒杀刻印，斩杀线 +2.5 个百分点（最高 +10）",
            ["item/ContaminatedCore/desc"] = "取消原版效果；中毒持续时间减半，且中毒结束后会再施加一次中毒",
            ["item/OldSpellBookCover/desc"] = "转化为恶魔集所需层数 500 到 300",
            ["item/MultidimensionalPrism/desc"] = "爆炸时额外再掉落 2 个魔工学配件（原版 3 个，共 5 个）",
            ["item/NinjaMask/desc"] = "3 秒未造成伤害后，自己的所有伤害 1.2 倍（造成伤害后再持续 3 秒）",
            ["item/MiracleGrail/desc"] = "保留原效果；每次造成流血回复 1 点生命值（1 秒冷却）；任何来源回复生命时对周围敌人造成两次创伤；持有时可超过生命上限，超出部分每秒流失 1 点",
            ["item/GrowingWill/desc"] = "护盾在集中精神结束后再持续 5 秒；持盾期间 +30% 暴击率（原版「受击加暴击率」已取消）",
            ["item/GlacierBreaker/desc"] = "造成结冰（含刷新结冰）时：该敌人受到的魔法伤害 1.3 倍 持续 3 秒；并对它造成 20~40 点魔法伤害（其血量低于 50% 时 +50%，0.1 秒冷却）",
            ["item/TheChosenWarriorsArmor/desc"] = "进入地图获得最大生命值 10% 护盾，首领地图 40%（上限 100%）；每点总护盾 +1% 物理/魔法攻击力；无条件获得 50% 正面减伤",
            ["item/TheChosenHerosCirclet/desc"] = "生命值降到 30% 或以下触发「战无不胜」；结束后按期间造成的物理伤害回血，回血量上限为最大生命值的 60%",
            ["item/SymbolOfToughness/desc"] = "受攻击后向攻击者发射冲击波；基础伤害 = 当前护盾点数 × 10（不再按护盾量加成倍率），并取物理/魔法攻击力较高一方缩放",
            ["item/OliveTreeCudgel/desc"] = "物理/魔法谁高就按谁走：魔法更高时勇气刻印变智慧；第二试炼的地震伤害与第三试炼的攻击力加成也取较高一方",
            ["item/TheChosenThiefsTwinSwords/desc"] = "持续期间额外 +70% 物理/魔法攻击力（每持有一件单独叠加）；同一敌人 15 秒后可再次触发（不再要求满血）；取消记录伤害上限",
            ["item/DeathShadowSpirit/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/GnomeEarthSpirit/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/LughLightSpirit/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/SalamanderFireSpirit/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/ShadeDarkSpirit/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/SylphidWindSpirit/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/UndineWaterSpirit/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/Bottleoflake/desc"] = "精灵出手间隔减半（更快出手）",
            ["item/FrostWitchsStaff/desc"] = "内置冷却 到 0.2 秒；叠满 10 层后额外获得 10% 魔法攻击力增幅（乘算 1.1 倍）",
            ["item/BerserkersGlove/desc"] = "复仇刻印满 4 层时变为黑暗狂战士的手套",
            ["item/CrownOfThorns/desc"] = "不幸刻印满 4 层时变为血色冕旒冠",
            ["item/FightersBelt/desc"] = "乱斗刻印满 4 层时变为最强斗士的腰带",
            ["item/HerosGlove/desc"] = "勇气刻印满 4 层时变为资深勇士的手套",
            ["item/HuntersBoot/desc"] = "追踪刻印满 4 层时变为资深猎人的靴子",
            ["item/StoneOfPlague/desc"] = "毒杀刻印满 5 层时变为真品瘟疫石像",
            ["item/TimeofSage/desc"] = "勇气刻印满 4 层时变为大贤者的时间",
            ["item/WoodStatue/desc"] = "传家宝刻印满 5 层时变为恐惧木刻像",
            ["item/CupOfLonging/desc"] = "预兆刻印满 3 层时变为命运之杯",
            ["item/BerserkersGlove_2/desc"] = "暴击率随已损失的生命值提高，最多 +30%（生命值降到 30% 时达到最大值）",
            ["item/CrownOfThorns_2/desc"] = "层数上限按（不幸刻印数 + 1）倍提高；暴击时每有 1 个杰作刻印，额外叠 1 层",
            ["item/FightersBelt_2/desc"] = "附近始终视为有 4 个敌人",
            ["item/HerosGlove_2/desc"] = "每有 1 个勇气刻印，伤害 +20%",
            ["item/HuntersBoot_2/desc"] = "这双靴子射出的箭，伤害视为疾驰伤害",
            ["item/StoneOfPlague_2/desc"] = "每层使中毒伤害 +10%",
            ["item/TimeofSage_2/desc"] = "始终额外计入 2 层 buff",
            ["item/WoodStatue_2/desc"] = "道具未失效期间暴击率 +10%、暴击伤害 +20 个百分点",
            ["item/CupOfFate/desc"] = "分解预兆装备时叠加 2 层",
            ["weapon/GrimReaper/desc"] = "技能伤害击杀敌人时必定生成灵魂；技能释放速度 +300%；500/1000 魂时强化：断头台单体 ×2/×4、冥界裂缝范围 ×2/×4（1000 魂时裂缝原 20% 全伤害增幅提高到 44%）、收割每层额外 +1%/+2% 魔法增幅且每次命中 +20/+40 层、宣告印记爆炸后 5 秒内受到技能伤害 +20%/+44%",
            ["weapon/Berserker/desc"] = "生命值不能超过最大生命值的 50%；受到的伤害 -50%；受到的治疗量 -50%；从其他头骨切换成狂战士时，当前生命减半",
            ["weapon/Berserker_2/desc"] = "生命值不能超过最大生命值的 50%；受到的伤害 -50%；受到的治疗量 -50%；从其他头骨切换成狂战士时，当前生命减半",
        };
    }
}
