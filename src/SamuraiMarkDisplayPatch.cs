/*
 * Shows a red number under each enemy that carries stacks of the player's mark, but only while the
 * player's current weapon has a Samurai2 name. Install registers Tick, which runs at most every
 * 0.2 s of game time. Each pass checks the weapon, fetches the MarkInfo from the weapon's
 * components by reflection once and caches it, sweeps the existing labels, then scans every
 * Character in the scene. Labels live in a static dictionary keyed by enemy. EnsureLabel creates
 * each one on demand as a free-standing TextMesh whose font comes from GetFont.
 */
using System;
using System.Collections.Generic;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // 真·武士的标记进度条换成「标记数字」显示。
    //
    // 实现：每 0.2 秒扫全场敌人，按 mark.GetStack 读层数，在敌人脚下用 3D TextMesh 显示。
    internal static class SamuraiMarkDisplayPatch
    {
        private const float TickInterval = 0.2f;
        /// <summary>
        /// Game time before which Tick returns at once; each pass that runs moves it TickInterval
        /// ahead.
        /// </summary>
        private static float _next;
        /// <summary>
        /// One TextMesh per enemy that has shown a number; an entry is dropped once its enemy is
        /// destroyed, dead or inactive.
        /// </summary>
        private static readonly Dictionary<Characters.Character, TextMesh> Labels =
            new Dictionary<Characters.Character, TextMesh>();
        /// <summary>
        /// Scratch list, because Labels cannot have entries removed while it is being enumerated.
        /// </summary>
        private static readonly List<Characters.Character> Dead = new List<Characters.Character>();
        private static Font _font;
        private static bool _fontTried;
        /// <summary>
        /// Once found, this stays cached for the rest of the session; nothing here resets it.
        /// </summary>
        private static Characters.Marks.MarkInfo _mark;
        /// <summary>
        /// One counter for both Tick errors and label-creation messages, so at most five Probe
        /// lines are written in total.
        /// </summary>
        private static int _log;

        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            Probe.Append("[武士] 标记数字显示已启动（真·武士：敌人在脚下显示层数）");
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // With TickInterval 0.2, a pass at t=10.0 sets _next to 10.2, so every frame
                // before that returns here.
                if (Time.time < _next) return;
                _next = Time.time + TickInterval;

                Character player = ItemCopies.CurrentPlayer();
                if (player == null) return;
                if (!IsSamurai2(player))
                {
                    // 离开武士 → 全部隐藏
                    HideAll();
                    return;
                }
                // FindMark is retried on every pass until it returns a non-null MarkInfo.
                if (_mark == null) _mark = FindMark(player);
                if (_mark == null) return;

                // ---- 敌人：挂 label 或更新 ----
                Dead.Clear();
                foreach (var kv in Labels)
                {
                    var c = kv.Key;
                    // Catches destroyed, dead or disabled enemies; their labels are hidden now and
                    // their entries are removed after the loop.
                    if (c == null || c.health == null || c.health.dead || !c.gameObject.activeInHierarchy)
                    {
                        Dead.Add(c);
                        if (kv.Value != null) kv.Value.gameObject.SetActive(false);
                        continue;
                    }
                    float s = 0;
                    // If reading the stack throws, the stack counts as zero, so the label is
                    // hidden below.
                    try { s = c.mark != null ? c.mark.GetStack(_mark) : 0; } catch { }
                    // This loop only hides labels; labels with one stack or more are updated by
                    // the scan below, which visits every Character again.
                    if (s < 1)
                    {
                        kv.Value.text = "";
                        kv.Value.gameObject.SetActive(false);
                    }
                }
                foreach (var c in Dead) Labels.Remove(c);

                // 新敌人
                var all = UnityEngine.Object.FindObjectsOfType(typeof(Character));
                // Every Character is scanned on each pass, so enemies already in Labels also get
                // their text and position refreshed here.
                for (int i = 0; all != null && i < all.Length; i++)
                {
                    var c = all[i] as Character;
                    if (c == null || c == player || c.health == null || c.health.dead ||
                        !c.gameObject.activeInHierarchy || c.mark == null) continue;
                    // This call is not wrapped, unlike the sweep above, so an exception here ends
                    // the pass and is handled by the outer catch.
                    float stack = c.mark.GetStack(_mark);
                    if (stack < 1) continue;
                    var lab = EnsureLabel(c);
                    if (lab == null) continue;
                    // The stack is truncated, not rounded: 3.7 shows as "3".
                    lab.text = ((int)stack).ToString();
                    lab.gameObject.SetActive(true);
                    // The offset is 0.65 units down and 0.8 units along negative z. It is
                    // reapplied on every pass because the label is not a child of the enemy.
                    lab.transform.position = c.transform.position + new Vector3(0f, -0.65f, -0.8f);
                }
            }
            catch (Exception ex)
            {
                if (_log < 5)
                {
                    _log++;
                    Probe.Append("[武士] 标记数字显示失败 ✗ " + ex.GetType().Name + "：" + ex.Message);
                }
            }
        }

        private static void HideAll()
        {
            foreach (var kv in Labels)
                if (kv.Value != null) kv.Value.gameObject.SetActive(false);
        }

        private static TextMesh EnsureLabel(Character c)
        {
            TextMesh tm;
            // A stored TextMesh that has been destroyed compares equal to null, so a new label is
            // built and replaces the entry.
            if (Labels.TryGetValue(c, out tm) && tm != null) return tm;
            var go = new GameObject("SamuraiMarkText");
            // 不挂到敌人身上：敌人被销毁时会连带摧毁我们的 TextMesh。
            UnityEngine.Object.DontDestroyOnLoad(go);
            tm = go.AddComponent<TextMesh>();
            tm.text = "";
            tm.fontSize = 64;
            tm.characterSize = 0.035f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // 红色数字
            tm.color = new Color(1f, 0.09f, 0.09f, 1f);
            // GetFont can return null; the material is then left unset and the log below prints
            // NULL.
            tm.font = GetFont();
            // TextMesh 默认 Sorting Order 0、Default Layer —— 被模组墙挡住就看不见
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                // The renderer draws with the font's own material; without a font it keeps
                // whatever material it had.
                if (tm.font != null) mr.sharedMaterial = tm.font.material;
                // 最顶的 SortingLayer + 最大 Order，穿透模组墙和黑暗滤镜
                try
                {
                    var layers = SortingLayer.layers;
                    int topIdx = -1, topId = int.MinValue;
                    // Picks the layer with the largest id; for example, ids {0, 5, -3} select 5.
                    for (int i = 0; i < layers.Length; i++)
                        if (layers[i].id > topId) { topId = layers[i].id; topIdx = i; }
                    if (topIdx >= 0) mr.sortingLayerID = layers[topIdx].id;
                }
                catch { }
                // 32000 sits close to the top of the 16-bit sortingOrder range, which ends at
                // 32767.
                mr.sortingOrder = 32000;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            if (_log < 5)
            {
                _log++;
                Probe.Append("[武士] 标记数字 label 已创建：font=" + (tm.font != null ? tm.font.name : "NULL ✗") +
                             "，mat=" + (mr != null && mr.sharedMaterial != null ? mr.sharedMaterial.name : "NULL ✗") +
                             "，characterSize=" + tm.characterSize + "，sortingLayerID=" + (mr != null ? mr.sortingLayerID.ToString() : "?"));
            }
            // The label is registered even when the font or material lookup failed.
            Labels[c] = tm;
            return tm;
        }

        private static Font GetFont()
        {
            // The lookup runs only once, and a null result is cached too, so later labels get no
            // font and the lookup is not retried.
            if (_fontTried) return _font;
            _fontTried = true;
            // Tries the two built-in font names first, then falls back to an OS font; each attempt
            // swallows its own exception.
            try { _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            if (_font == null) try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            if (_font == null) try { _font = Font.CreateDynamicFontFromOSFont("Arial", 64); } catch { }
            return _font;
        }

        private static bool IsSamurai2(Character player)
        {
            try
            {
                var w = player.playerComponents != null && player.playerComponents.inventory != null &&
                        player.playerComponents.inventory.weapon != null
                    ? player.playerComponents.inventory.weapon.current : null;
                if (w == null) return false;
                // The "|" separator stops a match from spanning name and displayName. Latin text
                // is matched case-insensitively, the Chinese names ordinally.
                string s = w.name + "|" + w.displayName;
                return s.IndexOf("Samurai2", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("真·武士", StringComparison.Ordinal) >= 0
                    || s.IndexOf("真武士", StringComparison.Ordinal) >= 0;
            }
            catch { return false; }
        }

        private static Characters.Marks.MarkInfo FindMark(Character player)
        {
            try
            {
                // Passing true includes inactive children. A null link in the chain throws, and
                // the catch treats that as not found.
                foreach (var mb in player.playerComponents.inventory.weapon.current.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    var t = mb.GetType();
                    if (t.Name.IndexOf("Samurai2Ilseom", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Reads the non-public _mark field by reflection; the first matching component
                    // with a non-null MarkInfo wins.
                    var f = AccessTools.Field(t, "_mark");
                    var m = f != null ? f.GetValue(mb) as Characters.Marks.MarkInfo : null;
                    if (m != null) return m;
                }
            }
            catch { }
            return null;
        }
    }
}
