/*
 * Adds a per-skull switch between a clone mode and a body mode for the two skulls in Skulls,
 * recognised by substring match on the held weapon's displayName. Harmony patches on
 * WeaponOption.Set add a text-table note, attach the toggle button and extend the passive text.
 * Patches on EffectInfo.Spawn open short time windows when a clone effect targets the player and,
 * in body mode, stop clone-like effects, while Instantiate patches destroy afterimage objects. The
 * TryAttackCharacter prefix uses those windows to drop or rebuild the player's Additional damage.
 * A throttled Tick keeps the right button visible, attaches or removes the skill damage bonus and
 * sweeps clones, all through shared static state that ResetRun clears at the start of a run.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Gear.Weapons;
using Characters.Player;
using FX;
using HarmonyLib;
using TMPro;
using UI.Inventory;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StrongerItems
{
    /// <summary>
    /// 修炼者-阵 / 魔神 两种头骨各加一个「分身/本体」切换按钮（挂在背包详情页的分类标签下方）。
    /// 默认「分身」：分身特效出现后的短窗口内，玩家的额外伤害改按技能伤害重建（非额外）。
    /// 切到「本体」：分身特效窗口内的额外伤害被拦截，分身召唤物、残影实例与分身特效被移除，
    ///   并施加技能伤害加成（修炼者-阵 ×1.8 / 魔神 ×2.6）。
    ///
    /// 头骨识别：读「装备在手上的武器」的 displayName——头骨一更换立刻反映到按钮上。
    /// </summary>
    internal static class SkullBodyModePatch
    {
        /// <summary>
        /// Matched as substrings in this order, so the first entry contained in a displayName wins;
        /// each entry is also the key used in BodyMode and Buttons.
        /// </summary>
        private static readonly string[] Skulls = { "修炼者-阵", "魔神" };

        /// <summary>各头骨当前模式：true = 「本体」模式（分身不出现，技能伤害 +%）；false = 「分身」模式</summary>
        private static readonly System.Collections.Generic.Dictionary<string, bool> BodyMode =
            new System.Collections.Generic.Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>();

        /// <summary>各头骨一个按钮对象。key="修炼者-阵" / "魔神"</summary>
        private static readonly System.Collections.Generic.Dictionary<string, GameObject> Buttons =
            new System.Collections.Generic.Dictionary<string, GameObject>();

        /// <summary>已写过旁注的文案 key，每个 key 只补一次</summary>
        private static readonly System.Collections.Generic.HashSet<string> NoteKeys =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Names already reported by the ghost scans; once it holds 30 entries, new names are no
        /// longer reported, though destroying continues.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _ghostNames =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Tick's body runs at most once per 0.05 s of unscaled time, about 20 times a second,
        /// whatever the frame rate or time scale.
        /// </summary>
        private const float TickInterval = 0.05f;
        /// <summary>
        /// Last player seen by Tick; the spawn, instantiate and attack patches return early while
        /// it is null, and DetachAmp needs it to remove the bonus.
        /// </summary>
        private static Characters.Character _player;
        /// <summary>
        /// The stat values currently attached for body mode, with the skull id they were built for;
        /// both are null whenever no bonus is attached.
        /// </summary>
        private static Characters.Stat.Values _ampValues;
        private static string _ampFor;
        /// <summary>
        /// Unscaled time before which Tick returns without doing anything.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// One budget shared by ApplyAmp (10), HideClones (20) and LogOnce (30), so each limit
        /// applies to the combined count, not to that caller alone.
        /// </summary>
        private static int _logCount;
        private static bool _noteGenieDone;
        private static bool _noteMadmanDone;

        /// <summary>
        /// Each patch group has its own try, so a missing or failing target only skips that group;
        /// the outer try catches anything else and reports it.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                // 主入口：背包详情页刷新物品槽时补旁注、挂按钮、追加介绍文本
                try
                {
                    // Looks up exactly the Set(Weapon) overload; all three handlers below read its
                    // weapon argument by name.
                    var set = AccessTools.Method(typeof(WeaponOption), nameof(WeaponOption.Set), new[] { typeof(Weapon) });
                    if (set != null)
                    {
                        // The prefix writes the description note before the original Set runs.
                        harmony.Patch(set,
                            prefix: new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(BeforeWeaponOptionSet))));
                        harmony.Patch(set,
                            postfix: new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(AfterWeaponOptionSet))));
                        // Runs after Set has filled the _passive label, so the appended line is
                        // not overwritten by that call.
                        harmony.Patch(set,
                            postfix: new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(AfterIntroText))));
                    }
                    else
                        Probe.Append("skull mode: WeaponOption.Set(Weapon) 没找到 ✗");
                }
                catch (Exception ex) { Probe.Append("skull mode: Tab 背包界面补丁失败 ✗ " + ex.GetType().Name); }

                // 特效生成：所有 Spawn 重载挂隐藏补丁，旧签名额外挂诊断/窗口补丁
                try
                {
                    int effectSpawnCount = 0;
                    // Every public instance overload named Spawn gets AfterSpawnHide; an overload
                    // that fails to patch is skipped silently and not counted.
                    foreach (var m in typeof(EffectInfo).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (m.Name != "Spawn") continue;
                        try
                        {
                            harmony.Patch(m,
                                postfix: new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(AfterSpawnHide))));
                            effectSpawnCount++;
                        }
                        catch { }
                    }
                    // The (Vector3, Character, float, float) overload also gets AfterEffectSpawn,
                    // whose target parameter Harmony binds by name to this overload's Character
                    // argument.
                    var spawnLegacy = AccessTools.Method(typeof(EffectInfo), nameof(EffectInfo.Spawn), new[] { typeof(Vector3), typeof(Character), typeof(float), typeof(float) });
                    if (spawnLegacy != null)
                        harmony.Patch(spawnLegacy, postfix: new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(AfterEffectSpawn))));
                    Probe.Append("skull mode: 特效生成诊断已挂（Spawn 重载 " + effectSpawnCount + " 个）✓");
                }
                catch (Exception ex) { Probe.Append("skull mode: 特效生成诊断失败 ✗ " + ex.GetType().Name); }

                // 残影也可能是预制体直接实例化出来的
                try
                {
                    // Only these four non-generic Object.Instantiate overloads are patched; any
                    // lookup that returns null is skipped and left out of the count.
                    var instGo = typeof(UnityEngine.Object).GetMethod("Instantiate", new[] { typeof(UnityEngine.Object) });
                    var instGoIP = typeof(UnityEngine.Object).GetMethod("Instantiate", new[] { typeof(UnityEngine.Object), typeof(UnityEngine.Transform) });
                    var instGoTf = typeof(UnityEngine.Object).GetMethod("Instantiate", new[] { typeof(UnityEngine.Object), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion) });
                    var instGoTfP = typeof(UnityEngine.Object).GetMethod("Instantiate", new[] { typeof(UnityEngine.Object), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion), typeof(UnityEngine.Transform) });
                    var instPostfix = new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(AfterInstantiate)));
                    int n = 0;
                    foreach (MethodInfo m in new[] { instGo, instGoIP, instGoTf, instGoTfP })
                    {
                        if (m == null) continue;
                        harmony.Patch(m, postfix: instPostfix);
                        n++;
                    }
                    Probe.Append("skull mode: Instantiate 诊断挂载 " + n + "/4");
                }
                catch (Exception ex) { Probe.Append("skull mode: Instantiate 诊断失败 ✗ " + ex.GetType().Name); }

                // 「分身伤害非额外」：挂在 Character.TryAttackCharacter 上，处理玩家的额外伤害
                try
                {
                    // MakeByRefType matches the ref Damage parameter, so BeforeTryAttack can
                    // replace the damage the original receives.
                    var tac = AccessTools.Method(typeof(Character), nameof(Character.TryAttackCharacter),
                        new[] { typeof(ITarget), typeof(Damage).MakeByRefType() });
                    if (tac != null)
                        harmony.Patch(tac,
                            prefix: new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(BeforeTryAttack))));
                    else
                        Probe.Append("skull mode: Character.TryAttackCharacter 没找到 ✗");
                }
                catch (Exception ex) { Probe.Append("skull mode: 分身伤害补丁失败 ✗ " + ex.GetType().Name); }

                try
                {
                    // Awake is looked up by name; its postfix only reports characters and changes
                    // nothing.
                    var aw = AccessTools.Method(typeof(Character), "Awake");
                    if (aw != null)
                        harmony.Patch(aw, postfix: new HarmonyMethod(AccessTools.Method(typeof(SkullBodyModePatch), nameof(AfterCharacterAwake))));
                }
                catch (Exception ex) { Probe.Append("skull mode: Character.Awake 诊断补丁失败 ✗ " + ex.GetType().Name); }

                // Tick throttles itself with _nextTick, so how often Ticker calls it only sets the
                // upper rate.
                Ticker.Register(Tick);

                Probe.Append("skull mode: 已启动（修炼者-阵 / 魔神「力量」下方按钮：分身/本体切换；分身伤害非额外；本体不出现分身，只加技能伤害 修炼者-阵 +80% / 魔神 +160%）");
            }
            catch (Exception ex)
            {
                (Plugin.Log as ManualLogSource)?.LogError("[STRONGERITEMS] skull mode install failed: " + ex);
                Probe.Append("skull mode: 安装失败 ✗ " + ex.Message);
            }
        }

        /// <summary>
        /// Clears per-run state so every skull starts again in clone mode. DetachAmp must run
        /// before _player is nulled, because it removes the bonus through _player.stat.
        /// </summary>
        internal static void ResetRun()
        {
            BodyMode.Clear();
            Logged.Clear();
            _awakeLogged.Clear();
            _awakeLogCount = 0;
            _lastCloneSweep = 0f;
            _cloneSweepLog = 0;
            DetachAmp();
            _player = null;
            _logCount = 0;
            _noteGenieDone = false;
            _noteMadmanDone = false;
            _hideLog = 0;
            _instLog = 0;
        }

        /// <summary>
        /// Repeats Install's method lookups and reports which are found; the attack lookup here
        /// passes no parameter types.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                var setP = AccessTools.Method(typeof(WeaponOption), nameof(WeaponOption.Set), new[] { typeof(Weapon) });
                var attackP = AccessTools.Method(typeof(Character), nameof(Character.TryAttackCharacter));
                Probe.Append("self-check skull mode: WeaponOption.Set=" + (setP != null ? "ok" : "MISSING") +
                             ", Character.TryAttackCharacter=" + (attackP != null ? "ok" : "MISSING") + " -> PASS");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check skull mode failed: " + ex.Message);
            }
        }

        // ---------------- 按钮（WeaponOption.Set 补丁触发刷新） ----------------

        private static void AfterWeaponOptionSet(WeaponOption __instance, Weapon weapon)
        {
            try
            {
                // A null weapon gives a null displayName, which SkullId maps to null, so only the
                // two skulls get a button.
                var id = SkullId(weapon != null ? weapon.displayName : null);
                if (id == null) return;   // 其它武器不处理
                _lastSkullSetAt = Time.unscaledTime;
                WeaponOption like = __instance;
                // CreateButton reuses the button stored for this id, so repeated Set calls move
                // and refresh one object instead of creating more.
                CreateButton(like, id);
            }
            catch (Exception ex)
            {
                // LogOnce draws on the shared _logCount budget.
                LogOnce("按钮创建失败: " + ex.Message);
            }
        }

        /// <summary>这把武器是哪种头骨（没有返回 null）。用 displayName，不读物体名字。</summary>
        private static string SkullId(string displayName)
        {
            // Ordinal substring search: a displayName containing "魔神" anywhere returns "魔神"; null
            // or empty returns null.
            if (string.IsNullOrEmpty(displayName)) return null;
            for (int i = 0; i < Skulls.Length; i++)
                if (displayName.IndexOf(Skulls[i], StringComparison.Ordinal) >= 0) return Skulls[i];
            return null;
        }

        /// <summary>Character.Awake 诊断：记下新生成的召唤物/疑似分身角色的 type 和有无 Minion 组件。</summary>
        private static int _awakeLogCount;
        /// <summary>
        /// Instance IDs already reported, so each character appears at most once per run.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _awakeLogged = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Report only: picks characters that look like clones by name, or whose type is Minion,
        /// contains "Minion", or is Character, and skips the tracked player.
        /// </summary>
        private static void AfterCharacterAwake(Character __instance)
        {
            try
            {
                if (__instance == null) return;

                var rawName = (__instance as UnityEngine.Object)?.name ?? "";
                bool looksClone = LooksLikeClone(__instance);
                bool looksClone2 = __instance.type == Character.Type.Minion || __instance.type.ToString().IndexOf("Minion", StringComparison.OrdinalIgnoreCase) >= 0
                                   || __instance.type == Character.Type.Character;
                if (!looksClone && !looksClone2) return;
                if (__instance == _player) return;       // 玩家自己
                // HashSet.Add returns false for an ID already seen, which ends the method for
                // repeats.
                if (!_awakeLogged.Add(((UnityEngine.Component)__instance).GetInstanceID())) return;
                // At most 25 reports per run; the counter is reset in ResetRun.
                if (_awakeLogCount >= 25) return;
                _awakeLogCount++;

                Probe.Append("skull mode: 新角色 '" + rawName + "' type=" + __instance.type +
                             " 有Minion=" + (((UnityEngine.Component)__instance).GetComponent<Minion>() != null));
            }
            catch { }
        }

        // ---------------- 特效诊断 ----------------

        private static int _effectSpawnLog;
        /// <summary>
        /// End times of the damage windows in unscaled seconds; BeforeTryAttack uses
        /// _cloneWindowUntil in clone mode and _bodyWindowUntil in body mode.
        /// </summary>
        private static float _cloneWindowUntil;
        private static float _bodyWindowUntil;
        /// <summary>
        /// Shared report budget for AfterEffectSpawn (10), BeforeTryAttack (20) and AfterSpawnHide
        /// (30); each check compares against the combined count.
        /// </summary>
        private static int _windowLogs;

        /// <summary>
        /// Acts only on effects whose target is the tracked player while the player holds one of
        /// the two skulls.
        /// </summary>
        private static void AfterEffectSpawn(EffectInfo __instance, Character target)
        {
            try
            {
                if (_player == null || target != _player) return;
                string id = CurrentSkull(_player);
                if (id == null) return;   // 只看头骨玩家的特效

                // EffectName returns "?" when it cannot find a name, which triggers the
                // animation-field fallback below.
                string n = EffectName(__instance);
                // 兜底：effect 字段取不到名字时，从 animation 字段取一次
                if (n == "?")
                {
                    try
                    {
                        // Reads a field named "animation" by reflection and then its name
                        // property; any failure leaves n as "?".
                        var animField = __instance.GetType().GetField("animation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        object an = animField != null ? animField.GetValue(__instance) : null;
                        if (an != null)
                        {
                            var an2 = an.GetType().GetProperty("name");
                            string s3 = an2 != null ? an2.GetValue(an) as string : null;
                            if (!string.IsNullOrEmpty(s3)) n = s3;
                        }
                    }
                    catch { }
                }
                // Narrower keyword list than IsCloneEffectName: "clone" and "lamp" do not open a
                // window here.
                bool isClone = n.IndexOf("illusion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("bunsin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("bunshin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("분신", StringComparison.Ordinal) >= 0;
                if (isClone)
                {
                    // 分身特效：开一个 2.5 秒窗口，窗口内的额外伤害按当前模式处理
                    bool wasBody = BodyMode.TryGetValue(id, out var b) && b;
                    var now = Time.unscaledTime;
                    // Each clone effect pushes the window 2.5 s past its own time: an effect at
                    // t=10.0 covers hits until 12.5, and a second one at 11.0 extends that to
                    // 13.5.
                    _cloneWindowUntil = now + 2.5f;
                    if (wasBody) _bodyWindowUntil = now + 2.5f;
                    if (_windowLogs < 10) { _windowLogs++; Probe.Append("skull mode: 分身特效 '" + n + "'（头骨=" + id + "）⇒ 2.5 秒窗口（模式=" + (wasBody ? "本体" : "分身") + "）"); }
                    return;
                }
                // Non-clone player effects are reported up to 30 times, and only as a report.
                if (_effectSpawnLog >= 30) return;
                _effectSpawnLog++;
                bool mode = BodyMode.TryGetValue(id, out var m) && m;
                Probe.Append("skull mode: 玩家特效生成 '" + n + "'（头骨=" + id + "，模式=" + (mode ? "本体" : "分身") + "）");
            }
            catch { }
        }

        // ---------------- 切换 ----------------

        private static void Toggle(string id)
        {
            // A missing entry counts as clone mode, so the first toggle of a skull switches it to
            // body mode.
            if (string.IsNullOrEmpty(id)) return;
            bool was = BodyMode.TryGetValue(id, out var b) && b;
            BodyMode[id] = !was;
            // Names the new mode: was true means the skull has just switched back to "分身".
            Probe.Append("skull mode: " + id + " 切换到「" + (was ? "分身" : "本体") + "」");
            // Refreshes the existing button's text and colour with the same colours CreateButton
            // uses, so both paths agree.
            if (Buttons.TryGetValue(id, out var btn) && btn != null)
            {
                var txt = btn.GetComponentInChildren<TMP_Text>();
                if (txt != null) txt.text = Label(id);
                var img = btn.GetComponent<Image>();
                if (img != null)
                    img.color = !was ? new Color(0.78f, 0.33f, 0.13f, 0.95f) : new Color(0.30f, 0.30f, 0.36f, 0.95f);
            }
        }

        /// <summary>在背包详情页的分类标签下方挂一个按钮（自带 Canvas + GraphicRaycaster，保证可点到）</summary>
        private static GameObject CreateButton(WeaponOption option, string id)
        {
            // The private _category label is read by reflection; if the field is missing the ?.
            // yields null and the code falls back to the parent Canvas, then to the option's own
            // transform.
            TMP_Text label = (TMP_Text)AccessTools.Field(typeof(WeaponOption), "_category")?.GetValue(option);
            Canvas canvas = label != null ? label.canvas : option.GetComponentInParent<Canvas>();
            Transform parent = label != null ? label.transform : canvas != null ? canvas.transform : option.transform;
            // Missing entry means clone mode, which sets the initial colour.
            bool bodyMode = BodyMode.TryGetValue(id, out var bm) && bm;

            GameObject btn;
            // One GameObject per skull id, created again if the stored one was destroyed, which
            // Unity's null check detects.
            if (!Buttons.TryGetValue(id, out btn) || btn == null)
            {
                // The "StrongerItemsSkullModeButton" prefix is what PollPointerDiag uses to spot a
                // click on the button, so renaming it breaks that path.
                btn = new GameObject("StrongerItemsSkullModeButton_" + (id == "魔神" ? "Madman" : "Monk"),
                    typeof(RectTransform), typeof(Image), typeof(Button), typeof(CanvasGroup));
                var cg = btn.GetComponent<CanvasGroup>();
                cg.blocksRaycasts = true;
                cg.interactable = true;

                // Its own Canvas with overrideSorting at order 200, plus a GraphicRaycaster, draws
                // the button above the detail panel and lets it receive pointer raycasts itself.
                var cv = btn.AddComponent<Canvas>();
                cv.overrideSorting = true;
                cv.sortingOrder = 200;  // 盖过详情页的文字/面板，保证可点到
                btn.AddComponent<GraphicRaycaster>();
                Buttons[id] = btn;
            }

            // SetParent with worldPositionStays false keeps the local layout values below
            // meaningful in the new parent.
            if (btn.transform.parent != parent) btn.transform.SetParent(parent, false);

            // 140×30 box anchored at the parent's bottom centre with a top pivot, so its top edge
            // sits 8 units below the label's bottom edge.
            var rt = (RectTransform)btn.transform;
            rt.sizeDelta = new Vector2(140f, 30f);
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 1f);           // 按钮上边齐标签底边
            rt.anchoredPosition = new Vector2(0f, -8f); // 标签底边之下一点
            rt.localScale = Vector3.one;
            // As the last sibling it is drawn after, and above, the other children of the parent.
            rt.SetAsLastSibling();
            // 父物体不是标签时：按标签位置往下偏移摆放
            if (label != null && parent != label.transform)
                ((RectTransform)btn.transform).position = label.transform.position + new Vector3(0f, -22f, 0f);

            // Reports placement only when the detail page changes to the other skull, not on every
            // refresh.
            if (_createdFor != id)
            {
                _createdFor = id;
                var r = (RectTransform)btn.transform;
                var corners = new Vector3[4];
                // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so the
                // report shows corners[0] to corners[2] as the diagonal.
                r.GetWorldCorners(corners);
                Probe.Append("skull mode: 详情页识别 " + id + " ⇒ 按钮已挂（label=" + (label != null ? "有" : "无") +
                             "，canvas=" + (canvas != null ? canvas.renderMode.ToString() : "无") +
                             "，rect=" + r.rect + "，" + corners[0] + "~" + corners[2] + "）");
            }

            // 绑定/更新点击：每次都重挂
            var bid = id;
            var button = btn.GetComponent<Button>();
            // Set runs on every refresh; without clearing, each refresh would add another Toggle,
            // and two listeners would flip the mode twice per click and cancel out.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => Toggle(bid));

            var img = btn.GetComponent<Image>();
            img.raycastTarget = true;
            // Same colour choice as Toggle, so the button reflects the stored mode after each
            // refresh.
            img.color = bodyMode ? new Color(0.78f, 0.33f, 0.13f, 0.95f) : new Color(0.30f, 0.30f, 0.36f, 0.95f); // 分身=偏灰，本体=偏暖橙

            var txt = btn.GetComponentInChildren<TMP_Text>();
            // The text child is created once; later calls find it through GetComponentInChildren.
            if (txt == null)
            {
                var g = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                g.transform.SetParent(btn.transform, false);
                txt = g.GetComponent<TextMeshProUGUI>();
                txt.fontSize = 16f;
                txt.alignment = TextAlignmentOptions.Center;
                // Text ignores raycasts so clicks land on the button's Image.
                txt.raycastTarget = false;
                var trt = (RectTransform)g.transform;
                // Zero anchors and offsets stretch the text over the whole button.
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            }
            txt.text = Label(id);
            // Tick hides it again on the next pass if the held skull is the other one.
            btn.SetActive(true);
            return btn;
        }

        private static string Label(string id)
        {
            bool bm = BodyMode.TryGetValue(id, out var x) && x;
            // Text matches the stored mode; a missing entry shows the clone-mode label.
            return bm ? "本体（+伤害）" : "分身（非额外）";
        }

        /// <summary>
        /// Passing null hides every button; otherwise all but the named skull's button are hidden.
        /// </summary>
        private static void HideButton(string except)
        {
            foreach (var kv in Buttons)
            {
                if (kv.Value == null || kv.Key == except) continue;
                if (kv.Value.activeSelf) kv.Value.SetActive(false);
            }
        }

        /// <summary>
        /// Only shows an existing button; buttons are created solely by CreateButton from the Set
        /// patch.
        /// </summary>
        private static void ShowButton(string id)
        {
            if (Buttons.TryGetValue(id, out var btn) && btn != null && !btn.activeSelf)
                btn.SetActive(true);
        }

        /// <summary>
        /// Destroys every stored button and empties the map, so the next Set call creates fresh
        /// ones.
        /// </summary>
        private static void RemoveButton()
        {
            foreach (var kv in Buttons)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            Buttons.Clear();
        }

        // ---------------- Tick：显示/隐藏 + 施加/摘掉百分比 + 清理分身 ----------------

        private static string _createdFor;
        /// <summary>
        /// Counts click reports, capped at 12.
        /// </summary>
        private static int _clickDiag;
        private static float _lastSkullSetAt;
        private static float _lastCloneLogAt;
        private static int _cloneLogCount;

        /// <summary>
        /// 鼠标点击时读一次 EventSystem.RaycastAll（只读，不拦截点击），记日志（每局 12 次），
        /// 命中本模组按钮且按钮不在最上层（收不到点击事件）时直接执行切换。
        /// </summary>
        private static void PollPointerDiag()
        {
            try
            {
                // GetMouseButtonDown is true only in the frame the left button went down, and this
                // runs only on Tick's throttled passes.
                if (!Input.GetMouseButtonDown(0)) return;
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (es == null) return;

                // Builds pointer data at the mouse position and collects every raycaster's hits
                // into the list, without sending any event.
                var data = new UnityEngine.EventSystems.PointerEventData(es);
                data.position = Input.mousePosition;
                var hits = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
                es.RaycastAll(data, hits);
                string names = "";
                bool hitButton = false;
                // Only the first four hits are named and checked for the button prefix, so a
                // button lying deeper in the hit list is not recognised.
                for (int i = 0; i < hits.Count && i < 4; i++)
                {
                    var go = hits[i].gameObject;
                    names += (i > 0 ? " | " : "") + go.name;
                    if (go.name != null && go.name.StartsWith("StrongerItemsSkullModeButton", StringComparison.Ordinal))
                        hitButton = true;
                }

                if (_clickDiag < 12)
                {
                    _clickDiag++;
                    Probe.Append("skull mode: 鼠标点击 pos=" + Input.mousePosition +
                                 " 射线命中 " + hits.Count + " 层：" + (names == "" ? "无" : names) +
                                 " 命中按钮=" + hitButton);
                }

                if (!hitButton) return;
                // Finds which active button the hit belongs to, either the button or one of its
                // children, and toggles only that skull, unless the button is the top hit and its
                // own click listener will toggle it on release.
                foreach (var kv in Buttons)
                {
                    if (kv.Value == null) continue;
                    if (!kv.Value.activeInHierarchy) continue;
                    bool inside = hits.Exists(h =>
                        h.gameObject == kv.Value ||
                        (h.gameObject != null && h.gameObject.transform.IsChildOf(kv.Value.transform)));
                    if (inside) { if (!hits[0].gameObject.transform.IsChildOf(kv.Value.transform)) Toggle(kv.Key); return; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the per-tick chain: click check, then button visibility for the held skull, then,
        /// in body mode only, bonus, clone removal and ghost scans.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                var now = Time.unscaledTime;
                // Throttle against unscaled time, so pausing or slow motion does not change the
                // rate.
                if (now < _nextTick) return;
                _nextTick = now + TickInterval;

                PollPointerDiag();

                var pl = ItemCopies.CurrentPlayer();
                // Without a player, all buttons are hidden and any bonus is removed before
                // returning.
                if (pl == null) { HideButton(null); DetachAmp(); return; }
                _player = pl;

                var skull = CurrentSkull(pl);
                if (skull == null) { HideButton(null); DetachAmp(); return; }

                // Hide the other skull's button first, then show this one, so at most one stays
                // visible.
                HideButton(skull);
                ShowButton(skull);
                var bodyMode = BodyMode.TryGetValue(skull, out var bm) && bm;

                // Clone mode needs no per-tick work beyond removing a bonus left over from body
                // mode.
                if (!bodyMode) { DetachAmp(); return; }

                // The bonus is rebuilt only when _ampFor differs from the skull, so repeated ticks
                // do not stack it.
                ApplyAmp(pl, skull);                    // 本体倍率（内部用 _ampFor 防重复叠加）
                HideClones(pl);
                // Each scan below has its own interval on top of Tick's 0.05 s throttle.
                PollGhostRoots();
                ScanGhostRenderers(pl);
                LogNearbyCharacters(pl);
            }
            catch { }
        }

        /// <summary>玩家当前主武器是哪种头骨（都不是返回 null）</summary>
        private static string CurrentSkull(Character pl)
        {
            try
            {
                // Null-conditional chain through inventory to the current weapon; any missing link
                // or exception gives null.
                var w = pl.playerComponents?.inventory?.weapon?.current;
                return w != null ? SkullId(w.displayName) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Attaches a Percent SkillAttackDamage value: 2.6 for 魔神, 1.8 for the other skull.
        /// </summary>
        private static void ApplyAmp(Character pl, string id)
        {
            double inc = id == "魔神" ? 2.6 : 1.8;
            // Switching skull in body mode, for example from 修炼者-阵 to 魔神, detaches the 1.8 value
            // and attaches 2.6; the same skull only refreshes.
            if (_ampFor != id)
            {
                DetachAmp();
                _ampValues = new Characters.Stat.Values(
                    new Characters.Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.SkillAttackDamage, inc));
                if (pl.stat != null) pl.stat.AttachValues(_ampValues);
                _ampFor = id;
                if (_logCount < 10) { _logCount++; Probe.Append("skull mode: " + id + " 本体模式 ⇒ 技能伤害 ×" + inc.ToString("0.##") + "（分身不再出现）"); }
            }
            // Stat refresh is requested on every body-mode tick, not only when values change.
            if (pl.stat != null) { pl.stat.Update(); pl.stat.SetNeedUpdate(); }
        }

        /// <summary>
        /// Removes the bonus through the tracked player and always clears both fields, even if
        /// _player is null or detaching throws, so the next ApplyAmp attaches fresh values.
        /// </summary>
        private static void DetachAmp()
        {
            try
            {
                if (_ampValues != null && _player != null && _player.stat != null)
                {
                    _player.stat.DetachValues(_ampValues);
                    _player.stat.Update();
                    _player.stat.SetNeedUpdate();
                }
            }
            catch { }
            _ampValues = null;
            _ampFor = null;
        }

        /// <summary>在头骨详情的被动说明文本后直接追加本模组说明</summary>
        private static void AfterIntroText(WeaponOption __instance, Weapon weapon)
        {
            try
            {
                // Only the two skulls' detail pages get the extra line.
                if (weapon == null) return;
                var skull = SkullId(weapon.displayName);
                if (skull == null) return;            // 只在本模组处理的头骨详情里追加
                var field = AccessTools.Field(typeof(WeaponOption), "_passive");
                if (field == null) { LogOnce("_passive 字段没找到"); return; }
                var label = field.GetValue(__instance) as TMPro.TMP_Text;
                if (label == null) return;
                string txt = label.text ?? string.Empty;
                // Set runs on every refresh; this marker check stops the line being added again
                // while the label still carries it.
                if (txt.IndexOf("（本模组：本体模式", StringComparison.Ordinal) >= 0) return; // 已追加过
                string bonus = skull == "魔神" ? "+160%" : "+80%";
                label.text = txt + "\n<color=#F25D1C>（本模组：本体模式分身不再出现，技能伤害 " + bonus +
                             "；分身模式分身伤害改为非额外伤害）</color>";
                Probe.Append("skull mode: 头骨介绍文本已直接追加（" + skull + "，" + label.GetType().Name + "）");
            }
            catch (Exception ex)
            {
                Probe.Append("skull mode: 介绍文本追加失败 " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// WeaponOption.Set 前往游戏文案表的 weapon/&lt;name&gt;/desc 追加一行旁注（每个 key 只补一次）。
        /// </summary>
        private static void BeforeWeaponOptionSet(Weapon weapon)
        {
            try
            {
                // The key uses weapon.name while the skull check uses displayName.
                if (weapon == null || string.IsNullOrEmpty(weapon.name)) return;
                string skull = SkullId(weapon.displayName);
                if (skull == null) return;                    // 只给本模组处理的头骨写

                // Removes trailing "(Clone)" so an instance name maps to its text key, for example
                // "X(Clone)" gives "weapon/X/desc".
                string stripped = StripCloneSuffix(weapon.name);
                string key = "weapon/" + stripped + "/desc";
                // NoteKeys is not cleared by ResetRun, so each key gets the note at most once per
                // session.
                if (NoteKeys.Contains(key)) return;           // 同一把头骨 key 固定：补一次就行
                NoteKeys.Add(key);

                string bonus = skull == "魔神" ? "+160%" : "+80%";
                string note = "本体模式：分身不再出现，" + bonus + " 技能伤害（分身模式：分身伤害改为非额外伤害，可暴击）";
                // ItemTextPatch writes the note under this key.
                ItemTextPatch.AppendNoteByKey(key, note);
                Probe.Append("skull mode: 头骨介绍旁注 key='" + key + "'（" + skull + "）已处理");
            }
            catch (Exception ex)
            {
                Probe.Append("skull mode: 头骨介绍旁注失败：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static Weapon CurrentWeapon(Character pl)
        {
            try { return pl.playerComponents?.inventory?.weapon?.current; }
            catch { return null; }
        }

        /// <summary>本体模式：每 0.1 秒扫一遍场景根物体，名字像残影预制体的直接销毁。</summary>
        private static void PollGhostRoots()
        {
            try
            {
                // Own 0.1 s interval, so it runs on roughly every other tick.
                if (Time.unscaledTime - _lastRootPoll < 0.1f) return;
                _lastRootPoll = Time.unscaledTime;

                // FindObjectsOfType returns active objects only; only top-level transforms are
                // checked and destroyed.
                foreach (var tf in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (tf == null || tf.parent != null) continue;
                    string nm = StripCloneSuffix((tf as UnityEngine.Component)?.gameObject != null ? ((UnityEngine.Object)((UnityEngine.Component)tf).gameObject).name : "");
                    if (!IsGhostPrefabName(nm)) continue;
                    // Reports the first sighting of each name; the destroy report below comes on
                    // every match.
                    if (_ghostNames.Count < 30 && _ghostNames.Add(nm)) Probe.Append("skull mode: 生成点拦截残影根 '" + nm + "'");
                    Probe.Append("skull mode: 本体模式 ⇒ 销毁残影根 '" + nm + "'");
                    // Unity's Destroy removes the object at the end of the frame.
                    UnityEngine.Object.Destroy((UnityEngine.Object)((UnityEngine.Component)tf).gameObject);
                }
            }
            catch { }
        }

        private static float _lastGhostScan;
        private static float _lastRootPoll;
        private static float _lastCloneSweep;
        private static int _cloneSweepLog;

        /// <summary>本体模式：每 0.5 秒扫一遍场上的 SpriteRenderer（跳过玩家自己），
        /// 名字带 Genie 的记为候选，名字像残影预制体的连根销毁。</summary>
        private static void ScanGhostRenderers(Character pl)
        {
            try
            {
                // Own 0.5 s interval, since searching every SpriteRenderer is costly.
                if (Time.unscaledTime - _lastGhostScan < 0.5f) return;
                _lastGhostScan = Time.unscaledTime;

                foreach (var sr in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>())
                {
                    if (sr == null || sr.transform == null) continue;
                    var tf = sr.transform;
                    // The player's own sprites and children are never candidates.
                    if (pl != null && (tf == pl.transform || tf.IsChildOf(pl.transform))) continue;

                    string nm = StripCloneSuffix(tf.gameObject != null ? tf.gameObject.name : "");
                    string root = StripCloneSuffix(tf.root != null ? tf.root.name : "");
                    // A match on either the sprite's object name or its root's name counts as an
                    // afterimage.
                    bool ghost = IsGhostPrefabName(nm) || IsGhostPrefabName(root);
                    // Names with "Genie" but no afterimage match are only reported, never
                    // destroyed.
                    if (nm.IndexOf("Genie", StringComparison.OrdinalIgnoreCase) < 0 &&
                        root.IndexOf("Genie", StringComparison.OrdinalIgnoreCase) < 0 && !ghost) continue;

                    if (_ghostNames.Count < 30 && _ghostNames.Add(nm + "/" + root))
                        Probe.Append("skull mode: 场上残影候选 '" + nm + "'（root '" + root + "'）");
                    if (ghost)
                    {
                        Probe.Append("skull mode: 本体模式 ⇒ 销毁残影 '" + nm + "'（root '" + root + "'）");
                        // Destroys the whole top-level object, not just the sprite.
                        UnityEngine.Object.Destroy(tf.root != null ? tf.root.gameObject : tf.gameObject);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Broader than the list in AfterEffectSpawn: it also accepts "clone" and "lamp".
        /// </summary>
        private static bool IsCloneEffectName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            return n.IndexOf("illusion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("bunsin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("bunshin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("clone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("lamp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("분신", StringComparison.Ordinal) >= 0;
        }

        private static int _nearbyLogCount;
        private static float _lastNearbyLogAt;

        /// <summary>本体模式诊断：每秒一次（每局最多 12 次）统计玩家 12 单位内的角色名与数量。</summary>
        private static void LogNearbyCharacters(Character pl)
        {
            try
            {
                // At most 12 reports per run and one per second.
                if (_nearbyLogCount >= 12) return;
                if (Time.unscaledTime - _lastNearbyLogAt < 1f) return;
                _lastNearbyLogAt = Time.unscaledTime;
                _nearbyLogCount++;

                var counts = new System.Collections.Generic.Dictionary<string, int>();
                foreach (var c in UnityEngine.Object.FindObjectsOfType<Character>())
                {
                    if (c == null || c == pl || c.transform == null) continue;
                    // Vector2.Distance ignores z, so this is a flat 12-unit radius around the
                    // player.
                    if (Vector2.Distance(c.transform.position, pl.transform.position) > 12f) continue;
                    string nm = c.name ?? "?";
                    // TryGetValue leaves cnt at 0 for a new name, so the first one stores 1.
                    counts.TryGetValue(nm, out var cnt);
                    counts[nm] = cnt + 1;
                }

                var parts = new System.Collections.Generic.List<string>();
                foreach (var kv in counts) parts.Add(kv.Key + "×" + kv.Value);
                Probe.Append("skull mode: 本体侦察 周围 " + parts.Count + " 种角色：" + string.Join(" | ", parts.ToArray()));
            }
            catch { }
        }

        /// <summary>残影预制体名判定：Genie_3_Dash / Genie_3_AttackC / 含「afterimage」「잔상」。</summary>
        private static bool IsGhostPrefabName(string s)
        {
            // Ordinal case-insensitive substring test on already stripped names; null or empty is
            // never an afterimage.
            if (string.IsNullOrEmpty(s)) return false;
            return s.IndexOf("Genie_3_Dash", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   s.IndexOf("Genie_3_AttackC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   s.IndexOf("afterimage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   s.IndexOf("잔상", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Despawns at most one clone found through the player's minion leader per tick, then,
        /// every 0.15 s, searches all characters for clones the leader does not list.
        /// </summary>
        private static void HideClones(Character pl)
        {
            try
            {
                var minions = pl.playerComponents != null ? pl.playerComponents.minionLeader : null;
                if (minions == null) return;

                Minion toDespawn = null;
                System.Collections.Generic.List<string> minionList = null;
                foreach (var m in minions.GetMinionEnumerable())
                {
                    if (m == null || m.character == null) continue;
                    if (minionList == null) minionList = new System.Collections.Generic.List<string>();
                    minionList.Add(m.name + "=" + m.character.name);
                    // The break stops at the first clone, so further minions are neither listed
                    // nor despawned until the next tick.
                    if (LooksLikeClone(m.character)) { toDespawn = m; break; }
                }

                // 诊断（节流）：列出场上召唤物
                if (minionList != null && Time.unscaledTime - _lastCloneLogAt > 1.5f && _cloneLogCount < 15)
                {
                    // Minion list reported at most once per 1.5 s and 15 times in total.
                    _lastCloneLogAt = Time.unscaledTime;
                    _cloneLogCount++;
                    Probe.Append("skull mode: 本体模式 场上召唤物 " + minionList.Count + " 个：" + string.Join(" | ", minionList.ToArray()));
                }

                if (toDespawn != null)
                {
                    toDespawn.DespawnImmediately();
                    if (_logCount < 20) { _logCount++; Probe.Append("skull mode: 本体模式 ⇒ 已收起分身 '" + toDespawn.name + "'"); }
                }

                // 兜底（节流）：按角色名再扫一次场上的分身
                if (Time.unscaledTime - _lastCloneSweep >= 0.15f)
                {
                    // The sweep shares _lastCloneSweep, which ResetRun resets to 0.
                    _lastCloneSweep = Time.unscaledTime;
                    var clones = UnityEngine.Object.FindObjectsOfType<Character>();
                    foreach (var c2 in clones)
                    {
                        // A character is removed only if it is not the player, has health, is not
                        // a CoopGuard copy, has a clone-like name, and is a Minion by type or
                        // component.
                        if (c2 == null || c2 == pl || c2.health == null) continue;
                        if (CoopGuard.IsCopy(c2)) continue;
                        if (!LooksLikeClone(c2)) continue;
                        if (c2.type != Character.Type.Minion && c2.GetComponent<Minion>() == null) continue;
                        if (_cloneSweepLog < 12) { _cloneSweepLog++; Probe.Append("skull mode: 本体模式 ⇒ 扫到分身 '" + c2.name + "' type=" + c2.type + "，已移除"); }
                        var mn = c2.GetComponent<Minion>();
                        // Minions are despawned through their own method; other matches are
                        // destroyed outright.
                        if (mn != null) mn.DespawnImmediately();
                        else if (c2.gameObject != null) UnityEngine.Object.Destroy(c2.gameObject);
                    }
                }
            }
            catch { }
        }

        /// <summary>从 EffectInfo 的 effect 字段读名字，取不到返回 "?"</summary>
        private static string EffectName(EffectInfo info)
        {
            try
            {
                // Reads the "effect" field by reflection; if its value has no name property, the
                // type name is returned instead.
                if (info == null) return "?";
                var f = info.GetType().GetField("effect", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                object eff = f != null ? f.GetValue(info) : null;
                if (eff == null) return "?";
                var p = eff.GetType().GetProperty("name");
                return p != null ? (p.GetValue(eff) as string ?? "?") : eff.GetType().Name;
            }
            catch { return "?"; }
        }

        // ---------------- 实例化 / 特效隐藏 ----------------

        private static int _instLog;

        /// <summary>本体模式：记录新实例化的对象，名字像残影预制体的立即销毁。</summary>
        private static void AfterInstantiate(UnityEngine.Object __result)
        {
            try
            {
                // This runs after every patched Instantiate in the game, so the cheap checks come
                // first.
                if (__result == null) return;
                if (_player == null || _player.health == null) return;
                string gid = CurrentSkull(_player);
                if (gid == null) return;
                if (!(BodyMode.TryGetValue(gid, out var gb) && gb)) return;
                // After 60 counted instantiations in a run, the method returns here, so both the
                // report and the afterimage destroy stop until ResetRun.
                if (_instLog >= 60) return;
                _instLog++;

                // Stripping makes "Genie_3_Dash(Clone)" match the afterimage name test.
                string m = StripCloneSuffix(__result.name);
                Probe.Append("skull mode: Instantiate '" + m + "'（" + gid + " 本体）");
                if (IsGhostPrefabName(m))
                {
                    Probe.Append("skull mode: 本体模式 ⇒ 已销毁残影实例 '" + m + "'");
                    UnityEngine.Object.Destroy(__result);
                }
            }
            catch { }
        }

        /// <summary>本体模式：FX.EffectInfo.Spawn 生成的特效若按名字（特效名/对象名/子物体名）判定为分身相关，立即停止。</summary>
        private static int _hideLog;

        /// <summary>
        /// Same fallback as AfterEffectSpawn: effect name first, then the animation field's name,
        /// otherwise "?".
        /// </summary>
        private static string EffectNameFull(EffectInfo info)
        {
            string n = EffectName(info);
            if (n != "?") return n;
            try
            {
                var f = info.GetType().GetField("animation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var an = f != null ? f.GetValue(info) : null;
                var an2 = an != null ? an.GetType().GetProperty("name") : null;
                string s = an2 != null ? an2.GetValue(an) as string : null;
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch { }
            return n;
        }
        /// <summary>
        /// Body mode only: the effect's name, its spawned object name and up to five child names
        /// are tested, and on a match the pooled instance is stopped.
        /// </summary>
        private static void AfterSpawnHide(EffectInfo __instance, EffectPoolInstance __result)
        {
            try
            {
                if (__result == null) return;
                if (_player == null || _player.health == null) return;
                string id = CurrentSkull(_player);
                if (id == null) return;
                if (!(BodyMode.TryGetValue(id, out var b) && b)) return;

                string n = EffectNameFull(__instance);
                string objn = "";
                try { objn = StripCloneSuffix(__result.gameObject != null ? ((UnityEngine.Object)__result.gameObject).name : ""); } catch { }
                // True when the effect field is empty; used only in the reports.
                bool effDerefNull = false; try { var pEff = ((object)__instance).GetType().GetField("effect", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); effDerefNull = (pEff != null ? pEff.GetValue(__instance) : null) == null; } catch { }
                string childNames = ""; int childCount = 0;
                try
                {
                    if (__result.gameObject != null)
                    {
                        var tfs = __result.gameObject.GetComponentsInChildren<Transform>(true);
                        // GetComponentsInChildren(true) includes inactive objects and lists the
                        // root first; of the first six entries, the root is skipped, so at most
                        // five names are joined with "|".
                        for (int i = 0; i < tfs.Length && i < 6; i++) { if (tfs[i] == null || (UnityEngine.Object)tfs[i].gameObject == (UnityEngine.Object)__result.gameObject) continue; childNames += StripCloneSuffix(((UnityEngine.Object)tfs[i].gameObject).name) + "|"; childCount++; }
                    }
                }
                catch { }
                // The joined child names are tested as one string, so a keyword in any child
                // matches.
                bool isClone = IsCloneEffectName(n) || IsCloneEffectName(objn) || IsCloneEffectName(childNames)
                               || IsGhostPrefabName(childNames) || IsGhostPrefabName(objn);
                if (_hideLog < 40)
                {
                    _hideLog++;
                    Probe.Append("skull mode: 特效候选 '" + n + "' / 对象 '" + objn + "' / 子物体(" + childCount + ") '" + childNames + "'（" + id + " 本体，动画系=" + effDerefNull + "，判定=" + (isClone ? "隐藏" : "保留") + "）");
                }
                if (!isClone) return;

                // Stop acts on the pooled instance returned by Spawn.
                __result.Stop();
                if (_windowLogs < 30)
                {
                    _windowLogs++;
                    Probe.Append("skull mode: 本体模式 ⇒ 已隐藏特效 '" + n + "' / '" + objn + "'（动画系=" + effDerefNull + "，子物体 '" + childNames + "'）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Trims, then removes up to five trailing "(Clone)", ignoring case:
        /// "Genie_3_Dash(Clone)(Clone)" becomes "Genie_3_Dash". A string no longer than "(Clone)"
        /// is kept as it is; null gives "".
        /// </summary>
        private static string StripCloneSuffix(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            // 反复剥掉结尾的 (Clone)
            for (int i = 0; i < 5; i++)
            {
                if (s.Length <= "(Clone)".Length) break;
                if (!s.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) break;
                s = s.Substring(0, s.Length - "(Clone)".Length).Trim();
            }
            return s;
        }

        /// <summary>分身召唤物/克隆角色的名字关键词（忽略大小写）</summary>
        private static bool IsCloneKeyword(string s)
        {
            // Keyword test used for clone characters, separate from the effect and afterimage name
            // lists.
            if (string.IsNullOrEmpty(s)) return false;
            return s.IndexOf("bunshin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   s.IndexOf("bunsin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   s.IndexOf("분신", StringComparison.Ordinal) >= 0 ||
                   s.IndexOf("stone_monkey", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   s.IndexOf("monkeyclone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>角色名或其 6 层以内的父物体名含分身关键词时视为分身。</summary>
        private static bool LooksLikeClone(Character c)
        {
            try
            {
                // The loop's first step is the character's own transform, so it checks the object
                // itself and up to five ancestors.
                if (c == null || c.transform == null) return false;
                var rn = (c as UnityEngine.Object)?.name ?? "";
                if (IsCloneKeyword(StripCloneSuffix(rn))) return true;
                var t = c.transform;
                for (int i = 0; t != null && i < 6; i++, t = t.parent)
                {
                    var tn = (t as UnityEngine.Object)?.name ?? "";
                    if (IsCloneKeyword(StripCloneSuffix(tn))) return true;
                }
            }
            catch { }
            return false;
        }

        // ---------------- 分身伤害非额外 ----------------

        /// <summary>
        /// 玩家的额外伤害（Additional）在分身特效窗口内：本体模式直接拦截；分身模式按技能伤害重建。
        /// </summary>
        private static bool BeforeTryAttack(Character __instance, ITarget target, ref Damage damage, ref bool __result)
        {
            try
            {
                // Only Additional damage is changed; all other attack types go straight to the
                // original.
                if (damage.attackType != Damage.AttackType.Additional) return true;
                // Falls back to ItemCopies before Tick has set _player, and only the player's own
                // attacks are handled.
                var pl = _player != null ? _player : ItemCopies.CurrentPlayer();
                if (pl == null || pl.health == null || __instance != pl) return true;
                string id = CurrentSkull(pl);
                if (id == null) return true;

                if (BodyMode.TryGetValue(id, out var b) && b)
                {
                    // Outside the body window the hit passes unchanged.
                    if (Time.unscaledTime > _bodyWindowUntil) return true;
                    if (_windowLogs < 20) { _windowLogs++; Probe.Append("skull mode: 本体模式 ⇒ 拦截分身伤害（attackType=Additional）"); }
                    // Skipping the original with __result false reports the attack as not landed.
                    __result = false;
                    return false;
                }

                // Clone mode: a clone effect at t=20.0 makes a hit at 21.3 rebuilt and a hit at
                // 22.6 untouched.
                if (Time.unscaledTime > _cloneWindowUntil) return true;
                // The rebuilt damage replaces the ref argument, and the original then runs with
                // it.
                damage = CloneSkillPatch.Rebuild(in damage, pl, true, 1d);
                if (_windowLogs < 20) { _windowLogs++; Probe.Append("skull mode: 分身模式 ⇒ 分身伤害改为非额外（attackType=" + damage.attackType + "）"); }
            }
            catch { }
            // Any exception also ends here, so the original always runs when this code fails.
            return true;
        }

        /// <summary>
        /// Despite the name, it reports every call until the shared _logCount reaches 30.
        /// </summary>
        private static void LogOnce(string message)
        {
            if (_logCount >= 30) return;
            _logCount++;
            Probe.Append("skull mode: " + message);
        }
    }
}
