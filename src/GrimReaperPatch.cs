/*
 * Strengthens the Grim Reaper weapon through Harmony patches and a throttled tick. While the
 * current player holds a weapon that IsReaper matches, the tick adds +300% skill attack speed and
 * a magic damage bonus tied to soul count and harvest stacks. Skill starts arrive through
 * onStartAction; at 500 and 1000 souls they open timed windows that enlarge Gate of Nether
 * fissures and let the Health.TakeDamage prefix multiply guillotine, sentence and fissure hits.
 * Enlarged objects are re-forced to scale from both the tick and a hidden per-frame LateUpdate
 * driver. All state is static, so ResetRun must run between runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Operations.Customs.GrimReaper;
using Characters.Operations.Fx;
using Characters.Operations.Movement;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class GrimReaperPatch
    {
        /// <summary>
        /// Player the stat values were attached to and whose actions are observed; Tick replaces it
        /// when the instance id changes, and the sentence, summon and damage hooks do nothing while
        /// it is null.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// +300% skill attack speed bonus, attached once while a reaper is held and detached when
        /// the weapon is anything else.
        /// </summary>
        private static Stat.Values _speedValues;
        /// <summary>
        /// Magic attack bonus from harvest stacks; it exists only while souls are at least 500 and
        /// stacks are above 0, and its single value is edited in place rather than re-attached.
        /// </summary>
        private static Stat.Values _harvestValues;
        /// <summary>
        /// Instance id of the last seen player; a mismatch means a different Character, so the
        /// cached Stat.Values references are forgotten and rebuilt for it.
        /// </summary>
        private static int _lastPlayerId;
        /// <summary>
        /// This and _lastSouls hold the counts the harvest bonus was last built from; -1 means
        /// unknown and forces a rebuild on the next throttled tick even when both counts read 0.
        /// </summary>
        private static int _lastHarvestStacks;
        private static int _lastSouls;
        /// <summary>
        /// Time of the last throttled update; weapon, bonus and fissure work in Tick runs at most
        /// every 0.25 seconds.
        /// </summary>
        private static float _lastHarvestUpdate;
        /// <summary>
        /// End of the 5-second window after a Gate of Nether start during which ScaleFissures
        /// searches for fissure objects.
        /// </summary>
        private static float _fissureWindowUntil;
        /// <summary>
        /// Scale factor for the current window: 2 at 500 to 999 souls, 4 at 1000 or more, 0 after
        /// ResetRun.
        /// </summary>
        private static int _fissureScale;
        /// <summary>
        /// Set once something was scaled, or once the not-found message was logged, so that message
        /// appears at most once per window.
        /// </summary>
        private static bool _fissureFound;
        /// <summary>
        /// Time 0.9 seconds after a qualifying Gate of Nether start when the one-off dumps run;
        /// _rendererDumped limits them to once per start.
        /// </summary>
        private static float _rendererDumpAt;
        private static bool _rendererDumped;
        /// <summary>
        /// While true, the four skip prefixes cancel operations of a skill whose key contains
        /// "Sentence"; StartSentenceChild sets it and UpdateSentenceChild clears it when the copy
        /// expires.
        /// </summary>
        private static bool _blockSentenceOps;
        /// <summary>
        /// Darkened sprite copy of the player that flies sideways and applies sentence marks;
        /// _sentenceChildUntil ends its flight and _sentenceDir is +1 for right, -1 for left.
        /// </summary>
        private static GameObject _sentenceChild;
        private static float _sentenceChildUntil;
        private static float _sentenceDir;
        /// <summary>
        /// Id of the player that already has OnStartAction added, so each player is subscribed
        /// once.
        /// </summary>
        private static int _subscribedPlayerId;
        /// <summary>
        /// Caps the skill-damage diagnostic messages at 30 until ResetRun.
        /// </summary>
        private static int _diagHits;
        /// <summary>
        /// Victim to expiry time of the sentence vulnerability; AfterSentenceSummon adds entries
        /// and CleanDebuffs prunes them.
        /// </summary>
        private static readonly Dictionary<Character, float> SentenceDebuff = new Dictionary<Character, float>();
        /// <summary>
        /// GameObject ids already enlarged by ScaleFissures; only ResetRun clears it, so an object
        /// keeping its id is never multiplied a second time within a run.
        /// </summary>
        private static readonly HashSet<int> FissureScaled = new HashSet<int>();
        /// <summary>
        /// Colliders under enlarged fissures; OnFissure tests victims against their bounds.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Collider2D> FissureColliders = new System.Collections.Generic.List<UnityEngine.Collider2D>();
        /// <summary>
        /// This and TransformsBefore are GameObject id baselines taken at skill start, letting the
        /// later dumps report only objects created since.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> RenderersBefore = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int> TransformsBefore = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Character ids the sentence copy has already marked during its current flight.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> SentenceMarked = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Sentence components gathered from the skill's SweepAttack operations; each is run on
        /// every character the copy touches.
        /// </summary>
        private static readonly System.Collections.Generic.List<GrimReaperSentence3> SentenceMarks = new System.Collections.Generic.List<GrimReaperSentence3>();
        /// <summary>
        /// Transforms whose scale and particle sizes are re-forced by EnforceFissureScale until
        /// they are destroyed.
        /// </summary>
        private static readonly System.Collections.Generic.List<FissureVisual> FissureVisuals = new System.Collections.Generic.List<FissureVisual>();
        /// <summary>
        /// Target state for one enlarged object: the wanted local scale is baseScale × factor and
        /// particle i gets baseSizes[i] × factor; both arrays are read with
        /// GetComponentsInChildren(true) on the same transform and are paired by index.
        /// </summary>
        private sealed class FissureVisual
        {
            public Transform tr;
            /// <summary>
            /// Unscaled local scale; ScaleFissures recovers it by dividing the already multiplied
            /// scale by the factor.
            /// </summary>
            public Vector3 baseScale;
            public int factor;
            public ParticleSystem[] particles;
            public float[] baseSizes;
        }
        /// <summary>
        /// End of the 3-second guillotine window; _guillotineLogs caps the per-hit guillotine
        /// messages at 20.
        /// </summary>
        private static float _guillotineUntil;
        private static int _guillotineLogs;
        /// <summary>
        /// GrimReaperSentence3.Summon found by reflection; AfterSentenceRun invokes it and does
        /// nothing while it is null.
        /// </summary>
        private static MethodInfo _sentenceSummonMethod;
        /// <summary>
        /// Guards creation of the LateUpdate host so repeated Install calls create a single host.
        /// </summary>
        private static bool _beforeRenderHooked;
        private static GameObject _lateHost;

        /// <summary>
        /// Registers Tick, creates the per-frame scale host once, patches Health.TakeDamage(ref
        /// Damage, ref double) by hand with BeforeHealthTakeDamage, then applies the
        /// attribute-marked prefixes and postfixes of this class. The manual patch and the Summon
        /// lookup are each reported, so a missing signature shows up in the log; an exception from
        /// PatchAll is logged without stopping the rest of Install.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            if (!_beforeRenderHooked)
            {
                _beforeRenderHooked = true;
                // 用 LateUpdate 驱动器强制维持裂缝的缩放：LateUpdate 在动画/用户逻辑之后执行。
                _lateHost = new GameObject("StrongerItems.GrimReaperScale");
                // DontDestroyOnLoad keeps the driver alive across scene loads, and HideAndDontSave
                // keeps it out of the hierarchy and out of saved scenes.
                UnityEngine.Object.DontDestroyOnLoad(_lateHost);
                _lateHost.hideFlags = HideFlags.HideAndDontSave;
                _lateHost.AddComponent<LateScaleDriver>();
            }
            try
            {
                // Both parameter types are made by-ref to match TakeDamage(ref Damage, ref
                // double); plain types would not match that overload.
                MethodInfo take = AccessTools.Method(typeof(Characters.Health), "TakeDamage",
                    new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                MethodInfo prefix = AccessTools.Method(typeof(GrimReaperPatch), "BeforeHealthTakeDamage");
                if (take != null && prefix != null)
                {
                    harmony.Patch(take, prefix: new HarmonyMethod(prefix));
                    Probe.Append("grim reaper: Health.TakeDamage 记账钩子已挂 ✓");
                }
                else
                {
                    Probe.Append("grim reaper: Health.TakeDamage 没找到 ✗");
                }
                _sentenceSummonMethod = AccessTools.Method(typeof(GrimReaperSentence3), "Summon");
                Probe.Append("grim reaper: 宣告立即爆炸钩子 = " + (_sentenceSummonMethod != null ? "ok" : "MISSING"));
                try
                {
                    harmony.PatchAll(typeof(GrimReaperPatch));
                }
                catch (Exception pe)
                {
                    Probe.Append("grim reaper: PatchAll 部分失败（其余仍运行）= " + pe.Message);
                }
                Probe.Append("grim reaper: patches installed ✓");
            }
            catch (Exception e)
            {
                Probe.Append("grim reaper: patch failed - " + e.Message);
            }
        }

        /// <summary>
        /// Returns every static to its start-of-run state. Stat values and the action handler are
        /// removed from the current player first, while it is still referenced. Clearing
        /// _subscribedPlayerId lets Tick subscribe the next player, and the -1 counts force the
        /// harvest bonus to be rebuilt.
        /// </summary>
        internal static void ResetRun()
        {
            if (_player != null)
            {
                if (_speedValues != null) _player.stat.DetachValues(_speedValues);
                if (_harvestValues != null) _player.stat.DetachValues(_harvestValues);
                _player.onStartAction -= OnStartAction;
            }
            _player = null;
            _speedValues = null;
            _harvestValues = null;
            _lastPlayerId = 0;
            _lastHarvestStacks = -1;
            _lastSouls = -1;
            SentenceDebuff.Clear();
            FissureScaled.Clear();
            FissureColliders.Clear();
            _fissureWindowUntil = 0f;
            _fissureScale = 0;
            _fissureFound = false;
            FissureVisuals.Clear();
            _subscribedPlayerId = 0;
            _diagHits = 0;
            _guillotineUntil = 0f;
            _guillotineLogs = 0;
        }

        /// <summary>
        /// Driven by Ticker. Player changes and the action subscription are handled on every call;
        /// the rest is throttled to once per 0.25 seconds. When the held weapon is not a reaper,
        /// both bonuses are detached and the call ends there, so debuff cleanup and fissure work
        /// pause too. Exceptions are swallowed so one failing tick does not stop later ones.
        /// </summary>
        private static void Tick(float dt)
        {
            try
            {
                Character pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.playerComponents == null) return;
                if (pl.GetInstanceID() != _lastPlayerId)
                {
                    _lastPlayerId = pl.GetInstanceID();
                    _player = pl;
                    // The previous player's Stat.Values are dropped without detaching and are
                    // rebuilt against the new character below.
                    _speedValues = null;
                    _harvestValues = null;
                    _lastHarvestStacks = -1;
                    _lastSouls = -1;
                }

                if (_subscribedPlayerId != pl.GetInstanceID())
                {
                    _subscribedPlayerId = pl.GetInstanceID();
                    pl.onStartAction += OnStartAction;
                }

                if (Time.time - _lastHarvestUpdate < 0.25f) return;
                _lastHarvestUpdate = Time.time;
                Characters.Gear.Weapons.Weapon w = pl.playerComponents.inventory.weapon.current;
                // Name and display name are joined with "|" so either one can satisfy IsReaper.
                bool reaper = w != null && IsReaper((w.name ?? "") + "|" + w.displayName);
                if (!reaper)
                {
                    if (_speedValues != null) { pl.stat.DetachValues(_speedValues); _speedValues = null; }
                    if (_harvestValues != null) { pl.stat.DetachValues(_harvestValues); _harvestValues = null; }
                    _lastHarvestStacks = -1;
                    _lastSouls = -1;
                    return;
                }

                if (_speedValues == null)
                {
                    // PercentPoint 3.0 is the +300% skill attack speed the log reports.
                    _speedValues = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillAttackSpeed, 3.0));
                    pl.stat.AttachOrUpdateValues(_speedValues);
                    Probe.Append("grim reaper: 技能释放速度 +300% ✓");
                }

                int souls = FindSouls(pl);
                int harvestStacks = FindHarvestStacks(pl);
                // The harvest bonus is rebuilt only when the soul or stack count changed, so the
                // stat sheet is not touched on every tick.
                if (souls != _lastSouls || harvestStacks != _lastHarvestStacks)
                {
                    _lastSouls = souls;
                    _lastHarvestStacks = harvestStacks;
                    if (souls >= 500 && harvestStacks > 0)
                    {
                        // Example: 700 souls and 5 stacks give 0.01 × 5 = 0.05; 1200 souls and 5
                        // stacks give 0.02 × 5 = 0.10. Under 500 souls or with 0 stacks the bonus
                        // is detached instead.
                        double percent = (souls >= 1000 ? 0.02 : 0.01) * harvestStacks;
                        if (_harvestValues == null)
                        {
                            _harvestValues = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, percent));
                            pl.stat.AttachOrUpdateValues(_harvestValues);
                        }
                        else
                        {
                            // The Values object stays attached, so its first value is changed in
                            // place and SetNeedUpdate makes the stat sheet recompute.
                            _harvestValues.values[0].value = percent;
                        }
                        pl.stat.SetNeedUpdate();
                    }
                    else if (_harvestValues != null)
                    {
                        pl.stat.DetachValues(_harvestValues);
                        _harvestValues = null;
                    }
                    Probe.Append("grim reaper: 魂 " + souls + " / 收割层数 " + harvestStacks + " ⇒ 收割额外魔法增幅 " + (souls >= 500 && harvestStacks > 0 ? ((souls >= 1000 ? 0.02 : 0.01) * harvestStacks).ToString("0.###") : "0"));
                }

                // Order: expired debuffs are dropped, new fissure objects are enlarged, then every
                // tracked visual is forced back to its wanted scale.
                CleanDebuffs();
                ScaleFissures(pl);
                EnforceFissureScale();
                // One-off diagnostics 0.9 seconds after a qualifying Gate of Nether start;
                // DumpNewRenderers also registers pooled effect visuals for scaling through
                // CaptureEffectVisuals.
                if (!_rendererDumped && _rendererDumpAt > 0f && Time.time >= _rendererDumpAt)
                {
                    _rendererDumped = true;
                    DumpNewRenderers();
                    DumpAllFissureTransforms();
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles each action the player starts. The skill key comes from the nearest SkillInfo
        /// above the action, and the soul count is read once here so later windows use the count at
        /// cast time. Guillotine starts are handed on first; only Gate of Nether starts with at
        /// least 500 souls open the fissure window.
        /// </summary>
        private static void OnStartAction(Characters.Actions.Action action)
        {
            try
            {
                if (action == null || _player == null) return;
                Characters.Gear.Weapons.SkillInfo info = action.GetComponentInParent<Characters.Gear.Weapons.SkillInfo>();
                if (info == null || info.key == null) return;
                int snap = FindSouls(_player);
                OnGuillotineStart(info.key, snap);

                if (info.key.IndexOf("GateOfNether", StringComparison.OrdinalIgnoreCase) < 0) return;

                Probe.Append("grim reaper: 技能开始 '" + info.key + "'，魂 " + snap + "，范围窗口准备中");
                if (snap < 500) return;

                // Example: 650 souls gives ×2, 1000 souls gives ×4; the window lasts 5 seconds and
                // the dump is due 0.9 seconds in.
                _fissureScale = snap >= 1000 ? 4 : 2;
                _fissureWindowUntil = Time.time + 5f;
                _fissureFound = false;
                _rendererDumpAt = Time.time + 0.9f;
                _rendererDumped = false;
                // The baseline has to be taken before the skill spawns its objects so the later
                // dumps can tell the new ones apart.
                CaptureRenderersBefore();
                Probe.Append("grim reaper: 冥界裂缝范围 ×" + _fissureScale + " 生效");
            }
            catch { }
        }

        /// <summary>
        /// Prepares a 0.9-second sentence flight: blocks the sentence skill's own operations,
        /// collects the GrimReaperSentence3 components under each SweepAttack in the skill's
        /// motions, and spawns a darkened copy of the player's first child SpriteRenderer half a
        /// unit above the player. The player object stays in place; UpdateSentenceChild moves the
        /// copy and applies the marks.
        /// </summary>
        private static void StartSentenceChild(Characters.Gear.Weapons.SkillInfo info)
        {
            try
            {
                if (_player == null || info == null) return;
                _blockSentenceOps = true;
                _sentenceChildUntil = Time.time + 0.9f;
                // Marked ids and gathered marks are reset so each flight starts empty.
                SentenceMarked.Clear();
                SentenceMarks.Clear();
                Characters.Actions.Motion[] mos = info.action != null ? info.action.motions : null;
                if (mos != null)
                {
                    for (int i = 0; i < mos.Length; i++)
                    {
                        Characters.Operations.OperationInfo[] ois = mos[i] != null ? mos[i]._operationInfos : null;
                        if (ois == null) continue;
                        for (int j = 0; j < ois.Length; j++)
                        {
                            Characters.Operations.Attack.SweepAttack sweep = (ois[j] != null ? ois[j].operation : null) as Characters.Operations.Attack.SweepAttack;
                            if (sweep != null)
                            {
                                SentenceMarks.AddRange(sweep.GetComponentsInChildren<GrimReaperSentence3>(true));
                            }
                        }
                    }
                }

                SpriteRenderer src = _player.GetComponentInChildren<SpriteRenderer>();
                GameObject go = new GameObject("GrimReaperSentenceChild");
                SpriteRenderer child = go.AddComponent<SpriteRenderer>();
                if (src != null)
                {
                    child.sprite = src.sprite;
                    child.sharedMaterial = src.sharedMaterial;
                    child.sortingLayerID = src.sortingLayerID;
                    // One sorting order above the source draws the copy over the player.
                    child.sortingOrder = src.sortingOrder + 1;
                    child.flipX = src.flipX;
                    child.color = new Color(0.12f, 0.12f, 0.12f, 0.92f);
                    // The copy has no parent, so the source's world scale is copied into its local
                    // scale.
                    go.transform.localScale = src.transform.lossyScale;
                }
                go.transform.position = _player.transform.position + new Vector3(0f, 0.5f, 0f);
                _sentenceChild = go;
                _sentenceDir = _player.lookingDirection == Character.LookingDirection.Right ? 1f : -1f;
                Probe.Append("grim reaper: 宣告子实体已生成（player 保持本体；marks=" + SentenceMarks.Count + "）");
            }
            catch (Exception e)
            {
                Probe.Append("grim reaper sentence child start failed: " + e.Message);
            }
        }

        /// <summary>
        /// Moves the copy 16 units per second in _sentenceDir and marks each living character
        /// within 1.8 units, other than traps, structures and the player, running every gathered
        /// sentence on it. When time runs out or the player is gone, the copy is destroyed and the
        /// operation block lifted. Example: with dt = 0.02 the copy moves 0.32 units per call.
        /// </summary>
        private static void UpdateSentenceChild(float dt)
        {
            try
            {
                if (_sentenceChild == null) return;
                if (_player == null || Time.time > _sentenceChildUntil)
                {
                    UnityEngine.Object.Destroy(_sentenceChild);
                    _sentenceChild = null;
                    _blockSentenceOps = false;
                    return;
                }

                _sentenceChild.transform.position += Vector3.right * (_sentenceDir * 16f * dt);
                Vector2 childPos = _sentenceChild.transform.position;
                Character[] chars = UnityEngine.Object.FindObjectsOfType<Character>();
                for (int i = 0; i < chars.Length; i++)
                {
                    Character c = chars[i];
                    if (c == null || c == _player || c.health == null || c.health.dead) continue;
                    if (c.type == Character.Type.Trap || c.type == Character.Type.Structure) continue;
                    if (Vector2.Distance(childPos, (Vector2)c.transform.position) > 1.8f) continue;
                    // HashSet.Add returns false for an id already seen, so each character is
                    // marked once per flight.
                    if (!SentenceMarked.Add(c.GetInstanceID())) continue;
                    for (int j = 0; j < SentenceMarks.Count; j++)
                    {
                        if (SentenceMarks[j] != null)
                        {
                            SentenceMarks[j].Run(_player, c);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True only while _blockSentenceOps is set and the operation sits under a SkillInfo whose
        /// key contains "Sentence", ignoring case; operations of other skills run normally.
        /// </summary>
        private static bool ShouldSkipSentence(Component op)
        {
            if (!_blockSentenceOps || op == null) return false;
            Characters.Gear.Weapons.SkillInfo info = op.GetComponentInParent<Characters.Gear.Weapons.SkillInfo>();
            return info != null && info.key != null && info.key.IndexOf("Sentence", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each of the four prefixes returns false to make Harmony skip the original Run for
        /// blocked sentence operations, covering movement, effect spawning, the sweep attack and
        /// vertical velocity.
        /// </summary>
        [HarmonyPatch(typeof(Move), "Run")]
        [HarmonyPrefix]
        private static bool SkipSentenceMove(Component __instance)
        {
            return !ShouldSkipSentence(__instance);
        }

        [HarmonyPatch(typeof(SpawnEffect), "Run")]
        [HarmonyPrefix]
        private static bool SkipSentenceEffect(Component __instance)
        {
            return !ShouldSkipSentence(__instance);
        }

        [HarmonyPatch(typeof(Characters.Operations.Attack.SweepAttack), "Run")]
        [HarmonyPrefix]
        private static bool SkipSentenceSweep(Component __instance)
        {
            return !ShouldSkipSentence(__instance);
        }

        [HarmonyPatch(typeof(Characters.Operations.Movement.ModifyVerticalVelocity), "Run")]
        [HarmonyPrefix]
        private static bool SkipSentenceVelocity(Component __instance)
        {
            return !ShouldSkipSentence(__instance);
        }

        /// <summary>
        /// Logs the skill key and motion count, each motion's component types other than Transform,
        /// and for each operation its type followed by its fields through DumpOperationFields;
        /// errors are swallowed.
        /// </summary>
        private static void DumpSentenceActions(Characters.Gear.Weapons.SkillInfo info)
        {
            try
            {
                if (info == null || info.action == null) return;
                Characters.Actions.Motion[] motions = info.action.motions;
                Probe.Append("grim reaper sentence: key='" + info.key + "' motions=" + motions.Length);
                for (int i = 0; i < motions.Length; i++)
                {
                    Characters.Actions.Motion m = motions[i];
                    if (m == null) continue;
                    Component[] comps = m.GetComponents<Component>();
                    string cn = "";
                    for (int c = 0; c < comps.Length; c++)
                    {
                        if (comps[c] == null) continue;
                        string n = comps[c].GetType().Name;
                        if (n == "Transform" || n == "RectTransform") continue;
                        if (cn.Length > 0) cn += ",";
                        cn += n;
                    }
                    Probe.Append("grim reaper sentence: motion[" + i + "] '" + m.name + "' comps=[" + cn + "]");
                    Characters.Operations.OperationInfo[] ois = m._operationInfos;
                    if (ois == null) continue;
                    for (int j = 0; j < ois.Length; j++)
                    {
                        Characters.Operations.CharacterOperation op = ois[j] != null ? ois[j].operation : null;
                        if (op == null) continue;
                        Probe.Append("grim reaper sentence:   op[" + j + "] " + op.GetType().Name);
                        DumpOperationFields(op, "grim reaper sentence:     ");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs the effect name of a SpawnEffect, read through a public field named effect by
        /// reflection, and the number of sentence components under a SweepAttack. Then it logs up
        /// to 8 non-null instance fields: Unity objects as name and type, others through ToString
        /// cut to 80 characters; a field whose read throws is skipped.
        /// </summary>
        private static void DumpOperationFields(object op, string prefix)
        {
            try
            {
                if (op == null) return;
                if (op is SpawnEffect sp)
                {
                    try
                    {
                        FX.EffectInfo info = sp._info;
                        FieldInfo ef = info != null ? info.GetType().GetField("effect") : null;
                        UnityEngine.Object e = ef != null ? ef.GetValue(info) as UnityEngine.Object : null;
                        Probe.Append(prefix + "effect=" + (e != null ? e.name : "null"));
                    }
                    catch { }
                }
                if (op is Characters.Operations.Attack.SweepAttack sweep)
                {
                    try
                    {
                        GrimReaperSentence3[] sents = sweep.GetComponentsInChildren<GrimReaperSentence3>(true);
                        Probe.Append(prefix + "GrimReaperSentence3=" + sents.Length);
                    }
                    catch { }
                }
                FieldInfo[] fs = op.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                int shown = 0;
                for (int i = 0; i < fs.Length && shown < 8; i++)
                {
                    FieldInfo f = fs[i];
                    object v;
                    try { v = f.GetValue(op); } catch { continue; }
                    if (v == null) continue;
                    UnityEngine.Object o = v as UnityEngine.Object;
                    string s = o != null ? (o.name + " (" + o.GetType().Name + ")") : v.ToString();
                    if (s != null && s.Length > 80) s = s.Substring(0, 80);
                    Probe.Append(prefix + f.Name + "=" + s);
                    shown++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens a 3-second window for keys containing "Guillotine" when the cast-time soul count
        /// is at least 500; BeforeHealthTakeDamage reads it, and a later cast restarts it from the
        /// new time.
        /// </summary>
        private static void OnGuillotineStart(string key, int souls)
        {
            if (key.IndexOf("Guillotine", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (souls < 500) return;
            _guillotineUntil = Time.time + 3f;
            Probe.Append("grim reaper: 断头台窗口开启（魂 " + souls + "）");
        }

        /// <summary>
        /// While the fissure window is open, scans every active scene Transform for names
        /// containing "Dimensional Fissure" or "GateOfNether" within 20 units of the player and
        /// multiplies each new one's local scale by _fissureScale. Each hit is added to
        /// FissureVisuals for enforcement, its Collider2D children go to FissureColliders for
        /// OnFissure, and its tree is logged.
        /// </summary>
        private static void ScaleFissures(Character pl)
        {
            try
            {
                if (Time.time > _fissureWindowUntil || _fissureScale <= 0) return;
                Transform[] ts = UnityEngine.Object.FindObjectsOfType<Transform>();
                for (int i = 0; i < ts.Length; i++)
                {
                    Transform t = ts[i];
                    if (t == null || t.gameObject == null) continue;
                    string nm = t.gameObject.name;
                    bool fissureName = nm.IndexOf("Dimensional Fissure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       nm.IndexOf("GateOfNether", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!fissureName) continue;
                    // 排除玩家的技能实体: 它们带 SkillInfo。
                    if (t.GetComponent<Characters.Gear.Weapons.SkillInfo>() != null) continue;
                    if (Vector2.Distance(pl.transform.position, t.position) > 20f) continue;
                    int id = t.gameObject.GetInstanceID();
                    if (!FissureScaled.Add(id)) continue;
                    // 按倍率放大，每个对象只放大一次
                    t.localScale *= _fissureScale;
                    _fissureFound = true;
                    FissureVisuals.Add(new FissureVisual {
                        tr = t,
                        baseScale = t.localScale / _fissureScale,
                        factor = _fissureScale,
                        particles = t.GetComponentsInChildren<ParticleSystem>(true),
                        baseSizes = GetParticleSizes(t)
                    });
                    Collider2D[] cols = t.GetComponentsInChildren<Collider2D>(true);
                    for (int ci = 0; ci < cols.Length; ci++)
                    {
                        if (cols[ci] != null) FissureColliders.Add(cols[ci]);
                    }
                    Probe.Append("grim reaper: 冥界裂缝 '" + nm + "' 放大 ×" + _fissureScale + " ✓");
                    DumpFissure(t);
                }
                // Logs one message near the end of the window when nothing matched during it.
                if (!_fissureFound && Time.time > _fissureWindowUntil - 0.1f)
                {
                    _fissureFound = true;
                    Probe.Append("grim reaper: 冥界裂缝窗口内没找到可放大的对象（检查 GateOfNether 实体名）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring match against two English spellings and one Chinese name;
        /// Tick passes name|displayName.
        /// </summary>
        private static bool IsReaper(string key)
        {
            return key.IndexOf("GrimReaper", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf("死神", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf("Grim Reaper", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the stack of the first GrimReaperPassive among the player's abilities, used
        /// throughout as the soul count; 0 when none is found or the lookup throws.
        /// </summary>
        private static int FindSouls(Character pl)
        {
            try
            {
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    Characters.Abilities.Weapons.GrimReaper.GrimReaperPassive p = pl.ability[i].ability as Characters.Abilities.Weapons.GrimReaper.GrimReaperPassive;
                    if (p != null) return p.stack;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 0 when the player has no GrimReaperHarvestPassive.
        /// </summary>
        private static int FindHarvestStacks(Character pl)
        {
            Characters.Abilities.Weapons.GrimReaper.GrimReaperHarvestPassive passive = FindHarvest(pl);
            return passive != null ? passive._stack : 0;
        }

        /// <summary>
        /// First GrimReaperHarvestPassive in the ability list, or null when there is none or the
        /// lookup throws.
        /// </summary>
        private static Characters.Abilities.Weapons.GrimReaper.GrimReaperHarvestPassive FindHarvest(Character pl)
        {
            try
            {
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    Characters.Abilities.Weapons.GrimReaper.GrimReaperHarvestPassive p = pl.ability[i].ability as Characters.Abilities.Weapons.GrimReaper.GrimReaperHarvestPassive;
                    if (p != null) return p;
                }
            }
            catch { }
            return null;
        }

                /// <summary>
                /// Walks FissureVisuals backwards so RemoveAt on destroyed entries does not skip
                /// the next element. Each transform is set back to baseScale × factor when it is
                /// off by more than 0.001 (squared 0.000001), which overrides other code resetting
                /// it. Particle systems whose scaling mode is not Hierarchy get start size base ×
                /// factor; Hierarchy systems are left to the transform scale.
                /// </summary>
                private static void EnforceFissureScale()
        {
            try
            {
                for (int i = FissureVisuals.Count - 1; i >= 0; i--)
                {
                    FissureVisual v = FissureVisuals[i];
                    // A destroyed Unity object compares equal to null, so entries for despawned
                    // effects are dropped here.
                    if (v == null || v.tr == null || v.tr.gameObject == null) { FissureVisuals.RemoveAt(i); continue; }
                    Vector3 want = v.baseScale * v.factor;
                    if ((v.tr.localScale - want).sqrMagnitude > 0.000001f) v.tr.localScale = want;
                    if (v.particles != null)
                    {
                        for (int p = 0; p < v.particles.Length; p++)
                        {
                            ParticleSystem ps = v.particles[p];
                            if (ps == null) continue;
                            ParticleSystem.MainModule mm = ps.main;
                            if (mm.scalingMode != ParticleSystemScalingMode.Hierarchy && v.baseSizes != null && p < v.baseSizes.Length)
                                mm.startSizeMultiplier = v.baseSizes[p] * v.factor;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads start size multipliers in GetComponentsInChildren order, inactive children
        /// included; a null entry gets 1.
        /// </summary>
        private static float[] GetParticleSizes(Transform root)
        {
            ParticleSystem[] ps = root.GetComponentsInChildren<ParticleSystem>(true);
            float[] sizes = new float[ps.Length];
            for (int i = 0; i < ps.Length; i++) sizes[i] = ps[i] != null ? ps[i].main.startSizeMultiplier : 1f;
            return sizes;
        }

/// <summary>
/// Logs up to 40 transforms under root that carry a component other than Transform, with their x
/// scale, then the total transform count under root.
/// </summary>
private static void DumpFissure(Transform root)
        {
            try
            {
                Transform[] ts = root.GetComponentsInChildren<Transform>(true);
                int shown = 0;
                for (int i = 0; i < ts.Length && shown < 40; i++)
                {
                    Transform t = ts[i];
                    if (t == null) continue;
                    Component[] comps = t.GetComponents<Component>();
                    string cn = "";
                    for (int c = 0; c < comps.Length; c++)
                    {
                        if (comps[c] == null) continue;
                        string n = comps[c].GetType().Name;
                        if (n == "Transform" || n == "RectTransform") continue;
                        if (cn.Length > 0) cn += ",";
                        cn += n;
                    }
                    if (cn.Length == 0) continue;
                    shown++;
                    Probe.Append("grim reaper tree: '" + t.name + "' localScale=" + t.localScale.x.ToString("0.##") + " comps=[" + cn + "]");
                }
                Probe.Append("grim reaper tree: root='" + root.name + "' transforms=" + ts.Length);
            }
            catch { }
        }

        /// <summary>
        /// Stores GameObject ids of all active renderers and transforms present before the skill
        /// spawns anything; FindObjectsOfType only returns active objects.
        /// </summary>
        private static void CaptureRenderersBefore()
        {
            try
            {
                RenderersBefore.Clear();
                UnityEngine.Renderer[] rs = UnityEngine.Object.FindObjectsOfType<UnityEngine.Renderer>();
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] != null)
                    {
                        RenderersBefore.Add(rs[i].gameObject.GetInstanceID());
                    }
                }
                TransformsBefore.Clear();
                Transform[] tsBefore = UnityEngine.Object.FindObjectsOfType<Transform>();
                for (int j = 0; j < tsBefore.Length; j++)
                {
                    if (tsBefore[j] != null) TransformsBefore.Add(tsBefore[j].gameObject.GetInstanceID());
                }
                Probe.Append("grim reaper: 技能前 Renderer 基线 " + RenderersBefore.Count + " 个 / Transform " + TransformsBefore.Count + " 个");
            }
            catch { }
        }

        /// <summary>
        /// Logs up to 60 renderers whose GameObject was not in the baseline, each with type, active
        /// flag, bounds size and x scale, then hands over to CaptureEffectVisuals and
        /// DumpNewTransforms.
        /// </summary>
        private static void DumpNewRenderers()
        {
            try
            {
                UnityEngine.Renderer[] rs = UnityEngine.Object.FindObjectsOfType<UnityEngine.Renderer>();
                int n = 0;
                for (int i = 0; i < rs.Length && n < 60; i++)
                {
                    UnityEngine.Renderer r = rs[i];
                    if (r == null || r.gameObject == null) continue;
                    if (RenderersBefore.Contains(r.gameObject.GetInstanceID())) continue;
                    string p = r.gameObject.name;
                    Transform t = r.transform.parent;
                    int d = 0;
                    // Builds a path of at most 5 ancestors: a renderer on Sprite under Effect
                    // under Pool logs as Pool/Effect/Sprite.
                    while (t != null && d < 5) { p = t.name + "/" + p; t = t.parent; d++; }
                    n++;
                    Bounds b = r.bounds;
                    Probe.Append("grim reaper new renderer: '" + p + "' " + r.GetType().Name + " active=" + r.gameObject.activeInHierarchy + " bounds=" + b.size.x.ToString("0.##") + "x" + b.size.y.ToString("0.##") + " scale=" + r.transform.localScale.x.ToString("0.##"));
                }
                Probe.Append("grim reaper new renderer: 总数 " + n + "（相对技能前新增）");
                CaptureEffectVisuals();
                DumpNewTransforms();
            }
            catch { }
        }

                /// <summary>
                /// Registers new renderers whose path contains "EffectPoolInstance" and whose
                /// bounds reach at least 2 units in width or height. The current scale becomes the
                /// base, so the next EnforceFissureScale multiplies it: a scale of 1 becomes 4 at
                /// 1000 souls. These are not added to FissureScaled or FissureColliders, so
                /// OnFissure does not use them.
                /// </summary>
                private static void CaptureEffectVisuals()
        {
            try
            {
                UnityEngine.Renderer[] rs = UnityEngine.Object.FindObjectsOfType<UnityEngine.Renderer>();
                for (int i = 0; i < rs.Length; i++)
                {
                    UnityEngine.Renderer r = rs[i];
                    if (r == null || r.gameObject == null) continue;
                    if (RenderersBefore.Contains(r.gameObject.GetInstanceID())) continue;
                    string p = r.gameObject.name;
                    Transform t = r.transform.parent;
                    int d = 0;
                    while (t != null && d < 5) { p = t.name + "/" + p; t = t.parent; d++; }
                    if (p.IndexOf("EffectPoolInstance", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Bounds b = r.bounds;
                    if (Mathf.Max(b.size.x, b.size.y) < 2f) continue;
                    Transform vt = r.transform;
                    FissureVisuals.Add(new FissureVisual { tr = vt, baseScale = vt.localScale, factor = _fissureScale,
                        particles = vt.GetComponentsInChildren<ParticleSystem>(true), baseSizes = GetParticleSizes(vt) });
                    Probe.Append("grim reaper: 裂缝视觉 EffectPoolInstance '" + p + "' 放大 ×" + _fissureScale + " ✓");
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs up to 80 GameObjects that were not in the transform baseline, with path, x scale
        /// and component types, then the count logged.
        /// </summary>
        private static void DumpNewTransforms()
        {
            try
            {
                Transform[] ts = UnityEngine.Object.FindObjectsOfType<Transform>();
                int n = 0;
                for (int i = 0; i < ts.Length && n < 80; i++)
                {
                    Transform t = ts[i];
                    if (t == null || t.gameObject == null) continue;
                    if (TransformsBefore.Contains(t.gameObject.GetInstanceID())) continue;
                    Component[] comps = t.GetComponents<Component>();
                    string cn = "";
                    for (int c = 0; c < comps.Length; c++)
                    {
                        if (comps[c] == null) continue;
                        string nm = comps[c].GetType().Name;
                        if (nm == "Transform" || nm == "RectTransform") continue;
                        if (cn.Length > 0) cn += ",";
                        cn += nm;
                    }
                    n++;
                    string p = t.name;
                    Transform pp = t.parent;
                    int d = 0;
                    while (pp != null && d < 5) { p = pp.name + "/" + p; pp = pp.parent; d++; }
                    Probe.Append("grim reaper new transform: '" + p + "' scale=" + t.localScale.x.ToString("0.##") + " comps=[" + cn + "]");
                }
                Probe.Append("grim reaper new transform: 总数 " + n + "（相对技能前新增）");
            }
            catch { }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, so this
        /// logs up to 80 transforms named like Fissure, Nether, GateOfNether or Dimensional
        /// wherever they are, with their active flag.
        /// </summary>
        private static void DumpAllFissureTransforms()
        {
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(Transform));
                int matched = 0;
                for (int i = 0; i < all.Length && matched < 80; i++)
                {
                    Transform t = all[i] as Transform;
                    if (t == null || t.gameObject == null) continue;
                    string nm = t.gameObject.name;
                    if (nm.IndexOf("Fissure", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("Nether", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("GateOfNether", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("Dimensional", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    matched++;
                    Component[] comps = t.GetComponents<Component>();
                    string cn = "";
                    for (int c = 0; c < comps.Length; c++)
                    {
                        if (comps[c] == null) continue;
                        string n = comps[c].GetType().Name;
                        if (n == "Transform" || n == "RectTransform") continue;
                        if (cn.Length > 0) cn += ",";
                        cn += n;
                    }
                    string p = t.name;
                    Transform pp = t.parent;
                    int d = 0;
                    while (pp != null && d < 5) { p = pp.name + "/" + p; pp = pp.parent; d++; }
                    Probe.Append("grim reaper all: '" + p + "' active=" + t.gameObject.activeInHierarchy + " scale=" + t.localScale.x.ToString("0.##") + " comps=[" + cn + "]");
                }
                Probe.Append("grim reaper all: totalTransforms=" + all.Length + " matched=" + matched);
            }
            catch { }
        }

        /// <summary>
        /// Logs up to 100 renderers from all loaded objects whose path mentions Fissure, Nether,
        /// Dimensional or Effect, leaving out paths containing CheatMap, Player(Clone)/Base or
        /// FootShadow.
        /// </summary>
        private static void DumpRenderers()
        {
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Renderer));
                int n = 0;
                for (int i = 0; i < all.Length && n < 100; i++)
                {
                    UnityEngine.Renderer r = all[i] as UnityEngine.Renderer;
                    if (r == null || r.gameObject == null) continue;
                    string p = r.gameObject.name;
                    Transform t = r.transform.parent;
                    int d = 0;
                    while (t != null && d < 5) { p = t.name + "/" + p; t = t.parent; d++; }
                    bool keep = p.IndexOf("Fissure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.IndexOf("Nether", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.IndexOf("GateOfNether", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.IndexOf("Dimensional", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.IndexOf("Effect", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!keep) continue;
                    if (p.IndexOf("CheatMap", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (p.IndexOf("Player(Clone)/Base", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (p.IndexOf("FootShadow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    n++;
                    Bounds b = r.bounds;
                    Probe.Append("grim reaper renderer2: '" + p + "' " + r.GetType().Name + " active=" + r.gameObject.activeInHierarchy + " bounds=" + b.size.x.ToString("0.##") + "x" + b.size.y.ToString("0.##") + " scale=" + r.transform.localScale.x.ToString("0.##"));
                }
                Probe.Append("grim reaper renderer2: scanned=" + all.Length + " logged=" + n);
            }
            catch { }
        }

        /// <summary>
        /// Logs up to 40 active scene transforms with fissure-related names, with their path, x
        /// scale and component types.
        /// </summary>
        private static void DumpSceneFissureObjects()
        {
            try
            {
                Transform[] ts = UnityEngine.Object.FindObjectsOfType<Transform>();
                int shown = 0;
                for (int i = 0; i < ts.Length && shown < 40; i++)
                {
                    Transform t = ts[i];
                    if (t == null || t.gameObject == null) continue;
                    if (!t.gameObject.activeInHierarchy) continue;
                    string nm = t.gameObject.name;
                    if (nm.IndexOf("Fissure", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("Nether", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("GateOfNether", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("Dimensional", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    shown++;
                    Component[] comps = t.GetComponents<Component>();
                    string cn = "";
                    for (int c = 0; c < comps.Length; c++)
                    {
                        if (comps[c] == null) continue;
                        string n = comps[c].GetType().Name;
                        if (n == "Transform" || n == "RectTransform") continue;
                        if (cn.Length > 0) cn += ",";
                        cn += n;
                    }
                    string path = t.name;
                    Transform p = t.parent;
                    int depth = 0;
                    while (p != null && depth < 5) { path = p.name + "/" + path; p = p.parent; depth++; }
                    Probe.Append("grim reaper scene: '" + path + "' scale=" + t.localScale.x.ToString("0.##") + " comps=[" + cn + "]");
                }
            }
            catch { }
        }

        /// <summary>
        /// True when the centre of the victim's collider bounds lies inside the axis-aligned bounds
        /// of any enabled stored fissure collider, which is a box test rather than the collider's
        /// exact shape. Destroyed colliders compare equal to null and are skipped.
        /// </summary>
        private static bool OnFissure(Character victim)
        {
            try
            {
                Vector2 p = victim.collider.bounds.center;
                for (int i = 0; i < FissureColliders.Count; i++)
                {
                    UnityEngine.Collider2D c = FissureColliders[i];
                    if (c != null && c.enabled && c.bounds.Contains((Vector3)p))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Expired or destroyed keys are collected first and removed afterwards, because a
        /// Dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void CleanDebuffs()
        {
            if (SentenceDebuff.Count == 0) return;
            List<Character> dead = new List<Character>();
            foreach (KeyValuePair<Character, float> kv in SentenceDebuff)
            {
                if (kv.Key == null || kv.Value <= Time.time) dead.Add(kv.Key);
            }
            for (int i = 0; i < dead.Count; i++) SentenceDebuff.Remove(dead[i]);
        }

        /// <summary>
        /// After a sentence mark is applied, Summon is invoked on the same target right away so the
        /// mark detonates at once. Summon is patched as well, so this call also reaches
        /// AfterSentenceSummon; failures are written to Plugin.Log as errors.
        /// </summary>
        [HarmonyPatch(typeof(GrimReaperSentence3), "Run")]
        [HarmonyPostfix]
        private static void AfterSentenceRun(GrimReaperSentence3 __instance, Character target)
        {
            try
            {
                if (__instance == null || target == null || _sentenceSummonMethod == null) return;
                _sentenceSummonMethod.Invoke(__instance, new object[] { target });
                Probe.Append("grim reaper: 宣告印记/诅咒立即爆炸 '" + target.name + "' ✓");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] grim reaper sentence instant failed: " + e);
            }
        }

        /// <summary>
        /// For skill kills of a non-summon target whose type is enabled in _characterType, spawns a
        /// soul at the target's collider centre and returns false so the original OnKilledEnemy is
        /// skipped. Every other case, a missing soul prefab, or an exception returns true and the
        /// original logic runs.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Abilities.Weapons.GrimReaper.GrimReaperPassive), "OnKilledEnemy")]
        [HarmonyPrefix]
        private static bool GuaranteedSoulOnSkillKill(Characters.Abilities.Weapons.GrimReaper.GrimReaperPassive __instance, Characters.ITarget target, ref Damage damage)
        {
            try
            {
                if (damage.motionType != Damage.MotionType.Skill) return true;
                if (target == null || target.character == null) return true;
                if (target.character.type == Character.Type.Summon) return true;
                if (!__instance._characterType[target.character.type]) return true;
                if (__instance._grimReaperSoul == null) return true;
                __instance._grimReaperSoul.Spawn(target.character.collider.bounds.center, __instance);
                Probe.Append("grim reaper: 技能击杀 ⇒ 必定生成灵魂（" + target.character.name + "）");
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Gives the exploded target a 5-second skill vulnerability when the player has at least
        /// 500 souls; a new explosion overwrites the expiry. The multiplier is chosen later, at
        /// damage time, from the soul count then.
        /// </summary>
        [HarmonyPatch(typeof(GrimReaperSentence3), "Summon")]
        [HarmonyPostfix]
        private static void AfterSentenceSummon(Character target)
        {
            try
            {
                if (target == null || _player == null) return;
                int souls = FindSouls(_player);
                Probe.Append("grim reaper: 宣告印记爆炸 '" + target.name + "'，魂 " + souls);
                if (souls < 500) return;
                SentenceDebuff[target] = Time.time + 5f;
                Probe.Append("grim reaper: 宣告印记爆炸 ⇒ '" + target.name + "' 5 秒内技能易伤 " + (souls >= 1000 ? "44%" : "20%") + " ✓");
            }
            catch { }
        }

        /// <summary>
        /// Prefix on Health.TakeDamage that edits damage.percentMultiplier by reference and always
        /// lets the original run. Nothing applies to the player's own health or below 500 souls.
        /// Bonuses multiply: at 1000 souls a skill hit during the guillotine window on a lone,
        /// sentenced enemy standing on a fissure gets 1.44 × 4 × 1.2 = 6.912.
        /// </summary>
        private static void BeforeHealthTakeDamage(Characters.Health __instance, ref Damage damage)
        {
            try
            {
                Character victim = __instance != null ? __instance.owner : null;
                if (_player == null || victim == null || victim == _player) return;
                int souls = FindSouls(_player);
                if (souls < 500) return;

                if (damage.motionType == Damage.MotionType.Skill && _diagHits < 30)
                {
                    _diagHits++;
                    Probe.Append("grim reaper diag: skill dmg key='" + damage.key + "', souls=" + souls + ", nearby=" + CountNearbyEnemies(_player, 5f) + ", victim='" + victim.name + "'");
                }

                float dUntil;
                // Sentence vulnerability: skill damage to a listed victim before its expiry is
                // ×1.44 at 1000 souls, ×1.20 at 500.
                if (SentenceDebuff.TryGetValue(victim, out dUntil) && dUntil > Time.time && damage.motionType == Damage.MotionType.Skill)
                {
                    damage.percentMultiplier *= (souls >= 1000 ? 1.44 : 1.20);
                }

                // Guillotine: within 3 seconds of the cast, skill damage is ×2, or ×4 at 1000
                // souls, when at most one character is within 5 units of the player, which leaves
                // room for the target itself.
                if (Time.time < _guillotineUntil && damage.motionType == Damage.MotionType.Skill && CountNearbyEnemies(_player, 5f) <= 1)
                {
                    damage.percentMultiplier *= (souls >= 1000 ? 4.0 : 2.0);
                    if (_guillotineLogs < 20) { _guillotineLogs++; Probe.Append("grim reaper: 断头台单体 ⇒ 伤害 ×" + (souls >= 1000 ? 4 : 2) + "（key='" + damage.key + "'）"); }
                }

                // Each skill hit whose key contains "Harvest" adds 39 stacks at 1000 souls or 19
                // at 500 by calling AddStack repeatedly; the log reports need + 1.
                if (damage.motionType == Damage.MotionType.Skill && damage.key != null && damage.key.IndexOf("Harvest", StringComparison.OrdinalIgnoreCase) >= 0 && souls >= 500)
                {
                    Characters.Abilities.Weapons.GrimReaper.GrimReaperHarvestPassive hp = FindHarvest(_player);
                    int need = (souls >= 1000 ? 40 : 20) - 1;
                    if (hp != null && need > 0)
                    {
                        for (int si = 0; si < need; si++) hp.AddStack();
                        Probe.Append("grim reaper: 收割命中 ⇒ +" + (need + 1) + " 层（" + (souls >= 1000 ? "1000魂" : "500魂") + "）");
                    }
                }

                // Fissure bonus: ×1.20 for victims inside a tracked fissure collider, only at 1000
                // souls or more.
                if (souls >= 1000 && OnFissure(victim))
                {
                    damage.percentMultiplier *= 1.20;
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts live, active characters other than the player within radius, ignoring traps and
        /// structures; the code does not check which side a character is on.
        /// </summary>
        private static int CountNearbyEnemies(Character player, float radius)
        {
            int n = 0;
            Character[] chars = UnityEngine.Object.FindObjectsOfType<Character>();
            Vector2 ppos = player.transform.position;
            for (int i = 0; i < chars.Length; i++)
            {
                Character c = chars[i];
                if (c == null || c == player) continue;
                if (c.type == Character.Type.Trap || c.type == Character.Type.Structure) continue;
                if (c.health == null || c.health.dead || !c.gameObject.activeInHierarchy) continue;
                if (Vector2.Distance(ppos, (Vector2)c.transform.position) <= radius) n++;
            }
            return n;
        }

        /// <summary>
        /// PASS only when OnKilledEnemy, Summon and the by-ref TakeDamage overload all resolve by
        /// reflection; a FAIL is also logged as an error.
        /// </summary>
        internal static void SelfCheck()
        {
            bool ok = AccessTools.Method(typeof(Characters.Abilities.Weapons.GrimReaper.GrimReaperPassive), "OnKilledEnemy") != null &&
                      AccessTools.Method(typeof(GrimReaperSentence3), "Summon") != null &&
                      AccessTools.Method(typeof(Characters.Health), "TakeDamage", new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() }) != null;
            string msg = "self-check grim reaper: 技能击杀必掉魂、+300% 技能释放、500/1000 魂的断头台/收割/宣告 -> " + (ok ? "PASS" : "FAIL");
            Probe.Append(msg);
            if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + msg);
        }

        /// <summary>
        /// Per-frame counterpart of the throttled call in Tick, so a tracked fissure changed during
        /// Update or animation is back at its wanted scale before rendering.
        /// </summary>
        private sealed class LateScaleDriver : UnityEngine.MonoBehaviour
        {
            private void LateUpdate()
            {
                EnforceFissureScale();
            }
        }
    }
}
