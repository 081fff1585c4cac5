/*
 * Adds orange "（本模组：…）" notes after the Simplified Chinese text of item and weapon descriptions in
 * the game's localization table, by editing that table's string arrays in place. A Harmony postfix
 * on LocalizationStringResource.Initialize calls InjectAll. InjectAll reads the private
 * _keyHashToIndex map by reflection, finds the row for each key in Notes, and appends the note to
 * column 3. A static _injected flag makes that pass run once, and AddNotes clears it to re-run
 * with merged notes. Two helpers annotate single rows later, one by key and one by matching a text
 * fragment. Every write path skips rows that already contain "（本模组", so a row gets at most one
 * note.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using GameResources;
using HarmonyLib;
using UnityEngine;

// 加属性强化道具

namespace StrongerItems
{
    // ======================= 道具说明文案：在简体中文原文末尾追加「（本模组：…）」旁注 =======================
    internal static class ItemTextPatch
    {
        // 我们追加的「（本模组：…）」旁注，**写进那行原文本身**（不另起换行，原文+备注 同一行）：
        //   原文 <color=#F25D1C>（本模组：…）</color>
        // 已有「（本模组」旁注的行会被跳过，不重复追加。
        private const string NoteOpen  = "<color=#F25D1C>（本模组：";
        /// <summary>
        /// The "already noted" check in every writer looks for "（本模组", which is the start of
        /// NoteOpen's visible text. Any row carrying this note format, from whichever method wrote
        /// it, is therefore skipped.
        /// </summary>
        private const string NoteClose = "）</color>";

        /// <summary>道具文案 —— 旁注随该行原文一起出现（原文 +（本模组：…）同一行，橙色）</summary>
        private static readonly Dictionary<string, string> Notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "item/GunpowderSword/desc",   "拾取时刻印改为 武具+不幸；火焰爆炸伤害 1.3 倍（固定，不随持有数叠加）；每持有一把 +10% 暴击率" },
            { "item/Aftershocks/desc",      "已取消伤害效果的 1 秒冷却" },
            { "item/BoneOfSpeed/desc",      "伤害 1.5 倍" },
            { "item/ChestOfFlames/desc",    "内置冷却改为 0.5 秒；持有期间处于火伤状态的敌人受到的魔法伤害 (1.1 倍 + 0.1持有份数)" },
            { "item/CursedLiveEmbers/desc", "取消内置冷却；伤害数值 2 倍" },
            { "item/ClericsCrossStaff/desc","效果改为 生命低于 30% 时瞬间回复最大生命的 40%（每持有一件 +40%，最多 100%），冷却 120 秒" },
            { "item/CowardMarksmansBow/desc","附近没有敌人时，投掷物/远程伤害 (1.0 倍 + 0.4持有把数)，并保证真正生效" },
            { "item/DarkPriestsRobes/desc", "已取消「生命低于 30 才获得护盾」的限制，护盾与 30 秒冷却不变" },
            { "item/CretanBull/desc",       "取消原效果；刻印改为宝物/神秘；每个房间额外让一个敌人携带宝藏（需宝物刻印满 2 件）" },
            { "item/VeiledMask/desc",       "取消原效果；固定 +70% 暴击伤害，每次暴击命中 -4%（最多 -40%），1 秒未造成伤害后每秒回复 10%" },
            { "item/DespairAndPain/desc",   "叠满 20 层后，普通攻击额外造成 15~20 点独立伤害（取物理/魔法攻击力较高者，独立成一次伤害）" },
            { "item/Doomsday/desc",         "持有期间物理/魔法攻击力 +50%；对敌人造成伤害后触发天启，触发后立即进入 22 秒冷却；天启期间预计爆炸伤害（累计池 × 50%）超过场上当前生命值最高的敌人时立刻爆炸，否则 11 秒结束时爆炸；物理/魔法/固定伤害都计入，爆炸为累计伤害的 50%，无上限" },
            { "item/FrostGiantsLeather/desc","冰霜巨人保护时间 到 20 秒、冷却 到 10 秒；持有保护期间每次造成冻结使魔法攻击力增幅 +4%（乘算，最多 1.12 倍），保护消失时一并失效" },
            { "item/GunpowderArrow/desc",   "取消内置冷却（原 0.3 秒）" },
            { "item/HerosHolySword/desc",   "效果持续时间 到 6 秒" },
            { "item/HorribleBladeShards/desc","持续时间 到 10 秒" },
            { "item/HorribleBladeShards_2/desc","持续时间 到 10 秒；施加创伤概率 10% 到 20%" },
            { "item/WorldTreeSeed/desc",    "冷却 到 20 秒" },
            { "item/WitchesBrew/desc",      "效果持续时间 +5 秒" },
            { "item/MagicalPocketWatch/desc","额外 +40% 魔法攻击力（加算）" },
            { "item/VictoryBaton/desc",     "效果持续时间 +5 秒" },
            { "item/ManeOfBeastKing/desc",  "印记改为受到 3 次攻击后才会消失（原版第 1 次就消失）" },
            { "item/Rosary/desc",           "落地后效果再持续 1 秒才消失" },
            { "item/WingArmor/desc",        "落地后效果再持续 1 秒才消失" },
            { "item/StigmaLeg/desc",        "附加伤害数值 2 倍（8~12 到 16~24）" },
            { "item/HeartOfAscetic/desc",   "新增：血量越低受到的伤害越少，30% 血量时达到最大 30% 减伤" },
            { "item/RevelationOfTheRedStar/desc", "冷却时间降为 7 秒；红星区域会随玩家移动" },
            { "item/Deicide/desc",          "伏击命中敌人时，额外对敌人施加一次暗器印记" },
            { "item/SoulKiller/desc",       "数值 1.5 倍" },
            { "item/SwordOfSun/desc",       "物理攻击力增加 40%；持有 6 件武具刻印时自动转变为深红太阳的黎明" },
            { "item/RingOfMoon/desc",       "魔法攻击力增加 40%；持有 6 件魔导工具刻印时自动转变为严寒月光的黎明" },
            { "item/ShardOfDarkness/desc",  "物理/魔法攻击力增加 80%；持有 3 件预兆刻印时自动转变为预兆：未知黑暗" },
            { "quintessence/RavenLord/desc",  "每3秒召唤一只乌鸦士兵，士兵持续30秒；士兵造成的伤害为技能伤害；场上每有一名士兵，你的魔法攻击增幅 2%；使用精华时士兵不会回到黄泉，且20秒内该增幅翻倍" },
            { "item/RavenLord/desc",        "每3秒召唤一只乌鸦士兵，士兵持续30秒；士兵造成的伤害为技能伤害；场上每有一名士兵，你的魔法攻击增幅 2%；使用精华时士兵不会回到黄泉，且20秒内该增幅翻倍" },
            { "item/DecadenceSword/desc",   "腐化区域扩大 50%；冷却时间降为 15 秒；站在腐化区域内每秒 +4% 暴击伤害（至多 +40%），离开后每秒 -4%" },
            { "item/SymbolOfDeath/desc",    "暴击率 +10%；取消内置触发冷却" },
            { "item/Desair/desc",           "自带精灵的攻击间隔减半；持有期间所有精灵伤害 2 倍" },
            { "item/CoinOfExtinction/desc", "「不祥」状态下技能伤害 1.4 倍；「灾难征兆」状态下魔法攻击力 +65%" },
            { "item/SwordOfChaos/desc",     "每持有一个预兆或武具刻印，荆棘伤害 +20%" },
            { "item/ScepterOfWhispers/desc","冷却时间降为 3 秒；每持有一个预兆或魔导工具刻印，荆棘伤害 +20%" },
            { "item/EvilSwordoftheEnd/desc","魔法攻击力 +50%；神秘刻印改为神速刻印" },
            { "item/IronArmor/desc",        "神秘刻印改为魔力循环刻印；技能护盾持续时间延长为 5 秒；取消原护盾加魔法攻击力，改为每 5 点护盾 +4% 物理/魔法攻击力（增幅，至多 20%）" },
            { "item/BattlefieldCup/desc",   "神秘刻印改为处刑刻印；释放技能后附带的劈斩不需要普攻命中即可触发" },
            { "item/BattlefieldCup_2/desc", "神秘刻印改为处刑刻印；释放技能后附带的劈斩不需要普攻命中即可触发" },
            { "item/DarkClouds/desc",       "进入终极充能状态的冷却降为 10 秒；冷却期间每释放一个技能使冷却减少 1 秒；神秘刻印改为魔力循环刻印" },
            { "item/MagesManaBracelet/desc","效果生效期间额外 +60% 魔法攻击力" },
            { "item/SylphidsWing/desc",     "在空中时物理/魔法攻击力 +100%；发射风刃所需疾驰次数降为 8 次；风刃按技能判定，可以暴击" },
            { "item/GoldenManeRapier/desc", "攻击速度 +20%；金色刀痕伤害 1.5 倍，且每次触发都会发动三次斩击" },
            { "item/ProofOfFellowship/desc", "一次替换即叠满 5 层；每层额外 +10% 物理/魔法攻击力" },
            { "item/HolyFootsteps/desc",    "圣物刻印改为智慧刻印" },
            { "item/ChimerasFang/desc",     "持有期间中毒伤害 2 倍；每有一个毒杀刻印，斩杀线 +2.5 个百分点（最高 +10）" },
            { "item/ContaminatedCore/desc", "取消原版效果；中毒持续时间减半，且中毒结束后会再施加一次中毒" },
            { "item/OldSpellBookCover/desc","转化为恶魔集所需层数 500 到 300" },
            { "item/MultidimensionalPrism/desc","爆炸时额外再掉落 2 个魔工学配件（原版 3 个，共 5 个）" },
            { "item/NinjaMask/desc",        "3 秒未造成伤害后，自己的所有伤害 1.2 倍（造成伤害后再持续 3 秒）" },
            { "item/MiracleGrail/desc",     "施加创伤时每持有一件就额外再施加一次" },
            { "item/GrowingWill/desc",      "护盾在集中精神结束后再持续 5 秒；持盾期间 +30% 暴击率（原版「受击加暴击率」已取消）" },
            { "item/GlacierBreaker/desc",   "造成结冰（含刷新结冰）时：该敌人受到的魔法伤害 1.3 倍 持续 3 秒；并对它造成 20~40 点魔法伤害（其血量低于 50% 时 +50%，0.1 秒冷却）" },
            { "item/TheChosenWarriorsArmor/desc", "进入地图获得最大生命值 10% 护盾，首领地图 40%（上限 100%）；每点总护盾 +1% 物理/魔法攻击力；无条件获得 50% 正面减伤" },
            { "item/TheChosenHerosCirclet/desc", "生命值降到 30% 或以下触发「战无不胜」；结束后按期间造成的物理伤害回血，回血量上限为最大生命值的 60%" },
            { "item/SymbolOfToughness/desc", "受攻击后向攻击者发射冲击波；基础伤害 = 当前护盾点数 × 10（不再按护盾量加成倍率），并取物理/魔法攻击力较高一方缩放" },
            { "item/OliveTreeCudgel/desc",  "物理/魔法谁高就按谁走：魔法更高时勇气刻印变智慧；第二试炼的地震伤害与第三试炼的攻击力加成也取较高一方" },
            { "item/TheChosenThiefsTwinSwords/desc", "持续期间额外 +70% 物理/魔法攻击力（每持有一件单独叠加）；同一敌人 15 秒后可再次触发（不再要求满血）；取消记录伤害上限" },
            { "item/DeathShadowSpirit/desc","精灵出手间隔减半（更快出手）" },
            { "item/GnomeEarthSpirit/desc", "精灵出手间隔减半（更快出手）" },
            { "item/LughLightSpirit/desc",  "精灵出手间隔减半（更快出手）" },
            { "item/SalamanderFireSpirit/desc","精灵出手间隔减半（更快出手）" },
            { "item/ShadeDarkSpirit/desc",  "精灵出手间隔减半（更快出手）" },
            { "item/SylphidWindSpirit/desc","精灵出手间隔减半（更快出手）" },
            { "item/UndineWaterSpirit/desc","精灵出手间隔减半（更快出手）" },
            { "item/Bottleoflake/desc",     "精灵出手间隔减半（更快出手）" },
            { "item/FrostWitchsStaff/desc", "内置冷却 到 0.2 秒；叠满 10 层后额外获得 10% 魔法攻击力增幅（乘算 1.1 倍）" },
            { "weapon/GrimReaper/desc",     "技能伤害击杀敌人时必定生成灵魂；技能释放速度 +300%；500/1000 魂时强化：断头台单体 ×2/×4、冥界裂缝范围 ×2/×4（1000 魂时裂缝原 20% 全伤害增幅提高到 44%）、收割每层额外 +1%/+2% 魔法增幅且每次命中 +20/+40 层、宣告印记爆炸后 5 秒内受到技能伤害 +20%/+44%" },
            { "weapon/Berserker/desc",      "生命值不能超过最大生命值的 50%；受到的伤害 -50%；受到的治疗量 -50%" },
            { "weapon/Berserker_2/desc",    "生命值不能超过最大生命值的 50%；受到的伤害 -50%；受到的治疗量 -50%" },
        };

        /// <summary>
        /// Both stay -1 until InjectAll reaches the table. They are copied from the resource only
        /// so they can appear in log messages.
        /// </summary>
        private static int _columns = -1, _rows = -1;

        /// <summary>本地化表 Initialize 之后，把旁注写进字符串数组。</summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(GameResources.LocalizationStringResource), "Initialize")]
        private static void Inject(GameResources.LocalizationStringResource __instance)
        {
            // The exception is logged and not rethrown, so a failed injection leaves Initialize's
            // result intact apart from any rows already written.
            try { if (__instance == null) return; InjectAll(__instance); }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] item text inject failed: " + e); }
        }

        /// <summary>添加/查询的旁注的公开互操作入口（追加进 <see cref="Notes"/> 并尝试立即写入）</summary>
        internal static void AddNotes(IDictionary<string, string> extra)
        {
            // Any exception while merging or re-injecting is logged, not thrown, so callers are
            // never interrupted by a failure here.
            try
            {
                // Entries with an empty key or value are dropped. Because Notes ignores case,
                // "Item/X/Desc" and "item/x/desc" share one slot, and the last value written wins.
                foreach (var kv in extra) { if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value)) Notes[kv.Key] = kv.Value; }
                // If injection has not run yet, nothing more is needed: the Initialize postfix
                // will pick up the merged entries later.
                if (_injected)
                {
                    var r = GameResources.LocalizationStringResource.instance;
                    // Clearing the flag lets InjectAll run again. Rows noted on the first pass are
                    // skipped by the marker check, so a changed text for an already-noted key does
                    // not replace the old note.
                    if (r != null) { _injected = false; InjectAll(r); }
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] add notes failed: " + e); }
        }

        /// <summary>
        /// _written is never reset, so after a re-run it counts appended rows across all InjectAll
        /// passes.
        /// </summary>
        private static bool _injected; private static int _written;

        /// <summary>把全部旁注写入「字符串数组层」：按 _keyHashToIndex 找到每个 key 的行，在简体中文列的原文末尾追加旁注，
        /// 然后调用 <see cref="Localization.GetLocalizedString"/> 回读确认；找不到或列不存在就不写。</summary>
        private static void InjectAll(GameResources.LocalizationStringResource resource)
        {
            // This guard stops a second Initialize call from appending a second note.
            if (_injected) return;
            // The flag is set before the reflection lookup. If the map is missing, the method will
            // not retry on its own; only AddNotes clears the flag and retries.
            _injected = true;
            var f = typeof(GameResources.LocalizationStringResource).GetField("_keyHashToIndex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // The "as" cast yields null unless the field holds exactly a Dictionary<int, int>.
            // That case is treated the same as a missing field.
            var map = f != null ? f.GetValue(resource) as Dictionary<int, int> : null;
            if (map == null) { Probe.Append("item text: _keyHashToIndex NOT FOUND - 原版文案没能改写（不影响效果）"); return; }
            // Only column 3, labelled Chinese_Simplifed in these comments, is edited. The other
            // language columns in each row are left unchanged.
            const int set = 3;                                                    // Chinese_Simplifed
            _columns = resource.columnCount; _rows = resource.rowCount;

            foreach (var kv in Notes)
            {
                // Each key has its own try block, so one bad row is logged and the loop moves on
                // to the remaining notes.
                try
                {
                    // A row is found only if the table's keys were hashed with the same
                    // case-insensitive ordinal hash. A key the table lacks is logged and skipped.
                    int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(kv.Key);
                    if (!map.TryGetValue(hash, out int row)) { Probe.Append("item text: key '" + kv.Key + "' NOT FOUND in the localization table - skipped"); continue; }
                    // Rows are indexed by the value from the map. Each row holds a string array
                    // with one entry per language.
                    var strings = resource.stringsByLanguage[row].strings;
                    if (strings == null || set < 0 || set >= strings.Length) { Probe.Append(string.Format("item text: '{0}' row {1} has no column {2} (columns={3}) - skipped", kv.Key, row, set, _columns)); continue; }
                    string before = strings[set];
                    // Skipping rows that already carry a note is what makes re-running injection,
                    // for example from AddNotes, append nothing twice.
                    if (!string.IsNullOrEmpty(before) && before.Contains("（本模组")) { Probe.Append("item text: '" + kv.Key + "' already carries a note - skipped"); continue; }
                    // Example: before "X" and value "伤害 1.5 倍" give "X <color=#F25D1C>（本模组：伤害 1.5
                    // 倍）</color>". A null original yields the same text with a leading space.
                    string after = (before ?? string.Empty) + " " + NoteOpen + kv.Value + NoteClose;   // 原文 + （本模组：…）
                    // The assignment replaces the element inside the resource's own array, so
                    // later reads of that row return the annotated text.
                    strings[set] = after;                                                              // 写进那行原文本身
                    _written++;
                    Probe.Append(string.Format("item text: '{0}' row {1} col {2} appended note - before[{3}] -> after[{4}]", kv.Key, row, set, Truncate(before), Truncate(after)));
                }
                catch (Exception e) { Probe.Append("item text: '" + kv.Key + "' write failed: " + e.Message); }
            }
            Probe.Append(string.Format("item text: done - {0}/{1} appended (table {2} keys x {3} languages, column {4} = Chinese_Simplifed, note style = 原文 + （本模组：…）)", _written, Notes.Count, _rows, _columns, set));
            // Reads back one fixed key through the public lookup so the log shows what the game
            // actually returns. This is diagnostic only and changes nothing.
            try { string verify = GameResources.Localization.GetLocalizedString("item/ClericsCrossStaff/desc"); Probe.Append("item text: read-back via Localization.GetLocalizedString -> [" + Truncate(verify) + "]"); }
            catch (Exception e) { Probe.Append("item text: read-back failed: " + e.Message); }
        }

        /// <summary>运行时注入：给一件道具的「说明」那一行（key = item/名称/desc）在简体中文原文末尾
        /// 追加 <c>（本模组：…）</c>；已有旁注或找不到行时跳过。</summary>
        internal static void AppendNoteAtRuntime(string itemName, string note)
        {
            try
            {
                // Both arguments are required. The key is built as "item/" + itemName + "/desc",
                // so weapon keys cannot be reached through this method.
                if (string.IsNullOrEmpty(itemName) || string.IsNullOrEmpty(note)) return;
                var res = GameResources.LocalizationStringResource.instance;
                if (res == null) { Probe.Append("item text: runtime note skipped - localization resource is null"); return; }
                var f = typeof(GameResources.LocalizationStringResource).GetField("_keyHashToIndex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (f == null) { Probe.Append("item text: runtime note skipped - _keyHashToIndex missing"); return; }
                var map = f.GetValue(res) as System.Collections.IDictionary;
                if (map == null) { Probe.Append("item text: runtime note skipped - key map is null"); return; }
                string key = "item/" + itemName + "/desc";
                int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(key);
                if (!map.Contains(hash)) { Probe.Append("item text: runtime note '" + key + "' 没找到对应行（该道具可能没有 desc）- 跳过"); return; }
                int row = Convert.ToInt32(map[hash]);
                const int column = 3;                                                 // Chinese_Simplifed
                var strings = res.stringsByLanguage[row].strings;
                // A row without column 3 is skipped silently, unlike the logged skips on the other
                // paths.
                if (strings == null || column < 0 || column >= strings.Length) return;
                var before = strings[column];
                if (!string.IsNullOrEmpty(before) && before.Contains("（本模组")) { Probe.Append("item text: runtime note '" + key + "' 已有旁注 - 跳过"); return; }
                // Builds the same text as NoteOpen + note + NoteClose, separated from the original
                // by one space.
                strings[column] = (before ?? string.Empty) + " <color=#F25D1C>（本模组：" + note + NoteClose;
                Probe.Append("item text: runtime note appended - '" + key + "' row " + row + " col " + column + " -> [" + Truncate(strings[column]) + "]");
            }
            catch (Exception e) { Probe.Append("item text: runtime note failed: " + e.Message); }
        }

        /// <summary>
        /// Shortens text for log lines only. It never alters the table.
        /// </summary>
        private static string Truncate(string text)
        {
            if (string.IsNullOrEmpty(text)) return "<empty>";
            // Newlines are flattened so each log entry stays on one line.
            string flat = text.Replace("\n", " ");
            // Example: a 50-character string becomes its first 42 characters followed by "…". A
            // 42-character string is returned unchanged.
            return flat.Length <= 42 ? flat : flat.Substring(0, 42) + "…";
        }

        /// <summary>按原文片段在表里找目标行，并追加旁注 —— 用于 key 对不上的条目；返回改动的行数。</summary>
        internal static int AppendNoteToRowsContaining(string textFragment, string note)
        {
            // Returns how many rows were changed. The result is 0 for empty arguments or a null
            // resource. If an exception stops the scan partway, rows written before it still
            // count.
            int changed = 0;
            try
            {
                if (string.IsNullOrEmpty(textFragment) || string.IsNullOrEmpty(note)) return 0;
                var res = GameResources.LocalizationStringResource.instance;
                if (res == null) return 0;
                var arr = res.stringsByLanguage;
                // The scan covers every row of the table, because the target row is found by its
                // text rather than by its key.
                int rc = arr.Length; int column = 3;                                  // Chinese_Simplifed
                for (int i = 0; i < rc; i++)
                {
                    var strs = arr[i].strings; if (strs == null || column < 0 || column >= strs.Length) continue;
                    var before = strs[column];
                    // Rows with fewer than 8 characters in column 3 are ignored, so very short
                    // strings cannot match a fragment by accident.
                    if (string.IsNullOrEmpty(before) || before.Length < 8) continue;
                    // Matching is ordinal and case-sensitive. Every row that contains the fragment
                    // and has no note yet is annotated, so one fragment can change several rows.
                    if (before.IndexOf(textFragment, StringComparison.Ordinal) >= 0 && before.IndexOf("（本模组", StringComparison.Ordinal) < 0)
                    { strs[column] = before + " <color=#F25D1C>（本模组：" + note + NoteClose; changed++; Probe.Append("item text: 按原文「" + textFragment + "」追加旁注 ✓ 第 " + i + " 行（第 " + changed + " 行）"); }
                }
            }
            catch (Exception e) { Probe.Append("item text: 按原文追加失败: " + e.Message); }
            return changed;
        }

        internal static void SelfCheck()
        {
            try
            {
                // PASS or FAIL depends only on whether the private field exists. The injected and
                // appended counts are reported but do not affect the verdict.
                bool hasHashMap = typeof(GameResources.LocalizationStringResource).GetField("_keyHashToIndex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null;
                string line = "self-check item text: LocalizationStringResource._keyHashToIndex=" + (hasHashMap ? "ok" : "MISSING") + ", "
                            + string.Format("Chinese_Simplifed column={0}, notes={1} ", 3, Notes.Count)
                            + string.Format("(injected={0}, appended={1}, style=原文+（本模组：…）) -> {2}", _injected, _written, hasHashMap ? "PASS" : "FAIL");
                Probe.Append(line);
                // A missing field is also sent to Plugin.Log as an error, in addition to being
                // recorded through Probe.
                if (!hasHashMap && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception e) { Probe.Append("self-check item text failed: " + e.Message); }
        }
    }

}
