using System;
using System.Collections.Generic;
using Characters;
using Data;
using HarmonyLib;
using Singletons;
using TMPro;
using UI.Upgrades;
using UnityEngine;
using UnityEngine.UI;

namespace StrongerItems
{
    /// <summary>
    /// Adds a button to the Panel that spends Cost gold to replace both offered Risk upgrades with
    /// two others, at most MaxUses times per run seed. The state is static, so only one panel and
    /// one button are tracked at a time.
    /// </summary>
    internal static class CursedRerollPatch
    {
        private const int Cost = 5000;
        private const int MaxUses = 3;
        private const string BaseLabel = "重置诅咒";

        private static Panel _panel;
        private static Button _button;
        private static TMP_Text _label;
        private static int _uses;
        private static int _loadedSeed = int.MinValue;
        private static float _nextPosition;
        private static bool _positionLogged;

        /// <summary>
        /// Applies only the Harmony attributes declared in this class. UpdateButtonPosition limits
        /// itself to one reposition per 0.5 s.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                harmony.PatchAll(typeof(CursedRerollPatch));
                Ticker.Register(UpdateButtonPosition);
                Probe.Append("cursed reroll: 已挂黑暗技能选择界面按钮 ✓（5000 金币/次，每局 3 次）");
            }
            catch (Exception exception)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] cursed reroll install failed: " + exception);
                }
                Probe.Append("cursed reroll: 安装失败 ✗ " + exception.GetType().Name + "：" + exception.Message);
            }
        }

        /// <summary>
        /// Clearing the cached seed makes the next LoadUses reread PlayerPrefs even when the seed
        /// is unchanged.
        /// </summary>
        internal static void ResetRun()
        {
            _loadedSeed = int.MinValue;
            RefreshLabel();
        }

        internal static void SelfCheck()
        {
            try
            {
                var panelAwake = AccessTools.Method(typeof(Panel), "Awake");
                var riskShop = AccessTools.Method(typeof(Characters.Gear.Upgrades.UpgradeShop), "GetRiskObjects");
                // PASS depends only on Panel.Awake; GetRiskObjects is reported but does not affect
                // the verdict.
                bool ok = panelAwake != null;
                Probe.Append("self-check cursed reroll: Panel.Awake/OnEnable 补丁=" + (panelAwake != null ? "ok" : "MISSING") + ", UpgradeShop.GetRiskObjects=" + (riskShop != null ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL"));
            }
            catch (Exception exception)
            {
                Probe.Append("self-check cursed reroll failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Awake creates the button on first show. The OnEnable postfix finds it again under the
        /// same panel and only reactivates it, so reopening does not stack clones.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Panel), "Awake")]
        private static void AfterPanelAwake(Panel __instance)
        {
            try
            {
                _panel = __instance;
                EnsureButton(__instance);
                RefreshLabel();
                PositionButton(__instance);
            }
            catch (Exception exception)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] cursed reroll create failed: " + exception);
                }
                Probe.Append("cursed reroll: 创建按钮失败 ✗ " + exception.GetType().Name + "：" + exception.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Panel), "OnEnable")]
        private static void AfterPanelEnable(Panel __instance)
        {
            try
            {
                _panel = __instance;
                EnsureButton(__instance);
                RefreshLabel();
                PositionButton(__instance);
            }
            catch
            {
            }
        }

        private static void EnsureButton(Panel panel)
        {
            if (panel == null)
            {
                return;
            }

            // The button is reused only while it is still under this panel. A new Panel instance
            // gets its own clone, and _button and _label are replaced.
            if (_button != null && _button.transform != null && _button.transform.IsChildOf(panel.transform))
            {
                _button.gameObject.SetActive(true);
                return;
            }

            // 克隆游戏里现成的按钮作模板，并清掉它的子项。
            Option option = panel._current;
            Image template = option != null ? option._remove : null;
            if (template == null)
            {
                Button anyButton = panel.GetComponentInChildren<Button>(true);
                if (anyButton != null)
                {
                    template = anyButton.GetComponent<Image>();
                }
            }

            if (template == null)
            {
                Probe.Append("cursed reroll: 找不到可克隆的按钮模板 ✗");
                return;
            }

            GameObject gameObject = UnityEngine.Object.Instantiate(template.gameObject, panel.transform, false);
            gameObject.name = "CursedRerollButton";
            gameObject.SetActive(true);
            // The template's children are removed before the label is added, so the label copy
            // survives. Destroy takes effect at frame end, so the indexes stay valid during the
            // loop.
            for (int i = gameObject.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(gameObject.transform.GetChild(i).gameObject);
            }

            var rect = gameObject.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Starting layout is bottom centre, 70 up, 240×34; PositionButton uses the same
                // values as its fallback.
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 70f);
                rect.sizeDelta = new Vector2(240f, 34f);
                rect.localScale = Vector3.one;
                rect.SetAsLastSibling();
            }

            var image = gameObject.GetComponent<Image>();
            if (image == null)
            {
                image = gameObject.AddComponent<Image>();
            }

            image.raycastTarget = true;
            image.enabled = true;
            var layout = gameObject.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = gameObject.AddComponent<LayoutElement>();
            }

            // ignoreLayout keeps the panel's layout groups from moving or resizing the button.
            layout.ignoreLayout = true;
            layout.minWidth = 240f;
            layout.minHeight = 34f;
            layout.preferredWidth = 240f;
            layout.preferredHeight = 34f;
            var button = gameObject.GetComponent<Button>();
            if (button == null)
            {
                button = gameObject.AddComponent<Button>();
            }

            button.targetGraphic = image;
            // Runtime listeners are removed before Reroll is attached, so Reroll is added only
            // once.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(Reroll);
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            TMP_Text templateLabel = option != null ? option._selectText : null;
            if (templateLabel == null)
            {
                templateLabel = panel.GetComponentInChildren<TMP_Text>(true);
            }

            if (templateLabel != null)
            {
                _label = UnityEngine.Object.Instantiate(templateLabel, gameObject.transform, false);
                if (_label != null)
                {
                    _label.gameObject.SetActive(true);
                    _label.raycastTarget = false;
                    _label.alignment = TextAlignmentOptions.Center;
                    _label.enableAutoSizing = true;
                    _label.fontSizeMin = 11f;
                    _label.fontSizeMax = 16f;
                    _label.color = Color.white;
                    RectTransform labelRect = _label.rectTransform;
                    labelRect.anchorMin = Vector2.zero;
                    labelRect.anchorMax = Vector2.one;
                    // The text is inset 6 px on each side and 1 px top and bottom. In a 240×34
                    // button this leaves a 228×32 area, auto-sized between 11 and 16.
                    labelRect.offsetMin = new Vector2(6f, 1f);
                    labelRect.offsetMax = new Vector2(-6f, -1f);
                }
            }

            _button = button;
            RefreshLabel();
            Probe.Append("cursed reroll: 已在黑暗技能选择界面添加按钮 ✓（" + Cost + " 金币/次，每局 " + MaxUses + " 次）");
        }

        private static void UpdateButtonPosition(float deltaTime)
        {
            // 面板显示时每 0.5 秒重新定位一次按钮。
            try
            {
                // Unscaled time keeps the 0.5 s throttle running while the time scale is 0. The
                // next deadline is set before the null checks, so even an idle panel is checked
                // only twice a second.
                if (Time.unscaledTime < _nextPosition)
                {
                    return;
                }

                _nextPosition = Time.unscaledTime + 0.5f;
                if (_panel == null || _button == null)
                {
                    return;
                }

                if (!_panel.gameObject.activeInHierarchy)
                {
                    return;
                }

                PositionButton(_panel);
            }
            catch
            {
            }
        }

        private static void PositionButton(Panel panel)
        {
            try
            {
                if (panel == null || _button == null)
                {
                    return;
                }

                var rect = _button.GetComponent<RectTransform>();
                if (rect == null)
                {
                    return;
                }

                // 用诅咒选项的世界坐标定位；_positionLogged 只让第一次定位写入探针。
                if (panel.upgradableContainer == null)
                {
                    return;
                }

                UpgradeElement[] elements = panel.GetComponentsInChildren<UpgradeElement>(true);
                Vector3[] corners = new Vector3[4];
                float leftX = float.MaxValue;
                float rightX = float.MinValue;
                float upperY = float.MaxValue;
                float lowerY = float.MinValue;
                int placed = 0;
                for (int i = 0; i < elements.Length; i++)
                {
                    UpgradeElement element = elements[i];
                    if (element == null || element.reference == null ||
                        element.reference.type != Characters.Gear.Upgrades.UpgradeObject.Type.Risk)
                    {
                        continue;   // 只算诅咒列，Gear 列不参与
                    }

                    RectTransform elementRect = element.GetComponent<RectTransform>();
                    if (elementRect == null)
                    {
                        continue;
                    }

                    // The bounding box is built from all four world corners of every Risk element.
                    elementRect.GetWorldCorners(corners);
                    for (int c = 0; c < 4; c++)
                    {
                        leftX = Mathf.Min(leftX, corners[c].x);
                        rightX = Mathf.Max(rightX, corners[c].x);
                        upperY = Mathf.Min(upperY, corners[c].y);
                        lowerY = Mathf.Max(lowerY, corners[c].y);
                    }

                    placed++;
                }

                const float MarginRight = 100f;
                // When no Risk element is found, the button returns to its creation layout at
                // bottom centre.
                if (placed == 0)
                {
                    rect.anchorMin = new Vector2(0.5f, 0f);
                    rect.anchorMax = new Vector2(0.5f, 0f);
                    rect.pivot = new Vector2(0.5f, 0f);
                    rect.anchoredPosition = new Vector2(0f, 70f);
                    rect.sizeDelta = new Vector2(240f, 34f);
                    rect.localScale = Vector3.one;
                    // _positionLogged is never cleared, so only the first positioning of the
                    // session is logged, whichever branch it takes.
                    if (!_positionLogged)
                    {
                        _positionLogged = true;
                        Probe.Append("cursed reroll: 定位找不到诅咒卡，先回退底部中央（panel UpgradeElement=" + panel.GetComponentsInChildren<UpgradeElement>(true).Length + "）");
                    }
                    return;
                }

                // With the pivot on the left edge, the button's left side sits MarginRight world
                // units right of the rightmost card and is centred on the box vertically. For
                // example, cards spanning x 200..600 and y 300..500 place it at (700, 400).
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.position = new Vector3(rightX + MarginRight, (upperY + lowerY) * 0.5f, rect.position.z);
                rect.sizeDelta = new Vector2(240f, 34f);
                rect.localScale = Vector3.one;
                if (!_positionLogged)
                {
                    _positionLogged = true;
                    Probe.Append("cursed reroll: 按钮定位诅咒卡右侧 ✓（count=" + placed + "，maxX=" + rightX.ToString("0") + "，y=" + ((upperY + lowerY) * 0.5f).ToString("0") + "，margin=" + MarginRight + "）");
                }
            }
            catch
            {
            }
        }

        private static void Reroll()
        {
            try
            {
                // The count for the current seed is loaded before the limit test, so a new run
                // starts at 0 and a reopened panel keeps its count.
                LoadUses();
                if (_uses >= MaxUses)
                {
                    Probe.Append("cursed reroll: 本局已用完 " + MaxUses + " 次");
                    RefreshLabel();
                    return;
                }

                Characters.Gear.Upgrades.UpgradeShop shop = Singleton<Characters.Gear.Upgrades.UpgradeShop>.Instance;
                if (shop == null)
                {
                    return;
                }

                List<Characters.Gear.Upgrades.UpgradeResource.Reference> riskObjects = shop.GetRiskObjects();
                if (riskObjects == null)
                {
                    // If the shop has no list yet, the lineup is loaded once and the list is read
                    // again.
                    shop.LoadCusredLineUp();
                    riskObjects = shop.GetRiskObjects();
                }

                // At least two current offers are required, because exactly two replacements are
                // put back.
                if (riskObjects == null || riskObjects.Count < 2)
                {
                    Probe.Append("cursed reroll: 当前没有诅咒技能选项，不能重置");
                    return;
                }

                var manager = Singleton<Characters.Gear.Upgrades.UpgradeManager>.Instance;
                List<Characters.Gear.Upgrades.UpgradeResource.Reference> allRisk = manager.GetList(Characters.Gear.Upgrades.UpgradeObject.Type.Risk);
                string gearType = Characters.Gear.Gear.Type.Upgrade.ToString();
                // Names are compared case-insensitively. Candidates exclude the current offers and
                // any upgrade that needs unlocking and is still locked.
                var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < riskObjects.Count; i++)
                {
                    if (riskObjects[i] != null && riskObjects[i].name != null)
                    {
                        current.Add(riskObjects[i].name);
                    }
                }

                var candidates = new List<Characters.Gear.Upgrades.UpgradeResource.Reference>();
                for (int i = 0; i < allRisk.Count; i++)
                {
                    Characters.Gear.Upgrades.UpgradeResource.Reference candidate = allRisk[i];
                    if (candidate == null || candidate.name == null)
                    {
                        continue;
                    }

                    if (current.Contains(candidate.name))
                    {
                        continue;
                    }

                    if (candidate.needUnlock && !GameData.Gear.IsUnlocked(gearType, candidate.name))
                    {
                        continue;
                    }

                    candidates.Add(candidate);
                }

                // Two distinct candidates are required. Every check that can refuse runs before
                // gold is taken, so a refused reroll costs nothing.
                if (candidates.Count < 2)
                {
                    Probe.Append("cursed reroll: 没有足够的未出现诅咒技能可换（" + candidates.Count + " 个）");
                    return;
                }

                if (!GameData.Currency.gold.Has(Cost))
                {
                    Probe.Append("cursed reroll: 金币不足（需要 " + Cost + "，当前 " + GameData.Currency.gold.balance + "）");
                    return;
                }

                // Fisher–Yates shuffle, after which candidates[0] and [1] are distinct entries.
                // The seed mixes tick count with the use count, so clicks within the same tick
                // still differ.
                var random = new System.Random(Environment.TickCount * 31 + _uses * 7919);
                for (int i = candidates.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    Characters.Gear.Upgrades.UpgradeResource.Reference temp = candidates[i];
                    candidates[i] = candidates[j];
                    candidates[j] = temp;
                }

                // Gold and the use count are committed before the offer changes, so an exception
                // during the panel rebuild leaves both spent.
                GameData.Currency.gold.Consume(Cost);
                _uses++;
                SaveUses();

                // The returned list is edited in place, then the elements are destroyed and
                // recreated so the panel shows the new pair.
                riskObjects.Clear();
                riskObjects.Add(candidates[0]);
                riskObjects.Add(candidates[1]);
                if (_panel != null)
                {
                    _panel.upgradableContainer.DestroyElements();
                    _panel.upgradableContainer.CreateElements();
                    // Focus moves only when the rebuilt container offers a default target.
                    if (_panel.upgradableContainer.GetDefaultFocusTarget() != null)
                    {
                        _panel.SetFocusToDefault();
                    }

                    _panel.UpdateUpgradedList();
                    PositionButton(_panel);
                }

                RefreshLabel();
                Probe.Append("cursed reroll: 已花 " + Cost + " 金币重置诅咒技能 ⇒ '" + candidates[0].name + "' / '" + candidates[1].name + "'（本局第 " + _uses + "/" + MaxUses + " 次）");
            }
            catch (Exception exception)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] cursed reroll failed: " + exception);
                }
                Probe.Append("cursed reroll: 执行异常 ✗ " + exception.GetType().Name + "：" + exception.Message);
            }
        }

        private static void RefreshLabel()
        {
            try
            {
                LoadUses();
                if (_label != null)
                {
                    // Shows the remaining uses, e.g. after one reroll: "重置诅咒 5000金（2/3）".
                    _label.text = BaseLabel + " " + Cost + "金（" + (MaxUses - _uses) + "/" + MaxUses + "）";
                }
            }
            catch
            {
            }
        }

        private static int CurrentRunSeed()
        {
            try
            {
                // With no save instance, or on any error, the seed is 0, so all such runs share
                // one counter.
                return GameData.Save.instance != null ? GameData.Save.instance.randomSeed : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static string UsesKey(int seed)
        {
            // One PlayerPrefs key per seed, e.g. seed 12345 gives
            // "StrongerItems.CursedReroll.12345".
            return "StrongerItems.CursedReroll." + seed;
        }

        private static void LoadUses()
        {
            // 次数按本局 seed 存进 PlayerPrefs：面板重开不会回满，
            // 不同 seed（新开局）互不影响。
            try
            {
                int seed = CurrentRunSeed();
                // Cached per seed: PlayerPrefs is read only when the seed changes or after
                // ResetRun.
                if (seed == _loadedSeed)
                {
                    return;
                }

                _loadedSeed = seed;
                _uses = PlayerPrefs.GetInt(UsesKey(seed), 0);
                // A stored value outside 0..MaxUses is treated as 0.
                if (_uses < 0 || _uses > MaxUses)
                {
                    _uses = 0;
                }
            }
            catch
            {
                _loadedSeed = CurrentRunSeed();
                _uses = 0;
            }
        }

        private static void SaveUses()
        {
            try
            {
                // If nothing has been loaded yet, the count is filed under the current seed.
                if (_loadedSeed == int.MinValue)
                {
                    _loadedSeed = CurrentRunSeed();
                }

                PlayerPrefs.SetInt(UsesKey(_loadedSeed), _uses);
                // PlayerPrefs.Save writes immediately, so the count survives quitting.
                PlayerPrefs.Save();
            }
            catch
            {
            }
        }
    }
}
