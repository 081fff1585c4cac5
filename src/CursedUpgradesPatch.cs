/*
 * Reworks a set of cursed upgrades using a per-frame tick registered with Ticker and Harmony
 * patches on game methods. Install registers Tick, patches the damage, health, wound, food-loot,
 * bomb and essence-destroy methods, and replaces the upgrade descriptions. The essence-destroy
 * patch is deferred until common game resources exist. Each tick resolves the current player and,
 * when the player object changes, reloads per-seed stack counts from PlayerPrefs. It tunes each
 * listed upgrade once, then reapplies every stat bundle, attaching or detaching Stat.Values
 * depending on whether the upgrade is still held. The tick and the patch callbacks share static
 * state: the player, stack counts, attached bundles and per-enemy dictionaries keyed by instance
 * id. ResetRun clears all of it between runs, and stacks are saved whenever the map instance
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters.Gear.Upgrades;
using BepInEx.Logging;
using Characters;
using HarmonyLib;
using Level;

namespace StrongerItems
{
    /// <summary>
    /// All state is static, so only one player context is tracked at a time; both the Ticker
    /// callback and the Harmony patch methods read and write the same fields below.
    /// </summary>
    internal static class CursedUpgradesPatch
    {
        /// <summary>
        /// Keys have the form "playerId|upgradeName"; Add returning true is what lets Tune run
        /// exactly once per upgrade per player instance, and the set is cleared when the player
        /// object changes or on ResetRun.
        /// </summary>
        private static readonly HashSet<string> Tuned = new HashSet<string>();
        /// <summary>
        /// Per enemy instance id, the TakingDamage ×1.30 bundle attached by TickParanoia; kept only
        /// while the same id is in ParanoiaUntil, and both entries are removed together.
        /// </summary>
        private static readonly Dictionary<int, Characters.Stat.Values> ParanoiaMarks = new Dictionary<int, Characters.Stat.Values>();
        /// <summary>
        /// Expiry time in Time.time for each marked enemy; a fresh Paranoia hit moves it 5 s
        /// forward instead of adding a second bundle.
        /// </summary>
        private static readonly Dictionary<int, float> ParanoiaUntil = new Dictionary<int, float>();
        /// <summary>
        /// Reused buffer that TargetFinder fills during the bomb-defusing scan, so no list is
        /// allocated every 0.15 s.
        /// </summary>
        private static readonly List<Character> _lastPresentNearby = new List<Character>();
        /// <summary>
        /// The Stat object each slowed enemy had when its slow was attached, so the slow can still
        /// be detached after the enemy leaves range and is no longer found by the scan.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Characters.Stat> _agingSlowStats = new System.Collections.Generic.Dictionary<int, Characters.Stat>();
        /// <summary>
        /// The slow bundle attached per enemy id; presence of a key means that enemy is currently
        /// slowed and must not get a second bundle.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Characters.Stat.Values> _agingSlowValues = new System.Collections.Generic.Dictionary<int, Characters.Stat.Values>();
        /// <summary>
        /// Scratch list the range query writes into on each Aging scan.
        /// </summary>
        private static readonly System.Collections.Generic.List<Characters.Character> _agingSlowNearby = new System.Collections.Generic.List<Characters.Character>();
        /// <summary>
        /// Ids of valid enemies found in range on the current scan; any id in _agingSlowValues that
        /// is missing here gets its slow removed.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _agingSlowNearIds = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Next Time.unscaledTime at which the Aging scan may run; it is pushed 0.5 s ahead on each
        /// scan.
        /// </summary>
        private static float _agingSlowScanAt;
        /// <summary>
        /// Counts the Aging slow log lines so at most three are written.
        /// </summary>
        private static int _agingSlowLogged;
        /// <summary>
        /// Range in world units for the Aging slow; enemies outside it are released on the next
        /// scan.
        /// </summary>
        private const float AgingSlowRadius = 5f;
        /// <summary>
        /// A PercentPoint of -0.30 on MovementSpeed, i.e. the enemy loses 30 percentage points of
        /// speed.
        /// </summary>
        private const float AgingSlowPercentPoint = -0.30f;
        private const float AgingSlowAttackPercentPoint = -0.40f;
        /// <summary>
        /// Current player object; a different object returned by ItemCopies.CurrentPlayer triggers
        /// a full reload in Tick.
        /// </summary>
        private static Character _player;
        private static int _playerId;
        /// <summary>
        /// Save's randomSeed, used as the suffix of every PlayerPrefs key so stacks belong to one
        /// run; 0 when no save instance exists.
        /// </summary>
        private static int _seed;
        private static int _ancStack;
        private static int _gluttonStack;
        private static int _bloodStack;
        /// <summary>
        /// The two logged markers start at -1 so the first apply always logs, even at zero stacks;
        /// _readyStacks is capped at 3 by AddReady.
        /// </summary>
        private static int _ancLogged = -1, _gluttonLogged = -1, _readyStacks;
        private static float _readyUntil;
        /// <summary>
        /// Time of the most recent poison application or refresh per enemy id, read by the
        /// TerminalIllness damage ramp and pruned after 30 s by TickPoison.
        /// </summary>
        private static readonly Dictionary<int, float> PoisonStart = new Dictionary<int, float>();
        /// <summary>
        /// The SkullOfConfusion damage bundle stays attached while Time.time is below this value.
        /// </summary>
        private static float _skullUntil;
        private static float _mapStartedAt;
        private static int _mapId;
        /// <summary>
        /// Instance id of the last map seen by Tick; a change triggers SaveStack for the three
        /// persistent stacks.
        /// </summary>
        private static int _cursedMapId;
        /// <summary>
        /// Time.time of the next TimeLimitedLife health loss: 20 s after the timer starts, then
        /// every 1 s.
        /// </summary>
        private static float _nextLoseAt;
        /// <summary>
        /// Cleared by OnCursedMapLoaded so TickTimeLimited restarts the 20 s grace period on each
        /// new map.
        /// </summary>
        private static bool _timeLimitedStarted;
        private static bool _timeLimitedLogged;
        /// <summary>
        /// Time of the last accepted map-loaded reset, used to ignore repeat events within 2 s.
        /// </summary>
        private static float _lastMapReset;
        /// <summary>
        /// Each bundle is null while not attached; Detach sets it back to null, which is how the
        /// Apply methods know to build and attach a new bundle rather than attach twice.
        /// </summary>
        private static Stat.Values _agingValues, _cottonValues, _madmanValues, _masterValues, _skullValues, _boneValues, _readyValues, _timeDashValues;
        private static Stat.Values _ancValues;
        private static Stat.Values _gluttonValues;
        private static float _nextParanoiaAt;
        private static Stat.Values _bloodValues;
        /// <summary>
        /// Stack badges shown on screen; each Apply or Tick method re-attaches and updates its
        /// badge every frame while the upgrade is held and detaches it otherwise.
        /// </summary>
        private static readonly Badge AncBadge = new Badge("AncientCurse stacks", () => Badge.ItemIcon("AncientCurse"), Badge.Glyph.Cross, new UnityEngine.Color(0.85f, 0.55f, 0.90f, 1f));
        private static readonly Badge GluttonBadge = new Badge("BigEater stacks", () => Badge.ItemIcon("BigEater"), Badge.Glyph.Cross, new UnityEngine.Color(0.90f, 0.70f, 0.35f, 1f));
        private static readonly Badge BloodBadge = new Badge("Bloodfest stacks", () => Badge.ItemIcon("Bloodyfest"), Badge.Glyph.Cross, new UnityEngine.Color(0.90f, 0.20f, 0.20f, 1f));
        private static readonly Badge ReadyBadge = new Badge("ReadyToDie stacks", () => Badge.ItemIcon("ReadyToDie"), Badge.Glyph.Cross, new UnityEngine.Color(0.95f, 0.65f, 0.20f, 1f));
        private static readonly Badge TimeBadge = new Badge("TimeLimitedLife timer", () => Badge.ItemIcon("TimeLimitedLife"), Badge.Glyph.Cross, new UnityEngine.Color(0.85f, 0.25f, 0.25f, 1f));
        /// <summary>
        /// Map instance id the defuse counter belongs to; SyncLastPresentRoom resets
        /// _lastPresentClaims when it changes.
        /// </summary>
        private static int _lastPresentRoom;
        /// <summary>
        /// Bombs defused in the current map; at 10 the room limit kicks in and new bombs are
        /// blocked or destroyed.
        /// </summary>
        private static int _lastPresentClaims;
        /// <summary>
        /// The TimeBombGiver ability found on the TheLastPresent upgrade, used to tell its bomb
        /// spawns apart from those of other givers.
        /// </summary>
        private static Characters.Abilities.Upgrades.TimeBombGiver _lastPresentGiver;
        /// <summary>
        /// Ensures the spawn-blocked message is logged only once per run.
        /// </summary>
        private static bool _lastPresentBlockLogged;
        /// <summary>
        /// Unscaled-time throttles: the near-bomb scan runs at most every 0.15 s and the
        /// OperationInfos scan at most every 0.5 s.
        /// </summary>
        private static float _lastPresentScanAt;
        private static float _lastPresentInfoScanAt;
        /// <summary>
        /// _reentrant blocks a nested BoneShield reflect while one is in flight; _playerKillProbe
        /// counts onKilled calls during a reflect attack; _boneDmgProbe limits reflect logs to
        /// three.
        /// </summary>
        private static int _reentrant, _playerKillProbe, _boneDmgProbe;
        /// <summary>
        /// Set at the start of Subscribe even if subscribing throws, so a failed subscription is
        /// not retried until the player changes or ResetRun runs.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Tracks whether the "StrongerItems.WaxWing" air-jump source was added, so it is removed
        /// only once when the upgrade is lost.
        /// </summary>
        private static bool _waxApplied;

        /// <summary>
        /// Temporary onKilled handler attached only around the BoneShield reflect attack, so
        /// BeforeDamage can tell whether that attack already reported a kill.
        /// </summary>
        private static void CountPlayerKill(Characters.ITarget target, ref Characters.Damage damage)
        {
            _playerKillProbe++;
        }

        /// <summary>
        /// Each target method is looked up by name and exact parameter types; a lookup that returns
        /// null leaves that feature unpatched without stopping the others.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                // Registered before any patching, so the per-frame logic runs even if a later
                // lookup throws into the outer catch.
                Ticker.Register(Tick);
                MethodInfo destroy = AccessTools.Method(typeof(Characters.Gear.Quintessences.Quintessence), "OnDestroy", Type.EmptyTypes);
                if (destroy != null)
                {
                    _patchHarmony = harmony;
                    // Patching the essence destroy method needs CommonResource to exist. Without
                    // it the method is stored and WaitEssenceReady polls each tick until the patch
                    // can be applied.
                    if (GameReady())
                    {
                        PatchEssenceDestroy(destroy);
                    }
                    else
                    {
                        _pendingEssenceDestroy = destroy;
                        // Guards against registering the polling callback twice if Install runs
                        // more than once.
                        if (!_essenceWaitRegistered)
                        {
                            _essenceWaitRegistered = true;
                            Ticker.Register(WaitEssenceReady);
                        }
                        Probe.Append("cursed upgrades: 资源未就绪，精华销毁入口延后挂载");
                    }
                }
                else
                {
                    Probe.Append("cursed upgrades: 远古诅咒 精华销毁入口未挂 ✗");
                }
                // Postfix on AbilityBuff.Loot(Character) drives the BigEater stacks through
                // AfterFoodLoot.
                MethodInfo food = AccessTools.Method(typeof(Characters.Abilities.AbilityBuff), "Loot", new Type[] { typeof(Characters.Character) });
                if (food != null)
                {
                    harmony.Patch(food, postfix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "AfterFoodLoot")));
                }
                // The bomb patches sit in their own try so a failure there still lets the damage,
                // health and wound patches install.
                try
                {
                    // Both prefixes return false unconditionally, so every TimeBomb.Instance skips
                    // Explode and every TimeBombGiver.Instance skips UpdateTime, and bomb timers
                    // never advance.
                    MethodInfo bombExplode = AccessTools.Method(typeof(Characters.Abilities.Upgrades.TimeBomb.Instance), "Explode", Type.EmptyTypes);
                    if (bombExplode != null) harmony.Patch(bombExplode, prefix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "BlockTimeBombExplode")));
                    MethodInfo bombUpdate = AccessTools.Method(typeof(Characters.Abilities.Upgrades.TimeBombGiver.Instance), "UpdateTime", new Type[] { typeof(float) });
                    if (bombUpdate != null) harmony.Patch(bombUpdate, prefix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "BlockTimeBombUpdate")));
                }
                catch (Exception exBomb) { Probe.Append("cursed upgrades: TimeBomb patch failed ✗ " + exBomb.GetType().Name); }
                try
                {
                    // Run is skipped for any OperationInfos whose object name contains
                    // "TheLastPresent", which stops the bomb's scripted operations from executing.
                    MethodInfo operationRun = AccessTools.Method(typeof(Characters.Operations.OperationInfos), "Run", new Type[] { typeof(Characters.Character), typeof(float) });
                    if (operationRun != null)
                        harmony.Patch(operationRun, prefix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "BlockLastPresentOperation")));
                    // The two Awake postfixes destroy freshly created bomb objects and units once
                    // the room's defuse limit is reached.
                    MethodInfo operationAwake = AccessTools.Method(typeof(Characters.Operations.OperationInfos), "Awake", Type.EmptyTypes);
                    if (operationAwake != null)
                        harmony.Patch(operationAwake, postfix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "AfterLastPresentOperationAwake")));
                    MethodInfo unitAwake = AccessTools.Method(typeof(Characters.Character), "Awake", Type.EmptyTypes);
                    if (unitAwake != null)
                        harmony.Patch(unitAwake, postfix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "AfterLastPresentUnitAwake")));
                    // HandleOnGiveDamage takes Damage by reference, so MakeByRefType is needed for
                    // the signature to match; the prefix can cancel spawning a new bomb.
                    MethodInfo bombSpawn = AccessTools.Method(typeof(Characters.Abilities.Upgrades.TimeBombGiver.Instance), "HandleOnGiveDamage", new Type[] { typeof(Characters.ITarget), typeof(Characters.Damage).MakeByRefType() });
                    if (bombSpawn != null)
                    {
                        harmony.Patch(bombSpawn, prefix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "BlockLastPresentBombSpawn")));
                        Probe.Append("cursed upgrades: 最后的礼物 炸弹生成拦截已挂 ✓");
                    }
                    else Probe.Append("cursed upgrades: 最后的礼物 炸弹生成拦截未挂（HandleOnGiveDamage 没找到）✗");
                }
                catch (Exception exPresent) { Probe.Append("cursed upgrades: TheLastPresent OperationInfos.Run patch failed ✗ " + exPresent.GetType().Name); }
                // Prefix on Health.TakeDamage(ref Damage, ref double); BeforeDamage edits the
                // Damage struct in place before health is reduced.
                MethodInfo before = AccessTools.Method(typeof(Characters.Health), "TakeDamage", new Type[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                if (before != null)
                    harmony.Patch(before, prefix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "BeforeDamage")));
                // Prefix on TakeHealth, where BeforeTakeHealth clamps direct health loss to 1 for
                // a Paranoia holder.
                MethodInfo takeHealth = AccessTools.Method(typeof(Characters.Health), "TakeHealth", new Type[] { typeof(double) });
                if (takeHealth != null)
                    harmony.Patch(takeHealth, prefix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "BeforeTakeHealth")));
                // Postfix on Wound.Refresh, where BeforeDamage's sibling AfterWoundRefresh counts
                // Bloodyfest stacks.
                MethodInfo wound = AccessTools.Method(typeof(Characters.Abilities.Statuses.Wound), "Refresh", Type.EmptyTypes);
                if (wound != null)
                    harmony.Patch(wound, postfix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "AfterWoundRefresh")));
                // Keys are matched case-insensitively; these strings only change the displayed
                // descriptions, and the numbers shown are set separately by the tick, Tune and the
                // damage prefixes.
                ItemTextPatch.AddNotes(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["upgrade/Aging/desc"] = "技能冷却速度 +120%，技能伤害 +60%，普通攻击速度 -80%，移动速度 -30%（周围 5 格敌人移速 -30%、攻速 -40%）",
                    ["upgrade/AncientCurse/desc"] = "取消原效果；分解精华获得层数（普通 1 层、稀有 2 层、史诗 3 层、传说 4 层），每层所有伤害 +2%、受到伤害 +1%",
                    ["upgrade/BigEater/desc"] = "取消原效果；在商店食用食物时叠层，每层物理/魔法攻击 +20%、所有伤害 +5%、生命上限 +15、体型 +4%",
                    ["upgrade/Bloodyfest/desc"] = "对敌人造成创伤后立即造成流血；每次造成流血使流血伤害永久 +1%",
                    ["upgrade/BoneShield/desc"] = "改为每持有 3 个碎骨，受到伤害 -1%（最多 50%）；受伤时对来源造成每 3 个碎骨 1 点基础值的物/魔较高伤害",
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
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] cursed upgrades install failed: " + ex);
                Probe.Append("cursed upgrades: install failed ✗ " + ex.GetType().Name + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Clears every run-scoped counter, timer, room counter and per-enemy dictionary, and
        /// detaches all badges and stat bundles. Setting _player to null forces the next Tick to
        /// reload stacks for the new seed and subscribe again.
        /// </summary>
        internal static void ResetRun()
        {
            DetachBundles(_player);
            _player = null; _playerId = 0; _seed = 0; _ancStack = 0; _gluttonStack = 0; _bloodStack = 0; _readyStacks = 0; _readyUntil = 0; _skullUntil = 0; _mapStartedAt = 0; _mapId = 0; _cursedMapId = 0; _timeLimitedStarted = false; _timeLimitedLogged = false; _lastMapReset = 0; _nextLoseAt = 0;
            _lastPresentRoom = 0; _lastPresentClaims = 0; _lastPresentGiver = null; _lastPresentBlockLogged = false; _lastPresentScanAt = 0; _lastPresentInfoScanAt = 0; _subscribed = false; Tuned.Clear(); PoisonStart.Clear();
            _agingSlowScanAt = 0; _agingSlowLogged = 0;
            // Detaches live enemy slows before the ids are forgotten; otherwise those enemies
            // would keep the slow.
            DetachAgingSlowAll();
            _ancLogged = -1; _gluttonLogged = -1; _gluttonSizeProbeAt = 0; ParanoiaMarks.Clear(); ParanoiaUntil.Clear(); _nextParanoiaAt = 0; _waxApplied = false;
            AncBadge.Detach(); GluttonBadge.Detach(); BloodBadge.Detach(); ReadyBadge.Detach(); TimeBadge.Detach();
        }

        /// <summary>
        /// Runs every frame. It resolves the player, tunes newly held upgrades, saves stacks on map
        /// change, then calls every Apply or Tick helper in a fixed order; any exception is logged
        /// and the rest of that frame is skipped.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                Character pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                // A new player object means a new run or character: stacks are reloaded from
                // PlayerPrefs using the current seed, and Tuned is cleared so the new player's
                // upgrades are tuned again. The previous player's bundles come off first, so Tune
                // and the Apply helpers attach fresh ones to the new player.
                if (pl != _player)
                {
                    DetachBundles(_player);
                    _player = pl; _playerId = pl.GetInstanceID(); _subscribed = false; _waxApplied = false; _seed = Data.GameData.Save.instance != null ? Data.GameData.Save.instance.randomSeed : 0;
                    _ancStack = UnityEngine.PlayerPrefs.GetInt("StrongerItems.Cursed.AncientCurse." + _seed, 0);
                    _gluttonStack = UnityEngine.PlayerPrefs.GetInt("StrongerItems.Cursed.BigEater." + _seed, 0);
                    // Clamped to 200 on load, matching the cap AfterWoundRefresh enforces on each
                    // increment.
                    _bloodStack = Math.Min(200, UnityEngine.PlayerPrefs.GetInt("StrongerItems.Cursed.Bloodyfest." + _seed, 0));
                    Tuned.Clear(); ApplyAllStacks(); Subscribe(pl);
                }
                if (!_subscribed) Subscribe(pl);
                foreach (UpgradeObject ug in Upgrades(pl))
                {
                    if (ug == null) continue;
                    string n = ug.name;
                    // Only these names are processed; names with no case in Tune, such as Inferno
                    // or Bloodyfest, are still marked in Tuned and logged once.
                    if (n != "Aging" && n != "ContractOfDeath" && n != "CottonBat" && n != "DealWithTheDead" && n != "HeadsOrTails" && n != "MadmansScream" && n != "MasterOfArms" && n != "SkullOfConfusion" && n != "Trance" && n != "WaxWing" && n != "Inferno" && n != "TerminalIllness" && n != "BoneShield" && n != "AncientCurse" && n != "BigEater" && n != "Bloodyfest" && n != "ReadyToDie" && n != "TimeLimitedLife" && n != "TheLastPresent" && n != "Paranoia")
                        continue;
                    // Including the player instance id in the key means a replaced player object
                    // retunes even when upgrade names repeat.
                    string key = _playerId + "|" + n;
                    if (Tuned.Add(key))
                    {
                        Tune(ug, pl, n);
                        Probe.Append("cursed upgrades: 已改造 '" + n + "' ✓");
                    }
                }
                // Stacks are written to PlayerPrefs only when the map instance changes, so
                // increments earned on the current map are saved on the next map change.
                if (Level.Map.Instance != null && _cursedMapId != Level.Map.Instance.GetInstanceID()) { _cursedMapId = Level.Map.Instance.GetInstanceID(); SaveStack("AncientCurse", _ancStack); SaveStack("BigEater", _gluttonStack); SaveStack("Bloodyfest", _bloodStack); }
                // All helpers run every frame; each checks its own upgrade with Has and detaches
                // its bundle when the upgrade is gone. Paranoia is the only one gated here. A lost
                // CottonBat or MadmansScream loses its bundle and its Tuned key, so a new pickup is
                // tuned again.
                if (_cottonValues != null && !Has(pl, "CottonBat")) { Detach(ref _cottonValues, pl); Tuned.Remove(_playerId + "|CottonBat"); }
                if (_madmanValues != null && !Has(pl, "MadmansScream")) { Detach(ref _madmanValues, pl); Tuned.Remove(_playerId + "|MadmansScream"); }
                ApplyAncient(pl); ApplyGlutton(pl); ApplyAgingStats(pl); ApplyBlood(pl); ApplyBone(pl); ApplyMaster(pl); ApplySkull(pl); ApplyReady(pl); ApplyWax(pl); EnsureMapHook(pl); TickTimeLimited(pl); ApplyTimeDash(pl); if (Has(pl, "Paranoia")) TickParanoia(pl); TickLastPresent(pl); TickPoison(pl); TickBadges();
            }
            catch (Exception ex) { Plugin.Log?.LogError("[STRONGERITEMS] cursed upgrades tick failed: " + ex); }
        }

        /// <summary>
        /// Hooks player events used by TerminalIllness, SkullOfConfusion and ReadyToDie. The -=
        /// before += on the last three keeps a single subscription if this runs again for the same
        /// player.
        /// </summary>
        private static void Subscribe(Character pl)
        {
            _subscribed = true;
            try
            {
                pl.status.onApplyPoison += OnPoison;
                pl.status.onRefreshPoison += OnPoison;
                pl.onStartAction -= OnStartAction; pl.onStartAction += OnStartAction;
                pl.health.onTookDamage -= OnTookDamage; pl.health.onTookDamage += OnTookDamage;
                pl.onKilled -= OnKilled; pl.onKilled += OnKilled;
            }
            catch (Exception ex) { Probe.Append("cursed upgrades: subscribe failed ✗ " + ex.GetType().Name); }
        }

        /// <summary>
        /// Each time a wound caused by the player refreshes while Bloodyfest is held, the stack
        /// grows by 1, capped at 200. For example, 37 refreshes give BleedDamage +0.37
        /// PercentPoint.
        /// </summary>
        private static void AfterWoundRefresh(Characters.Abilities.Statuses.Wound __instance)
        {
            try
            {
                if (__instance == null || _player == null) return;
                if (__instance.attacker != _player || !Has(_player, "Bloodyfest")) return;
                _bloodStack++;
                if (_bloodStack > 200) _bloodStack = 200;
                ApplyBlood(_player);
                Probe.Append("cursed upgrades: 血祭 流血 +1% ⇒ 当前 +" + _bloodStack + "%（上限 200%）");
            }
            catch { }
        }

        /// <summary>
        /// Records the time of the player's latest poison application or refresh on a target;
        /// because refresh overwrites the entry, the TerminalIllness ramp in BeforeDamage restarts
        /// from that moment.
        /// </summary>
        private static void OnPoison(Character attacker, Character target)
        {
            try { if (attacker != _player || target == null) return; PoisonStart[target.GetInstanceID()] = UnityEngine.Time.time; } catch { }
        }

        /// <summary>
        /// A character swap opens a 2 s SkullOfConfusion window and applies its bundle immediately,
        /// rather than waiting for the next tick; using a skill adds one ReadyToDie stack.
        /// </summary>
        private static void OnStartAction(Characters.Actions.Action action)
        {
            try { if (_player == null) return; if (action == null) return;
                if (action.type == Characters.Actions.Action.Type.CharacterSwap && Has(_player, "SkullOfConfusion")) { _skullUntil = UnityEngine.Time.time + 2f; ApplySkull(_player); }
                if (action.type == Characters.Actions.Action.Type.Skill && Has(_player, "ReadyToDie")) AddReady(1);
            } catch { }
        }

        /// <summary>
        /// Every damage event the player's health reports adds one ReadyToDie stack, regardless of
        /// amount or source.
        /// </summary>
        private static void OnTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
        {
            try { if (_player != null && Has(_player, "ReadyToDie")) AddReady(1); } catch { }
        }

        /// <summary>
        /// Adds a ReadyToDie stack on the player's onKilled event, but only when the target carries
        /// a character.
        /// </summary>
        private static void OnKilled(Characters.ITarget target, ref Damage damage)
        {
            try { if (_player == null || target.character == null) return; if (Has(_player, "ReadyToDie")) AddReady(1); } catch { }
        }

        /// <summary>
        /// Edits the upgrade's own ability objects in place, or attaches an extra bundle to the
        /// player, once per upgrade per player. Failures are logged per upgrade and leave that
        /// upgrade untouched.
        /// </summary>
        private static void Tune(UpgradeObject u, Character pl, string n)
        {
            try
            {
                switch (n)
                {
                    case "Aging":
                        Characters.Abilities.CharacterStat.StatBonus sb = FindAbility<Characters.Abilities.CharacterStat.StatBonus>(u);
                        // Overwrites the first value of the upgrade's StatBonus with 1.20; other
                        // values in the bundle are left as they were.
                        if (sb != null && sb._stat != null && sb._stat.values.Length > 0) sb._stat.values[0].value = 1.20;
                        Characters.Abilities.ModifyDamage md = FindAbility<Characters.Abilities.ModifyDamage>(u);
                        if (md != null) md._damagePercent = 1.60f;
                        // The bundle is created only when none exists, so retuning after a player
                        // change never attaches a second copy.
                        if (_agingValues == null)
                        {
                            _agingValues = new Stat.Values(
                                new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.BasicAttackSpeed, -0.80),
                                new Stat.Value(Characters.Stat.Category.Constant, Characters.Stat.Kind.MovementSpeed, -0.30 * pl.stat.GetFinal(Characters.Stat.Kind.MovementSpeed))
                            );
                            pl.stat.AttachValues(_agingValues);
                        }
                        break;
                    case "ContractOfDeath":
                        Characters.Abilities.ModifyDamage cd = FindAbility<Characters.Abilities.ModifyDamage>(u);
                        if (cd != null) cd._damagePercent = 1.45f;
                        break;
                    case "CottonBat":
                        if (_cottonValues == null)
                        {
                            _cottonValues = new Stat.Values(new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.CriticalChance, 0.30));
                            pl.stat.AttachValues(_cottonValues);
                        }
                        break;
                    case "DealWithTheDead":
                        foreach (Characters.Abilities.CurrencyBonus cb in AllAbilities<Characters.Abilities.CurrencyBonus>(u))
                            if (cb._type == Data.GameData.Currency.Type.Gold) cb._percentPoint = 0;
                        break;
                    case "HeadsOrTails":
                        Characters.Abilities.CharacterStat.OverrideFinalStatValues ho = FindAbility<Characters.Abilities.CharacterStat.OverrideFinalStatValues>(u);
                        if (ho == null || ho._statValues == null || ho._statValues.values.Length == 0) break;
                        // Replaces the first overridden final value with 2.0; the early break
                        // leaves the upgrade as is when the override list is missing or empty.
                        ho._statValues.values[0].value = 2.0;
                        break;
                    case "MadmansScream":
                        if (_madmanValues == null)
                        {
                            // A Percent value of 1.5 multiplies basic attack damage by 1.5, i.e.
                            // +50%.
                            _madmanValues = new Stat.Values(new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.BasicAttackDamage, 1.5));
                            pl.stat.AttachValues(_madmanValues);
                        }
                        break;
                    case "WaxWing":
                        Characters.Abilities.AddAirJumpCount wingBonus = FindAbility<Characters.Abilities.AddAirJumpCount>(u);
                        if (wingBonus == null) break;
                        // Sets the upgrade's own air-jump ability to 999; ApplyWax also adds a
                        // separate 999 source to the movement count each tick.
                        wingBonus._count = 999;
                        break;
                    case "TheLastPresent":
                        Characters.Abilities.Upgrades.TimeBombGiver bomb = FindAbility<Characters.Abilities.Upgrades.TimeBombGiver>(u);
                        if (bomb != null)
                        {
                            // A 9999 s fuse effectively never runs out; BlockLastPresentBombSpawn
                            // also treats any giver with a fuse of 9000 or more as this upgrade's.
                            bomb._explodeTime = 9999f;
                            _lastPresentGiver = bomb;
                        }
                        break;
                    case "Trance":
                        Characters.Abilities.Trance trance = FindAbility<Characters.Abilities.Trance>(u);
                        if (trance == null) break;
                        // A very long detach time keeps the Trance buff from expiring when no
                        // damage is dealt.
                        trance._detachTime = 99999f;
                        break;
                    case "TimeLimitedLife":
                    case "AncientCurse":
                    case "BigEater":
                    case "Paranoia":
                    case "BoneShield":
                    case "ReadyToDie":
                        // These upgrades lose their original abilities entirely; their replacement
                        // behaviour comes from the Apply and Tick helpers and the damage prefixes.
                        Suppress(u, pl, n);
                        break;
                }
            }
            catch (Exception ex) { Probe.Append("cursed upgrades: tune " + n + " failed ✗ " + ex.GetType().Name); }
        }

        /// <summary>
        /// Removes from the player every ability defined on the upgrade's components, including
        /// inactive children, so the original effect no longer runs while the upgrade stays in the
        /// inventory.
        /// </summary>
        private static void Suppress(UpgradeObject u, Character pl, string n)
        {
            foreach (Characters.Abilities.AbilityComponent comp in u.GetComponentsInChildren<Characters.Abilities.AbilityComponent>(true))
            {
                if (comp != null && comp.ability != null) pl.ability.Remove(comp.ability);
            }
        }

        /// <summary>
        /// Keeps the player's Aging bundle refreshed each frame and runs the enemy slow scan at
        /// most every 0.5 s of unscaled time. When the upgrade is gone, the bundle and all enemy
        /// slows are removed, and its Tuned key too, so a new pickup is tuned again.
        /// </summary>
        private static void ApplyAgingStats(Character pl)
        {
            if (!Has(pl, "Aging"))
            {
                Detach(ref _agingValues, pl);
                DetachAgingSlowAll();
                Tuned.Remove(_playerId + "|Aging");
                return;
            }
            if (_agingValues != null) { pl.stat.Update(); pl.stat.SetNeedUpdate(); }
            if (UnityEngine.Time.unscaledTime < _agingSlowScanAt) return;
            _agingSlowScanAt = UnityEngine.Time.unscaledTime + 0.5f;
            TickAgingSlow(pl);
        }

        /// <summary>
        /// Attaches one slow bundle per valid enemy within radius and releases enemies no longer
        /// found. Dead enemies are skipped before their id is recorded, so they are released on the
        /// same scan.
        /// </summary>
        private static void TickAgingSlow(Character pl)
        {
            try
            {
                _agingSlowNearby.Clear(); _agingSlowNearIds.Clear();
                TargetFinder.FindCharacterInRange(pl.transform.position, AgingSlowRadius, UnityEngine.Physics2D.AllLayers, _agingSlowNearby);
                for (int i = 0; i < _agingSlowNearby.Count; i++)
                {
                    Character c = _agingSlowNearby[i];
                    if (c == null || c == pl || c.stat == null || c.health == null || c.health.dead) continue;
                    // Pets, players, merchants and traps are never slowed.
                    if (c.type == Characters.Character.Type.Pet || c.type == Characters.Character.Type.Player || c.type == Characters.Character.Type.Merchant || c.type == Characters.Character.Type.Trap) continue;
                    int id = c.GetInstanceID();
                    _agingSlowNearIds.Add(id);
                    // An enemy already slowed is only marked as present, so its bundle is not
                    // stacked a second time.
                    if (_agingSlowValues.ContainsKey(id)) continue;
                    Stat.Values vs = new Stat.Values(
                        new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.MovementSpeed, AgingSlowPercentPoint),
                        new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.AttackSpeed, AgingSlowAttackPercentPoint)
                    );
                    // Update and SetNeedUpdate make the enemy's stats reflect the slow right away
                    // instead of on its next recalculation.
                    c.stat.AttachValues(vs); c.stat.Update(); c.stat.SetNeedUpdate();
                    _agingSlowStats[id] = c.stat; _agingSlowValues[id] = vs;
                }
                if (_agingSlowLogged < 3 && _agingSlowValues.Count > 0)
                {
                    _agingSlowLogged++;
                    Probe.Append("cursed upgrades: 衰老 周围 5 格敌人移速 -30%、攻速 -40%（当前 " + _agingSlowValues.Count + " 个减速中）✓");
                }
                // Ids to release are collected first because DetachAgingSlow removes dictionary
                // entries, which would break the enumeration of Keys.
                List<int> lost = null;
                foreach (int id in _agingSlowValues.Keys)
                {
                    if (!_agingSlowNearIds.Contains(id))
                    {
                        if (lost == null) lost = new List<int>();
                        lost.Add(id);
                    }
                }
                if (lost != null)
                    for (int i = 0; i < lost.Count; i++) DetachAgingSlow(lost[i]);
            }
            catch (Exception ex) { Probe.Append("cursed upgrades: 衰老 敌人减速失败 ✗ " + ex.GetType().Name + "：" + ex.Message); }
        }

        /// <summary>
        /// Detaches the slow from the Stat object stored at attach time. The dictionary entries are
        /// removed outside the try, so bookkeeping is cleared even if detaching throws, for example
        /// on a destroyed enemy.
        /// </summary>
        private static void DetachAgingSlow(int id)
        {
            try
            {
                Stat.Values vs;
                Characters.Stat st;
                if (_agingSlowValues.TryGetValue(id, out vs) && _agingSlowStats.TryGetValue(id, out st))
                {
                    if (st != null) { st.DetachValues(vs); st.Update(); st.SetNeedUpdate(); }
                }
            }
            catch { }
            _agingSlowValues.Remove(id);
            _agingSlowStats.Remove(id);
        }

        /// <summary>
        /// Releases every tracked enemy slow; the key list is copied because each DetachAgingSlow
        /// call removes entries from the dictionary being iterated.
        /// </summary>
        private static void DetachAgingSlowAll()
        {
            if (_agingSlowValues.Count > 0)
            {
                List<int> keys = new List<int>(_agingSlowValues.Keys);
                for (int i = 0; i < keys.Count; i++) DetachAgingSlow(keys[i]);
            }
            _agingSlowValues.Clear(); _agingSlowStats.Clear(); _agingSlowNearIds.Clear();
        }

        /// <summary>
        /// Keeps one BleedDamage bundle equal to 1 PercentPoint per stack, changing the value in
        /// place rather than reattaching; for example, 120 stacks give +1.20.
        /// </summary>
        private static void ApplyBlood(Character pl)
        {
            try
            {
                if (!Has(pl, "Bloodyfest")) { Detach(ref _bloodValues, pl); BloodBadge.Detach(); return; }
                if (_bloodValues == null)
                {
                    _bloodValues = new Stat.Values(new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.BleedDamage, 0.01 * _bloodStack));
                    pl.stat.AttachValues(_bloodValues);
                }
                else _bloodValues.values[0].value = 0.01 * _bloodStack;
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                BloodBadge.Attach(pl); BloodBadge.Update(1f, _bloodStack); BloodBadge.SetActive(true);
            }
            catch { }
        }

        /// <summary>
        /// BoneShield's displayed reduction: one percent per full three bones, capped at 50%. For
        /// example, 47 bones gives 47/3 = 15 with integer division, so t = 0.85; 150 or more bones
        /// gives 0.5. BeforeDamage separately scales the base of Fixed hits by the same fraction.
        /// </summary>
        private static void ApplyBone(Character pl)
        {
            try
            {
                if (!Has(pl, "BoneShield")) { Detach(ref _boneValues, pl); return; }
                int bone = Data.GameData.Currency.bone.balance;
                double t = 1.0 - Math.Min(0.5, (bone / 3) * 0.01);
                if (_boneValues == null)
                {
                    _boneValues = new Stat.Values(new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.TakingDamage, t));
                    pl.stat.AttachValues(_boneValues);
                    Probe.Append("cursed upgrades: 碎骨护盾 面板减伤 ×" + t.ToString("0.##") + "（碎骨 " + bone + "）");
                }
                else _boneValues.values[0].value = t;
                pl.stat.Update(); pl.stat.SetNeedUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Counts weapon, magic and dagger inscriptions and sets AttackDamage to ×1.30 only when
        /// the total exceeds 10. For example, 11 gives 1.30 and 10 gives 1.0; the bundle stays
        /// attached at 1.0 below the threshold.
        /// </summary>
        private static void ApplyMaster(Character pl)
        {
            try
            {
                if (!Has(pl, "MasterOfArms")) { Detach(ref _masterValues, pl); return; }
                int count = 0;
                // Reads the inscriptions dictionary directly; a missing key would throw and be
                // swallowed, leaving the previous value in place.
                Characters.Gear.Synergy.Synergy syn = pl.playerComponents.inventory.synergy;
                if (syn != null)
                {
                    count += syn.inscriptions[Characters.Gear.Synergy.Inscriptions.Inscription.Key.Weapon].count;
                    count += syn.inscriptions[Characters.Gear.Synergy.Inscriptions.Inscription.Key.Magic].count;
                    count += syn.inscriptions[Characters.Gear.Synergy.Inscriptions.Inscription.Key.Dagger].count;
                }
                double d = count > 10 ? 1.30 : 1.0;
                if (_masterValues == null)
                {
                    _masterValues = new Stat.Values(new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.AttackDamage, d));
                    pl.stat.AttachValues(_masterValues);
                }
                else _masterValues.values[0].value = d;
                pl.stat.Update();
            }
            catch { }
        }

        /// <summary>
        /// Attaches the ×1.50 AttackDamage bundle only while the swap window set by OnStartAction
        /// is open, and detaches it once Time.time reaches _skullUntil.
        /// </summary>
        private static void ApplySkull(Character pl)
        {
            try
            {
                if (!Has(pl, "SkullOfConfusion") || UnityEngine.Time.time >= _skullUntil) { Detach(ref _skullValues, pl); return; }
                if (_skullValues == null)
                {
                    _skullValues = new Stat.Values(new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.AttackDamage, 1.50));
                    pl.stat.AttachValues(_skullValues);
                }
                pl.stat.Update();
            }
            catch { }
        }

        /// <summary>
        /// Adds stacks up to 3 and restarts the shared 10 s window for all stacks, then applies at
        /// once so the change takes effect before the next tick.
        /// </summary>
        private static void AddReady(int add)
        {
            try { if (_player == null) return; _readyStacks = Math.Min(3, _readyStacks + add); _readyUntil = UnityEngine.Time.time + 10f; ApplyReady(_player); Probe.Append("cursed upgrades: 准备赴死 " + _readyStacks + "/3 层（10s）"); } catch { }
        }

        /// <summary>
        /// Both dealt and taken damage use the multiplier 1 + 0.25 × stacks, so one stack gives
        /// 1.25 and three give 1.75. When the window ends, stacks reset to 0; losing the upgrade
        /// earlier keeps the count.
        /// </summary>
        private static void ApplyReady(Character pl)
        {
            try
            {
                if (!Has(pl, "ReadyToDie") || UnityEngine.Time.time >= _readyUntil || _readyStacks <= 0) { _readyStacks = (UnityEngine.Time.time >= _readyUntil) ? 0 : _readyStacks; ReadyBadge.Detach(); Detach(ref _readyValues, pl); return; }
                double m = 1.0 + 0.25 * _readyStacks;
                if (_readyValues == null)
                {
                    _readyValues = new Stat.Values(
                        new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.AttackDamage, m),
                        new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.TakingDamage, m));
                    pl.stat.AttachValues(_readyValues);
                    Probe.Append("cursed upgrades: 准备赴死生效：造成伤害×" + m.ToString("0.##") + " / 受到伤害×" + m.ToString("0.##"));
                }
                else { _readyValues.values[0].value = m; _readyValues.values[1].value = m; }
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                // The badge fill shows the remaining share of the 10 s window; for example, 4 s
                // left gives 0.4.
                ReadyBadge.Attach(pl); ReadyBadge.Update(UnityEngine.Mathf.Clamp01((_readyUntil - UnityEngine.Time.time) / 10f), _readyStacks); ReadyBadge.SetActive(true);
            }
            catch { }
        }

        /// <summary>
        /// The essence patch waits on this; any exception while reading the instance counts as not
        /// ready.
        /// </summary>
        private static bool GameReady()
        {
            try { return GameResources.CommonResource.instance != null; } catch { return false; }
        }

        /// <summary>
        /// Polled by Ticker every frame after Install defers; once _essencePatched is set it
        /// returns immediately but stays registered.
        /// </summary>
        private static void WaitEssenceReady(float deltaTime)
        {
            if (_essencePatched || _pendingEssenceDestroy == null || !GameReady()) return;
            PatchEssenceDestroy(_pendingEssenceDestroy);
        }

        /// <summary>
        /// Uses the Harmony instance saved in Install, because this may run frames later from
        /// WaitEssenceReady.
        /// </summary>
        private static void PatchEssenceDestroy(MethodInfo method)
        {
            try
            {
                _patchHarmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(CursedUpgradesPatch), "BeforeEssenceDestroy")));
                _essencePatched = true;
                Probe.Append("cursed upgrades: 远古诅咒 精华销毁入口已挂 ✓");
            }
            catch (Exception ex) { Probe.Append("cursed upgrades: 远古诅咒 精华销毁入口挂载失败 ✗ " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Counts an essence only when it is being destroyed while destructible, in the Empty state
        /// and with a live, active player. The quitting check keeps shutdown teardown from adding
        /// stacks.
        /// </summary>
        private static void BeforeEssenceDestroy(Characters.Gear.Quintessences.Quintessence __instance)
        {
            try
            {
                if (Services.Service.quitting) return;
                if (__instance == null || !__instance.destructible || __instance.state != Characters.Gear.Gear.State.Empty) return;
                Level.LevelManager lm = Services.Service.Instance.levelManager;
                if (lm == null || lm.player == null || !lm.player.liveAndActive) return;
                AddAncientStack(__instance.rarity);
            }
            catch { }
        }

        /// <summary>
        /// Rarity maps Common 1, Rare 2, Epic 3, Legendary 4, and any other value also gives 4. For
        /// example, one rare plus one epic adds 5, so 5 stacks give ×1.10 damage dealt and ×1.05
        /// taken.
        /// </summary>
        private static void AddAncientStack(Rarity rarity)
        {
            if (_player == null || !Has(_player, "AncientCurse")) return;
            int add = rarity == Rarity.Legendary ? 4 : rarity == Rarity.Epic ? 3 : rarity == Rarity.Rare ? 2 : rarity == Rarity.Common ? 1 : 4;
            _ancStack += add;
            ApplyAncient(_player);
            Probe.Append("cursed upgrades: 远古诅咒 分解精华 +" + add + " 层 ⇒ " + _ancStack + "（全伤害 ×" + (1.0 + 0.02 * _ancStack).ToString("0.##") + "）");
        }

        /// <summary>
        /// Adds or refreshes a named source of 999 air jumps every frame while WaxWing is held; the
        /// fixed name lets Remove take exactly that source away when the upgrade is lost.
        /// </summary>
        private static void ApplyWax(Character pl)
        {
            try
            {
                if (!Has(pl, "WaxWing"))
                {
                    if (_waxApplied) { pl.movement.airJumpCount.Remove("StrongerItems.WaxWing"); _waxApplied = false; }
                    return;
                }
                if (pl.movement == null || pl.movement.airJumpCount == null) return;
                pl.movement.airJumpCount.AddOrUpdate("StrongerItems.WaxWing", 999);
                if (!_waxApplied)
                {
                    _waxApplied = true;
                    Probe.Append("cursed upgrades: 蜡翼 空中跳跃次数 → 999 ✓（AirJump total=" + pl.movement.airJumpCount.total + "）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Maintains a two-value bundle: AttackDamage 1 + 0.02 × stacks and TakingDamage 1 + 0.01 ×
        /// stacks. For example, 10 stacks give ×1.20 and ×1.10.
        /// </summary>
        private static void ApplyAncient(Character pl)
        {
            try
            {
                if (!Has(pl, "AncientCurse")) { Detach(ref _ancValues, pl); AncBadge.Detach(); return; }
                // A bundle with the wrong shape is detached and rebuilt; otherwise the values are
                // edited in place, which avoids detaching and reattaching each frame.
                if (_ancValues == null || _ancValues.values.Length != 2)
                {
                    Detach(ref _ancValues, pl);
                    _ancValues = new Stat.Values(
                        new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.AttackDamage, 1.0 + 0.02 * _ancStack),
                        new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.TakingDamage, 1.0 + 0.01 * _ancStack));
                    pl.stat.AttachValues(_ancValues);
                }
                else
                {
                    _ancValues.values[0].value = 1.0 + 0.02 * _ancStack;
                    _ancValues.values[1].value = 1.0 + 0.01 * _ancStack;
                }
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                // Logs only when the stack count differs from the last logged one, not every
                // frame.
                if (_ancLogged != _ancStack)
                {
                    _ancLogged = _ancStack;
                    Probe.Append("cursed upgrades: 远古诅咒 " + _ancStack + " 层 ⇒ 所有伤害 ×" + (1.0 + 0.02 * _ancStack).ToString("0.##") + "（Final " + pl.stat.GetFinal(Characters.Stat.Kind.AttackDamage).ToString("0.##") + "），受到伤害 ×" + (1.0 + 0.01 * _ancStack).ToString("0.##") + "（Final " + pl.stat.GetFinal(Characters.Stat.Kind.TakingDamage).ToString("0.###") + "）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Each stack adds 0.20 PercentPoint to physical and magic attack, 5% AttackDamage, 15 flat
        /// health and 4% size. For example, 3 stacks give +0.60, ×1.15, +45 and ×1.12.
        /// </summary>
        private static void ApplyGlutton(Character pl)
        {
            try
            {
                if (!Has(pl, "BigEater")) { Detach(ref _gluttonValues, pl); GluttonBadge.Detach(); return; }
                double flat = 0.20 * _gluttonStack;
                double dmgP = 1.0 + 0.05 * _gluttonStack;
                double hp = 15.0 * _gluttonStack;
                double size = 1.0 + 0.04 * _gluttonStack;
                // The values are written by index 0 to 4 below, so the bundle is rebuilt whenever
                // its length differs from five.
                if (_gluttonValues == null || _gluttonValues.values.Length != 5)
                {
                    Detach(ref _gluttonValues, pl);
                    _gluttonValues = new Stat.Values(
                        new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.PhysicalAttackDamage, flat),
                        new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.MagicAttackDamage, flat),
                        new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.AttackDamage, dmgP),
                        new Stat.Value(Characters.Stat.Category.Constant, Characters.Stat.Kind.Health, hp),
                        new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.CharacterSize, size));
                    pl.stat.AttachValues(_gluttonValues);
                }
                else
                {
                    _gluttonValues.values[0].value = flat;
                    _gluttonValues.values[1].value = flat;
                    _gluttonValues.values[2].value = dmgP;
                    _gluttonValues.values[3].value = hp;
                    _gluttonValues.values[4].value = size;
                }
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                // A changed count logs once and schedules a size check 2 s later; after that the
                // actual transform scale is logged every 5 s while stacks are above zero.
                if (_gluttonLogged != _gluttonStack)
                {
                    _gluttonLogged = _gluttonStack;
                    _gluttonSizeProbeAt = UnityEngine.Time.time + 2f;
                    Probe.Append("cursed upgrades: 大胃王 " + _gluttonStack + " 层 ⇒ 物/魔攻 +" + (20 * _gluttonStack) + "%，所有伤害 ×" + dmgP.ToString("0.##") + "，生命上限 +" + (15 * _gluttonStack) + "，体型目标 ×" + size.ToString("0.##"));
                }
                else if (_gluttonStack > 0 && UnityEngine.Time.time >= _gluttonSizeProbeAt)
                {
                    _gluttonSizeProbeAt = UnityEngine.Time.time + 5f;
                    Probe.Append("cursed upgrades: 大胃王体型实际 scale=" + pl.transform.localScale.x.ToString("0.###") + "（目标 " + size.ToString("0.###") + "）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the three persistent stacks right after they are reloaded for a new player,
        /// before Subscribe runs.
        /// </summary>
        private static void ApplyAllStacks()
        {
            if (_player == null) return;
            ApplyAncient(_player); ApplyGlutton(_player); ApplyBlood(_player);
        }

        /// <summary>
        /// Refreshes the three stack badges every frame while their upgrades are held; the
        /// ReadyToDie and TimeLimitedLife badges are driven by their own methods.
        /// </summary>
        private static void TickBadges()
        {
            try
            {
                if (_player != null && Has(_player, "AncientCurse")) { AncBadge.Attach(_player); AncBadge.Update(1f, _ancStack); AncBadge.SetActive(true); }
                if (_player != null && Has(_player, "BigEater")) { GluttonBadge.Attach(_player); GluttonBadge.Update(1f, _gluttonStack); GluttonBadge.SetActive(true); }
                if (_player != null && Has(_player, "Bloodyfest")) { BloodBadge.Attach(_player); BloodBadge.Update(1f, _bloodStack); BloodBadge.SetActive(true); }
            }
            catch { }
        }

        /// <summary>
        /// First expires old marks, then every 5 s costs the player 1 health and hits each active,
        /// living character within 4 units for 1 physical damage. Each character hit is marked with
        /// TakingDamage ×1.30 for 5 s.
        /// </summary>
        private static void TickParanoia(Character pl)
        {
            try
            {
                if (!Has(pl, "Paranoia")) return;
                // Expired ids are collected before removal because the dictionaries cannot change
                // while being enumerated.
                List<int> remove = new List<int>();
                foreach (KeyValuePair<int, float> kv in ParanoiaUntil)
                    if (UnityEngine.Time.time >= kv.Value) remove.Add(kv.Key);
                for (int i = 0; i < remove.Count; i++)
                {
                    int id = remove[i];
                    Stat.Values vs;
                    if (ParanoiaMarks.TryGetValue(id, out vs))
                        foreach (UnityEngine.Object uobj in UnityEngine.Resources.FindObjectsOfTypeAll(typeof(Character)))
                        {
                            Character c = uobj as Character;
                            if (c != null && c.GetInstanceID() == id && c.stat != null) c.stat.DetachValues(vs);
                        }
                    ParanoiaMarks.Remove(id);
                    ParanoiaUntil.Remove(id);
                }
                if (UnityEngine.Time.time < _nextParanoiaAt) return;
                _nextParanoiaAt = UnityEngine.Time.time + 5f;
                // TakeHealth here passes through BeforeTakeHealth, which caps it at 1 while
                // Paranoia is held.
                pl.health.TakeHealth(1.0);
                foreach (UnityEngine.Object uobj in UnityEngine.Resources.FindObjectsOfTypeAll(typeof(Character)))
                {
                    Character c = uobj as Character;
                    if (c == null || c == pl || c.health == null || c.health.dead) continue;
                    if (!c.gameObject.activeInHierarchy) continue;
                    if (UnityEngine.Vector3.Distance(c.transform.position, pl.transform.position) > 4.0f) continue;
                    Characters.Damage pd = new Characters.Damage(new Characters.Attacker(pl), 1.0, c.transform.position,
                        Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Swing, "StrongerItems.Paranoia");
                    pl.Attack(c, ref pd);
                    int id = c.GetInstanceID();
                    Stat.Values vs;
                    if (!ParanoiaMarks.TryGetValue(id, out vs))
                    {
                        vs = new Stat.Values(new Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.TakingDamage, 1.30));
                        c.stat.AttachValues(vs);
                        ParanoiaMarks[id] = vs;
                    }
                    // A repeat hit keeps the existing bundle and only extends its expiry.
                    ParanoiaUntil[id] = UnityEngine.Time.time + 5f;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs every frame; removing the handler before adding it keeps exactly one subscription
        /// on the current LevelManager.
        /// </summary>
        private static void EnsureMapHook(Character pl)
        {
            try
            {
                Level.LevelManager lm = Services.Service.Instance != null ? Services.Service.Instance.levelManager : null;
                if (lm == null) return;
                lm.onMapLoaded -= OnCursedMapLoaded;
                lm.onMapLoaded += OnCursedMapLoaded;
            }
            catch { }
        }

        /// <summary>
        /// Restarts the TimeLimitedLife grace period on each map load; events within 2 s of the
        /// last accepted one are ignored, so a burst of loads causes one reset.
        /// </summary>
        private static void OnCursedMapLoaded()
        {
            if (UnityEngine.Time.time - _lastMapReset < 2f) return;
            _lastMapReset = UnityEngine.Time.time;
            _timeLimitedStarted = false;
            _timeLimitedLogged = false;
            Probe.Append("cursed upgrades: 限时人生 地图加载，重置 20 秒计时");
        }

        /// <summary>
        /// While TimeLimitedLife is held, adds a PercentPoint of 1000 to DashCooldownSpeed, which
        /// makes the dash recover many times faster.
        /// </summary>
        private static void ApplyTimeDash(Character pl)
        {
            try
            {
                if (!Has(pl, "TimeLimitedLife")) { Detach(ref _timeDashValues, pl); return; }
                if (_timeDashValues == null)
                {
                    // 限时人生：疾驰冷却 ≈0（用大百分比）
                    _timeDashValues = new Stat.Values(new Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.DashCooldownSpeed, 1000.0));
                    pl.stat.AttachValues(_timeDashValues);
                    Probe.Append("cursed upgrades: 限时人生 疾驰冷却 ≈0 ✓");
                }
                pl.stat.Update(); pl.stat.SetNeedUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Starts a 20 s countdown on first call after a reset, shows remaining whole seconds on
        /// the badge, then removes 5 health once per second. Holding Paranoia at the same time caps
        /// each loss at 1 through BeforeTakeHealth.
        /// </summary>
        private static void TickTimeLimited(Character pl)
        {
            try
            {
                if (!Has(pl, "TimeLimitedLife")) { TimeBadge.Detach(); return; }
                if (!_timeLimitedStarted)
                {
                    _timeLimitedStarted = true;
                    _nextLoseAt = UnityEngine.Time.time + 20f;
                    Probe.Append("cursed upgrades: 限时人生 计时开始，20 秒后每秒扣 5 生命");
                }
                float left = UnityEngine.Mathf.Max(0f, _nextLoseAt - UnityEngine.Time.time);
                // For example, 12.3 s left gives fill 0.615 and a badge count of 13 from
                // CeilToInt; once time is up the badge shows full with 0.
                float frac = UnityEngine.Mathf.Clamp01(left / 20f);
                if (left > 0f)
                {
                    TimeBadge.Attach(pl); TimeBadge.Update(frac, UnityEngine.Mathf.CeilToInt(left)); TimeBadge.SetActive(true);
                }
                else
                {
                    TimeBadge.Attach(pl); TimeBadge.Update(1f, 0); TimeBadge.SetActive(true);
                }
                if (UnityEngine.Time.time >= _nextLoseAt)
                {
                    // Scheduling from the current time means a long frame costs only one loss, not
                    // one per missed second.
                    _nextLoseAt = UnityEngine.Time.time + 1f;
                    pl.health.TakeHealth(5);
                    Probe.Append("cursed upgrades: 限时人生 扣 5 生命（当前 " + pl.health.currentHealth.ToString("0.#") + "）");
                }
            }
            catch (Exception ex) { Probe.Append("cursed upgrades: 限时人生 tick failed ✗ " + ex.GetType().Name); }
        }

        /// <summary>
        /// Defuses at most one bomb per call. It first looks for characters within 3 units carrying
        /// a TimeBomb ability or named as the bomb, then, every 0.5 s, for active bomb
        /// OperationInfos within 3 units. Once the room limit is reached it only sweeps remaining
        /// bombs.
        /// </summary>
        private static void TickLastPresent(Character pl)
        {
            try
            {
                if (!Has(pl, "TheLastPresent")) return;
                SyncLastPresentRoom();
                if (_lastPresentClaims >= 10)
                {
                    if (UnityEngine.Time.unscaledTime >= _lastPresentInfoScanAt)
                    {
                        _lastPresentInfoScanAt = UnityEngine.Time.unscaledTime + 0.5f;
                        ClearLastPresentBombsIfFull();
                    }
                    return;
                }
                if (UnityEngine.Time.unscaledTime < _lastPresentScanAt) return;
                _lastPresentScanAt = UnityEngine.Time.unscaledTime + 0.15f;
                // The shared buffer is refilled by TargetFinder.
                TargetFinder.FindCharacterInRange(pl.transform.position, 3f, UnityEngine.Physics2D.AllLayers, _lastPresentNearby);
                for (int i = 0; i < _lastPresentNearby.Count; i++)
                {
                    Character target = _lastPresentNearby[i];
                    if (target == null || target == pl || target.gameObject == null || !target.gameObject.activeInHierarchy) continue;
                    Characters.Abilities.IAbilityInstance inst = target.ability != null ? target.ability.GetInstance<Characters.Abilities.Upgrades.TimeBomb>() : null;
                    // Removing the ability defuses a bomb attached to a character;
                    // ClearLastPresentBombsIfFull then sweeps the room if this claim reached 10.
                    if (inst != null) { ClaimLastPresent("拆弹"); target.ability.Remove(inst.ability); ClearLastPresentBombsIfFull(); return; }
                    if (target.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ClaimLastPresent("拆除单位"); UnityEngine.Object.Destroy(target.gameObject); ClearLastPresentBombsIfFull(); return;
                    }
                }
                if (UnityEngine.Time.unscaledTime < _lastPresentInfoScanAt) return;
                _lastPresentInfoScanAt = UnityEngine.Time.unscaledTime + 0.5f;
                Characters.Operations.OperationInfos[] infos = UnityEngine.Object.FindObjectsOfType<Characters.Operations.OperationInfos>();
                for (int i = 0; i < infos.Length; i++)
                {
                    Characters.Operations.OperationInfos info = infos[i];
                    if (info == null || info.gameObject == null) continue;
                    if (info.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!info.gameObject.activeInHierarchy || UnityEngine.Vector3.Distance(info.transform.position, pl.transform.position) > 3f) continue;
                    ClaimLastPresent("拆弹");
                    // Stop halts the bomb's operation sequence; the object itself is left in
                    // place.
                    info.Stop();
                    ClearLastPresentBombsIfFull();
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares the map instance id with the stored room, and resets the defuse counter to 0
        /// when a new map is loaded.
        /// </summary>
        private static void SyncLastPresentRoom()
        {
            try
            {
                Level.Map map = Level.Map.Instance;
                if (map == null) return;
                int id = map.GetInstanceID();
                if (_lastPresentRoom == id) return;
                _lastPresentRoom = id; _lastPresentClaims = 0;
            }
            catch { }
        }

        /// <summary>
        /// Syncs the room first so that a bomb appearing on a new map is checked against a zeroed
        /// counter, not the previous room's 10.
        /// </summary>
        private static bool LastPresentLimitReached()
        {
            try
            {
                SyncLastPresentRoom();
                return _lastPresentClaims >= 10 && _player != null && Has(_player, "TheLastPresent");
            }
            catch { return false; }
        }

        /// <summary>
        /// A new bomb operation object that wakes up active after the room limit is reached is
        /// destroyed at once.
        /// </summary>
        private static void AfterLastPresentOperationAwake(Characters.Operations.OperationInfos __instance)
        {
            try
            {
                if (__instance == null || __instance.gameObject == null) return;
                if (__instance.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) return;
                if (!__instance.gameObject.activeInHierarchy || !LastPresentLimitReached()) return;
                Probe.Append("cursed upgrades: 最后的礼物 本房间已拆满 10 个 ⇒ 新炸弹直接销毁 ✓");
                UnityEngine.Object.Destroy(__instance.gameObject);
            }
            catch { }
        }

        /// <summary>
        /// Same check for bomb units: any character waking active with "TheLastPresent" in its name
        /// is destroyed once the limit is reached.
        /// </summary>
        private static void AfterLastPresentUnitAwake(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.gameObject == null) return;
                if (__instance.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0) return;
                if (!__instance.gameObject.activeInHierarchy || !LastPresentLimitReached()) return;
                Probe.Append("cursed upgrades: 最后的礼物 本房间已拆满 10 个 ⇒ 新炸弹单位直接销毁 ✓");
                UnityEngine.Object.Destroy(__instance.gameObject);
            }
            catch { }
        }

        /// <summary>
        /// Only acts at 10 or more claims. It strips TimeBomb abilities from every active
        /// character, destroys active units named as the bomb and stops matching operations,
        /// without granting any reward.
        /// </summary>
        private static void ClearLastPresentBombsIfFull()
        {
            if (_lastPresentClaims < 10) return;
            try
            {
                Character[] chars = UnityEngine.Object.FindObjectsOfType<Character>();
                for (int i = 0; i < chars.Length; i++)
                {
                    Character c = chars[i];
                    if (c == null || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                    Characters.Abilities.IAbilityInstance inst = c.ability != null ? c.ability.GetInstance<Characters.Abilities.Upgrades.TimeBomb>() : null;
                    if (inst != null) c.ability.Remove(inst.ability);
                    else if (c.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) >= 0) UnityEngine.Object.Destroy(c.gameObject);
                }
                Characters.Operations.OperationInfos[] infos = UnityEngine.Object.FindObjectsOfType<Characters.Operations.OperationInfos>();
                for (int i = 0; i < infos.Length; i++)
                {
                    Characters.Operations.OperationInfos info = infos[i];
                    if (info == null || info.gameObject == null || !info.gameObject.activeInHierarchy) continue;
                    if (info.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) >= 0) info.Stop();
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefix on the giver's damage hook. It identifies this upgrade's giver by the stored
        /// reference, or, if none is stored, by the player holding the upgrade; a fuse of 9000 or
        /// more also counts. Returning false with __result false skips spawning once the limit is
        /// reached.
        /// </summary>
        private static bool BlockLastPresentBombSpawn(Characters.Abilities.Upgrades.TimeBombGiver.Instance __instance, ref bool __result)
        {
            try
            {
                if (__instance == null) return true;
                bool isPresent = _lastPresentGiver != null ? __instance.ability == _lastPresentGiver : _player != null && Has(_player, "TheLastPresent");
                if (!isPresent && __instance.ability != null && __instance.ability._explodeTime >= 9000f) isPresent = true;
                if (!isPresent || !LastPresentLimitReached()) return true;
                __result = false;
                if (!_lastPresentBlockLogged) { _lastPresentBlockLogged = true; Probe.Append("cursed upgrades: 最后的礼物 本房间已拆满 10 个 ⇒ 不再生成新炸弹 ✓"); }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Every defuse pays 50 gold and every even-numbered claim also pays 1 bone. For example,
        /// claims 1 to 4 pay 200 gold and 2 bones.
        /// </summary>
        private static void ClaimLastPresent(string kind)
        {
            _lastPresentClaims++;
            Data.GameData.Currency.gold.Earn(50);
            bool bone = (_lastPresentClaims % 2) == 0;
            if (bone) Data.GameData.Currency.bone.Earn(1);
            Probe.Append("cursed upgrades: 最后的礼物 " + kind + " +50金" + (bone ? "/+1碎骨" : "") + "（本房间 " + _lastPresentClaims + "/10）");
        }

        /// <summary>
        /// Every 30th frame, drops poison start times older than 30 s so the dictionary does not
        /// keep entries for enemies long gone.
        /// </summary>
        private static void TickPoison(Character pl)
        {
            try
            {
                if (!Has(pl, "TerminalIllness")) return;
                if ((UnityEngine.Time.frameCount % 30) != 0) return;
                List<int> remove = new List<int>(PoisonStart.Keys);
                for (int i = 0; i < remove.Count; i++)
                {
                    int id = remove[i];
                    if (UnityEngine.Time.time - PoisonStart[id] > 30f) PoisonStart.Remove(id);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original Run, which happens only for objects
        /// whose name contains "TheLastPresent".
        /// </summary>
        private static bool BlockLastPresentOperation(Characters.Operations.OperationInfos __instance)
        {
            if (__instance == null || __instance.gameObject == null) return true;
            return __instance.gameObject.name.IndexOf("TheLastPresent", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Skips UpdateTime for every TimeBombGiver instance, not only the TheLastPresent one.
        /// </summary>
        private static bool BlockTimeBombUpdate() { return false; }

        /// <summary>
        /// Skips Explode on every TimeBomb instance; each skipped call is logged.
        /// </summary>
        private static bool BlockTimeBombExplode()
        {
            Probe.Append("cursed upgrades: 已拦截 TimeBomb.Explode（最后的礼物）");
            return false;
        }

        /// <summary>
        /// Runs after any buff loot; only a pickup by the tracked player holding BigEater adds a
        /// stack, and it is applied at once.
        /// </summary>
        private static void AfterFoodLoot(Character character)
        {
            try
            {
                if (character == null || character != _player || !Has(character, "BigEater")) return;
                _gluttonStack++;
                ApplyGlutton(character);
                Probe.Append("cursed upgrades: 大胃王 食用食物 +1 层 ⇒ " + _gluttonStack);
            }
            catch { }
        }

        /// <summary>
        /// Turns any hit into plain 1 physical damage: base 1, neutral multipliers, no flat extra
        /// and no critical.
        /// </summary>
        private static void ForceOne(ref Damage damage)
        {
            damage.attribute = Damage.Attribute.Physical;
            damage.@base = 1.0;
            damage.multiplier = 1.0;
            damage.percentMultiplier = 1.0;
            damage.extraFixedDamage = 0.0;
            damage.critical = false;
        }

        /// <summary>
        /// Caps each direct health loss to the player at 1 while Paranoia is held, covering its own
        /// pulse and any other TakeHealth caller, TimeLimitedLife included.
        /// </summary>
        private static void BeforeTakeHealth(Characters.Health __instance, ref double amount)
        {
            try
            {
                if (__instance == null || _player == null || __instance.owner != _player) return;
                if (!Has(_player, "Paranoia")) return;
                if (amount > 1.0) amount = 1.0;
            }
            catch { }
        }

        /// <summary>
        /// Edits damage in place before the game applies it. It handles Paranoia clamping, the
        /// BoneShield reduction and reflect for hits on the player, and the extra multipliers on
        /// the player's outgoing hits.
        /// </summary>
        private static void BeforeDamage(Characters.Health __instance, ref Damage damage)
        {
            try
            {
                if (__instance == null || __instance.owner == null || _player == null) return;
                Character victim = __instance.owner;
                Character attacker = damage.attacker.character;
                if (Has(_player, "Paranoia"))
                {
                    // With Paranoia, hits on the player that have no attacker or come from the
                    // player are reduced to 1, and so are the pulse's own hits on enemies (its key).
                    if (victim == _player && (attacker == null || attacker == _player)) { ForceOne(ref damage); }
                    if (victim != _player && attacker == _player && damage.key == "StrongerItems.Paranoia") ForceOne(ref damage);
                }
                // The _reentrant check keeps a hit taken during the reflect attack from starting
                // another reflect.
                if (victim == _player && Has(_player, "BoneShield") && _reentrant == 0)
                {
                    int bone = Data.GameData.Currency.bone.balance;
                    double red = Math.Min(0.5, (bone / 3) * 0.01);
                    // Only Fixed hits have their base reduced; the TakingDamage value that ApplyBone
                    // attaches already carries the same fraction for the others. For example, 30
                    // bones gives red 0.10, so a base of 40 becomes 36.
                    if (red > 0 && damage.attribute == Damage.Attribute.Fixed) damage.@base *= (1.0 - red);
                    // Reflect base is one per full three bones; for example, 47 bones gives 15.
                    // Pets and the player themselves never receive reflected damage.
                    int refl = bone / 3;
                    if (refl > 0 && attacker != null && attacker != _player && attacker.type != Characters.Character.Type.Pet)
                    {
                        _reentrant = 1;
                        try
                        {
                            Characters.Operations.HitInfo ih = new Characters.Operations.HitInfo(Damage.AttackType.Melee);
                            // Lets the hit info pick the damage attribute from the player's stats
                            // before GetDamage builds the reflect damage.
                            ih.ChangeAdaptiveDamageAttribute(_player);
                            Damage dmg = _player.stat.GetDamage(refl, attacker.transform.position, ih);
                            if (_boneDmgProbe < 3) { _boneDmgProbe++; Probe.Append("碎骨护盾: 碎骨 " + bone + " ⇒ 反伤基础伤害 " + refl + "（每 3 点碎骨 +1）"); }
                            _playerKillProbe = 0;
                            // The probe handler is attached only for the reflect attack, and the
                            // finally block removes it even if Attack throws.
                            _player.onKilled += CountPlayerKill;
                            try { _player.Attack(attacker, ref dmg); }
                            finally { _player.onKilled -= CountPlayerKill; }
                            if (attacker.health != null && attacker.health.dead)
                            {
                                // When the reflect kills the attacker without any onKilled call,
                                // the player's onKilled is raised once by hand so kill-triggered
                                // effects still fire.
                                if (_playerKillProbe == 0 && _player.onKilled != null)
                                {
                                    Characters.TargetStruct tgt = new Characters.TargetStruct(attacker);
                                    _player.onKilled(tgt, ref dmg);
                                    Probe.Append("碎骨护盾: 反伤击杀 " + attacker.name + "，原版没有记击杀 ⇒ 已补发 onKilled ✓");
                                }
                                else Probe.Append("碎骨护盾: 反伤击杀 " + attacker.name + "，原版 onKilled 触发 " + _playerKillProbe + " 次");
                            }
                        }
                        finally { _reentrant = 0; }
                    }
                }
                // The multipliers below combine by multiplication; for example, Inferno on a
                // burning target plus WaxWing from above gives ×1.30 × 1.50 = ×1.95.
                if (victim != _player && attacker == _player)
                {
                    if (Has(_player, "Inferno") && victim.status != null && victim.status.burning) damage.percentMultiplier *= 1.30;
                    // The player must be more than 0.05 units higher than the victim's position
                    // for the bonus to apply.
                    if (Has(_player, "WaxWing") && _player.transform.position.y > victim.transform.position.y + 0.05f) damage.percentMultiplier *= 1.50;
                    if (Has(_player, "TerminalIllness") && victim.status != null && victim.status.poisoned)
                    {
                        int id = victim.GetInstanceID();
                        float start;
                        // A poisoned enemy with no recorded start is stamped now, so its ramp
                        // begins at zero.
                        if (!PoisonStart.TryGetValue(id, out start)) { start = UnityEngine.Time.time; PoisonStart[id] = start; }
                        // Grows 0.1 per second of poison and stops at 0.6: poisoned for 4 s gives
                        // ×1.4, and 6 s or more gives ×1.6.
                        double extra = 1.0 + Math.Min(0.6, (UnityEngine.Time.time - start) * 0.1);
                        damage.percentMultiplier *= extra;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a fresh list of non-null upgrades on every call; Has calls this each time, so
        /// every check in a frame allocates a new list. Any failure yields an empty list.
        /// </summary>
        private static List<UpgradeObject> Upgrades(Character pl)
        {
            List<UpgradeObject> result = new List<UpgradeObject>();
            try
            {
                Characters.Player.UpgradeInventory inv = pl.playerComponents.inventory.upgrade;
                if (inv != null && inv.upgrades != null)
                    for (int i = 0; i < inv.upgrades.Count; i++) if (inv.upgrades[i] != null) result.Add(inv.upgrades[i]);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Matches the upgrade GameObject name exactly and case-sensitively.
        /// </summary>
        private static bool Has(Character pl, string name)
        {
            List<UpgradeObject> list = Upgrades(pl);
            for (int i = 0; i < list.Count; i++) if (list[i].name == name) return true;
            return false;
        }

        /// <summary>
        /// Returns the first ability of type T found among the upgrade's components, including
        /// inactive children, in hierarchy order; returns null when none match or lookup fails.
        /// </summary>
        private static T FindAbility<T>(UpgradeObject u) where T : class
        {
            try
            {
                Characters.Abilities.AbilityComponent[] comps = u.GetComponentsInChildren<Characters.Abilities.AbilityComponent>(true);
                for (int i = 0; i < comps.Length; i++)
                    if (comps[i] != null && comps[i].ability is T) return comps[i].ability as T;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Like FindAbility but collects every match, so upgrades with several abilities of one
        /// type are all edited.
        /// </summary>
        private static List<T> AllAbilities<T>(UpgradeObject u) where T : class
        {
            List<T> result = new List<T>();
            try
            {
                Characters.Abilities.AbilityComponent[] comps = u.GetComponentsInChildren<Characters.Abilities.AbilityComponent>(true);
                for (int i = 0; i < comps.Length; i++)
                    if (comps[i] != null && comps[i].ability is T) result.Add(comps[i].ability as T);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Writes one stack under a key suffixed with the run seed and flushes PlayerPrefs to disk
        /// immediately.
        /// </summary>
        private static void SaveStack(string name, int value)
        {
            try { UnityEngine.PlayerPrefs.SetInt("StrongerItems.Cursed." + name + "." + _seed, value); UnityEngine.PlayerPrefs.Save(); }
            catch { }
        }

        /// <summary>
        /// Always leaves the reference null, even when nothing was attached, so the next Apply call
        /// builds and attaches a new bundle.
        /// </summary>
        private static void Detach(ref Stat.Values values, Character pl)
        {
            try
            {
                if (values != null && pl != null && pl.stat != null) pl.stat.DetachValues(values);
                values = null;
                if (pl != null && pl.stat != null) { pl.stat.Update(); pl.stat.SetNeedUpdate(); }
            }
            catch { }
        }

        /// <summary>
        /// Takes every stat bundle off the given player and leaves each reference null, so a new
        /// player or run gets fresh bundles from Tune and the Apply helpers.
        /// </summary>
        private static void DetachBundles(Character pl)
        {
            Detach(ref _agingValues, pl); Detach(ref _cottonValues, pl); Detach(ref _madmanValues, pl); Detach(ref _masterValues, pl); Detach(ref _skullValues, pl); Detach(ref _boneValues, pl);
            Detach(ref _readyValues, pl); Detach(ref _timeDashValues, pl); Detach(ref _ancValues, pl); Detach(ref _gluttonValues, pl); Detach(ref _bloodValues, pl);
        }

        /// <summary>
        /// Essence destroy method waiting to be patched until GameReady returns true.
        /// </summary>
        private static MethodInfo _pendingEssenceDestroy;
        private static bool _essenceWaitRegistered;
        /// <summary>
        /// Set once the essence patch succeeds; WaitEssenceReady checks it to stop trying.
        /// </summary>
        private static bool _essencePatched;
        /// <summary>
        /// Harmony instance captured in Install for the deferred essence patch.
        /// </summary>
        private static Harmony _patchHarmony;
        private static int _mapHookLmId;
        /// <summary>
        /// Next Time.time at which ApplyGlutton logs the player's actual scale.
        /// </summary>
        private static float _gluttonSizeProbeAt;
    }
}
