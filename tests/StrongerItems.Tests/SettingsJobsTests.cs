/*
 * Checks the plugin's shared services and settings. These include probe-log throttling, the
 * install switches, and the pause-menu balance page with its config writes. They also include
 * monster health scaling, the localization note writers, run reset, the per-frame Ticker, tweak
 * enforcement and several small helpers. Most tests act on the one plugin started by Started. The
 * switch tests instead read the probe logs of two more host starts, which Restarted makes once,
 * lazily and in parallel. Each of those starts runs in its own folder and process with an edited
 * copy of this process's config. Tests that change shared state put it back in finally blocks,
 * since every later test sees the same plugin.
 */
using System;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Characters;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Quintessences;
using GameResources;
using HarmonyLib;
using Services;
using TMPro;
using UI.Pause;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StrongerItems.Tests
{
    /// <summary>The start, settings and shared jobs, each run through the started plugin; the switches
    /// are read by a second start of the host example in its own folder and process.</summary>
    public class SettingsJobsTests
    {
        [Fact]
        public void ProbeLogWritesTheFirstThreeHitsOfAMessageAndIgnoresNull()
        {
            Started.Ensure();
            // Four messages differing only in their trailing number leave three lines, so the
            // three-line limit covers them together. The first line carries an hh:mm:ss.fff stamp.
            for (int i = 1; i <= 4; i++) Probe.Append("probe throttle check " + i);
            int lines = Started.ProbeLines().Length;
            // A null message adds no line.
            Probe.Append(null);
            Assert.Equal(lines, Started.ProbeLines().Length);
            string[] hits = Started.ProbeLines().Where(l => l.Contains("probe throttle check ")).ToArray();
            Assert.Equal(3, hits.Length);
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} probe throttle check 1$", hits[0]);
        }

        [Fact]
        public void InstallRuleLetsOnlyAlwaysAndSkullLabelsPastTheItemsSwitch()
        {
            // In this process both labels are allowed to install.
            Assert.True(BalanceSettings.AllowInstall("noteenglish") && BalanceSettings.AllowInstall("OtherPatch"));
            // This first host start has items off. ThiefPatch and NoteEnglish still install, while
            // AftershockPatch gets a skip line and no install line.
            string[] itemsOff = Restarted.Value.ItemsOff;
            Assert.Contains(itemsOff, l => l.EndsWith(" patches installed: ThiefPatch"));
            Assert.Contains(itemsOff, l => l.EndsWith(" patches installed: NoteEnglish"));
            Assert.Contains(itemsOff, l => l.EndsWith(" balance settings: 道具加强=关，跳过 AftershockPatch"));
            Assert.DoesNotContain(itemsOff, l => l.EndsWith(" patches installed: AftershockPatch"));
        }

        [Fact]
        public void ItemsAndSkullSwitchesReadBackAtTheNextStartLeaveOutTheirLabels()
        {
            // Value returns the same cached pair each time, so the two host starts happen once for
            // all tests.
            var (itemsOff, skullOff) = Restarted.Value;
            // The items-off start reads back all four switches as well as the ×2 monster health.
            Assert.Contains(itemsOff, l => l.EndsWith(" balance settings: 道具=关 黑暗=关 诅咒=关 怪物血量=×2"));
            Assert.Contains(skullOff, l => l.Contains("skull enhance: 头骨加强开关 = 关"));
            // Items off: 86 labels (PrismSuperPartPatch twice); Skull off: the 31 Skull-set labels.
            Assert.Equal(87, itemsOff.Count(l => l.Contains("balance settings: 道具加强=关，跳过 ")));
            // There are 45 installs with items off against 101 with only skull off.
            Assert.Equal(45, itemsOff.Count(l => l.Contains("patches installed: ")));
            Assert.Equal(31, skullOff.Count(l => l.Contains("balance settings: 道具加强=关，跳过 ")));
            Assert.Equal(101, skullOff.Count(l => l.Contains("patches installed: ")));
            // Neither log holds a failed patch.
            Assert.DoesNotContain(itemsOff.Concat(skullOff), l => l.Contains("PATCH FAILED"));
        }

        [Fact]
        public void DarkAndCursedSwitchesSkipTheirInstallButKeepTheLabel()
        {
            // The skull-off start still had Dark and Cursed on, so it serves as the on case here.
            var (off, on) = Restarted.Value;
            foreach (string label in new[] { "DarkUpgradesPatch", "CursedUpgradesPatch" })
            {
                // The line right after each skip notice still lists the label as installed. Yet
                // the dark upgrades' first batch never hooks in during the off start.
                int skip = Array.FindIndex(off, l => l.Contains("技能加强=关，跳过 " + label));
                Assert.True(skip >= 0);
                Assert.EndsWith(" patches installed: " + label, off[skip + 1]);
                Assert.DoesNotContain(on, l => l.Contains("跳过 " + label));
            }
            Assert.DoesNotContain(off, l => l.Contains("dark upgrades: 第一批已挂"));
            Assert.Contains(on, l => l.Contains("dark upgrades: 第一批已挂"));
        }

        [Fact]
        public void BalancePageButtonOpensThePageWhoseSwitchesAndSliderWriteTheConfig()
        {
            Menu menu = NewPauseMenu();
            Panel panel = menu._panel;
            // The balance button is looked up beside the Server button in the menu list, and the
            // page is looked up beside the panel.
            menu._settings.transform.parent.Find("BalanceButton").GetComponent<Button>().onClick.Invoke();
            GameObject page = panel.transform.parent.Find("BalancePage").gameObject;
            Assert.True(page.activeSelf);
            string[] toggles = { "头骨加强", "道具加强", "黑暗技能加强", "诅咒技能加强" };
            Slider slider = page.transform.Find("MonsterHealthSlider").GetComponent<Slider>();
            try
            {
                // Each click flips one switch from on to off.
                foreach (string t in toggles) page.transform.Find(t + "Toggle").GetComponent<Button>().onClick.Invoke();
                slider.value = 2f;
                // The slider applies the monster scale at once, but the items switch still reads
                // true until a restart.
                Assert.Equal(2f, MonsterHealthPatch.Scale);
                Assert.True(BalanceSettings.Items);
                // These frames let the config be saved before it is read back.
                Started.Pump(0.5f);
                string cfg = File.ReadAllText(Started.ConfigPath);
                foreach (string key in new[] { "SkullEnhancements", "ItemsEnhancements", "DarkUpgrades", "CursedUpgrades" })
                    Assert.Matches(key + " = (?i:false)", cfg);
                Assert.Contains("MonsterHealthScale = 2", cfg);
                Assert.True(Started.Logged("balance settings: 道具加强 -> 关（重启生效）"));
                Assert.True(Started.Logged("skull enhance: 设置里切换开关 -> 关"));
                // Return closes the page.
                panel.Return();
                Assert.False(page.activeSelf);
            }
            finally
            {
                // Clicking every toggle again and moving the slider back to 1 restores the shared
                // config for later tests, and the frames save it.
                foreach (string t in toggles) page.transform.Find(t + "Toggle").GetComponent<Button>().onClick.Invoke();
                slider.value = 1f;
                Started.Pump(0.5f);
            }
            Assert.Matches("ItemsEnhancements = (?i:true)", File.ReadAllText(Started.ConfigPath));
        }

        [Fact]
        public void MonsterHealthScaleMultipliesEnemyHealth()
        {
            Character enemy = Game.NewEnemy();
            try
            {
                // At ×2, an enemy's 100 maximum becomes 200.
                MonsterHealthPatch.SetScale(2f, false);
                enemy.health.SetMaximumHealth(100);
                Assert.Equal(200, enemy.health.maximumHealth);
                Assert.True(Started.Logged("monster hp: 首次生效 ×2"));
                // ProbeText was read when the plugin started, so this checks the startup
                // self-check of both health prefixes.
                Assert.Contains("self-check monster hp: SetHealth 前缀=ok SetMaximumHealth 前缀=ok => PASS", Started.ProbeText);
            }
            finally { ResetMonsterScale(); }
        }

        [Fact]
        public void MonsterHealthScaleLeavesThePlayerSideAlone()
        {
            Character player = Game.NewPlayer();
            Character tamed = Game.NewCharacter("Tamed", Character.Type.Tamed);
            try
            {
                // Under the same ×2, the player and a Tamed character both keep 100.
                MonsterHealthPatch.SetScale(2f, false);
                player.health.SetMaximumHealth(100);
                tamed.health.SetMaximumHealth(100);
                Assert.Equal(100, player.health.maximumHealth);
                Assert.Equal(100, tamed.health.maximumHealth);
            }
            finally { ResetMonsterScale(); }
        }

        [Fact]
        public void ItemTextAppendsTheNoteToTheChineseColumnOnce()
        {
            LocalizationStringResource table = NewTable(
                new[] { "item/GunpowderSword/desc", "", "", "火药剑原文" },
                new[] { "item/BoneOfSpeed/desc", "", "", "原文 （本模组：旧）" });
            // Initialize's postfix notes the first table of the process; a later one gets them when AddNotes reruns.
            ItemTextPatch.AddNotes(new Dictionary<string, string>());
            // The note is appended after a space, inside a color tag.
            Assert.StartsWith("火药剑原文 <color=#F25D1C>（本模组：拾取时刻印改为 武具+不幸；", table.stringsByLanguage[0].strings[3]);
            Assert.EndsWith("）</color>", table.stringsByLanguage[0].strings[3]);
            // The second row already holds a note marker, so it is left exactly as given.
            Assert.Equal("原文 （本模组：旧）", table.stringsByLanguage[1].strings[3]);
            // The Initialize postfix must be registered under the plugin's id and declared in
            // ItemTextPatch.
            var postfixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(LocalizationStringResource), "Initialize")).Postfixes;
            Assert.Contains(postfixes, p => p.owner == Plugin.Guid && p.PatchMethod.DeclaringType == typeof(ItemTextPatch));
        }

        [Fact]
        public void NoteEnglishAppendsTheTranslatedNoteToTheEnglishColumn()
        {
            LocalizationStringResource table = NewTable(
                new[] { "k", "Orig", "", "x <color=#F25D1C>（本模组：伤害 1.5 倍）</color>" },
                new[] { "u", "Other", "", "y （本模组：没有译文的旁注）" });
            // About two seconds of frames let the English note writer run.
            Started.Pump(2.1f);
            // The Chinese note is translated into the English column and keeps its color tag.
            Assert.Equal("Orig <color=#F25D1C>(Mod: damage x1.5)</color>", table.stringsByLanguage[0].strings[1]);
            // A note with no translation leaves the English column alone, but it gets wrapped in
            // the color tag in the Chinese column.
            Assert.Equal("Other", table.stringsByLanguage[1].strings[1]);
            Assert.Equal("y <color=#F25D1C>（本模组：没有译文的旁注）</color>", table.stringsByLanguage[1].strings[3]);
        }

        [Fact]
        public void ItemNotesWriteTheirNoteToARowNoOtherWriterNoted()
        {
            // An empty table takes the Initialize postfix's turn first.
            NewTable();
            // A later table: ItemTextPatch's postfix has already run, so this row is ItemNotes' to fill.
            LocalizationStringResource table = NewTable(new[] { "item/HerosHolySword/desc", "", "", "勇者圣剑原文" });
            // Reopens ItemNotes' retry window, which earlier tests may have used up.
            Rearm(typeof(ItemNotes), "_notesDone", "_noteTries");
            // Within 1.1 s of frames the row gets its note.
            Started.Pump(1.1f);
            Assert.Equal("勇者圣剑原文 <color=#F25D1C>（本模组：效果持续时间从 2 秒提高到 6 秒）</color>", table.stringsByLanguage[0].strings[3]);
        }

        [Fact]
        public void NoteRetryFixResetsTheTriesOfANoteNotYetWritten()
        {
            const BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
            // MinotaurPatch's note is marked unwritten, with its tries already past its own limit.
            FieldInfo tries = typeof(MinotaurPatch).GetField("_noteTries", S);
            typeof(MinotaurPatch).GetField("_notesDone", S).SetValue(null, false);
            tries.SetValue(null, 41);   // past its own 40 tries, so only the fix moves it
            // Pumps up to 25 frames of 0.1 s and stops once the count leaves 41. The separate
            // retry reset must set it to 0 and log that.
            for (int i = 0; i < 25 && (int)tries.GetValue(null) == 41; i++) Started.Pump(0.1f);
            Assert.Equal(0, (int)tries.GetValue(null));
            Assert.True(Started.Logged("note retry: 已重置 "));
        }

        [Fact]
        public void SkullNotesAreAppendedToTheRowsHoldingTheirFragments()
        {
            // These rows carry no item keys, so each skull writer has to find its row by a text
            // fragment.
            LocalizationStringResource table = NewTable(
                new[] { "a", "", "", "能量值达到最大值时可以使用一闪。" },
                new[] { "b", "", "", "根据蓄力的时间强化技能，蓄力完成时可以获得进一步强化。" },
                new[] { "c", "", "", "灵魂之火达到最大值时获得燃烧状态。" });
            // Each writer's retry window is reopened so that it runs again on this table.
            Rearm(typeof(SamuraiNotesPatch), "_done", "_tries");
            Rearm(typeof(WarlockAbyssNotesPatch), "_done", "_tries");
            Rearm(typeof(LivingArmorNotesPatch), "_done", "_tries");
            // After a second of frames each row has its note, and the Living Armor writer reports
            // one row.
            Started.Pump(1.1f);
            Assert.Contains("（本模组：攻击施加的标记数量随攻击速度和技能冷却速度之和提高；标记上限随物理攻击力提高，最多99层）", table.stringsByLanguage[0].strings[3]);
            Assert.Contains("（本模组：技能冷却速度达到200%且不低于攻击速度时，集中精神速度+300%；", table.stringsByLanguage[1].strings[3]);
            Assert.Contains("（本模组：替换后立刻回满能量，第 1 个技能结束再次回满；", table.stringsByLanguage[2].strings[3]);
            Assert.True(Started.Logged("living armor notes: 已写入 1 行 ✓"));
        }

        [Fact]
        public void RunResetTakesOffLastRunsBonus()
        {
            Character player = Game.NewPlayer();
            // A fresh run fixes the crit-damage baseline.
            Service.Instance.levelManager.ResetGame();   // a fresh run
            double before = player.stat.GetFinal(Stat.Kind.CriticalDamage);
            var go = new GameObject("Troll");
            // Using a quintessence named Troll adds 0.3 crit damage after a tick.
            go.AddComponent<Quintessence>().Use();
            Started.Pump(0.3f);
            Assert.Equal(before + 0.3, player.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
            // ResetGame takes the bonus off at once, and a further tick does not put it back.
            Service.Instance.levelManager.ResetGame();
            Assert.Equal(before, player.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
            Started.Pump(0.3f);
            Assert.Equal(before, player.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
            Assert.True(Started.Logged("run reset: LevelManager.ResetGame() -> "));
            // The startup log records 17 registered hooks.
            Assert.Contains("注册钩子 17 个", Started.ProbeText);
        }

        [Fact]
        public void TickerRunsEachCallbackOncePerFramePastAThrowingOne()
        {
            int ran = 0;
            bool thrown = false;
            // The first callback throws once, and count is registered twice.
            Ticker.Register(_ => { if (!thrown) { thrown = true; throw new InvalidOperationException("ticker test"); } });
            Action<float> count = _ => ran++;
            Ticker.Register(count);
            Ticker.Register(count);
            // Pump(0.1f) is exactly one step. So ran == 1 shows that the repeated registration
            // runs once and that the throwing callback did not stop the loop.
            Started.Pump(0.1f);
            Assert.True(thrown);
            Assert.Equal(1, ran);
            Assert.Contains("ticker: shared per-frame driver created", Started.ProbeText);
        }

        [Fact]
        public void TweakEnforcementRewritesAHeldItemsDataEverySecond()
        {
            Character player = Game.NewPlayer();
            var item = Game.GiveItem(player, "HerosHolySword");
            // A 2 s buff on the held HerosHolySword is rewritten to 6 within a second of frames.
            var bonus = new StackableStatBonus { _duration = 2f };
            item.gameObject.AddComponent<StackableStatBonusComponent>()._ability = bonus;
            Started.Pump(1.1f);
            Assert.Equal(6f, bonus._duration);
            bonus._duration = 2f;   // a map change writes the vanilla value back
            // The next check rewrites it again.
            Started.Pump(1.1f);
            Assert.Equal(6f, bonus._duration);
            Assert.True(Started.Logged("tweak enforcement: 已启动"));
            // With the items switch off at start, held items keep their own data.
            string off = Path.Combine(Started.Root, "items-off.cfg");
            // This separate config file has items off and is loaded in place of the shared one.
            File.WriteAllText(off, "[General]\nItemsEnhancements = false\n");
            BalanceSettings.Initialize(new BepInEx.Configuration.ConfigFile(off, true));
            // The finally block reloads the shared config so later tests see items on again.
            try
            {
                bonus._duration = 2f;
                Started.Pump(1.1f);
                // With items off, the vanilla 2 s survives a check.
                Assert.Equal(2f, bonus._duration);
            }
            finally { BalanceSettings.Initialize(new BepInEx.Configuration.ConfigFile(Started.ConfigPath, true)); }
        }

        [Fact]
        public void UIManagerUpdateNoLongerThrowsOnANonUpgradeDialogue()
        {
            // The object is created inactive so only the explicit Update calls drive it.
            var ui = NewInactive<UI.UIManager>("UIManager");
            ui.dialogue = NewInactive<UI.Dialogue>("Inventory");
            // With a plain dialogue, Update completes and leaves upgradePanel null. With an
            // upgrades panel, the panel is picked up.
            ui.Update();
            Assert.Null(ui.upgradePanel);
            var upgrades = NewInactive<UI.Upgrades.Panel>("Upgrades");
            ui.dialogue = upgrades;
            ui.Update();
            Assert.Same(upgrades, ui.upgradePanel);
            // The startup self-check reports that the cast in Update was turned from castclass
            // into isinst. That yields null instead of throwing on a wrong type.
            Assert.Contains("self-check ui-cast: UIManager.Update=ok, transpiled=1 (castclass UI.Upgrades.Panel -> isinst) -> PASS", Started.ProbeText);
        }

        [Fact]
        public void SubscriptionKeeperPutsALostHandlerBack()
        {
            Character player = Game.NewPlayer();
            // The cleared event stands for a lost handler. KeepAlive must put the handler back at
            // once, without a frame.
            player.onGaveDamage = null;
            SubscriptionKeeper.KeepAlive(player, "onGaveDamage", (GaveDamageDelegate)OnGaveDamage, "keeper test");
            Assert.Contains(player.onGaveDamage.GetInvocationList(), d => d.Method.Name == nameof(OnGaveDamage));
            Assert.Contains("self-check subscription keeper: ", Started.ProbeText);
        }

        [Fact]
        public void LogSpamDropsAnImmediateRepeatOfADebugLog()
        {
            Started.Ensure();
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured to count what Debug.Log lets through.
            Console.SetOut(output);
            try
            {
                // The sequence is check, check, other, check. The immediate repeat is dropped and
                // the one after a different message is kept, giving two.
                Debug.Log("log spam check");
                Debug.Log("log spam check");
                Debug.Log("log spam other");
                Debug.Log("log spam check");
            }
            finally { Console.SetOut(console); }
            Assert.Equal(2, Regex.Matches(output.ToString(), "log spam check").Count);
            Assert.Contains("self-check log spam: Debug.Log/LogWarning hooked 2/2", Started.ProbeText);
        }

        [Fact]
        public void EssenceUseGateLetsOneUsePerEssencePerFrame()
        {
            Started.Ensure();
            var essence = new GameObject("GateEssence").AddComponent<Quintessence>();
            // The cooldown is 10 s, and the first Use starts it.
            essence._cooldown.time.cooldownTime = 10f;
            essence.Use();
            Assert.Equal(10f, essence._cooldown.time.remainTime);
            // With the cooldown cleared by hand, a second Use in the same frame is refused, so
            // remainTime stays 0.
            essence._cooldown.time.remainTime = 0f;
            essence.Use();
            Assert.Equal(0f, essence._cooldown.time.remainTime);
            // After one frame a Use goes through again.
            Started.Pump(0.1f);
            essence.Use();
            Assert.Equal(10f, essence._cooldown.time.remainTime);
        }

        [Fact]
        public void BadgeShowsInTheBuffBarAndLeavesWhenEmpty()
        {
            Character player = Game.NewPlayer();
            int abilities = player.ability.Count;
            // Attaching adds one ability to the player so the badge shows in the buff bar.
            var badge = new Badge("settingsbadge", () => null, Badge.Glyph.Cross, Color.red);
            badge.Attach(player);
            Assert.Equal(abilities + 1, player.ability.Count);
            Assert.True(Started.Logged("badge[settingsbadge]: shown in the buff bar"));
            // An Update with zero values removes it again.
            badge.Update(0f, 0);
            Assert.Equal(abilities, player.ability.Count);
            Assert.True(Started.Logged("badge[settingsbadge]: removed from the buff bar"));
        }

        [Fact]
        public void ItemCopiesCountsTheCurrentPlayersCopies()
        {
            Character player = Game.NewPlayer();
            // Two NinjaMasks held by the current player count as 2.
            Game.GiveItem(player, "NinjaMask");
            Game.GiveItem(player, "NinjaMask");
            Assert.Same(player, ItemCopies.CurrentPlayer());
            Assert.Equal(2, ItemCopies.Count("NinjaMask"));
            // An item that is not held still counts as 1 through CountAtLeastOne.
            Assert.Equal(1, ItemCopies.CountAtLeastOne("GunpowderSword"));
            // A null player counts nothing.
            Assert.Equal(0, ItemCopies.Count(null, "NinjaMask"));
        }

        /// <summary>
        /// An empty handler; its method name is what the keeper test looks for in the invocation
        /// list.
        /// </summary>
        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt) { }

        private static void ResetMonsterScale()
        {
            // Sets the scale back to ×1 with a frame so later tests see unscaled health.
            MonsterHealthPatch.SetScale(1f, false);
            Started.Pump(0.1f);
        }

        /// <summary>The note writers' retry windows (40 s of game time) are shared by every test of the process: open them again.</summary>
        private static void Rearm(Type type, string done, string tries)
        {
            type.GetField(done, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            type.GetField(tries, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        }

        /// <summary>A localization table of the given rows (column 0 holds the key, 3 the Chinese text); Initialize makes it the instance.</summary>
        private static LocalizationStringResource NewTable(params string[][] rows)
        {
            Started.Ensure();
            var table = new LocalizationStringResource
            {
                stringsByLanguage = rows.Select(r => new LocalizationStringResource.StringsByLanguage { key = r[0], strings = r.ToArray() }).ToArray(),
            };
            table.Initialize();
            return table;
        }

        private static T NewInactive<T>(string name) where T : Component
        {
            Started.Ensure();
            var go = new GameObject(name);
            // The object is made inactive before AddComponent so the component's Awake does not
            // run yet.
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        private static T Child<T>(Transform parent, string name) where T : Component
        {
            // The object is made with a RectTransform, so when T is RectTransform the existing one
            // is returned instead of adding another.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        /// <summary>The pause menu as the game builds it: a menu list holding the Server button, the panel with its settings
        /// (Title, Return) and controls (Frame) pages; Awake runs when the root turns active.</summary>
        private static Menu NewPauseMenu()
        {
            Started.Ensure();
            var root = new GameObject("Pause", typeof(RectTransform));
            root.SetActive(false);
            var panel = Child<Panel>(root.transform, "Panel");
            panel._settings = Child<Settings>(panel.transform, "Settings");
            Child<TextMeshProUGUI>(panel._settings.transform, "Title").text = "Settings";
            Child<TextMeshProUGUI>(Child<Button>(panel._settings.transform, "Return").transform, "Text").text = "Return";
            panel._controls = Child<Controls>(panel.transform, "Controls");
            Child<Image>(panel._controls.transform, "Frame");
            var menu = Child<Menu>(root.transform, "Menu");
            menu._panel = panel;
            panel._menu = menu;
            // The Server button sits in a List child, and the balance button is looked up beside
            // it.
            menu._settings = Child<Button>(Child<RectTransform>(menu.transform, "List"), "Server");
            Child<TextMeshProUGUI>(menu._settings.transform, "Text").text = "Server";
            root.SetActive(true);
            return menu;
        }

        /// <summary>Two more starts of the host example, each in its own folder and process, with the config this process
        /// wrote edited as a player would: Items, Dark and Cursed off with ×2 monster health; then Skull off.</summary>
        private static readonly Lazy<(string[] ItemsOff, string[] SkullOff)> Restarted = new Lazy<(string[], string[])>(() =>
        {
            // Reads the config at first use, as this process has written it by then.
            string cfg = File.ReadAllText(Started.ConfigPath);
            string With(bool items, bool skull, string scale)
            {
                // Each key's whole line is replaced, and the items flag drives Items, Dark and
                // Cursed together. For example, With(false, true, "2") gives Skull true, the other
                // three false and scale 2.
                string text = cfg;
                foreach (var (key, value) in new[] { ("SkullEnhancements", skull.ToString()), ("ItemsEnhancements", items.ToString()),
                    ("DarkUpgrades", items.ToString()), ("CursedUpgrades", items.ToString()), ("MonsterHealthScale", scale) })
                    text = Regex.Replace(text, "(?m)^" + key + " = .*$", key + " = " + value);
                return text;
            }
            // Both hosts start in parallel, and Result waits for each one.
            Task<string[]> a = Task.Run(() => StartHost(With(false, true, "2")));
            Task<string[]> b = Task.Run(() => StartHost(With(true, false, "1")));
            return (a.Result, b.Result);
        });

        private static string[] StartHost(string cfg)
        {
            // Each start gets a new temp folder holding only the edited config.
            string root = Path.Combine(Path.GetTempPath(), "strongeritems-restart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "StrongerItems.cfg"), cfg);
            // Runs Host.dll with this process's executable when it is dotnet, otherwise with
            // dotnet from the path.
            string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
            var start = new ProcessStartInfo(dotnet) { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add(root);
            using (Process host = Process.Start(start))
            {
                // Both streams are read while waiting so a full pipe cannot stall the host. A
                // start taking over 60 s, or exiting non-zero, fails with its output.
                Task<string> output = host.StandardOutput.ReadToEndAsync(), errors = host.StandardError.ReadToEndAsync();
                Assert.True(host.WaitForExit(60000), "host did not finish");
                Assert.True(host.ExitCode == 0, output.Result + errors.Result);
            }
            // Returns that host's probe log.
            return File.ReadAllLines(Path.Combine(root, "BepInEx", "strongeritems-probe.log"));
        }
    }
}
