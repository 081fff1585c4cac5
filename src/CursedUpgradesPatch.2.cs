/*
 * Reworks a set of cursed upgrades through Harmony patches and a per-tick update. Install
 * registers Tick with the ticker and patches food loot, the time bomb, bomb operations and awakes,
 * damage intake, direct health loss and wound refresh. Tick finds the current player and tunes
 * each of twenty named upgrades once per player instance. It then reapplies stat bundles, badges
 * and timers in a fixed order. All state lives in static fields shared by Tick, the event handlers
 * and the patch methods: stat bundles attached to the player, run stacks saved to PlayerPrefs
 * under the run seed, and deadlines compared against Time.time. ResetRun clears it so the next
 * Tick rebuilds everything.
 */
using System;
using System.Collections.Generic;
using Data.GameData;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using Services;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Statuses;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Actions;
using Characters.Player;
using Level;
using Characters.Gear.Quintessences;
using Characters.Abilities.Upgrades;
using Characters.Operations;
using StatValues = Characters.Stat.Values;
using StatValue = Characters.Stat.Value;
using StatKind = Characters.Stat.Kind;
using StatCategory = Characters.Stat.Category;
using UpgradeObject = Characters.Gear.Upgrades.UpgradeObject;

namespace StrongerItems
{
    /// <summary>
    /// Reworks the cursed upgrades. It tunes the abilities they load and suppresses those whose effect
    /// is replaced. It applies the replacement stat values, run-scoped stacks, timers and damage hooks.
    /// </summary>
    internal static class CursedUpgradesPatch
    {
        /// <summary>
        /// Player the bundles and event handlers belong to; Tick compares it by reference each tick
        /// to notice a new Character instance.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// Instance id of _player, used as the prefix of every Tuned key so that a new player
        /// instance is tuned again from scratch.
        /// </summary>
        private static int _playerId;
        // Run-scoped stacks that persist across stages: keyed by the current run seed.
        private static int _seed;
        /// <summary>
        /// AncientCurse stacks; each stack adds 0.02 to the AttackDamage multiplier, so 5 stacks
        /// give 1.10.
        /// </summary>
        private static int _ancStack;
        /// <summary>
        /// BigEater stacks, one per food loot while the upgrade is held; ApplyGlutton turns them
        /// into four stat entries.
        /// </summary>
        private static int _gluttonStack;
        /// <summary>
        /// Bloodyfest stacks, one per player-caused wound refresh, capped at 200 both when gained
        /// and when reloaded.
        /// </summary>
        private static int _bloodStack;
        // ReadyToDie stacks: capped at 3, they expire 10s after the last gain.
        private static int _readyStacks;
        /// <summary>
        /// Time.time at which ReadyToDie stacks lapse; every gain moves it to now plus 10 seconds.
        /// </summary>
        private static float _readyUntil;
        /// <summary>
        /// ApplySkull keeps its damage bundle only while Time.time is below this value.
        /// </summary>
        private static float _skullUntil;          // skull-confusion swap window (2s)
        private static float _mapStartedAt;
        private static int _mapId;
        /// <summary>
        /// The stacks written are AncientCurse, BigEater and Bloodyfest, under keys that include
        /// the run seed.
        /// </summary>
        private static int _cursedMapId;           // last map seen; a change flushes the saved stacks
        private static float _nextLoseAt;          // next second-tick after the 20s grace
        /// <summary>
        /// Set once the TimeLimitedLife countdown is armed; a map load clears it so the 20s grace
        /// starts over.
        /// </summary>
        private static bool _timeLimitedStarted;
        private static bool _timeLimitedLogged;
        /// <summary>
        /// Time of the last map load that was accepted, so loads less than 2 seconds apart are
        /// dropped.
        /// </summary>
        private static float _lastMapReset;
        /// <summary>
        /// Each Values field here is a stat bundle that is attached to _player while its upgrade is
        /// held. Null means nothing is attached, and Detach always returns a field to null.
        /// </summary>
        private static Stat.Values _agingValues;
        private static Stat.Values _cottonValues;
        private static Stat.Values _madmanValues;
        private static Stat.Values _masterValues;
        private static Stat.Values _skullValues;
        private static Stat.Values _boneValues;
        private static Stat.Values _readyValues;
        private static Stat.Values _timeDashValues;
        private static Stat.Values _ancValues;
        private static Stat.Values _gluttonValues;
        private static Stat.Values _bloodValues;
        /// <summary>
        /// Keys of the form instanceId|upgradeName already passed to Tune. Losing Aging, CottonBat
        /// or MadmansScream removes its key, so a later pickup is tuned again.
        /// </summary>
        private static readonly HashSet<string> Tuned = new HashSet<string>();
        /// <summary>
        /// Per-enemy TakingDamage ×1.3 bundle from a Paranoia pulse, keyed by the enemy's instance
        /// id so that a repeated hit reuses it instead of stacking.
        /// </summary>
        private static readonly Dictionary<int, Stat.Values> ParanoiaMarks = new Dictionary<int, Stat.Values>();
        /// <summary>
        /// Expiry time of each Paranoia mark; every new pulse hit on the enemy moves it to 5
        /// seconds after that hit.
        /// </summary>
        private static readonly Dictionary<int, float> ParanoiaUntil = new Dictionary<int, float>();
        /// <summary>
        /// Time of the next Paranoia pulse; at zero the first pulse fires on the first tick that
        /// reaches TickParanoia.
        /// </summary>
        private static float _nextParanoiaAt;
        // TheLastPresent: 每个房间最多拆 10 个。房间 instance id 变化时清零。
        private static int _lastPresentRoom;
        /// <summary>
        /// Bombs claimed in that room; at 10 no more are claimed and newly awakened bombs are
        /// destroyed.
        /// </summary>
        private static int _lastPresentClaims;
        /// <summary>
        /// BeforeDamage sets it to 1 while the counter-attack runs, so that nested damage skips the
        /// whole bone-shield block.
        /// </summary>
        private static int _reentrant;           // guards the bone-shield counter-damage recursion
        /// <summary>
        /// Badges are created once and attached to whichever player is current; ResetRun and the
        /// Apply and Tick methods detach them when their upgrade is gone.
        /// </summary>
        private static readonly Badge AncBadge = new Badge("AncientCurse stacks", () => Badge.ItemIcon("AncientCurse"), Badge.Glyph.Cross, new Color(0.85f, 0.55f, 0.9f, 1f));
        private static readonly Badge GluttonBadge = new Badge("BigEater stacks", () => Badge.ItemIcon("BigEater"), Badge.Glyph.Cross, new Color(0.9f, 0.7f, 0.35f, 1f));
        private static readonly Badge BloodBadge = new Badge("Bloodfest stacks", () => Badge.ItemIcon("Bloodyfest"), Badge.Glyph.Cross, new Color(0.9f, 0.2f, 0.2f, 1f));
        private static readonly Badge ReadyBadge = new Badge("ReadyToDie stacks", () => Badge.ItemIcon("ReadyToDie"), Badge.Glyph.Cross, new Color(0.95f, 0.65f, 0.2f, 1f));
        private static readonly Badge TimeBadge = new Badge("TimeLimitedLife timer", () => Badge.ItemIcon("TimeLimitedLife"), Badge.Glyph.Cross, new Color(0.85f, 0.25f, 0.25f, 1f));
        /// <summary>
        /// True once the player's events are hooked; cleared for a new player so that Subscribe
        /// runs for it.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Time each enemy was first seen poisoned by the player, keyed by instance id; it drives
        /// the TerminalIllness ramp in BeforeDamage.
        /// </summary>
        private static readonly Dictionary<int, float> PoisonStart = new Dictionary<int, float>();
        /// <summary>
        /// Instance ids of quintessences whose onDiscard already carries OnEssenceDiscarded, so
        /// each item is hooked only once.
        /// </summary>
        private static readonly HashSet<int> EssenceHooked = new HashSet<int>();
        /// <summary>
        /// Records that the WaxWing air-jump entry was added, so it is removed exactly once after
        /// the upgrade is lost.
        /// </summary>
        private static bool _waxApplied;
        private static int _mapHookLmId;

        /// <summary>Clears per-save state.</summary>
        internal static void ResetRun()
        {
            // Setting _player to null makes the next Tick treat the current player as new and
            // reload stacks from PlayerPrefs; its stat bundles come off first.
            DetachBundles(_player);
            _player = null; _playerId = 0;
            _seed = 0; _ancStack = 0; _gluttonStack = 0; _bloodStack = 0;
            _readyStacks = 0; _readyUntil = 0f; _skullUntil = 0f;
            _mapStartedAt = 0f; _mapId = 0; _cursedMapId = 0;
            _timeLimitedStarted = false; _timeLimitedLogged = false;
            _lastMapReset = 0f;
            _nextLoseAt = 0f;
            _lastPresentRoom = 0; _lastPresentClaims = 0;
            // With _subscribed false and the id sets cleared, the next player is subscribed again
            // and its quintessences are hooked again.
            _subscribed = false;
            Tuned.Clear(); PoisonStart.Clear(); EssenceHooked.Clear();
            ParanoiaMarks.Clear(); ParanoiaUntil.Clear(); _nextParanoiaAt = 0f;
            _waxApplied = false;
            // Badges are detached here because the player they were attached to may no longer
            // exist.
            AncBadge.Detach(); GluttonBadge.Detach(); BloodBadge.Detach(); ReadyBadge.Detach(); TimeBadge.Detach();
        }

        /// <summary>
        /// Each patch target is looked up by name and parameter types and is patched only when
        /// found, so a missing method only drops that one effect.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // The outer try reports any failure. The TimeBomb and TheLastPresent groups have their
            // own try blocks, so a failure there does not stop the later damage, health and wound
            // patches.
            try
            {
                // Tick receives a delta time but does not use it; every timer here is measured
                // against Time.time.
                Ticker.Register(Tick);
                // The postfix on AbilityBuff.Loot(Character) feeds BigEater, which gains one stack
                // each time the player loots.
                var loot = AccessTools.Method(typeof(AbilityBuff), "Loot",
                    new[] { typeof(Character) });
                if (loot != null)
                {
                    harmony.Patch(loot, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(AfterFoodLoot))));
                }
                // Keep the bomb from exploding and from counting down.
                try
                {
                    // The prefix returns false, so the original Explode body is skipped for every
                    // TimeBomb instance.
                    var expl = AccessTools.Method(typeof(Characters.Abilities.Upgrades.TimeBomb.Instance), "Explode", Type.EmptyTypes);
                    if (expl != null) harmony.Patch(expl, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(BlockTimeBombExplode))));
                    // The UpdateTime prefix also returns false, so the giver's countdown never
                    // advances.
                    var upd = AccessTools.Method(typeof(Characters.Abilities.Upgrades.TimeBombGiver.Instance), "UpdateTime", new[] { typeof(float) });
                    if (upd != null) harmony.Patch(upd, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(BlockTimeBombUpdate))));
                }
                catch (Exception e) { Probe.Append("cursed upgrades: TimeBomb patch failed ✗ " + e.GetType().Name); }
                // TheLastPresent bombs: skip their operations, and destroy new ones once the room's limit is reached.
                try
                {
                    // The prefix on OperationInfos.Run(Character, float) lets every operation run
                    // except those on GameObjects whose name contains TheLastPresent.
                    var opRun = AccessTools.Method(typeof(OperationInfos), "Run", new[] { typeof(Character), typeof(float) });
                    if (opRun != null) harmony.Patch(opRun, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(BlockLastPresentOperation))));
                    // The Awake postfixes destroy new bombs, both operations and character units,
                    // once the current room has reached 10 claims.
                    var opAwake = AccessTools.Method(typeof(OperationInfos), "Awake", Type.EmptyTypes);
                    if (opAwake != null) harmony.Patch(opAwake, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(AfterLastPresentOperationAwake))));
                    // Character.Awake is patched for every character, so the postfix filters by
                    // GameObject name before doing anything.
                    var unitAwake = AccessTools.Method(typeof(Character), "Awake", Type.EmptyTypes);
                    if (unitAwake != null) harmony.Patch(unitAwake, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(AfterLastPresentUnitAwake))));
                }
                catch (Exception e) { Probe.Append("cursed upgrades: TheLastPresent OperationInfos.Run patch failed ✗ " + e.GetType().Name); }
                // The TakeDamage(ref Damage, ref double) prefix receives the packet by reference,
                // so BeforeDamage's edits reach the game's own calculation.
                var takeDmg = AccessTools.Method(typeof(Health), "TakeDamage",
                    new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                if (takeDmg != null)
                {
                    harmony.Patch(takeDmg, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(BeforeDamage))));
                }
                // The TakeHealth(double) prefix lets Paranoia cap direct health loss on the
                // player.
                var takeHp = AccessTools.Method(typeof(Health), "TakeHealth",
                    new[] { typeof(double) });
                if (takeHp != null)
                {
                    harmony.Patch(takeHp, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(BeforeTakeHealth))));
                }
                // The Wound.Refresh postfix counts Bloodyfest stacks.
                var refresh = AccessTools.Method(typeof(Wound), "Refresh", Type.EmptyTypes);
                if (refresh != null)
                {
                    harmony.Patch(refresh, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(CursedUpgradesPatch), nameof(AfterWoundRefresh))));
                }

                // Descriptions of the reworked effects.
                ItemTextPatch.AddNotes(new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                {
                    ["upgrade/Aging/desc"] = "技能冷却速度 +120%，技能伤害 +30%，普通攻击速度 -80%，移动速度 -30%",
                    ["upgrade/AncientCurse/desc"] = "取消原效果；分解精华获得层数（普通 1 层、稀有 2 层、史诗 3 层、传说 4 层），每层所有伤害 +2%",
                    ["upgrade/BigEater/desc"] = "取消原效果；在商店食用食物时叠层，每层物理/魔法攻击 +20%、所有伤害 +5%、生命上限 +15",
                    ["upgrade/Bloodyfest/desc"] = "对敌人造成创伤后立即造成流血；每次造成流血使流血伤害永久 +1%",
                    ["upgrade/BoneShield/desc"] = "改为每持有 3 个碎骨，受到伤害 -1%（最多 50%）；受伤时对来源造成每个碎骨 1 点基础值的物/魔较高伤害",
                    ["upgrade/ContractOfDeath/desc"] = "对敌人造成的普通攻击伤害 +45%；普通攻击后 1 秒内未用普通攻击命中，生命 -2",
                    ["upgrade/CottonBat/desc"] = "暴击被禁用；每 1% 暴击率使造成伤害 +1%；暴击率 +30%",
                    ["upgrade/DealWithTheDead/desc"] = "获得碎骨 +30%；不再减少获得金币",
                    ["upgrade/HeadsOrTails/desc"] = "暴击率固定为 100%，暴击伤害 -40%",
                    ["upgrade/Inferno/desc"] = "火伤持续时间 -50%，火伤伤害 +60%；处于火伤的敌人受到所有伤害 +30%",
                    ["upgrade/MadmansScream/desc"] = "攻击速度 +100%，技能冷却速度 -80%；普通攻击伤害 +50%",
                    ["upgrade/MasterOfArms/desc"] = "每持有 1 个武具/魔导工具/暗器刻印，物/魔攻 +30%；三类刻印总数 >10 时所有伤害 +30%",
                    ["upgrade/Paranoia/desc"] = "每 5 秒对自身和附近敌人造成 1 点伤害；被命中的敌人 5 秒内受到所有伤害 +30%",
                    ["upgrade/ReadyToDie/desc"] = "被击中或释放技能获得 1 层；10 秒内造成和受到的伤害 +25%/层，最多 3 层",
                    ["upgrade/SkullOfConfusion/desc"] = "替换技能伤害 +45%；替换时左右控制互换 2 秒，且全伤害 +50% 2 秒",
                    ["upgrade/TerminalIllness/desc"] = "中毒持续时间 +100%，中毒伤害 -30%；敌人每中毒 1 秒受到伤害 +10%，最多 +60%",
                    ["upgrade/TheLastPresent/desc"] = "炸弹不再爆炸；2 秒内接触炸弹可拆除，每拆 1 个获得 50 金币、每拆 2 个获得 1 碎骨；每房间拆满 10 个后不再掉落炸弹",
                    ["upgrade/TimeLimitedLife/desc"] = "同一地图 20 秒后，每秒损失 5 点生命",
                    ["upgrade/Trance/desc"] = "物/魔攻 -50%，造成伤害后每秒 +20%（最多 +200%）；5 秒未造成伤害也不会失效",
                    ["upgrade/WaxWing/desc"] = "空中跳跃次数变为无限；空中受到伤害 +50%；角色高度高于敌人时对其造成伤害 +50%",
                });

                Probe.Append("cursed upgrades: installed ✓");
            }
            catch (Exception e)
            {
                // The log gets the full exception with its stack, while the probe line gets only
                // the type and message.
                Plugin.Log?.LogError("[STRONGERITEMS] cursed upgrades install failed: " + e);
                Probe.Append("cursed upgrades: install failed ✗ " + e.GetType().Name + "：" + e.Message);
            }
        }

        /// <summary>
        /// Each tick it checks for a new player, tunes newly held upgrades, saves stacks on a map
        /// change, then refreshes every effect in a fixed order. Any exception is logged and ends
        /// only this tick.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                // While there is no player, the tick leaves all state untouched.
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                // A different Character instance counts as a new player. Per-player flags reset,
                // stacks reload from PlayerPrefs and every upgrade is tuned again. The previous
                // player's bundles come off first, so Tune and the Apply methods attach fresh ones.
                if (pl != _player)
                {
                    DetachBundles(_player);
                    _player = pl;
                    _playerId = pl.GetInstanceID();
                    _subscribed = false;
                    _waxApplied = false;
                    EssenceHooked.Clear();
                    // The seed keys the saved stacks, so a new run starts at zero and the same run
                    // picks up its earlier stacks; without a Save instance the key uses 0.
                    _seed = Data.GameData.Save.instance != null ? Data.GameData.Save.instance.randomSeed : 0;
                    _ancStack = PlayerPrefs.GetInt("StrongerItems.Cursed.AncientCurse." + _seed, 0);
                    _gluttonStack = PlayerPrefs.GetInt("StrongerItems.Cursed.BigEater." + _seed, 0);
                    // The reloaded Bloodyfest count is clamped to 200, the same cap as live gains.
                    _bloodStack = Mathf.Min(200, PlayerPrefs.GetInt("StrongerItems.Cursed.Bloodyfest." + _seed, 0));
                    // Clearing Tuned makes every held upgrade go through Tune again for this
                    // instance.
                    Tuned.Clear();
                    // Attaches the reloaded AncientCurse, BigEater and Bloodyfest bundles before
                    // anything else runs.
                    ApplyAllStacks();
                    Subscribe(pl);
                }
                if (!_subscribed) Subscribe(pl);

                // Each held upgrade is checked against the twenty reworked names; any other name
                // is skipped.
                foreach (var u in Upgrades(pl))
                {
                    if (u == null)
                        continue;
                    string n = u.name;
                    if (n != "Aging" && n != "ContractOfDeath" && n != "CottonBat" && n != "DealWithTheDead" && n != "HeadsOrTails"
                        && n != "MadmansScream" && n != "MasterOfArms" && n != "SkullOfConfusion" && n != "Trance" && n != "WaxWing"
                        && n != "Inferno" && n != "TerminalIllness"
                        && n != "BoneShield" && n != "AncientCurse" && n != "BigEater" && n != "Bloodyfest" && n != "ReadyToDie"
                        && n != "TimeLimitedLife" && n != "TheLastPresent" && n != "Paranoia")
                        continue;
                    // Example: player id 12345 holding Aging gives the key 12345|Aging. On the
                    // next tick HashSet.Add returns false, so Tune runs only once for that player
                    // and name.
                    string key = _playerId + "|" + n;
                    if (!Tuned.Add(key))
                        continue;
                    Tune(u, pl, n);
                    Probe.Append($"cursed upgrades: 已改造 '{n}' ✓");
                }
                // Comparing instance ids catches every newly loaded map, including one built from
                // the same layout. The stacks go to PlayerPrefs, so they outlast the process for
                // the same seed.
                if (Map.Instance != null && _cursedMapId != Map.Instance.GetInstanceID())
                {
                    _cursedMapId = Map.Instance.GetInstanceID();
                    SaveStack("AncientCurse", _ancStack);
                    SaveStack("BigEater", _gluttonStack);
                    SaveStack("Bloodyfest", _bloodStack);
                }
                // A lost CottonBat or MadmansScream loses its bundle and its Tuned key, so a new
                // pickup is tuned again.
                if (_cottonValues != null && !Has(pl, "CottonBat")) { Detach(ref _cottonValues, pl); Tuned.Remove(_playerId + "|CottonBat"); }
                if (_madmanValues != null && !Has(pl, "MadmansScream")) { Detach(ref _madmanValues, pl); Tuned.Remove(_playerId + "|MadmansScream"); }
                // The Apply calls run every tick whether or not their upgrade is held, because
                // each one also detaches its own bundle once the upgrade is gone.
                ApplyAncient(pl);
                ApplyGlutton(pl);
                ApplyAgingStats(pl);
                ApplyBlood(pl);
                ApplyBone(pl);
                ApplyMaster(pl);
                ApplySkull(pl);
                ApplyReady(pl);
                ApplyWax(pl);
                // Runs each tick so that quintessences gained later are hooked, and so the map
                // hook stays on the current level manager.
                EnsureEssenceSubscriptions(pl);
                EnsureMapHook(pl);
                TickTimeLimited(pl);
                ApplyTimeDash(pl);
                if (Has(pl, "Paranoia")) TickParanoia(pl);
                TickLastPresent(pl);
                TickPoison(pl);
                TickBadges();
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] cursed upgrades tick failed: " + e); }
        }

        /// <summary>
        /// Hooks player events for TerminalIllness, SkullOfConfusion and ReadyToDie. On the action,
        /// damage and kill events the -= before += keeps repeat calls from adding a second handler.
        /// </summary>
        private static void Subscribe(Character pl)
        {
            // The flag is set before hooking, so a subscribe that throws is not retried on every
            // tick.
            _subscribed = true;
            try
            {
                pl.status.onApplyPoison += OnPoison;
                pl.status.onRefreshPoison += OnPoison;
                pl.onStartAction -= OnStartAction;
                pl.onStartAction += OnStartAction;
                pl.health.onTookDamage -= OnTookDamage;
                pl.health.onTookDamage += OnTookDamage;
                pl.onKilled -= OnKilled;
                pl.onKilled += OnKilled;
            }
            catch (Exception e) { Probe.Append("cursed upgrades: subscribe failed ✗ " + e.GetType().Name); }
        }

        /// <summary>Bloodyfest: every wound refresh caused by the player adds a permanent
        /// +1% bleed-damage stack (max 200).</summary>
        private static void AfterWoundRefresh(Wound __instance)
        {
            try
            {
                // Only wounds whose attacker is the player count, so wounds the player receives
                // add nothing.
                if (__instance == null || _player == null) return;
                if (__instance.attacker != _player || !Has(_player, "Bloodyfest"))
                    return;
                _bloodStack += 1;
                // The cap keeps the bonus at most 200 × 0.01 = 2.0 BleedDamage points.
                if (_bloodStack > 200) _bloodStack = 200;
                // Applied at once so the new bonus holds before the next tick.
                ApplyBlood(_player);
                Probe.Append("cursed upgrades: 血祭 流血 +1% ⇒ 当前 +" + _bloodStack + "%（上限 200%）");
            }
            catch { }
        }

        private static void OnPoison(Character attacker, Character target)
        {
            try
            {
                if (attacker != _player || target == null) return;
                // Apply and refresh both overwrite the start with now, so each poison refresh
                // restarts the TerminalIllness ramp for that target.
                PoisonStart[target.GetInstanceID()] = Time.time;
            }
            catch { }
        }

        private static void OnStartAction(Characters.Actions.Action action)
        {
            try
            {
                if (_player == null)
                    return;
                if (action == null)
                    return;
                // A swap opens the 2-second SkullOfConfusion window and attaches the bundle right
                // away instead of waiting for the next tick.
                if (action.type == Characters.Actions.Action.Type.Swap
                    && Has(_player, "SkullOfConfusion"))
                {
                    _skullUntil = Time.time + 2f;
                    ApplySkull(_player);
                }
                // Each skill action the player starts adds one ReadyToDie stack and restarts the
                // 10-second window.
                if (action.type == Characters.Actions.Action.Type.Skill && Has(_player, "ReadyToDie"))
                    AddReady(1);
            }
            catch { }
        }

        private static void OnTookDamage(in Characters.Damage originalDamage, in Characters.Damage tookDamage, double damageDealt)
        {
            // Any damage the player's health takes adds a ReadyToDie stack and refreshes the
            // window.
            try { if (_player != null && Has(_player, "ReadyToDie")) AddReady(1); }
            catch { }
        }

        private static void OnKilled(Characters.ITarget target, ref Characters.Damage damage)
        {
            try
            {
                // Fires from the player's onKilled event and needs a target with a character
                // before a ReadyToDie stack is added.
                if (_player == null || target.character == null) return;
                if (Has(_player, "ReadyToDie")) AddReady(1);
            }
            catch { }
        }

        /// <summary>
        /// Depending on the name, it edits the upgrade's loaded ability objects in place or
        /// attaches a stat bundle to the player. Inferno, TerminalIllness, Bloodyfest,
        /// SkullOfConfusion and MasterOfArms have no case here and get their effect from the
        /// per-tick and damage hooks.
        /// </summary>
        private static void Tune(UpgradeObject u, Character pl, string n)
        {
            try
            {
                switch (n)
                {
                    case "Aging":
                    {
                        var bonus = FindAbility<Characters.Abilities.CharacterStat.StatBonus>(u);
                        if (bonus != null && bonus._stat != null && bonus._stat.values.Length > 0)
                        {
                            // Only the first stat entry of Aging's bonus is changed, to 1.2, and
                            // only if the array has one.
                            bonus._stat.values[0].value = 1.2;
                        }
                        var dmg = FindAbility<ModifyDamage>(u);
                        // A damage percent of 1.3 is a ×1.3 multiplier, that is +30%.
                        if (dmg != null) dmg._damagePercent = 1.3f;
                        if (_agingValues == null)
                        {
                            // The movement penalty is a constant worth 30% of the final speed at
                            // tune time. A speed of 5 gives −1.5, and that amount stays fixed even
                            // if speed changes later, until Aging is lost and retuned.
                            _agingValues = new StatValues(
                                new StatValue(StatCategory.PercentPoint, StatKind.BasicAttackSpeed, -0.8),
                                new StatValue(StatCategory.Constant, StatKind.MovementSpeed, -0.3 * pl.stat.GetFinal(StatKind.MovementSpeed)));
                            pl.stat.AttachValues(_agingValues);
                        }
                        break;
                    }
                    case "ContractOfDeath":
                    {
                        var dmg = FindAbility<ModifyDamage>(u);
                        // 1.45 is a ×1.45 multiplier, +45%.
                        if (dmg != null) dmg._damagePercent = 1.45f;
                        break;
                    }
                    case "CottonBat":
                    {
                        if (_cottonValues == null)
                        {
                            // A PercentPoint value of 0.30 adds 30 points of critical chance.
                            _cottonValues = new StatValues(new StatValue(StatCategory.PercentPoint, StatKind.CriticalChance, 0.30));
                            pl.stat.AttachValues(_cottonValues);
                        }
                        break;
                    }
                    case "DealWithTheDead":
                    {
                        // Zero the gold bonus only.
                        var bonuses = AllAbilities<CurrencyBonus>(u);
                        foreach (var cb in bonuses)
                        {
                            // Only gold bonuses are zeroed; bonuses for other currencies such as
                            // bone keep their loaded values.
                            if (cb._type == Currency.Type.Gold)
                            {
                                cb._percentPoint = 0f;
                            }
                        }
                        break;
                    }
                    case "HeadsOrTails":
                    {
                        var ov = FindAbility<Characters.Abilities.CharacterStat.OverrideFinalStatValues>(u);
                        if (ov != null && ov._statValues != null && ov._statValues.values.Length > 0)
                        {
                            // The first overridden final value becomes 2.0, provided the override
                            // holds at least one value.
                            ov._statValues.values[0].value = 2.0;
                        }
                        break;
                    }
                    case "MadmansScream":
                    {
                        if (_madmanValues == null)
                        {
                            _madmanValues = new StatValues(
                                new StatValue(StatCategory.Percent, StatKind.BasicAttackDamage, 1.5));
                            pl.stat.AttachValues(_madmanValues);
                        }
                        break;
                    }
                    case "WaxWing":
                    {
                        var jump = FindAbility<AddAirJumpCount>(u);
                        // Sets the ability's own count to 999; ApplyWax also adds 999 through the
                        // movement's air-jump sum.
                        if (jump != null) jump._count = 999;
                        break;
                    }
                    case "TheLastPresent":
                    {
                        // Push the bomb's explode time far out.
                        var boom = FindAbility<Characters.Abilities.Upgrades.TimeBombGiver>(u);
                        // An explode time of 9999 seconds sits far outside play; the Explode and
                        // UpdateTime prefixes block the bomb as well.
                        if (boom != null) boom._explodeTime = 9999f;
                        break;
                    }
                    case "Trance":
                    {
                        // Widen the detach timer so the trance does not run out.
                        var trance = FindAbility<Trance>(u);
                        // A detach time of 99999 seconds keeps the trance from running out while
                        // no damage is dealt.
                        if (trance != null) trance._detachTime = 99999f;
                        break;
                    }
                    case "TimeLimitedLife":
                    case "AncientCurse":
                    case "BigEater":
                    case "Paranoia":
                    case "BoneShield":
                    case "ReadyToDie":
                        // These effects are replaced by this patch; remove the loaded abilities.
                        Suppress(u, pl, n);
                        break;
                }
            }
            catch (Exception e)
            {
                Probe.Append($"cursed upgrades: tune {n} failed ✗ {e.GetType().Name}");
            }
        }

        /// <summary>Remove every ability this upgrade owns from the player.</summary>
        private static void Suppress(UpgradeObject u, Character pl, string n)
        {
            // Passing true includes inactive children, so every owned ability is found; null
            // components or abilities are skipped.
            foreach (var ac in u.GetComponentsInChildren<AbilityComponent>(true))
            {
                if (ac == null || ac.ability == null) continue;
                pl.ability.Remove(ac.ability);
            }
        }

        private static void ApplyAgingStats(Character pl)
        {
            // Losing Aging detaches its bundle and drops its Tuned key, so a new Aging measures
            // the movement penalty against the speed at that time.
            if (!Has(pl, "Aging")) { Detach(ref _agingValues, pl); Tuned.Remove(_playerId + "|Aging"); return; }
            // While the bundle is attached, stats are recomputed every tick.
            if (_agingValues != null) { pl.stat.Update(); pl.stat.SetNeedUpdate(); }
        }

        private static void ApplyBlood(Character pl)
        {
            try
            {
                if (!Has(pl, "Bloodyfest")) { Detach(ref _bloodValues, pl); BloodBadge.Detach(); return; }
                if (_bloodValues == null)
                {
                    // Example: 37 stacks give 0.37 BleedDamage points.
                    _bloodValues = new StatValues(new StatValue(StatCategory.PercentPoint, StatKind.BleedDamage, 0.01 * _bloodStack));
                    pl.stat.AttachValues(_bloodValues);
                }
                else
                {
                    // The attached bundle is edited in place, and Update plus SetNeedUpdate make
                    // the stat system use the new value.
                    _bloodValues.values[0].value = 0.01 * _bloodStack;
                }
                pl.stat.Update();
                pl.stat.SetNeedUpdate();
                BloodBadge.Attach(pl);
                BloodBadge.Update(1f, _bloodStack);
                BloodBadge.SetActive(true);
            }
            catch { }
        }

        /// <summary>Bone shield: damage taken scaled by owned bone, capped at -50%.</summary>
        private static void ApplyBone(Character pl)
        {
            try
            {
                if (!Has(pl, "BoneShield")) { Detach(ref _boneValues, pl); return; }
                // Bone balance is read each tick, so the reduction follows spending and gains.
                int bone = Currency.bone.balance;
                // Integer division in steps of three bone. 29 bone gives 29 / 3 = 9, so the factor
                // is 0.91, and 150 or more bone reaches the cap of 0.5.
                double factor = 1.0 - Math.Min(0.5, (bone / 3) * 0.01);
                if (_boneValues == null)
                {
                    // A Percent TakingDamage entry multiplies incoming damage by the factor.
                    _boneValues = new StatValues(new StatValue(StatCategory.Percent, StatKind.TakingDamage, factor));
                    pl.stat.AttachValues(_boneValues);
                    Probe.Append($"cursed upgrades: 碎骨护盾 面板减伤 ×{factor:0.##}（碎骨 {bone}）");
                }
                else
                {
                    _boneValues.values[0].value = factor;
                }
                pl.stat.Update();
                pl.stat.SetNeedUpdate();
            }
            catch { }
        }

        private static void ApplyMaster(Character pl)
        {
            try
            {
                if (!Has(pl, "MasterOfArms")) { Detach(ref _masterValues, pl); return; }
                int total = 0;
                // Counts weapon, tool and shuriken inscriptions from the synergy; with no synergy
                // the total stays 0.
                var syn = pl.playerComponents.inventory.synergy;
                if (syn != null)
                {
                    total += syn.inscriptions[Inscription.Key.Weapon].count;
                    total += syn.inscriptions[Inscription.Key.Tool].count;
                    total += syn.inscriptions[Inscription.Key.Shuriken].count;
                }
                // Example: 6 weapon, 3 tool and 2 shuriken make 11, which is over 10, so the
                // multiplier is 1.3; a total of exactly 10 stays at 1.0.
                double pct = total > 10 ? 1.3 : 1.0;
                if (_masterValues == null)
                {
                    _masterValues = new StatValues(new StatValue(StatCategory.Percent, StatKind.AttackDamage, pct));
                    pl.stat.AttachValues(_masterValues);
                }
                else _masterValues.values[0].value = pct;
                pl.stat.Update();
            }
            catch { }
        }

        private static void ApplySkull(Character pl)
        {
            try
            {
                // Example: a swap at t = 10 keeps the bundle until Time.time reaches 12, and the
                // first tick at or after that detaches it.
                if (!Has(pl, "SkullOfConfusion") || Time.time >= _skullUntil) { Detach(ref _skullValues, pl); return; }
                if (_skullValues == null)
                {
                    // ×1.5 AttackDamage for the length of the window.
                    _skullValues = new StatValues(new StatValue(StatCategory.Percent, StatKind.AttackDamage, 1.5));
                    pl.stat.AttachValues(_skullValues);
                }
                pl.stat.Update();
            }
            catch { }
        }

        private static void AddReady(int add)
        {
            try
            {
                if (_player == null) return;
                // Stacks cap at 3, and every gain, including one at the cap, restarts the
                // 10-second expiry.
                _readyStacks = Math.Min(3, _readyStacks + add);
                _readyUntil = Time.time + 10f;
                ApplyReady(_player);
                Probe.Append("cursed upgrades: 准备赴死 " + _readyStacks + "/3 层（10s）");
            }
            catch { }
        }

        private static void ApplyReady(Character pl)
        {
            try
            {
                // Switches off when the upgrade is gone, the window has passed, or no stacks
                // remain.
                if (!Has(pl, "ReadyToDie") || Time.time >= _readyUntil || _readyStacks <= 0)
                {
                    // The count is zeroed only on expiry, so losing the upgrade within the window
                    // keeps the stacks.
                    _readyStacks = Time.time >= _readyUntil ? 0 : _readyStacks;
                    ReadyBadge.Detach();
                    Detach(ref _readyValues, pl);
                    return;
                }
                // Example: 2 stacks give 1.5, used for both damage dealt and damage taken.
                double multiplier = 1.0 + 0.25 * _readyStacks;
                if (_readyValues == null)
                {
                    _readyValues = new StatValues(
                        new StatValue(StatCategory.Percent, StatKind.AttackDamage, multiplier),
                        new StatValue(StatCategory.Percent, StatKind.TakingDamage, multiplier));
                    pl.stat.AttachValues(_readyValues);
                    Probe.Append($"cursed upgrades: 准备赴死生效：造成伤害×{multiplier:0.##} / 受到伤害×{multiplier:0.##}");
                }
                else _readyValues.values[0].value = _readyValues.values[1].value = multiplier;
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                ReadyBadge.Attach(pl);
                // Badge fill is the fraction of the 10 seconds left; 4 seconds left shows 0.4.
                ReadyBadge.Update(Mathf.Clamp01((_readyUntil - Time.time) / 10f), _readyStacks);
                ReadyBadge.SetActive(true);
            }
            catch { }
        }

        /// <summary>Ancient Curse: subscribe to every owned quintessence so we can count how
        /// many discards happen and in which rarity.</summary>
        private static void EnsureEssenceSubscriptions(Character pl)
        {
            try
            {
                var q = pl.playerComponents != null ? pl.playerComponents.inventory.quintessence : null;
                if (q == null) return;
                // Walks the items every tick so that quintessences gained later are hooked; ids
                // already in EssenceHooked are skipped.
                for (int i = 0; i < q.items.Count; i++)
                {
                    var qq = q.items[i];
                    if (qq == null) continue;
                    int id = qq.GetInstanceID();
                    // HashSet.Add returns true only for a new id, so each item gets one handler.
                    if (EssenceHooked.Add(id)) qq.onDiscard += OnEssenceDiscarded;
                }
            }
            catch { }
        }

        private static void OnEssenceDiscarded(Characters.Gear.Gear gear)
        {
            try
            {
                if (_player == null || gear == null || !Has(_player, "AncientCurse")) return;
                // Common gives 1, Rare 2, Unique 3, and any other rarity 4.
                int add = gear.rarity == Rarity.Common ? 1 : gear.rarity == Rarity.Rare ? 2 : gear.rarity == Rarity.Unique ? 3 : 4;
                _ancStack += add;
                // Applied at once so the bonus holds before the next tick.
                ApplyAncient(_player);
                Probe.Append("cursed upgrades: 远古诅咒 分解精华 +" + add + " 层 ⇒ " + _ancStack + "（全伤害 ×" + (1.0 + 0.02 * _ancStack).ToString("0.##") + "）");
            }
            catch { }
        }

        private static void ApplyWax(Character pl)
        {
            try
            {
                if (!Has(pl, "WaxWing"))
                {
                    if (_waxApplied)
                    {
                        // Removing the named entry drops only this bonus and leaves other air-jump
                        // sources alone.
                        pl.movement.airJumpCount.Remove("StrongerItems.WaxWing");
                        _waxApplied = false;
                    }
                    return;
                }
                // Add 999 air jumps through the movement's AirJump sum.
                if (pl.movement == null || pl.movement.airJumpCount == null) return;
                // Called every tick with the same fixed key.
                pl.movement.airJumpCount.AddOrUpdate("StrongerItems.WaxWing", 999);
                if (!_waxApplied)
                {
                    _waxApplied = true;
                    Probe.Append("cursed upgrades: 蜡翼 空中跳跃次数 → 999 ✓（AirJump total=" + pl.movement.airJumpCount.total + "）");
                }
            }
            catch { }
        }

        private static void ApplyAncient(Character pl)
        {
            try
            {
                if (!Has(pl, "AncientCurse")) { Detach(ref _ancValues, pl); AncBadge.Detach(); return; }
                if (_ancValues == null)
                {
                    // Example: 7 stacks give 1.0 + 0.14 = 1.14 AttackDamage.
                    _ancValues = new StatValues(new StatValue(StatCategory.Percent, StatKind.AttackDamage, 1.0 + 0.02 * _ancStack));
                    pl.stat.AttachValues(_ancValues);
                }
                else
                {
                    _ancValues.values[0].value = 1.0 + 0.02 * _ancStack;
                }
                pl.stat.Update();
                pl.stat.SetNeedUpdate();
            }
            catch { }
        }

        private static void ApplyGlutton(Character pl)
        {
            try
            {
                if (!Has(pl, "BigEater")) { Detach(ref _gluttonValues, pl); GluttonBadge.Detach(); return; }
                // Example with 3 stacks: +0.60 points of physical and of magic attack,
                // AttackDamage ×1.15, and +45 health.
                double flat = 0.20 * _gluttonStack;
                double pct = 1.0 + 0.05 * _gluttonStack;
                double hp = 15 * _gluttonStack;
                // A bundle of any other size is replaced, so the four indices written below always
                // exist.
                if (_gluttonValues == null || _gluttonValues.values.Length != 4)
                {
                    Detach(ref _gluttonValues, pl);
                    _gluttonValues = new StatValues(
                        new StatValue(StatCategory.PercentPoint, StatKind.PhysicalAttackDamage, flat),
                        new StatValue(StatCategory.PercentPoint, StatKind.MagicAttackDamage, flat),
                        new StatValue(StatCategory.Percent, StatKind.AttackDamage, pct),
                        new StatValue(StatCategory.Constant, StatKind.Health, hp));
                    pl.stat.AttachValues(_gluttonValues);
                }
                else
                {
                    _gluttonValues.values[0].value = flat;
                    _gluttonValues.values[1].value = flat;
                    _gluttonValues.values[2].value = pct;
                    _gluttonValues.values[3].value = hp;
                }
                pl.stat.Update();
                pl.stat.SetNeedUpdate();
            }
            catch { }
        }

        /// <summary>Re-apply the saved stacks when a new player is seen.</summary>
        private static void ApplyAllStacks()
        {
            // Only these three upgrades have run stacks; it is called right after a new player's
            // stacks are reloaded.
            if (_player == null) return;
            ApplyAncient(_player);
            ApplyGlutton(_player);
            ApplyBlood(_player);
        }

        /// <summary>
        /// Refreshes the three stack badges each tick while their upgrades are held; ApplyAncient,
        /// ApplyGlutton and ApplyBlood detach them once an upgrade is lost.
        /// </summary>
        private static void TickBadges()
        {
            try
            {
                if (_player != null && Has(_player, "AncientCurse"))
                {
                    AncBadge.Attach(_player);
                    AncBadge.Update(1f, _ancStack);
                    AncBadge.SetActive(true);
                }
                if (_player != null && Has(_player, "BigEater"))
                {
                    GluttonBadge.Attach(_player);
                    GluttonBadge.Update(1f, _gluttonStack);
                    GluttonBadge.SetActive(true);
                }
                if (_player != null && Has(_player, "Bloodyfest"))
                {
                    BloodBadge.Attach(_player);
                    BloodBadge.Update(1f, _bloodStack);
                    BloodBadge.SetActive(true);
                }
            }
            catch { }
        }

        /// <summary>Paranoia: every 5s deal 1 damage to self and nearby enemies, and grant targets +30% damage taken for 5s.</summary>
        private static void TickParanoia(Character pl)
        {
            try
            {
                if (!Has(pl, "Paranoia")) return;
                var expired = new List<int>();
                // Expired ids are collected first, because a Dictionary cannot be changed while it
                // is being enumerated.
                foreach (var kv in ParanoiaUntil)
                {
                    if (Time.time >= kv.Value)
                        expired.Add(kv.Key);
                }
                for (int i = 0; i < expired.Count; i++)
                {
                    int id = expired[i];
                    if (ParanoiaMarks.TryGetValue(id, out var v))
                    {
                        // Only the id is stored, so the character is found again among all loaded
                        // characters; a destroyed enemy is not found and its entries are simply
                        // dropped.
                        foreach (var o in Resources.FindObjectsOfTypeAll(typeof(Character)))
                        {
                            var c = o as Character;
                            if (c != null && c.GetInstanceID() == id && c.stat != null) c.stat.DetachValues(v);
                        }
                    }
                    ParanoiaMarks.Remove(id);
                    ParanoiaUntil.Remove(id);
                }
                // Pulses every 5 seconds; with _nextParanoiaAt at 0 the first pulse fires at once.
                if (Time.time < _nextParanoiaAt) return;
                _nextParanoiaAt = Time.time + 5f;
                // The self hit goes through TakeHealth, which BeforeTakeHealth caps at 1.
                pl.health.TakeHealth(1.0);
                foreach (var o in Resources.FindObjectsOfTypeAll(typeof(Character)))
                {
                    var ch = o as Character;
                    // Skips the player, characters without health, dead ones, and inactive
                    // objects, which also leaves out loaded assets that are not in the scene.
                    if (ch == null || ch == pl || ch.health == null || ch.health.dead || !ch.gameObject.activeInHierarchy) continue;
                    // Only characters within 4 world units of the player are hit.
                    if (Vector3.Distance(ch.transform.position, pl.transform.position) > 4f) continue;
                    // Fixed, additional, magical damage carrying the key StrongerItems.Paranoia,
                    // so BeforeDamage recognises it and forces it to 1.
                    var dmg = new Characters.Damage(new Characters.Attacker(pl), 1.0, ch.transform.position,
                        Characters.Damage.Attribute.Fixed, Characters.Damage.AttackType.Additional,
                        Characters.Damage.MotionType.magical, "StrongerItems.Paranoia", 1.0, 0f, 0.0, 1.0, 1.0,
                        true, false, 0.0, 0.0, 0, null, 1.0);
                    pl.Attack(ch, ref dmg);
                    int cid = ch.GetInstanceID();
                    // The first hit attaches a single ×1.3 TakingDamage bundle, and later hits
                    // only extend the expiry, so the vulnerability never stacks.
                    if (!ParanoiaMarks.TryGetValue(cid, out var val))
                    {
                        val = new StatValues(new StatValue(StatCategory.Percent, StatKind.TakingDamage, 1.3));
                        ch.stat.AttachValues(val);
                        ParanoiaMarks[cid] = val;
                    }
                    ParanoiaUntil[cid] = Time.time + 5f;
                }
            }
            catch { }
        }

        /// <summary>Subscribe to LevelManager.onMapLoaded so the TimeLimitedLife timer restarts on each map.</summary>
        private static void EnsureMapHook(Character pl)
        {
            try
            {
                var svc = Singletons.Singleton<Services.Service>.Instance;
                var lm = svc != null ? svc.levelManager : null;
                if (lm == null) return;
                // Removing before adding keeps exactly one handler even though this runs every
                // tick, and it follows a level manager that has been replaced.
                lm.onMapLoaded -= OnCursedMapLoaded;
                lm.onMapLoaded += OnCursedMapLoaded;
            }
            catch { }
        }

        private static void OnCursedMapLoaded()
        {
            // Ignore repeated loads within 2s.
            if (Time.time - _lastMapReset < 2f) return;
            _lastMapReset = Time.time;
            // With the started flag clear, the next TimeLimitedLife tick arms the 20-second grace
            // again from that moment.
            _timeLimitedStarted = false;
            _timeLimitedLogged = false;
            Probe.Append("cursed upgrades: 限时人生 地图加载，重置 20 秒计时");
        }

        private static void ApplyTimeDash(Character pl)
        {
            try
            {
                if (!Has(pl, "TimeLimitedLife")) { Detach(ref _timeDashValues, pl); return; }
                if (_timeDashValues == null)
                {
                    // Adds 1000 points of DashCooldownSpeed while TimeLimitedLife is held.
                    _timeDashValues = new StatValues(new StatValue(StatCategory.PercentPoint, StatKind.DashCooldownSpeed, 1000.0));
                    pl.stat.AttachValues(_timeDashValues);
                    Probe.Append("cursed upgrades: 限时人生 疾驰冷却 ≈0 ✓");
                }
                pl.stat.Update();
                pl.stat.SetNeedUpdate();
            }
            catch { }
        }

        private static void TickTimeLimited(Character pl)
        {
            try
            {
                if (!Has(pl, "TimeLimitedLife")) { TimeBadge.Detach(); return; }
                if (!_timeLimitedStarted)
                {
                    _timeLimitedStarted = true;
                    // The first loss comes 20 seconds after the countdown is armed.
                    _nextLoseAt = Time.time + 20f;
                    Probe.Append("cursed upgrades: 限时人生 计时开始，20 秒后每秒扣 5 生命");
                }
                float remaining = Mathf.Max(0f, _nextLoseAt - Time.time);
                // Example: 14.2 seconds left gives a fill of 0.71 and a badge count of
                // CeilToInt(14.2) = 15.
                float pct = Mathf.Clamp01(remaining / 20f);
                if (remaining > 0f)
                {
                    TimeBadge.Attach(pl);
                    TimeBadge.Update(pct, Mathf.CeilToInt(remaining));
                    TimeBadge.SetActive(true);
                }
                else
                {
                    // Grace elapsed: show the badge full at 0.
                    TimeBadge.Attach(pl);
                    TimeBadge.Update(1f, 0);
                    TimeBadge.SetActive(true);
                }
                // After the grace period each loss schedules the next one second later, so 5
                // health per second goes through TakeHealth; while Paranoia is also held,
                // BeforeTakeHealth cuts each loss to 1.
                if (Time.time >= _nextLoseAt)
                {
                    _nextLoseAt = Time.time + 1f;
                    pl.health.TakeHealth(5.0);
                    Probe.Append("cursed upgrades: 限时人生 扣 5 生命（当前 " + pl.health.currentHealth.ToString("0.#") + "）");
                }
            }
            catch (Exception e) { Probe.Append("cursed upgrades: 限时人生 tick failed ✗ " + e.GetType().Name); }
        }

        private static void TickLastPresent(Character pl)
        {
            try
            {
                if (!Has(pl, "TheLastPresent")) return;
                SyncLastPresentRoom();
                // Once 10 bombs are claimed in the current room, nothing more is disarmed.
                if (_lastPresentClaims >= 10) return;
                // Bomb units within reach.
                foreach (var o in Resources.FindObjectsOfTypeAll(typeof(Characters.Character)))
                {
                    var ch = o as Characters.Character;
                    if (ch == null || ch == pl || ch.gameObject == null) continue;
                    if (ch.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!ch.gameObject.activeInHierarchy) continue;
                    if (Vector3.Distance(ch.transform.position, pl.transform.position) > 3f) continue;
                    ClaimLastPresent("拆除单位");
                    UnityEngine.Object.Destroy(ch.gameObject);
                    ClearLastPresentBombsIfFull();
                    // At most one claim per tick: the return ends the scan after the first bomb.
                    return;
                }
                // Bomb operations within reach.
                foreach (var o in Resources.FindObjectsOfTypeAll(typeof(Characters.Operations.OperationInfos)))
                {
                    var op = o as Characters.Operations.OperationInfos;
                    if (op == null || op.gameObject == null) continue;
                    if (op.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!op.gameObject.activeInHierarchy) continue;
                    if (Vector3.Distance(op.transform.position, pl.transform.position) > 3f) continue;
                    ClaimLastPresent("拆弹");
                    // Operation bombs are stopped instead of destroyed.
                    op.Stop();
                    ClearLastPresentBombsIfFull();
                    return;
                }
            }
            catch { }
        }

        private static void SyncLastPresentRoom()
        {
            try
            {
                var map = Map.Instance;
                if (map == null) return;
                int id = map.GetInstanceID();
                // A new map id resets the room's claim count to 0.
                if (_lastPresentRoom == id) return;
                _lastPresentRoom = id;
                _lastPresentClaims = 0;
            }
            catch { }
        }

        private static bool LastPresentLimitReached()
        {
            // Syncs the room first, so a limit reached in the previous room does not carry over;
            // true only at 10 or more claims while the upgrade is held, and false on any
            // exception.
            try { SyncLastPresentRoom(); return _lastPresentClaims >= 10 && _player != null && Has(_player, "TheLastPresent"); }
            catch { return false; }
        }

        /// <summary>(prefix) 跳过 TheLastPresent 炸弹的 OperationInfos.Run。</summary>
        private static bool BlockLastPresentOperation(Characters.Operations.OperationInfos __instance)
        {
            // A Harmony prefix that returns false skips Run. Null objects and names without
            // TheLastPresent return true, so only bomb operations are blocked.
            return __instance == null || __instance.gameObject == null
                || __instance.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>已拆满时，新生成的炸弹直接销毁。</summary>
        private static void AfterLastPresentOperationAwake(Characters.Operations.OperationInfos __instance)
        {
            try
            {
                if (__instance == null || __instance.gameObject == null) return;
                if (__instance.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) return;
                // Inactive new objects are left alone, and so is everything before the room's
                // limit is reached.
                if (!__instance.gameObject.activeInHierarchy || !LastPresentLimitReached()) return;
                Probe.Append("cursed upgrades: 最后的礼物 本房间已拆满 10 个 ⇒ 新炸弹直接销毁 ✓");
                UnityEngine.Object.Destroy(__instance.gameObject);
            }
            catch { }
        }

        /// <summary>已拆满时，新生成的炸弹单位直接销毁。</summary>
        private static void AfterLastPresentUnitAwake(Characters.Character __instance)
        {
            try
            {
                if (__instance == null || __instance.gameObject == null) return;
                if (__instance.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) return;
                // Same test as the operation postfix, applied to bomb characters as they awaken.
                if (!__instance.gameObject.activeInHierarchy || !LastPresentLimitReached()) return;
                Probe.Append("cursed upgrades: 最后的礼物 本房间已拆满 10 个 ⇒ 新炸弹单位直接销毁 ✓");
                UnityEngine.Object.Destroy(__instance.gameObject);
            }
            catch { }
        }

        /// <summary>拆到第 10 个时同一步删除仍活着的炸弹单位并停止炸弹操作。</summary>
        private static void ClearLastPresentBombsIfFull()
        {
            // Acts only from the claim that reaches 10 onward, clearing every active bomb in the
            // same step.
            if (_lastPresentClaims < 10) return;
            try
            {
                foreach (var o in Resources.FindObjectsOfTypeAll(typeof(Characters.Character)))
                {
                    var ch = o as Characters.Character;
                    if (ch == null || ch.gameObject == null || !ch.gameObject.activeInHierarchy) continue;
                    if (ch.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    UnityEngine.Object.Destroy(ch.gameObject);
                }
                foreach (var o in Resources.FindObjectsOfTypeAll(typeof(Characters.Operations.OperationInfos)))
                {
                    var op = o as Characters.Operations.OperationInfos;
                    if (op == null || op.gameObject == null || !op.gameObject.activeInHierarchy) continue;
                    if (op.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    op.Stop();
                }
            }
            catch { }
        }

        private static void ClaimLastPresent(string kind)
        {
            _lastPresentClaims += 1;
            Currency.gold.Earn(50);
            // Bone comes on every second claim: claims 2, 4, 6, 8 and 10 each give 1, so a full
            // room pays 500 gold and 5 bone.
            bool pair = (_lastPresentClaims % 2) == 0;
            if (pair) Currency.bone.Earn(1);
            Probe.Append("cursed upgrades: 最后的礼物 " + kind + " +50金" + (pair ? "/+1碎骨" : "") + "（本房间 "
                + _lastPresentClaims + "/10）");
        }

        /// <summary>Terminal Illness: every 30 frames, prune poison start times older than 30s.</summary>
        private static void TickPoison(Character pl)
        {
            try
            {
                if (!Has(pl, "TerminalIllness")) return;
                // Prunes every 30th frame only; an entry goes once 30 seconds have passed since
                // its start time.
                if (Time.frameCount % 30 != 0) return;
                // The keys are copied first, because entries are removed during the loop.
                var keys = new List<int>(PoisonStart.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    int id = keys[i];
                    if (Time.time - PoisonStart[id] > 30f)
                        PoisonStart.Remove(id);
                }
            }
            catch { }
        }

        /// <summary>(prefix) capture the discarded essence's rarity BEFORE it is removed.</summary>
        private static void BeforeDiscard(QuintessenceInventory __instance, int index, out int __state)
        {
            __state = -1;
            try
            {
                if (__instance == null || index < 0 || index >= __instance.items.Count) return;
                var essence = __instance.items[index];
                if (essence != null) __state = (int)essence.rarity;
            }
            catch { }
        }

        /// <summary>(postfix) stack Ancient Curse by the rarity of the essence that was tossed.
        /// Common 1, Rare 2, Unique 3, Legendary 4.</summary>
        private static void AfterDiscard(QuintessenceInventory __instance, int index, bool __result, int __state)
        {
            try
            {
                if (!__result || _player == null || !Has(_player, "AncientCurse")) return;
                int add = __state == (int)Rarity.Unique ? 3 : __state == (int)Rarity.Rare ? 2 : __state == (int)Rarity.Common ? 1 : 4;
                _ancStack += add;
                ApplyAncient(_player);
                Probe.Append("cursed upgrades: 远古诅咒 分解精华 +" + add + " 层 ⇒ " + _ancStack + "（全伤害 ×" + (1.0 + 0.02 * _ancStack).ToString("0.##") + "）");
            }
            catch { }
        }

        /// <summary>
        /// A prefix returning false skips every UpdateTime call.
        /// </summary>
        private static bool BlockTimeBombUpdate() => false;

        /// <summary>(prefix) 拦截 TimeBomb.Explode——炸弹永不爆炸。</summary>
        private static bool BlockTimeBombExplode()
        {
            Probe.Append("cursed upgrades: 已拦截 TimeBomb.Explode（最后的礼物）");
            // Returning false skips the original Explode; each blocked call is logged to the
            // probe.
            return false;
        }

        private static void AfterFoodLoot(Character character)
        {
            try
            {
                // Counts a loot of any AbilityBuff, as long as the looter is the player and
                // BigEater is held.
                if (character == null || character != _player || !Has(character, "BigEater")) return;
                _gluttonStack += 1;
                ApplyGlutton(character);
                Probe.Append("cursed upgrades: 大胃王 食用食物 +1 层 ⇒ " + _gluttonStack);
            }
            catch { }
        }

        /// <summary>Turn a damage packet into exactly 1 fixed damage.</summary>
        private static void ForceOne(ref Characters.Damage damage)
        {
            // Resets the attribute, base, multipliers, extra fixed damage and critical flag so the
            // packet carries 1 fixed damage.
            damage.attribute = Characters.Damage.Attribute.Fixed;
            damage.@base = 1.0;
            damage.multiplier = 1.0;
            damage.percentMultiplier = 1.0;
            damage.extraFixedDamage = 0;
            damage.critical = false;
        }

        private static void BeforeTakeHealth(Health __instance, ref double amount)
        {
            try
            {
                // Only the player's own health is affected, and only while Paranoia is held.
                if (__instance == null || _player == null || __instance.owner != _player) return;
                if (!Has(_player, "Paranoia"))
                    return;
                // While Paranoia is held, direct health loss is capped at 1.
                if (amount > 1.0)
                    amount = 1.0;
            }
            catch { }
        }

        private static void BeforeDamage(Health __instance, ref Characters.Damage damage)
        {
            try
            {
                // Runs for every Health's TakeDamage, so each block below first checks who the
                // target and attacker are.
                if (__instance == null || __instance.owner == null || _player == null) return;
                var target = __instance.owner;
                var attacker = damage.attacker.character;

                // 1) Paranoia: self-damage without another attacker, and the pulse's own hits
                //    (its key), are forced to exactly 1.
                if (Has(_player, "Paranoia"))
                {
                    // While Paranoia is held, damage to the player with no attacking character, or
                    // from the player, is forced to 1.
                    if (target == _player && (attacker == null || attacker == _player))
                    {
                        ForceOne(ref damage);
                    }
                    else if (target != _player && attacker == _player &&
                             damage.key == "StrongerItems.Paranoia")
                    {
                        ForceOne(ref damage);
                    }
                }

                // 2) Bone Shield: fixed damage to the player shrinks with owned bone, and the
                //    attacker is hit back with adaptive damage based on the bone count.
                if (target == _player && Has(_player, "BoneShield") && _reentrant == 0)
                {
                    int bone = Currency.bone.balance;
                    // Same formula as ApplyBone: 60 bone gives 1 − 0.20 = 0.8. Here only the base
                    // of Fixed damage is scaled; other damage goes through ApplyBone's
                    // TakingDamage entry.
                    double factor = 1.0 - Math.Min(0.5, (bone / 3) * 0.01);
                    if (factor > 0 && damage.attribute == Characters.Damage.Attribute.Fixed) damage.@base *= factor;
                    // Counter-damage goes only to an attacker that is not a player type, and
                    // _reentrant stops the counter-hit from running this block again.
                    if (attacker != null && attacker != _player && attacker.type != Character.Type.Player)
                    {
                        _reentrant = 1;
                        try
                        {
                            var hi = new Characters.Operations.HitInfo(Characters.Damage.AttackType.Additional);
                            hi.ChangeAdaptiveDamageAttribute(_player);
                            // The counter-hit's base value is the current bone balance, and its
                            // attribute comes from ChangeAdaptiveDamageAttribute on the player.
                            var retalDamage = _player.stat.GetDamage(bone, attacker.transform.position, hi);
                            _player.Attack(attacker, ref retalDamage);
                        }
                        finally { _reentrant = 0; }
                    }
                }

                // 3) Inferno / WaxWing / TerminalIllness: extra damage the player deals to burning,
                //    lower or poisoned targets.
                if (target != _player && attacker == _player)
                {
                    if (Has(_player, "Inferno") && target.status != null && target.status.burning)
                        damage.percentMultiplier *= 1.30;   // burning target takes +30% from the player

                    // The 0.05 margin keeps a target standing on the same level as the player from
                    // counting as lower.
                    if (Has(_player, "WaxWing") && _player.transform.position.y > target.transform.position.y + 0.05f)
                        damage.percentMultiplier *= 1.50;

                    // TerminalIllness: ramping vulnerability since the target was first seen poisoned.
                    if (Has(_player, "TerminalIllness") && target.status != null && target.status.poisoned)
                    {
                        int tid = target.GetInstanceID();
                        // If the poison events did not record a start, the first hit on a poisoned
                        // target sets it to now.
                        if (!PoisonStart.TryGetValue(tid, out float t0))
                        {
                            t0 = Time.time;
                            PoisonStart[tid] = t0;
                        }
                        // 0.1x per second of poison, cap 0.6 after 6s.
                        double bonus = 1.0 + Math.Min(0.6, (Time.time - t0) * 0.1);
                        damage.percentMultiplier *= bonus;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a fresh list on each call and skips null entries; any exception gives an empty
        /// list.
        /// </summary>
        private static List<UpgradeObject> Upgrades(Character pl)
        {
            var list = new List<UpgradeObject>();
            try
            {
                var ui = pl.playerComponents.inventory.upgrade;
                if (ui != null && ui.upgrades != null)
                {
                    for (int i = 0; i < ui.upgrades.Count; i++)
                    {
                        if (ui.upgrades[i] != null) list.Add(ui.upgrades[i]);
                    }
                }
            }
            catch { }
            return list;
        }

        private static bool Has(Character pl, string name)
        {
            // Matches the upgrade's object name exactly, against the current inventory each time
            // it is called.
            var us = Upgrades(pl);
            for (int i = 0; i < us.Count; i++)
            {
                if (us[i].name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>First AbilityComponent on the upgrade's prefab (or children) whose ability is T.</summary>
        private static T FindAbility<T>(UpgradeObject u) where T : class
        {
            try
            {
                // Includes inactive children, and returns the first ability that casts to T, or
                // null if none does.
                var all = u.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    var ability = all[i].ability as T;
                    if (ability != null) return ability;
                }
            }
            catch { }
            return null;
        }

        /// <summary>All AbilityComponents on the upgrade's prefab (or children) whose ability is T.</summary>
        private static List<T> AllAbilities<T>(UpgradeObject u) where T : class
        {
            var list = new List<T>();
            try
            {
                // Collects every ability that casts to T in component order; DealWithTheDead uses
                // this to reach each currency bonus.
                var all = u.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    var ability = all[i].ability as T;
                    if (ability != null) list.Add(ability);
                }
            }
            catch { }
            return list;
        }

        /// <summary>Write a stack to PlayerPrefs keyed by the current run seed.</summary>
        private static void SaveStack(string name, int value)
        {
            try
            {
                // Example: seed 42 and AncientCurse give the key
                // StrongerItems.Cursed.AncientCurse.42, the same key Tick reads back.
                PlayerPrefs.SetInt("StrongerItems.Cursed." + name + "." + _seed, value);
                // PlayerPrefs.Save writes the values to disk right away.
                PlayerPrefs.Save();
            }
            catch { }
        }

        /// <summary>Detach every stat bundle from the given player, leaving each field null.</summary>
        private static void DetachBundles(Character pl)
        {
            // Even with a null player every field is set to null, so the next Apply calls attach
            // fresh bundles to whoever is current.
            Detach(ref _agingValues, pl); Detach(ref _cottonValues, pl); Detach(ref _madmanValues, pl); Detach(ref _masterValues, pl); Detach(ref _skullValues, pl); Detach(ref _boneValues, pl);
            Detach(ref _readyValues, pl); Detach(ref _timeDashValues, pl); Detach(ref _ancValues, pl); Detach(ref _gluttonValues, pl); Detach(ref _bloodValues, pl);
        }

        /// <summary>Detach a StatValues and recompute stats.</summary>
        private static void Detach(ref StatValues values, Character pl)
        {
            try
            {
                // Detaches only from a live stat owner, but clears the field in every case and
                // then recomputes stats.
                if (values != null && pl != null && pl.stat != null) pl.stat.DetachValues(values);
                values = null;
                if (pl != null && pl.stat != null) { pl.stat.Update(); pl.stat.SetNeedUpdate(); }
            }
            catch { }
        }
    }
}
