/*
 * Adds a cloned entry to the pause menu's button list and builds a separate full-screen page from
 * pieces copied out of the game's settings and controls screens. Install patches Menu.Awake and
 * Panel.Return once. Each menu Awake then clones the button, builds the page, and stores the menu,
 * panel, page and button in static fields that the click, Show and Back paths all read. Opening
 * closes the menu and panel before showing the page, and Back reverses this. The toggles call
 * BalanceSettings and SkullEnhance setters and the slider calls SetMonsterHealth, so this class
 * only draws controls and forwards values.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UI;
using UI.Pause;
using UnityEngine;
using UnityEngine.UI;

namespace StrongerItems {
    // ESC 暂停菜单 ——「平衡」按钮 + 独立的「平衡」页（self-contained；失败不影响本模组其他功能）
    internal sealed class BalancePage : Dialogue {
        /// <summary>
        /// Set before any patching is attempted, so Install runs at most once even if a patch
        /// throws halfway.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Static handles filled by AfterMenuAwake from the most recent Menu. Each new Awake
        /// overwrites them, and every static entry point checks them for null because no menu may
        /// exist yet.
        /// </summary>
        private static GameObject _pageObject;
        private static BalancePage _page;
        private static Menu _menu;
        private static Panel _panel;
        /// <summary>
        /// The cloned menu entry. Back hands it to the menu as a temporary default focus, so
        /// selection returns to it.
        /// </summary>
        private static Button _menuButton;

        // ---- 仿做页面里的运行时引用 ----
        private TMP_Text _title;
        private Button _return;
        private Selection _selection;
        /// <summary>
        /// Kept by the slider builder. Show resyncs them, and the slider listener updates the
        /// label.
        /// </summary>
        private TMP_Text _monsterLabel;
        private Slider _monsterSlider;

        /// <summary>
        /// False keeps the pause key from closing the page on its own. Closing goes through the
        /// Panel.Return prefix, which calls Back instead.
        /// </summary>
        public override bool closeWithPauseKey { get { return false; } }

        // ============================================================ 安装：给 ESC 菜单挂按钮
        internal static void Install(Harmony harmony) {
            try {
                if (_installed) return;
                _installed = true;

                // Menu.Awake 之后在原版「设置」按钮旁加一个「平衡」按钮并建好独立页（只建一次）
                MethodInfo awake = AccessTools.Method(typeof(Menu), "Awake");
                // A method that cannot be found is skipped silently, and the other patch is still
                // applied.
                if (awake != null)
                    harmony.Patch(awake, postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(BalancePage), nameof(AfterMenuAwake))));

                // Panel.Return：我们的页打开时 ESC 先关它回菜单，而不是关整个菜单
                MethodInfo ret = AccessTools.Method(typeof(Panel), "Return");
                if (ret != null)
                    harmony.Patch(ret, prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(BalancePage), nameof(BeforePanelReturn))));

                Probe.Append("balance page: 已挂 Menu.Awake + Panel.Return ✓");
            } catch (Exception ex) {
                // Any exception is logged and swallowed, so the plugin keeps loading without the
                // page.
                Probe.Append("balance page: install failed ✗ " + ex.GetType().Name + "：" + ex.Message);
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] balance page install failed: " + ex);
            }
        }

        // ============================================================ Panel.Return 前缀
        private static bool BeforePanelReturn() {
            try {
                // Intercepts only while our page is active in the hierarchy and focused. Returning
                // false makes Harmony skip the original Panel.Return, so one press closes just the
                // page.
                if (_pageObject != null && _pageObject.activeInHierarchy && _page != null && _page.focused) {
                    _page.Back();
                    return false;
                }
            } catch { }
            // Any error in the check falls through to true, so the game's own Return still runs.
            return true;
        }

        // ============================================================ Menu.Awake 后缀：建按钮 + 建页
        private static void AfterMenuAwake(Menu __instance) {
            try {
                // Runs on every Menu.Awake. The statics are overwritten each time, while the
                // BalanceButton check below stops a second button being added to the same menu.
                _menu = __instance;
                _panel = __instance._panel;
                if (_panel == null) return;
                Settings settings = _panel._settings;
                // Read by reflection, covering public and non-public instance fields. A missing
                // field gives null, and the check below then stops the build.
                Controls controls = GetField<Controls>(_panel, "_controls");
                Button serverBtn = __instance._settings;   // 复用 Server(btn) 的成品做法（已核实：_settings 即 Menu 上的 Server 按钮）
                if (settings == null || controls == null || serverBtn == null) return;
                Transform menuParent = serverBtn.transform.parent;       // 菜单列表的父级
                // Stops when the list already holds our button, so a repeated Awake never adds a
                // duplicate.
                if (menuParent == null || menuParent.Find("BalanceButton") != null) return;

                // —— 菜单按钮：克隆服务器按钮并放在它下方，文字改为「平衡」
                GameObject serverBtnObj = serverBtn.gameObject;
                GameObject menuBtnObj = UnityEngine.Object.Instantiate(serverBtnObj, menuParent, false);
                menuBtnObj.name = "BalanceButton";
                // Index of the server button plus one puts the clone directly below it; e.g. index
                // 3 gives 4, and later entries move down one place.
                menuBtnObj.transform.SetSiblingIndex(serverBtn.transform.GetSiblingIndex() + 1);
                // Panel.Open/Close 会全量 Unlocalize（遍历所有 TextLocalizer 把文字重置回英文键）。
                // 克隆自带 TextLocalizer，必须先摘掉，否则「平衡」会被改回 Server/Exit-to-boat。
                TextLocalizer[] locs = menuBtnObj.GetComponentsInChildren<TextLocalizer>(true);
                for (int i = 0; i < locs.Length; i++) if (locs[i] != null) UnityEngine.Object.DestroyImmediate(locs[i]);
                // 文字所在子物体可能不叫 "Text"：选文字最长的那个 TMP（主标签），设为单行
                TMP_Text menuLabel = FindLabel(menuBtnObj.transform);
                if (menuLabel != null) { menuLabel.text = "平衡"; menuLabel.enableWordWrapping = false; }
                // 兜底：把克隆里所有 TMP 都设为「平衡」（防止选错物体）
                TMP_Text[] allTmp = menuBtnObj.GetComponentsInChildren<TMP_Text>(true);
                // Every text in the clone gets the same label, so whichever TMP the layout shows,
                // the button reads the same.
                for (int t = 0; t < allTmp.Length; t++) if (allTmp[t] != null) { allTmp[t].text = "平衡"; allTmp[t].enableWordWrapping = false; }
                _menuButton = menuBtnObj.GetComponent<Button>();
                if (_menuButton != null) {
                    // Replacing the whole event drops every listener copied from the server
                    // button, so a click only opens our page.
                    _menuButton.onClick = new Button.ButtonClickedEvent();
                    _menuButton.onClick.AddListener(OpenPage);
                }

                // —— 平衡页：挂在原页的父级下，层次完全照抄 Server（Dialogue + FrameBackground + Title + Quit）
                GameObject pageObj = new GameObject("BalancePage", typeof(RectTransform));
                pageObj.transform.SetParent(_panel.transform.parent, false);
                RectTransform rt = pageObj.GetComponent<RectTransform>();
                // Anchors 0..1 with zero offsets make the page fill the same parent as the panel.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                // Placed as the next sibling after the panel, so it is drawn over it.
                pageObj.transform.SetSiblingIndex(_panel.transform.GetSiblingIndex() + 1);
                // Starts hidden; OpenPage calls Show, which opens it.
                pageObj.SetActive(false);

                _page = pageObj.AddComponent<BalancePage>();
                // Build catches its own errors, so even a partly built page is stored below and
                // can still be opened and closed.
                _page.Build(settings.transform, controls.transform);
                _pageObject = pageObj;

                // 克隆按钮是即时文字化的，布局在我们赋文字前可能已计算（尺寸错位）→ 文字就绪后强制重排
                LayoutRebuilder.ForceRebuildLayoutImmediate(menuParent as RectTransform);
                Probe.Append("balance page: 已加入『平衡』按钮与独立页 ✓");
            } catch (Exception ex) {
                Probe.Append("balance page: build failed ✗ " + ex.GetType().Name + "：" + ex.Message);
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] balance page build failed: " + ex);
            }
        }

        /// <summary>
        /// Click handler for the menu entry. It does nothing until a page has been built.
        /// </summary>
        private static void OpenPage() {
            try {
                if (_page == null) return;
                _page.Show();
            } catch (Exception ex) {
                Probe.Append("balance page: open failed ✗ " + ex.GetType().Name);
            }
        }

        // ============================================================ 页面内容（照抄 Server 仿的，去掉 Quit）
        private void Build(Transform settings, Transform controls) {
            // Each Find throws when a child is missing, which jumps to the catch and leaves the
            // remaining steps unbuilt. The order of steps below therefore decides which parts
            // exist after a failure.
            try {
                // 1) 底框：克隆 Controls 的 Frame
                Clone(Find(controls, "Frame"), transform, false);

                // 2) 标题：克隆 Title，文字改「平衡」
                GameObject titleObj = Clone(Find(settings, "Title"), transform, false);
                TMP_Text title = titleObj.GetComponent<TMP_Text>();
                if (title != null) { title.text = "平衡"; _title = title; }

                // 3) Return：克隆原版返回按钮（保留 TextLocalizer）→ 回菜单
                GameObject retObj = Clone(Find(settings, "Return"), transform, true);
                // Only this clone keeps its TextLocalizer, so the game manages its text. The other
                // clones lose theirs, so the labels set here are not reset.
                _return = retObj.GetComponent<Button>();
                if (_return != null) {
                    _return.onClick = new Button.ButtonClickedEvent();
                    _return.onClick.AddListener(Back);
                }

                // 4) 总开关：克隆 Return 当积木搭按钮（摘掉 TextLocalizer；按钮走运行时监听）
                Button headBtn = AddToggleButton(settings, "头骨加强", SkullEnhance.Enabled, v => SkullEnhance.Set(v), +40f);
                // The four toggles share one x and step down 70 units each: y = 40, -30, -100,
                // -170.
                AddToggleButton(settings, "道具加强", BalanceSettings.Items,  v => BalanceSettings.SetItems(v),  -30f);
                AddToggleButton(settings, "黑暗技能加强", BalanceSettings.Dark, v => BalanceSettings.SetDark(v), -100f);
                AddToggleButton(settings, "诅咒技能加强", BalanceSettings.Cursed, v => BalanceSettings.SetCursed(v), -170f);
                // _defaultFocus comes from Dialogue. It is left unchanged if the first toggle has
                // no Button.
                if (headBtn != null) _defaultFocus = headBtn;    // 打开页面时焦点落在「头骨加强」

                // 5) —— 怪物血量倍率滑块（右栏；克隆页面自己的 Title 作标签，滑动即时生效）
                AddMonsterHealthSlider(settings);

                Probe.Append("balance page: 页面构建完成（Frame/Title/Return/4 个总开关/右栏怪物血量滑块）✓");
            } catch (Exception ex) {
                Probe.Append("balance page: content failed ✗ " + ex.GetType().Name + "：" + ex.Message);
            }
        }

        // 克隆 Return 当积木搭一颗开关按钮（点一下在开/关之间切换并更新文字）
        private Button AddToggleButton(Transform settings, string labelText, bool value, Action<bool> set, float y) {
            // Each toggle is a fresh clone of Return with its localizer removed, so the label
            // written here stays.
            GameObject btnObj = Clone(Find(settings, "Return"), transform, false);
            btnObj.name = labelText + "Toggle";
            // 居中列宽 420（原 Return 430 会顶到底板两侧）
            RectTransform btnRt = btnObj.GetComponent<RectTransform>();
            if (btnRt != null) {
                btnRt.anchorMin = btnRt.anchorMax = new Vector2(0.5f, 0.5f);
                // Centre anchors with x = -430 put the toggle column left of the page centre; the
                // slider column uses x = 400 on the right.
                btnRt.anchoredPosition = new Vector2(-430f, y);
                btnRt.sizeDelta = new Vector2(420f, 52f);
            }
            Button btn = btnObj.GetComponent<Button>();
            // A template without a Button gives null, and the clone stays on the page as inert
            // text.
            if (btn == null) return null;
            // 摘掉克隆自带的回调，改用运行时监听
            btn.onClick = new Button.ButtonClickedEvent();
            TMP_Text text = null;
            TMP_Text[] labels = btnObj.GetComponentsInChildren<TMP_Text>(true);
            // Every TMP in the clone gets the label and centre alignment. The last one found is
            // the one the click handler later rewrites.
            for (int i = 0; i < labels.Length; i++) {
                if (labels[i] == null) continue;
                labels[i].text = labelText + "：" + (value ? "开" : "关");
                // 居中（原 Return 是右对齐，克隆后文字仍贴右）
                labels[i].alignment = TextAlignmentOptions.Center;
                text = labels[i];
            }
            // The lambda captures the value parameter, so each button keeps its own on/off copy,
            // starting from the value passed at build time. A click flips it, forwards it to set
            // and redraws; e.g. 道具加强：开 becomes 道具加强：关 and SetItems(false) is called.
            btn.onClick.AddListener(() => { value = !value; set(value); if (text != null) text.text = labelText + "：" + (value ? "开" : "关"); });
            return btn;
        }

        // —— 右栏怪物血量倍率滑块（克隆口径：Title 克隆作标签 / Slider 自绘底板+手柄 / Title 克隆作提示条）
        private void AddMonsterHealthSlider(Transform settings) {
            // Declared outside the try so the value-changed lambda can capture it. Any failure is
            // logged, and the page then has no slider.
            Slider slider = null;
            try {
                // 标签：克隆 Title，reposition 到右栏，固定显示「怪物血量：×X.X」
                Transform titleSrc = Find(settings, "Title");
                GameObject labelObj = Clone(titleSrc, transform, false);
                labelObj.name = "MonsterHealthLabel";
                RectTransform lRt = labelObj.GetComponent<RectTransform>();
                if (lRt != null) {
                    lRt.anchorMin = lRt.anchorMax = new Vector2(0.5f, 0.5f);
                    lRt.anchoredPosition = new Vector2(400f, 70f);
                    lRt.sizeDelta = new Vector2(360f, 50f);
                }
                TMP_Text label = labelObj.GetComponent<TMP_Text>();
                if (label != null) {
                    label.text = MonsterLabelText(MonsterHealthPatch.Scale);
                    label.alignment = TextAlignmentOptions.Center;
                    label.enableWordWrapping = false;
                    label.enableAutoSizing = false;
                    label.fontSize = 30f;
                    _monsterLabel = label;
                }

                // 滑块底盘：自绘 UI.Image（Server 的 Graphic 类型不统一，自绘最稳）
                GameObject slideObj = new GameObject("MonsterHealthSlider", typeof(RectTransform));
                slideObj.transform.SetParent(transform, false);
                RectTransform sRt = (RectTransform)slideObj.transform;
                sRt.anchorMin = sRt.anchorMax = new Vector2(0.5f, 0.5f);
                sRt.anchoredPosition = new Vector2(400f, 10f);
                sRt.sizeDelta = new Vector2(360f, 34f);
                Image bg = NewImage("Background", sRt, new Color(0.06f, 0.06f, 0.08f, 0.92f));
                // Vertical anchors 0.3..0.7 make the track a bar through the middle 40% of the
                // 34-unit height.
                Stretch(bg.rectTransform, 0f, 0.3f, 1f, 0.7f);
                RectTransform fillArea = NewRect("Fill Area", sRt);
                Stretch(fillArea, 0f, 0.3f, 1f, 0.7f);
                // The 2-unit inset on each side keeps the orange fill inside the background's
                // ends.
                fillArea.offsetMin = new Vector2(2f, 0f); fillArea.offsetMax = new Vector2(-2f, 0f);
                Image fill = NewImage("Fill", fillArea, new Color(0.949f, 0.365f, 0.11f, 1f));  // 橙
                Stretch(fill.rectTransform, 0f, 0f, 1f, 1f);
                RectTransform slideArea = NewRect("Handle Slide Area", sRt);
                Stretch(slideArea, 0f, 0f, 1f, 1f);
                // The 13-unit inset on each side is half the 26-wide handle, so the whole handle
                // stays over the bar at both ends.
                slideArea.offsetMin = new Vector2(13f, 0f); slideArea.offsetMax = new Vector2(-13f, 0f);
                Image handle = NewImage("Handle", slideArea, new Color(0.95f, 0.95f, 0.95f, 1f));
                RectTransform hRt = handle.rectTransform;
                // Anchored at the slide area's left edge, full height. Slider moves these anchors
                // along x as the value changes.
                hRt.anchorMin = new Vector2(0f, 0f); hRt.anchorMax = new Vector2(0f, 1f);
                // fillRect/handleRect 必须填对：钳位会把手柄挤到右端（用户反馈的「调最小值手柄在最右边」根因）
                hRt.sizeDelta = new Vector2(26f, 0f); hRt.anchoredPosition = Vector2.zero;

                slider = slideObj.AddComponent<Slider>();
                slider.direction = Slider.Direction.LeftToRight;
                // Slider sizes the fill and positions the handle from the normalized value through
                // these two rects.
                slider.fillRect = fill.rectTransform;
                slider.handleRect = hRt;
                slider.targetGraphic = handle;
                // With wholeNumbers off, any float in 1..5 reaches the listener, which then snaps
                // the handle to whatever Scale ends up as.
                slider.minValue = 1f; slider.maxValue = 5f;
                slider.wholeNumbers = false;
                slider.navigation = new Navigation { mode = Navigation.Mode.None };  // 不抢手柄遥控焦点
                // Assigned before the listener is added, so this starting value neither writes
                // config nor logs.
                slider.value = Mathf.Clamp(MonsterHealthPatch.Scale, 1f, 5f);
                slider.onValueChanged.AddListener(v => {
                    BalanceSettings.SetMonsterHealth(v);
                    // Scale is read back after the setter. If it differs from v by more than
                    // 0.001, the handle moves there without firing this listener again; e.g.
                    // dragging to 2.37 while Scale then reads 2.4 snaps the handle to 2.4, and the
                    // label shows that value.
                    float at = MonsterHealthPatch.Scale;       // 钳位后的真实值
                    if (Mathf.Abs(at - v) > 0.001f && slider != null) slider.SetValueWithoutNotify(at);
                    if (_monsterLabel != null) _monsterLabel.text = MonsterLabelText(at);
                });
                _monsterSlider = slider;

                // 提示条：再克隆一份 Title，灰色只读文字
                GameObject hintObj = Clone(titleSrc, transform, false);
                hintObj.name = "MonsterHealthHint";
                RectTransform hRtx = hintObj.GetComponent<RectTransform>();
                if (hRtx != null) {
                    hRtx.anchorMin = hRtx.anchorMax = new Vector2(0.5f, 0.5f);
                    hRtx.anchoredPosition = new Vector2(400f, -42f);
                    hRtx.sizeDelta = new Vector2(360f, 34f);
                }
                TMP_Text hint = hintObj.GetComponent<TMP_Text>();
                if (hint != null) {
                    hint.text = "1 倍 ~ 5 倍，0.1 一档，拖动即时生效";   // 只读说明（写死中文）
                    hint.alignment = TextAlignmentOptions.Center;
                    hint.enableWordWrapping = false;
                    hint.enableAutoSizing = false;
                    hint.fontSize = 20f;
                    hint.color = new Color(0.75f, 0.75f, 0.78f, 1f);              // 灰色暗示只读
                }
                Probe.Append("balance page: 右栏怪物血量滑块已创建（×" + MonsterHealthPatch.Fmt(MonsterHealthPatch.Scale) + "，1~5）✓");
            } catch (Exception ex) {
                Probe.Append("balance page: 怪物血量滑块创建失败 ✗ " + ex.GetType().Name + "：" + ex.Message);
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] balance slider failed: " + ex);
            }
        }

        // 滑块标签文字：× + 一位小数
        private static string MonsterLabelText(float v) {
            return "怪物血量：×" + MonsterHealthPatch.Fmt(v);
        }

        // ---- 自绘图元 helper（Slider 底盘/手柄；Server 的图片类型不统一，自绘最稳）
        private static Image NewImage(string name, Transform parent, Color color) {
            GameObject o = new GameObject(name, typeof(RectTransform), typeof(Image));
            o.transform.SetParent(parent, false);
            Image img = o.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = true;     // 滑块靠整条可拖，手柄直接点背景也能拖
            return img;
        }
        /// <summary>
        /// Empty RectTransform container, used for the slider's fill area and handle slide area.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent) {
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            return (RectTransform)o.transform;
        }
        /// <summary>
        /// Sets anchors and zeroes the offsets, so the rect exactly covers that fraction of its
        /// parent; e.g. (0, 0.3, 1, 0.7) spans full width and the middle 40% of height. A null rect
        /// is ignored.
        /// </summary>
        private static void Stretch(RectTransform rt, float minX, float minY, float maxX, float maxY) {
            if (rt == null) return;
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        // ============================================================ 打开 / 返回
        private void Show() {
            // The panel and menu are closed first, then the slider and label are resynced, and
            // only then is the page opened.
            if (_panel != null) _panel.state = Panel.State.Closed;     // 收起暂停面板
            if (_menu != null) _menu.Close();                          // 不盖住菜单（来自仿做的核实口径）
            // 打开时把滑块与标签同步为当前倍率
            try {
                // SetValueWithoutNotify keeps the listener from firing, so merely opening the page
                // writes no config.
                if (_monsterSlider != null) _monsterSlider.SetValueWithoutNotify(MonsterHealthPatch.Scale);
                if (_monsterLabel != null) _monsterLabel.text = MonsterLabelText(MonsterHealthPatch.Scale);
            } catch { }
            Open();
        }

        private void Back() {
            // 已收起时忽略重复触发（多个对话框按键会连环）
            if (!gameObject.activeSelf) return;
            Close();
            if (_menu != null) {
                // The menu's default focus is swapped to our menu button only while the menu
                // reopens, then restored. Focus lands on the balance entry without changing the
                // menu's usual default.
                Selectable prev = _menu._defaultFocus;
                _menu._defaultFocus = _menuButton;
                if (_panel != null) _panel.state = Panel.State.Closed;   // 与 Server 返回同路：清状态并打开 Menu
                else _menu.Open();                                       // 兜底
                _menu._defaultFocus = prev;
            }
        }

        public override void Update() {
            base.Update();
        }

        // ============================================================ 通用反射 / 工具
        // 在菜单按钮克隆里找「主标签」：文字最长的 TMP
        private static TMP_Text FindLabel(Transform root) {
            // Returns the TMP with the longest text and keeps the earlier one on ties; e.g. texts
            // "" and "Server" pick "Server". Null text counts as length 0, and any exception gives
            // null.
            try {
                TMP_Text[] all = root.GetComponentsInChildren<TMP_Text>(true);
                TMP_Text best = null;
                for (int i = 0; i < all.Length; i++) {
                    TMP_Text t = all[i];
                    if (t == null) continue;
                    if (best == null) { best = t; continue; }
                    int lenT = t.text != null ? t.text.Length : 0;
                    int lenB = best.text != null ? best.text.Length : 0;
                    if (lenT > lenB) { best = t; continue; }   // 更长优先（"Server"/"Exit to boat" 都比 "Settings"/"Quit to desktop" 长）
                }
                return best;
            } catch {
                return null;
            }
        }
        // 在一行里找文字最长的 TMP（跳过 exclude 之下的）
        private static TMP_Text FindSiblingLabel(Transform row, Transform exclude) {
            // Same longest-text rule as FindLabel, except that TMPs under exclude are skipped.
            try {
                TMP_Text[] all = row.GetComponentsInChildren<TMP_Text>(true);
                TMP_Text best = null;
                for (int i = 0; i < all.Length; i++) {
                    TMP_Text t = all[i];
                    if (t == null) continue;
                    if (exclude != null && t.transform.IsChildOf(exclude)) continue;
                    if (best == null) { best = t; continue; }
                    int lenT = t.text != null ? t.text.Length : 0;
                    int lenB = best.text != null ? best.text.Length : 0;
                    if (lenT > lenB) best = t;
                }
                return best;
            } catch {
                return null;
            }
        }

        private static Transform Find(Transform parent, string path) {
            // A null parent or a missing child throws with the path and parent name, which the
            // caller's catch reports.
            Transform t = parent != null ? parent.Find(path) : null;
            if (t == null)
                throw new InvalidOperationException("找不到 " + path + "（父 " + (parent != null ? parent.name : "null") + "）");
            return t;
        }

        private static GameObject Clone(Transform template, Transform parent, bool keepLocalizer) {
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            // Activated because the template may be inactive. TextLocalizers are destroyed
            // immediately, so they are gone before any text is assigned.
            clone.SetActive(true);
            if (!keepLocalizer) {
                TextLocalizer[] locs = clone.GetComponentsInChildren<TextLocalizer>(true);
                for (int i = 0; i < locs.Length; i++) UnityEngine.Object.DestroyImmediate(locs[i]);
            }
            return clone;
        }

        private static T GetField<T>(object obj, string name) where T : class {
            try {
                if (obj == null) return null;
                // Searches obj's runtime type. A missing field, a value of another type, or a
                // reflection error all give null.
                FieldInfo f = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return f != null ? f.GetValue(obj) as T : null;
            } catch {
                return null;
            }
        }
    }
}
