/*
 * Adds a 「平衡」 button to the pause menu and a separate page with four toggles, and decides which
 * named patches may be installed. Install hooks Menu.Awake, where the settings button is cloned
 * into the new button and the page is built from cloned Frame, Title and Return objects. Static
 * fields link the hooks to the single page instance. Each toggle writes a config entry through
 * BalanceSettings or SkullEnhance. BalanceSettings caches its three values when Initialize runs,
 * and AllowInstall uses those cached values, so a change made on the page takes effect only on the
 * next start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Plugins.Common;
using Plugins.Singletons;
using TMPro;
using UI;
using UI.Pause;
using UnityEngine;
using UnityEngine.UI;

namespace StrongerItems
{
    // 「平衡」页：在菜单（UI.Pause.Menu）的「设置」按钮后面加一个「平衡」按钮，点开后显示四个
    // 总开关：①头骨加强（SkullEnhance）②道具加强 ③黑暗技能加强 ④被诅咒的黑暗技能加强
    // （后三个写 BalanceSettings，重启生效）。
    // 页面复制设置/操控子面板的 Frame/Title/Return 搭成。
    internal sealed class BalancePage : Dialogue
    {
        /// <summary>
        /// Set before any patching, so Install patches at most once per process, even if a later
        /// step throws.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Assigned only after Build returns, so BeforePanelReturn keeps passing through until the
        /// page exists.
        /// </summary>
        private static GameObject _pageObject;
        private static BalancePage _page;
        private static Menu _menu;
        private static Panel _panel;         // 菜单的设置/操控面板
        private static Button _menuButton;   // 我们加的「平衡」按钮
        private TMP_Text _title;
        private Button _return;
        private Selection _selection;

        public override bool closeWithPauseKey => false;

        // ---------------- 安装 ----------------

        internal static void Install(Harmony harmony)
        {
            try
            {
                if (_installed) return;
                _installed = true;

                // Menu.Awake 之后加按钮与页面
                var awake = AccessTools.Method(typeof(Menu), "Awake");
                if (awake != null)
                    harmony.Patch(awake, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(BalancePage), nameof(AfterMenuAwake))));

                // 平衡页打开时的返回（Panel.Return）只关这一页：Prefix 返回 false 跳过原方法。
                var panelReturn = AccessTools.Method(typeof(Panel), nameof(Panel.Return));
                if (panelReturn != null)
                    harmony.Patch(panelReturn, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(BalancePage), nameof(BeforePanelReturn))));

                Probe.Append("balance page: 已挂 Menu.Awake + Panel.Return ✓");
            }
            catch (Exception e)
            {
                Probe.Append($"balance page: install failed ✗ {e.GetType().Name}：{e.Message}");
                Plugin.Log?.LogError("[STRONGERITEMS] balance page install failed: " + e);
            }
        }

        private static bool BeforePanelReturn()
        {
            try
            {
                // Returning true lets the original Panel.Return run, which happens whenever the
                // page is missing, hidden or not focused. Only a focused, visible page takes over
                // the return.
                if (_pageObject == null || !_pageObject.activeInHierarchy || _page == null || !_page.focused) return true;
                _page.Back(); // 关平衡页 + 回主菜单「平衡」按钮
                return false;
            }
            catch { return true; }
        }

        // 复制「设置」按钮作「平衡」按钮，插在「设置」后面，并建好独立页。
        private static void AfterMenuAwake(Menu __instance)
        {
            try
            {
                _menu = __instance;
                _panel = __instance._panel;
                // _menu and _panel are already overwritten at this point, even on the early
                // returns below.
                if (_panel == null) return;
                var settings = _panel._settings;
                var controls = GetField<Controls>(_panel, "_controls");
                var settingsButton = __instance._settings;
                // If any of these pieces is missing, no button and no page are created, and
                // nothing is logged.
                if (settings == null || controls == null || settingsButton == null) return;

                var container = settingsButton.transform.parent; // 设置键的父容器（按钮竖排）
                // The name check stops a second Awake on the same container from adding a second
                // button or a second page.
                if (container == null || container.Find("BalanceButton") != null) return;

                // 复制设置键，插到它后面，去掉复制来的本地化器
                var go = UnityEngine.Object.Instantiate(settingsButton.gameObject, container, false);
                go.name = "BalanceButton";
                // Placing the copy at the settings button's index + 1 puts it directly after 「设置」
                // in the vertical stack.
                go.transform.SetSiblingIndex(settingsButton.transform.GetSiblingIndex() + 1);
                foreach (var loc in go.GetComponentsInChildren<UI.TextLocalizer>(true))
                    if (loc != null) UnityEngine.Object.DestroyImmediate(loc);
                // 只改文字
                var label = FindLabel(go.transform);
                if (label != null)
                {
                    label.text = "平衡";
                    label.enableWordWrapping = false;
                }
                // Every text child gets the same label, not only the one FindLabel picked.
                foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
                    if (t != null) { t.text = "平衡"; t.enableWordWrapping = false; }
                _menuButton = go.GetComponent<Button>();
                if (_menuButton != null)
                {
                    // A fresh event replaces the listeners copied from the settings button, so a
                    // click only opens the page.
                    _menuButton.onClick = new Button.ButtonClickedEvent();
                    _menuButton.onClick.AddListener(OpenPage);
                }

                // 独立页：铺满面板的父节点，排在面板之后
                var root = new GameObject("BalancePage", typeof(RectTransform));
                root.transform.SetParent(_panel.transform.parent, false);
                var rect = root.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                root.transform.SetSiblingIndex(_panel.transform.GetSiblingIndex() + 1);
                // The component is added while the object is inactive, so Unity defers its Awake
                // until Open activates the page.
                root.SetActive(false);
                _page = root.AddComponent<BalancePage>();
                // Build catches its own errors, so a page whose build failed halfway still gets
                // stored and can be opened.
                _page.Build(settings.transform, controls.transform);
                _pageObject = root;

                // 按钮容器立即重排，让新按钮就位
                LayoutRebuilder.ForceRebuildLayoutImmediate(container as RectTransform);

                Probe.Append("balance page: 已加入『平衡』按钮与独立页 ✓");
            }
            catch (Exception e)
            {
                Probe.Append($"balance page: build failed ✗ {e.GetType().Name}：{e.Message}");
                Plugin.Log?.LogError("[STRONGERITEMS] balance page build failed: " + e);
            }
        }

        private static void OpenPage()
        {
            try
            {
                if (_page == null) return;
                _page.Show();
            }
            catch (Exception e)
            {
                Probe.Append($"balance page: open failed ✗ {e.GetType().Name}");
            }
        }

        // ---------------- 构造页面 ----------------

        private void Build(Transform settings, Transform controls)
        {
            try
            {
                // Frame comes from the controls panel, while Title and Return come from the
                // settings panel. Find throws on a missing path, and Build's catch then reports
                // that path and stops adding the rest of the content.
                Clone(Find(controls, "Frame"), transform, false);
                // 标题
                var title = Clone(Find(settings, "Title"), transform, false).GetComponent<TMP_Text>();
                if (title != null)
                {
                    title.text = "平衡";
                    _title = title;
                }
                // Return 按钮（关页）
                var returnGo = Clone(Find(settings, "Return"), transform, true);
                _return = returnGo.GetComponent<Button>();
                if (_return != null)
                {
                    _return.onClick = new Button.ButtonClickedEvent();
                    _return.onClick.AddListener(Back);
                }

                // 四个总开关（切换即写配置）
                var head = AddToggleButton(settings, "头骨加强", SkullEnhance.Enabled,
                                           v => SkullEnhance.Set(v), 40f);
                AddToggleButton(settings, "道具加强",
                    BalanceSettings.Items,
                    v => BalanceSettings.SetItems(v), -30f);
                AddToggleButton(settings, "黑暗技能加强",
                    BalanceSettings.Dark,
                    v => BalanceSettings.SetDark(v), -100f);
                AddToggleButton(settings, "诅咒技能加强",
                    BalanceSettings.Cursed,
                    v => BalanceSettings.SetCursed(v), -170f);
                // The skull toggle becomes the page's default focus only if it was built with a
                // Button.
                if (head != null) _defaultFocus = head;

                Probe.Append("balance page: 页面构建完成（Frame/Title/Return/4 个总开关）✓");
            }
            catch (Exception e)
            {
                Probe.Append($"balance page: content failed ✗ {e.GetType().Name}：{e.Message}");
            }
        }

        // 复制设置页的 Return 按钮作开关键
        private Button AddToggleButton(Transform settings, string label, bool value, Action<bool> set, float y)
        {
            var go = Clone(Find(settings, "Return"), transform, false);
            go.name = label + "Toggle";
            var rect = go.GetComponent<RectTransform>();
            if (rect != null)
            {
                // With centre anchors the toggle sits 430 units left of the page centre, at
                // 420×52.
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(-430f, y);
                rect.sizeDelta = new Vector2(420f, 52f);
            }
            var button = go.GetComponent<Button>();
            // Without a Button the clone stays on the page but gets no handler, and null is
            // returned.
            if (button == null) return null;
            button.onClick = new Button.ButtonClickedEvent();
            TMP_Text text = null;
            // Each text child shows e.g. 「道具加强：开」. The last one found is kept for updates on
            // click.
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
                if (t != null)
                {
                    t.text = label + "：" + (value ? "开" : "关");
                    t.alignment = TextAlignmentOptions.Center;
                    text = t;
                }
            // The lambda captures the value parameter, so the shown state is flipped locally and
            // never re-read from config. For example, with Items true, a click sets value to
            // false, calls SetItems(false) and shows 「道具加强：关」.
            button.onClick.AddListener(() =>
            {
                value = !value;
                set(value);
                if (text != null) text.text = label + "：" + (value ? "开" : "关");
            });
            return button;
        }

        private void Show()
        {
            // The settings panel is set to Closed and the menu is closed before this page opens.
            if (_panel != null) _panel.state = Panel.State.Closed; // 先收掉设置面板
            if (_menu != null) _menu.Close();
            Open();
        }

        private void Back()
        {
            // Back does nothing while the page is hidden, so a second Back, or one from the Return
            // button after closing, is harmless.
            if (!gameObject.activeSelf) return;
            Close();
            // 回菜单：暂时把菜单的默认焦点设成「平衡」按钮
            if (_menu != null)
            {
                // The menu's default focus is swapped to 「平衡」 only for the calls in between and
                // restored right after. When _panel is null, the menu is reopened directly.
                var prev = _menu._defaultFocus;
                _menu._defaultFocus = _menuButton;
                if (_panel != null) _panel.state = Panel.State.Closed;
                else _menu.Open();
                _menu._defaultFocus = prev;
            }
        }

        // root 下**字符数最多的那个** TMP 文本 = 键的文字标签
        private static TMP_Text FindLabel(Transform root)
        {
            try
            {
                // The longest text wins and ties keep the earlier child. A null text counts as
                // length 0 and never replaces a current best. For example, for "" and "Settings"
                // the second is chosen.
                TMP_Text best = null;
                foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
                    if (t != null && (best == null || (t.text != null && t.text.Length > (best.text?.Length ?? 0))))
                        best = t;
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Same longest-text rule as FindLabel, except that texts under exclude, or exclude itself,
        /// are skipped.
        /// </summary>
        private static TMP_Text FindSiblingLabel(Transform row, Transform exclude)
        {
            try
            {
                TMP_Text best = null;
                foreach (var t in row.GetComponentsInChildren<TMP_Text>(true))
                    if (t != null && (exclude == null || !t.transform.IsChildOf(exclude)) &&
                        (best == null || (t.text != null && t.text.Length > (best.text?.Length ?? 0))))
                        best = t;
                return best;
            }
            catch { return null; }
        }

        // ---------------- 工具 ----------------

        private static Transform Find(Transform parent, string path)
        {
            // Throws instead of returning null, so callers in Build fail with the missing path and
            // parent name in the message.
            var t = parent != null ? parent.Find(path) : null;
            if (t == null) throw new InvalidOperationException($"找不到 {path}（父 {(parent != null ? parent.name : "null")}）");
            return t;
        }

        private static GameObject Clone(Transform template, Transform parent, bool keepLocalizer)
        {
            var go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            // The copy is activated whatever the template's active state was.
            go.SetActive(true);
            if (!keepLocalizer)
                foreach (var loc in go.GetComponentsInChildren<UI.TextLocalizer>(true))
                    UnityEngine.Object.DestroyImmediate(loc);
            return go;
        }

        /// <summary>
        /// Reads an instance field by reflection, public or not, on the runtime type. Returns null
        /// when obj is null, the field is missing, the value is not a T, or reflection throws.
        /// </summary>
        private static T GetField<T>(object obj, string name) where T : class
        {
            try
            {
                if (obj == null) return null;
                var f = obj.GetType().GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return f == null ? null : (f.GetValue(obj) as T);
            }
            catch { return null; }
        }

        public override void Update() => base.Update();
    }

    // 「平衡」子模块的总开关：
    //   items   = 道具/刻印/精华加强总开关
    //   dark    = 黑暗技能加强总开关
    //   cursed  = 被诅咒的黑暗技能加强总开关
    // 三者读自配置，改动写回配置，重启生效。
    internal static class BalanceSettings
    {
        /// <summary>
        /// These stay null until Initialize, and the setters then skip writing.
        /// </summary>
        private static ConfigEntry<bool> _items;
        private static ConfigEntry<bool> _dark;
        private static ConfigEntry<bool> _cursed;

        internal static void Initialize(BepInEx.Configuration.ConfigFile config)
        {
            try
            {
                _items = config.Bind("General", "ItemsEnhancements", true,
                                     "道具/刻印/精华加强总开关（重启生效）");
                _dark = config.Bind("General", "DarkUpgrades", true,
                                    "黑暗技能加强总开关（重启生效）");
                _cursed = config.Bind("General", "CursedUpgrades", true,
                                      "被诅咒的黑暗技能加强总开关（重启生效）");
                // The values are copied once at startup. The setters change only the config
                // entries, never these properties, which is why changes need a restart.
                Items = _items.Value;
                Dark = _dark.Value;
                Cursed = _cursed.Value;
                Probe.Append($"balance settings: 道具={(Items ? "开" : "关")} 黑暗={(Dark ? "开" : "关")} 诅咒={(Cursed ? "开" : "关")}");
            }
            catch (Exception e)
            {
                // On any failure all three switches fall back to on.
                Cursed = Dark = Items = true;
                Plugin.Log?.LogError("[STRONGERITEMS] balance settings failed: " + e);
            }
        }

        internal static void SetItems(bool on)
        {
            // The log line is written even when the entry is null, and exceptions are swallowed.
            // The same holds for SetDark and SetCursed.
            try { if (_items != null) _items.Value = on; Probe.Append($"balance settings: 道具加强 -> {(on ? "开" : "关")}（重启生效）"); }
            catch { }
        }
        internal static void SetDark(bool on)
        {
            try { if (_dark != null) _dark.Value = on; Probe.Append($"balance settings: 黑暗技能加强 -> {(on ? "开" : "关")}（重启生效）"); }
            catch { }
        }
        internal static void SetCursed(bool on)
        {
            try { if (_cursed != null) _cursed.Value = on; Probe.Append($"balance settings: 诅咒技能加强 -> {(on ? "开" : "关")}（重启生效）"); }
            catch { }
        }

        /// <summary>
        /// These defaults apply until Initialize has run or after it fails.
        /// </summary>
        internal static bool Items { get; private set; } = true;
        internal static bool Dark { get; private set; } = true;
        internal static bool Cursed { get; private set; } = true;

        // 头骨词条 patch：头骨加强关闭时跳过；道具加强关闭时仍保留
        private static readonly System.Collections.Generic.HashSet<string> Skull = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "ClownSkullPatch","BerserkerPatch","WarlockAbyssPatch","WarlockAbyssNotesPatch","GladiatorWarlordPatch","SkeletonSwordPatch","WizardManaPatch","GamblerPatch","ThiefPatch","HunterPatch","MinotaurPatch","SpearAndArmorPatch","MithrilArmorPatch","GuardSkullPatch","AdaptiveKingPatch","UnknownKingManaPatch","HerculesSkullPatch","DavyJonesPatch","GargoylePatch","RiderPatch","SamuraiPatch","SamuraiMarkDisplayPatch","SamuraiNotesPatch","MonkeyCloneDamagePatch","MonkeyCloneExtrasPatch","GlacialSkullPatch","ChampionPatch","LivingArmorPatch","LivingArmorNotesPatch","HeartOfAsceticPatch","BeastKingMarkPatch",
        };

        // 头骨 patch 在头骨加强关闭时不装；道具加强开启时全装；
        // 道具加强关闭时只装 Always 与 Skull 里的 patch
        internal static bool AllowInstall(string label)
        {
            // Labels match without regard to case. A skull patch is refused whenever SkullEnhance
            // is off, whatever Items says. For example, 「GamblerPatch」 is refused when
            // SkullEnhance is off, and allowed when it is on and Items is off.
            if (Skull.Contains(label) && !SkullEnhance.Enabled) return false;
            if (Items) return true;                             // 道具侧全开 = 原行为，可执行
            // With Items off, only labels in Always or Skull pass, so an unlisted label is
            // refused.
            if (Always.Contains(label) || Skull.Contains(label)) return true; // 道具加强关闭时仍允许的通路
            return false;
        }

        // 「道具加强」关闭时**仍保留**的 patch
        private static readonly System.Collections.Generic.HashSet<string> Always = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "ItemTextPatch","NoteEnglish","ItemNotes","NoteRetryFix","RunReset",
            "SubscriptionKeeper","UIManagerCastPatch","LogSpamPatch","CursedRerollPatch",
            "BalancePage","SkullEnhanceSettings","DarkUpgradesPatch","CursedUpgradesPatch","TweakEnforcementPatch",
        };
    }
}
