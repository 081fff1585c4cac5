// 头骨加强的总开关 + 暂停菜单里的开关行。
//
// BepInEx 配置项（写进 BepInEx/config 下的 .cfg）：
//   [General]
//   SkullEnhancements = true      # 是否启用头骨加强
// 游戏里改法：暂停菜单 ⇒ 设置 ⇒ 左栏「头骨加强」开关行（切换后写进配置文件，重启游戏生效）。
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UI.Pause;
using UnityEngine;
using UnityEngine.UI;

namespace StrongerItems
{
    /// <summary>
    /// Holds the skull-enhancement switch, read once from the BepInEx config, and adds an On/Off
    /// row to the game's pause Settings page. Initialize binds the config entry and copies it into
    /// Enabled, which SkeletonSwordPatch reads. Set, called from the row, writes only the config
    /// entry, so Enabled keeps its startup value until the next launch. InstallSettingsRow patches
    /// Settings.Awake with AfterSettingsAwake, which clones the _showTimer selection row, renames
    /// its title, connects its value to Set and moves it one row step past the reset-cutscene
    /// button.
    /// </summary>
    internal static class SkullEnhance
    {
        /// <summary>
        /// Defaults to true, so code that reads it before Initialize, or after a config failure,
        /// sees the enhancements switched on.
        /// </summary>
        internal static bool Enabled { get; private set; } = true;

        private const string Section = "General";
        private const string Key = "SkullEnhancements";

        private static ConfigEntry<bool> _entry;
        /// <summary>
        /// Instance ID of the Settings object that already received a row; a different Settings
        /// instance gets its own row.
        /// </summary>
        private static int _addedForInstance;

        // 配置文件里有这个键就按它定；没有就补一行默认值 true
        internal static void Initialize(ConfigFile config)
        {
            try
            {
                _entry = config.Bind(Section, Key, true,
                    "头骨加强总开关（六只头骨：亲卫队/魔法师/赌徒/小偷/弓箭/牛头怪）。改完重启游戏生效。");
                // Read only here; later changes made through Set do not update Enabled.
                Enabled = _entry.Value;
                Probe.Append("skull enhance: 头骨加强开关 = " + (Enabled ? "开 ✓" : "关（本次不生效、也不显示改动文本）"));
            }
            catch (Exception e)
            {
                // On failure the switch falls back to on, and _entry may stay null, which leaves
                // Set doing nothing but logging.
                Enabled = true;
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skull enhance config failed: " + e);
            }
        }

        // 设置页开关回调：写配置文件（重启游戏后生效）
        internal static void Set(bool on)
        {
            try
            {
                // Changing the entry's Value is what writes the new setting to the config file.
                if (_entry != null) _entry.Value = on;
                Probe.Append("skull enhance: 设置里切换开关 -> " + (on ? "开" : "关") + "（重启游戏后生效）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skull enhance set failed: " + e);
            }
        }

        // 给游戏自己的暂停菜单加一条开关行：
        // Settings.Awake 后置 ⇒ 克隆 _showTimer 那一行 ⇒ 标题改「头骨加强」⇒
        // 值域 开/关 ⇒ 放到左栏重置按钮下方一行 ⇒ 值改变时回调 Set。
        internal static void InstallSettingsRow(Harmony harmony)
        {
            try
            {
                // AfterSettingsAwake is private and is found by its name through AccessTools.
                MethodInfo target = AccessTools.Method(typeof(Settings), "Awake");
                if (target == null)
                {
                    Probe.Append("skull enhance: 找不到 Settings.Awake ✗（设置里没法加开关）");
                    return;
                }
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(SkullEnhance), "AfterSettingsAwake")));
                Probe.Append("skull enhance: 已挂 Settings.Awake 后置（给暂停菜单加开关行）✓");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skull enhance settings patch failed: " + e);
            }
        }

        // 行标题 = 锚点所在页面里（锚点自身的子物体除外）字数最多的 TMP_Text
        private static TMP_Text FindRowLabel(Component anchor)
        {
            try
            {
                // Searches the anchor's parent, including inactive children, and skips text under
                // the anchor itself; on equal lengths the first text found is kept, and null text
                // counts as length 0.
                Transform page = (anchor != null) ? anchor.transform.parent : null;
                if (page == null) return null;
                TMP_Text best = null;
                foreach (TMP_Text t in page.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (t == null) continue;
                    if (t.transform.IsChildOf(anchor.transform)) continue;  // 锚点里的文本不算行标题
                    if (best == null || (t.text != null && t.text.Length > (best.text != null ? best.text.Length : 0)))
                        best = t;
                }
                return best;
            }
            catch { return null; }
        }

        private static void AfterSettingsAwake(Settings __instance)
        {
            try
            {
                if (__instance == null) return;
                int inst = __instance.GetInstanceID();
                // Prevents a second row when Awake runs again on the same instance.
                if (_addedForInstance == inst) return;
                FieldInfo tf = AccessTools.Field(typeof(Settings), "_showTimer");
                Selection template = tf != null ? tf.GetValue(__instance) as Selection : null;
                if (template == null) { Probe.Append("skull enhance: 设置行模板（_showTimer）找不到 ✗"); return; }

                // 锚点 = 左栏「重置数据 / 重置动画数据」两枚按钮
                Button resetData = AccessTools.Field(typeof(Settings), "_resetData") != null ? AccessTools.Field(typeof(Settings), "_resetData").GetValue(__instance) as Button : null;
                Button resetCutscene = AccessTools.Field(typeof(Settings), "_resetCutsceneData") != null ? AccessTools.Field(typeof(Settings), "_resetCutsceneData").GetValue(__instance) as Button : null;
                if (resetData == null || resetCutscene == null) { Probe.Append("skull enhance: 左栏锚点按钮找不到 ✗"); return; }
                UnityEngine.RectTransform rdRow = resetData.GetComponent<UnityEngine.RectTransform>();
                UnityEngine.RectTransform rcRow = resetCutscene.GetComponent<UnityEngine.RectTransform>();
                if (rdRow == null || rcRow == null) { Probe.Append("skull enhance: 锚点 RectTransform 为空 ✗"); return; }
                // The step keeps its sign, so newY continues in the same direction; example: the
                // data button at y 300 and the cutscene button at 260 give a step of -40 and a
                // newY of 220.
                float rowStep = rcRow.position.y - rdRow.position.y;   // 两枚按钮之间的行距

                // 克隆 _showTimer 那一行，挂到 Settings 下
                GameObject row = UnityEngine.Object.Instantiate(template.gameObject, ((Component)__instance).transform, false);
                row.name = "SkullEnhanceRow";
                Selection sel = row.GetComponent<Selection>();
                if (sel == null) { Probe.Append("skull enhance: 克隆的行没有 Selection ✗"); return; }

                // 标题 = 本行里字数最多的 TMP_Text
                TMP_Text label = null;
                // The same longest-text rule as FindRowLabel, applied inside the clone, picks the
                // title.
                foreach (TMP_Text t in row.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (t == null) continue;
                    if (label == null || (t.text != null && t.text.Length > (label.text != null ? label.text.Length : 0)))
                        label = t;
                }

                // Index 0 is the On text and 1 the Off text, and SetValueWithoutNotify shows the
                // current state without calling Set during setup.
                sel.SetTexts(new List<string> { "开", "关" });
                sel.SetValueWithoutNotify(Enabled ? 0 : 1);
                // Every later change writes the config, and it takes effect only after a restart.
                sel.onValueChanged += (int v) => { SkullEnhance.Set(v == 0); };   // 值 0 == 开，1 == 关

                if (label != null) label.text = "头骨加强";

                // 对齐：把整行搬到「重置动画数据」下方一行，标题 X 对齐左栏的参照标题
                UnityEngine.RectTransform rootRt = row.GetComponent<UnityEngine.RectTransform>();
                UnityEngine.RectTransform titleRt = label != null ? label.GetComponent<UnityEngine.RectTransform>() : null;
                try
                {
                    // 参照标题 = 左栏里（「重置数据」按钮自身的子物体除外）字数最多的 TMP_Text
                    TMP_Text refTitle = null;
                    Transform leftCol = resetData.transform.parent;
                    if (leftCol != null)
                    {
                        foreach (TMP_Text t in leftCol.GetComponentsInChildren<TMP_Text>(true))
                        {
                            if (t == null) continue;
                            if (t.transform.IsChildOf(resetData.transform)) continue;   // 排除按钮自身的文本
                            if (refTitle == null || (t.text != null && t.text.Length > (refTitle.text != null ? refTitle.text.Length : 0)))
                                refTitle = t;
                        }
                    }
                    UnityEngine.RectTransform refRt = refTitle != null ? refTitle.GetComponent<UnityEngine.RectTransform>() : null;
                    FindRowLabel(resetCutscene);

                    float newY = rcRow.position.y + rowStep;                    // 锚点下方一行（绝对坐标）
                    // Moving the root by the title's offset places the title, not the row origin,
                    // at the reference title's X and at newY; without a title or reference, the
                    // root itself goes to the cutscene button's X and newY.
                    if (rootRt != null && titleRt != null && refRt != null)
                    {
                        Vector3 off = new Vector3(refRt.position.x - titleRt.position.x,
                                                  newY - titleRt.position.y, 0f);
                        rootRt.position += off;
                    }
                    else if (rootRt != null)
                    {
                        rootRt.position = new Vector3(rcRow.position.x, newY, rcRow.position.z);
                    }
                    Probe.Append("skull enhance: 开关行已对齐左栏（标签=" + (label != null ? label.text : "无") + "，行距 " + rowStep.ToString("0.#") + "，Y=" + newY.ToString("0") + "）");
                }
                catch (Exception pe) { Probe.Append("skull enhance: 开关行定位失败：" + pe.GetType().Name); }

                Probe.Append("skull enhance: 设置里已加入『头骨加强』开关 ✓（当前=" + (Enabled ? "开" : "关") + "，切换后重启游戏生效）");
                // Recorded only after the row has been built, so the early returns above leave a
                // later Awake free to try again.
                _addedForInstance = inst;

                Probe.Append("skull enhance: 设置里已加入『头骨加强』开关 ✓（当前=" + (Enabled ? "开" : "关") + "，切换后重启游戏生效）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skull enhance settings row failed: " + e);
            }
        }
    }
}
