/*
 * Applies reworked upgrade effects by polling the current player from a registered ticker callback
 * at most every 0.25 seconds and reacting to game events. Each scan finds equipped upgrades by
 * name, attaches or updates one stat-value block per effect, and detaches them when the upgrade or
 * buff is gone. Kill, skill-use, map-load and pre-damage handlers share static state with the
 * scan, most of all `_lastPlayer`, the KingSlayer count and its seed, and the per-boss damage
 * totals. `ResetRun` clears that state between runs, and the KingSlayer count is kept when F5 was
 * pressed within the last second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Upgrades;
using Characters.Gear.Upgrades;
using Characters.Player;
using Data;
using HarmonyLib;
using Level;
using Singletons;
using Services;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Reworks of the dark upgrades:
    ///   SuperBaby    — at 325 or more maximum health, attack damage ×1.1 / ×1.2.
    ///   LethalSpeed  — +6% skill cooldown speed per stack and level. The stacks are the ability's own
    ///                  count; this only reads them.
    ///   KingSlayer   — adventurer and boss kills add a stack (max 15). Stacks 1-5 give +10% physical/magic
    ///                  attack each, stacks 6-10 +20% each, and stacks 11-15 an extra ×1.04 attack damage each.
    ///                  The count is saved against the run's random seed. Destroying Leonia's Wisdom/Brave
    ///                  statue does not count.
    ///   BeastBlood   — while the buff runs: +25% / +50% / +75% attack speed and skill cooldown speed. The
    ///                  15-second timer refreshes whenever damage dealt to a boss adds up to 20% of its
    ///                  maximum health.
    ///   HardShell    — the original shield is removed; using a skill grants a 10-second shield.
    ///   PutPocket    — enemies carrying a bomb take 10% / 20% more damage.
    ///   Achievement  — gold and bone on every map load and boss kill instead of the original effect.
    ///
    /// KingSlayer draws its count with the Badge module, top right of the HUD.
    /// </summary>
    internal static class DarkUpgradesPatch
    {
        /// <summary>
        /// Earliest `Time.time` at which `Tick` runs its next full scan. It is moved 0.25 seconds
        /// ahead on each scan.
        /// </summary>
        static float _next;
        /// <summary>
        /// The character that the stat blocks and event handlers belong to. The skill, map-load,
        /// kill and pre-damage handlers read it as "the player".
        /// </summary>
        static Character _lastPlayer;
        /// <summary>
        /// Instance id of `_lastPlayer`, or 0 when there is none.
        /// </summary>
        static int _lastPlayerId;
        /// <summary>
        /// A single counter shared by several effects that caps their diagnostic log lines at 10 in
        /// total.
        /// </summary>
        static int _log;

        /// <summary>
        /// Registers the periodic scan, patches `Health.TakeDamage` with a prefix and supplies the
        /// replacement descriptions. Any exception is logged and reported through `Probe` instead
        /// of being thrown to the caller.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                Ticker.Register(Tick);

                // The overload is matched by exact by-ref parameter types. If none matches, the
                // patch is skipped, so the BeastBlood boss-damage refresh and the PutPocket bonus
                // never apply while everything else still installs.
                MethodInfo before = AccessTools.Method(typeof(Health), "TakeDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                if (before != null)
                {
                    // The prefix is looked up by its name string, so renaming `BeforeEnemyDamage`
                    // must be mirrored here.
                    harmony.Patch(before,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(DarkUpgradesPatch), "BeforeEnemyDamage")));
                }

                // The keys are compared ignoring case. Each key maps an upgrade's description key
                // to the replacement text for that effect.
                ItemTextPatch.AddNotes(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["upgrade/SuperBaby/desc"] = "最大生命值 ≥325 时所有伤害增幅 10%/20%（不再增加面板攻击力）",
                    ["upgrade/LethalSpeed/desc"] = "每层额外增加 6%/12%/18% 技能冷却速度",
                    ["upgrade/KingSlayer/desc"] = "击杀冒险家或首领额外叠层；前 5 层每层物理/魔法攻击 +10%，第 6~10 层每层 +20%；第 11~15 层不再加攻击，改为每层所有伤害 +4%，最多 15 层",
                    ["upgrade/BeastBlood/desc"] = "保留移动速度加成；额外攻击速度和技能冷却速度 +25%/50%/75%，持续 15 秒；对首领累计造成其最大生命 20% 的伤害时刷新",
                    ["upgrade/HardShell/desc"] = "取消原效果；释放技能获得 5/10 点护盾，持续 10 秒，最多 20/40",
                    ["upgrade/PutPocket/desc"] = "持有炸弹的敌人受到伤害增幅 10%/20%",
                    ["upgrade/Achievement/desc"] = "清理地图获得 100 金币和 1 碎骨；击败首领获得 1000 金币和 10 碎骨"
                });
                // This is reached only when registration and patching above did not throw.
                Probe.Append("dark upgrades: 第一批已挂 ✓（超级宝贝/致命速度/弑君者/野兽之血）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] dark upgrades install failed: " + e);
                Probe.Append("dark upgrades: 安装失败 ✗ " + e.GetType().Name + "：" + e.Message);
            }
        }

        /// <summary>
        /// Probes by reflection for the upgrade inventory type and the `SkillCooldownSpeed` stat
        /// kind. It reports PASS only when both exist.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                bool u = AccessTools.TypeByName("Characters.Player.UpgradeInventory") != null;
                bool k = AccessTools.Field(typeof(Stat.Kind), "SkillCooldownSpeed") != null;
                Probe.Append("self-check dark upgrades: UpgradeInventory=" + (u ? "ok" : "MISSING") + " SkillCooldownSpeed=" + (k ? "ok" : "MISSING") + " -> " + ((u & k) ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check dark upgrades failed: " + e.Message); }
        }

        /// <summary>
        /// Clears per-run state. `DetachAll` must run while `_lastPlayer` is still set, and
        /// `ClearKingLive` must run before `_kingSeed` is zeroed, because it builds its key from
        /// the current seed.
        /// </summary>
        internal static void ResetRun()
        {
            DetachAll(_lastPlayer);
            // Example: F5 recorded by `Tick` at time 100.0 and a reset at 100.6 gives 0.6 < 1, so
            // the count is kept.
            bool retainOnReload = F5Pressed() || Time.time - _f5At < 1f;
            // `Tick` reads this flag when the next character instance appears, then clears it.
            _preserveKingOnNextPlayer = retainOnReload;
            if (retainOnReload)
            {
                Probe.Append("dark upgrades: 检测到 F5 ⇒ 保留弑君者当前层数");
            }
            else
            {
                ClearKingLive();
            }
            _kingStack = retainOnReload ? _kingStack : 0; // a new run starts at 0
            _statueSkipLog = 0;
            _achievementPurged = false;
            _beastDurationSet = false;
            BeastBossDamage.Clear();
            KingBadge.Detach();
            // With both seeds at 0, the next scan that reads a nonzero save seed sees a change and
            // loads that seed's stored count.
            _kingLoadedSeed = 0;
            _kingSeed = 0;
            _lastPlayer = null;
            _lastPlayerId = 0;
        }

        // ───────────────────────── tick: scan, apply, react ─────────────────────────

        static void Tick(float deltaTime)
        {
            // Everything in the scan is wrapped so that one failing effect logs an error instead
            // of breaking the ticker. The pieces after the failure point are skipped until the
            // next scan.
            try
            {
                // F5 is polled on every call, ahead of the throttle, so a key press on a frame the
                // scan skips is still recorded.
                if (F5Pressed()) { _f5At = Time.time; }

                // Throttle: the full scan runs at most four times per second.
                if (Time.time < _next) return;
                _next = Time.time + 0.25f;

                Character player = ItemCopies.CurrentPlayer();
                // With no player, every stat block is released and the player is forgotten, so the
                // next player found is treated as a new instance.
                if (player == null)
                {
                    DetachAll(_lastPlayer); _lastPlayer = null; _lastPlayerId = 0;
                    return;
                }

                // A different instance means death or a new run. Handlers move to the new
                // instance, and the KingSlayer count restarts at 0 unless `ResetRun` saw F5.
                if (player != _lastPlayer)
                {
                    DetachAll(_lastPlayer);
                    // Unhooking the old instance keeps a replaced character from still feeding
                    // kills into `OnKilled`.
                    if (_lastPlayer != null) { _lastPlayer.onKilled -= OnKilled; _lastPlayer.onGiveDamage.Remove(OnGiveDamage); }
                    _lastPlayer = player;
                    _lastPlayerId = player.GetInstanceID();
                    _kingStack = _preserveKingOnNextPlayer ? _kingStack : 0;   // new character instance = death / new run
                    _preserveKingOnNextPlayer = false;
                    // Zeroing the loaded seed makes the stored count load again for the new
                    // instance once KingSlayer is found.
                    _kingLoadedSeed = 0;
                    _achievementPurged = false;
                    // Removing before adding keeps exactly one `OnKilled` subscription even if
                    // this instance was already hooked.
                    player.onKilled -= OnKilled; player.onKilled += OnKilled;
                    player.onGiveDamage.Remove(OnGiveDamage);
                    player.onGiveDamage.Add(int.MinValue, OnGiveDamage);
                    // The badge bookkeeping is static; a stale one from an earlier instance would
                    // otherwise keep drawing over the new run.
                    KingBadge.Detach();
                }

                // The run's random seed keys the saved KingSlayer count. A read failure leaves 0.
                int seed = 0;
                try
                {
                    seed = GameData.Save.instance != null
                        ? GameData.Save.instance.randomSeed : 0;
                }
                catch { }
                // A new seed means a different run, so the stored count must be reloaded.
                if (seed != _kingSeed) { _kingSeed = seed; _kingLoadedSeed = 0; }

                // A null inventory throws here and is caught by the outer handler, ending this
                // scan early.
                UpgradeInventory inv = player.playerComponents != null ? player.playerComponents.inventory.upgrade : null;
                List<UpgradeObject> ups = inv != null ? inv.upgrades : null;   // every equipped upgrade
                bool hasSuper = false, hasLethal = false, hasKing = false, hasBeast = false;
                int superLevel = 0, lethalLevel = 0, kingLevel = 0, beastLevel = 0;
                StackableStatBonus lethal = null;

                if (ups != null)
                {
                    // Names are matched exactly. If an upgrade appears twice, the later entry's
                    // level wins.
                    for (int i = 0; i < ups.Count; i++)
                    {
                        UpgradeObject u = ups[i];
                        if (u == null) continue;
                        string name = u.name != null ? u.name : "";
                        if (name == "SuperBaby") { hasSuper = true; superLevel = u.level; }
                        else if (name == "LethalSpeed") { hasLethal = true; lethalLevel = u.level; }
                        else if (name == "KingSlayer") { hasKing = true; kingLevel = u.level; }
                        else if (name == "BeastBlood") { hasBeast = true; beastLevel = u.level; }
                        // The definition is passed to `ApplyLethal` as one source of the current
                        // stack count.
                        if (name == "LethalSpeed") lethal = FindAbility<StackableStatBonus>(u);
                        // The buff's timer is set to 15 seconds on the upgrade's own ability.
                        if (name == "BeastBlood") TuneBeastBlood(u, beastLevel, player);

                    }
                }

                ApplySuperBaby(player, hasSuper, superLevel);
                ApplyLethal(player, hasLethal, lethalLevel, lethal);
                // Stored counts are loaded once per seed while KingSlayer is equipped, replacing
                // whatever `_kingStack` held.
                if (hasKing && _kingLoadedSeed != _kingSeed)
                {
                    _kingLoadedSeed = _kingSeed;
                    _kingStack = LoadKingStack(_kingSeed);
                    Probe.Append("dark upgrades: 弑君者读取层数 " + _kingStack + "/15（快照/实时取大，F5 保留）");
                }
                ApplyKing(player, hasKing, kingLevel);
                // "Buff running" means a live BeastBlood instance with time left, independent of
                // whether the upgrade is still listed.
                bool beastActive = HasBeastInstance(player);
                ApplyBeast(player, hasBeast && beastActive, beastLevel);
                // Clearing the flag lets the next activation be treated as new and refreshed once.
                if (!hasBeast) _beastDurationSet = false;   // unequipped -> set once per buff instance
                if (!beastActive) _beastDurationSet = false;  // the buff ended; the next activation is a new instance
                // On each new activation the timer is pushed to 15 seconds once. The remaining
                // time is read back only for the log line.
                if (beastActive && !_beastDurationSet)
                {
                    _beastDurationSet = true;
                    RefreshBeastBlood(player);
                    float _bbrem = 0f;
                    try { for (int i = 0; i < player.ability.Count; i++) { StatBonusAndTimeBonusByTrigger.Instance bi = player.ability[i] as StatBonusAndTimeBonusByTrigger.Instance; if (bi != null) { _bbrem = bi.remainTime; break; } } } catch { }
                    Probe.Append("dark upgrades: 野兽之血 buff 激活，持续时间刷新到 15s（remain=" + _bbrem.ToString("0.#") + "）");
                }

                // These run on every scan. HardShell's shield is re-zeroed, Achievement's
                // abilities are stripped, and the map-load and action hooks are re-checked.
                TuneHardShell(ups, player);
                PurgeAchievement(ups, player);
                EnsureAchievement();
                EnsureSubscriptions(player);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] dark upgrades tick failed: " + e);
            }
        }

        /// <summary>
        /// Keeps one `onStartAction` and one `onKilled` subscription on the current player, tracked
        /// separately from `Tick` through `_subscribedPlayer`. The remove-then-add pairs keep kills
        /// from being counted twice when both paths hook the same instance.
        /// </summary>
        static void EnsureSubscriptions(Character pl)
        {
            try
            {
                if (pl == null) return;
                if (_subscribed && _subscribedPlayer == pl) return;
                // The previous player's handlers are dropped before switching.
                if (_subscribedPlayer != null)
                {
                    _subscribedPlayer.onStartAction -= OnStartAction;
                    _subscribedPlayer.onKilled -= OnKilled;
                }
                _subscribedPlayer = pl;
                pl.onStartAction -= OnStartAction;
                pl.onStartAction += OnStartAction;
                pl.onKilled -= OnKilled;
                pl.onKilled += OnKilled;
                _subscribed = true;
            }
            catch { }
        }

        // HardShell: every skill use adds a 10-second shield of 5 / 10, capped at 20 / 40.
        static void OnStartAction(Characters.Actions.Action action)
        {
            try
            {
                // Only actions typed as skills grant a shield.
                if (action == null || action.type != Characters.Actions.Action.Type.Skill) return;
                Character pl = _lastPlayer;
                if (pl == null || !HasUpgrade(pl, "HardShell")) return;
                // `UpgradeLevel` falls back to 1, so an unreadable level gives the smaller shield.
                // Example: level 2 gives 10 per use with a cap of 40, and level 1 gives 5 with a
                // cap of 20.
                int level = UpgradeLevel(pl, "HardShell");
                int amount = level >= 2 ? 10 : 5;
                int maxAmount = level >= 2 ? 40 : 20;
                if (_hardShell == null) _hardShell = new StackableShield((float)amount);
                StackableShield sh = _hardShell;
                System.Reflection.FieldInfo amtF = AccessTools.Field(typeof(StackableShield), "_amount");
                if (amtF != null) amtF.SetValue(sh, (float)amount);
                sh.duration = 10f;   // 10s
                // The cap is private and is set by reflection. If the field is not found, the new
                // shield keeps its constructed cap.
                System.Reflection.FieldInfo maxF = AccessTools.Field(typeof(StackableShield), "_maxAmount");
                if (maxF != null) maxF.SetValue(sh, maxAmount);
                // Each skill use adds the one shared shield ability to the player, so all uses
                // share a single cap.
                pl.ability.Add(sh);
                if (_log < 10) { _log++; Probe.Append("dark upgrades: 硬壳释放技能 ⇒ 护盾 +" + amount + "，最多 " + maxAmount + "，10 秒"); }
            }
            catch { }
        }

        // HardShell: the upgrade's original shield ability is zeroed out.
        static void TuneHardShell(List<UpgradeObject> ups, Character pl)
        {
            // Runs every scan and zeroes the amount and cap on each HardShell copy's own shield
            // definition. Writing the same values repeatedly is harmless.
            try
            {
                if (pl == null || !HasUpgrade(pl, "HardShell") || ups == null) return;
                for (int i = 0; i < ups.Count; i++)
                {
                    UpgradeObject u = ups[i];
                    if (u == null || u.name != "HardShell") continue;
                    StackableShield sh = FindAbility<StackableShield>(u);
                    if (sh != null)
                    {
                        System.Reflection.FieldInfo af = AccessTools.Field(typeof(StackableShield), "_amount");
                        System.Reflection.FieldInfo mf = AccessTools.Field(typeof(StackableShield), "_maxAmount");
                        if (af != null) af.SetValue(sh, 0f);
                        if (mf != null) mf.SetValue(sh, 0);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Exact, case-sensitive name match over the inventory. Any exception reads as "not
        /// equipped".
        /// </summary>
        static bool HasUpgrade(Character pl, string name)
        {
            try
            {
                UpgradeInventory inv = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory.upgrade : null;
                if (inv == null) return false;
                for (int i = 0; i < inv.upgrades.Count; i++)
                    if (inv.upgrades[i] != null && inv.upgrades[i].name == name) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the first matching entry's level, and 1 when the upgrade is absent or the lookup
        /// throws.
        /// </summary>
        static int UpgradeLevel(Character pl, string name)
        {
            try
            {
                UpgradeInventory inv = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory.upgrade : null;
                if (inv != null)
                    for (int i = 0; i < inv.upgrades.Count; i++)
                        if (inv.upgrades[i] != null && inv.upgrades[i].name == name) return inv.upgrades[i].level;
            }
            catch { }
            return 1;
        }

        // Hooks map loads on whichever level manager is current.
        static void EnsureAchievement()
        {
            // Called every scan. When the level manager instance changes, its id is recorded and
            // the handler is attached to the new one. Removing before adding keeps a single
            // `onMapLoaded` subscription per manager.
            try
            {
                LevelManager lm = Singleton<Service>.Instance != null ? Singleton<Service>.Instance.levelManager : null;
                // With no level manager, the bookkeeping is reset so the next manager found is
                // hooked fresh.
                if (lm == null) { _achievementHooked = false; _achievementLmId = 0; return; }
                int lmId = lm.GetInstanceID();
                if (lmId != _achievementLmId) { _achievementLmId = lmId; _achievementHooked = false; }
                lm.onMapLoaded -= OnMapLoaded;
                lm.onMapLoaded += OnMapLoaded;
                _achievementHooked = true;
            }
            catch { }
        }

        /// <summary>
        /// Runs on every map load and does three things: resets BeastBlood's per-boss damage
        /// totals, snapshots the KingSlayer count, and pays the Achievement reward.
        /// </summary>
        static void OnMapLoaded()
        {
            try
            {
                if (_lastPlayer == null) return;
                BeastBossDamage.Clear();
                // The snapshot is written only after the count for the current seed has been
                // loaded. That keeps an unloaded 0 from overwriting a stored value.
                if (_kingLoadedSeed == _kingSeed && HasUpgrade(_lastPlayer, "KingSlayer")) SaveKingStack(_kingStack);
                if (!HasUpgrade(_lastPlayer, "Achievement")) return;
                GameData.Currency.gold.Earn(ACHIEVEMENT_MAP_GOLD);
                GameData.Currency.bone.Earn(ACHIEVEMENT_MAP_BONE);
                Probe.Append("dark upgrades: 成就清理地图 ⇒ +" + ACHIEVEMENT_MAP_GOLD + " 金币 +" + ACHIEVEMENT_MAP_BONE + " 碎骨");
            }
            catch { }
        }

        // BeastBlood: the bearer's damage to each boss adds up; every 20% of the boss's maximum health
        // refreshes the buff timer. PutPocket: enemies carrying a bomb take 10% more damage per level.
        static void BeforeEnemyDamage(Health __instance, ref Damage damage)
        {
            // Harmony prefix: `__instance` is the damaged `Health`, and `damage` is passed by
            // reference, so changes here reach the original method.
            try
            {
                if (__instance == null || __instance.owner == null || damage.@null) return;
                Character target = __instance.owner;
                // Statues and traps are skipped for both effects.
                if (target.type == Character.Type.Statue || target.type == Character.Type.Trap) return;
                Character pl = _lastPlayer;
                if (pl == null) return;
                // Only the player's own hits on bosses count toward the BeastBlood refresh.
                if (target.type == Character.Type.Boss && damage.attacker.character == pl && HasUpgrade(pl, "BeastBlood"))
                {
                    int id = target.GetInstanceID();
                    double total;
                    BeastBossDamage.TryGetValue(id, out total);
                    // The amount is taken as it stands when the prefix runs, before the PutPocket
                    // multiplier below.
                    total += damage.amount;
                    // Example: a boss with 5000 maximum health has a threshold of 1000. Hits of
                    // 600 and 500 reach 1100, the buff refreshes, and the total restarts at 0, so
                    // the extra 100 does not carry over.
                    if (total >= target.health.maximumHealth * 0.2)
                    {
                        total = 0.0;
                        RefreshBeastBlood(pl);
                        Probe.Append("dark upgrades: 野兽之血对首领累计 20% 最大生命 ⇒ 刷新持续时间");
                    }
                    // Totals are keyed by the boss's instance id, so several bosses accumulate
                    // separately.
                    BeastBossDamage[id] = total;
                }
                // From here the bonus applies to any damage dealt to a bomb-carrying target, since
                // the attacker is not checked.
                if (!HasUpgrade(pl, "PutPocket")) return;
                if (target.ability == null || target.ability.GetInstance<TimeBomb>() == null) return;
                int level = UpgradeLevel(pl, "PutPocket");
                // Multiplies the existing factor. Example: level 2 with a prior multiplier of 1.5
                // gives 1.5 × 1.2 = 1.8.
                damage.percentMultiplier *= 1.0 + 0.1 * level;
            }
            catch { }
        }

        // Leonia's Wisdom / Brave statues are matched by name and never count as kills.
        static bool IsLeoniaStatue(Character c)
        {
            // Case-insensitive name matching. A name containing "Statue" counts only when it also
            // contains "Wisdom" or "Brave".
            if (c == null) return false;
            string n = c.name;
            if (n.IndexOf("LeoniaOf", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("LeoniaStatue", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (n.IndexOf("Wisdom", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Brave", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // ───────────────────────── kill counting ─────────────────────────

        static void OnKilled(ITarget target, ref Damage damage)
        {
            try
            {
                // The statue check comes before the type check, so such statues never count
                // whatever their type.
                if (target == null || target.character == null) return;
                if (IsLeoniaStatue(target.character))
                {
                    if (_statueSkipLog < 5) { _statueSkipLog++; Probe.Append("dark upgrades: '" + target.character.name + "' 是主教的女神像 ⇒ 不计入成就/弑君者"); }
                    return;
                }
                // Only adventurers and bosses count toward these kill effects.
                Character.Type t = target.character.type;
                // Every other character type is ignored for both effects.
                if (t != Character.Type.Adventurer && t != Character.Type.Boss) return;

                // Achievement: every boss kill pays gold and bone.
                if (t == Character.Type.Boss && HasUpgrade(_lastPlayer, "Achievement"))
                {
                    GameData.Currency.gold.Earn(ACHIEVEMENT_BOSS_GOLD);
                    GameData.Currency.bone.Earn(ACHIEVEMENT_BOSS_BONE);
                    Probe.Append("dark upgrades: 成就击败首领 ⇒ +" + ACHIEVEMENT_BOSS_GOLD + " 金币 +" + ACHIEVEMENT_BOSS_BONE + " 碎骨");
                }
                // KingSlayer: one stack per kill, up to 15; the live count is saved right away.
                if (!HasKingSlayer(_lastPlayer)) return;
                // Example: at 15 stacks another kill leaves 15. The live value is saved on every
                // kill, so an immediate reload keeps it.
                _kingStack = Math.Min(MAX_KING_STACK, _kingStack + 1);
                SaveKingLive(_kingStack);
                Probe.Append("dark upgrades: 弑君者击杀 " + t + " ⇒ 层数 " + _kingStack + "/" + MAX_KING_STACK);
            }
            catch { }
        }

        /// <summary>
        /// Same scan as `HasUpgrade`, fixed to KingSlayer.
        /// </summary>
        static bool HasKingSlayer(Character pl)
        {
            try
            {
                UpgradeInventory inv = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory.upgrade : null;
                if (inv == null) return false;
                for (int i = 0; i < inv.upgrades.Count; i++)
                    if (inv.upgrades[i] != null && inv.upgrades[i].name == "KingSlayer") return true;
            }
            catch { }
            return false;
        }

        // An upgrade's abilities live as AbilityComponent children of the upgrade object.
        static T FindAbility<T>(UpgradeObject u) where T : Ability
        {
            // Searches inactive children too and returns the first component whose ability is of
            // type `T`. It returns null when none matches or the search throws.
            try
            {
                AbilityComponent[] comps = u.GetComponentsInChildren<AbilityComponent>(true);
                for (int i = 0; i < comps.Length; i++)
                {
                    T hit = (comps[i] != null ? comps[i].ability : null) as T;
                    if (hit != null) return hit;
                }
            }
            catch { }
            return null;
        }

        // ───────────────────────── buffs ─────────────────────────

        // SuperBaby: ≥325 max HP -> attack damage ×1.1 (lv1) / ×1.2 (lv2); below that ×1.0.
        static void ApplySuperBaby(Character pl, bool has, int level)
        {
            // Without the upgrade, or with no stat or health object, the block is released.
            try
            {
                if (!has || pl.stat == null || pl.health == null) { Detach(ref _superValues, pl); return; }
                double maxHp = pl.health.maximumHealth;
                // Example: 400 maximum health at level 2 gives a factor of 1.2. At 300 health the
                // block stays attached with a factor of 1.0 instead of being removed.
                bool high = maxHp >= 325.0;
                double factor = high ? (level >= 2 ? 1.2 : 1.1) : 1.0;

                // The block is created and attached once. Later scans only overwrite its value, so
                // the bonus never stacks.
                if (_superValues == null)
                {
                    _superValues = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.AttackDamage, factor));
                    pl.stat.AttachValues(_superValues);
                    if (_log < 10) { _log++;
                        Probe.Append("dark upgrades: 超级宝贝 maxHP=" + maxHp.ToString("0.#") + " ⇒ 取消面板攻击，全伤害 ×" + factor.ToString("0.##") + (high ? "（≥325 生效）" : "（<325 不增幅）"));
                    }
                }
                else _superValues.values[0].value = factor;
                // `Update` recomputes the stats now, and `SetNeedUpdate` flags them for
                // recomputation.
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                if (_log < 10) { _log++;
                    Probe.Append("dark upgrades: 超级宝贝面板物攻=" + pl.stat.GetFinal(Stat.Kind.PhysicalAttackDamage).ToString("0.###") + " 魔攻=" + pl.stat.GetFinal(Stat.Kind.MagicAttackDamage).ToString("0.###") + " 全伤害 ×" + factor.ToString("0.##") + "（maxHP=" + maxHp.ToString("0.#") + "）");
                }
            }
            catch { }
        }

        // Registered at the lowest priority; leaves the damage untouched.
        static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            return false;
        }

        // KingSlayer's count is saved per run seed: a snapshot on map load and a live value on every kill.
        // Loading takes the larger of the two.
        static int LoadKingStack(int seed)
        {
            // Reads the map-load snapshot and the per-kill live value for this seed and keeps the
            // larger. Example: snapshot 7 and live 9 give 9. A stored 20 gives 15, and a negative
            // value gives 0. Any failure gives 0.
            try
            {
                int snap = PlayerPrefs.GetInt("StrongerItems.KingSlayer." + seed, 0);
                int live = PlayerPrefs.GetInt("StrongerItems.KingSlayer." + seed + ".live", 0);
                return Math.Min(MAX_KING_STACK, Math.Max(0, Math.Max(snap, live)));
            }
            catch { return 0; }
        }

        static void SaveKingLive(int stack)
        {
            // Writes the live key for the current seed, clamped to 0..15, and flushes
            // `PlayerPrefs` right away.
            try { PlayerPrefs.SetInt("StrongerItems.KingSlayer." + _kingSeed + ".live", Mathf.Clamp(stack, 0, MAX_KING_STACK)); PlayerPrefs.Save(); }
            catch { }
        }
        static void ClearKingLive()
        {
            // Deletes only the current seed's live key, so this must run before `_kingSeed`
            // changes.
            try { PlayerPrefs.DeleteKey("StrongerItems.KingSlayer." + _kingSeed + ".live"); PlayerPrefs.Save(); }
            catch { }
        }
        // F5 is read through reflection on UnityEngine.Input, looked up once.
        static bool F5Pressed()
        {
            // `UnityEngine.Input.GetKeyDown(KeyCode)` is resolved once. The flag is set before the
            // lookup, so a failed lookup is never retried and F5 then always reads false.
            try
            {
                if (!_keyInitialized)
                {
                    _keyInitialized = true;
                    Type inputT = AccessTools.TypeByName("UnityEngine.Input");
                    _getKeyDown = inputT != null ? inputT.GetMethod("GetKeyDown", new Type[] { typeof(KeyCode) }) : null;
                }
                if (_getKeyDown == null) return false;
                object r = _getKeyDown.Invoke(null, new object[] { KeyCode.F5 });
                // `GetKeyDown` is true only on the frame the key goes down.
                if (r is bool && (bool)r) return true;
            }
            catch { }
            return false;
        }

        static void SaveKingStack(int stack)
        {
            // Writes the map-load snapshot key for the current seed, clamped to 0..15.
            try { PlayerPrefs.SetInt("StrongerItems.KingSlayer." + _kingSeed, Mathf.Clamp(stack, 0, MAX_KING_STACK)); PlayerPrefs.Save(); }
            catch { }
        }

        // LethalSpeed: the stack count is read from the live ability instances on the character
        // and turned into skill cooldown speed.
        static void ApplyLethal(Character pl, bool has, int level, StackableStatBonus ability)
        {
            // The stack count is the largest of the definition's own count and any live instance
            // that belongs to it or matches its shape. The block is released while the upgrade is
            // missing or the count is 0.
            try
            {
                int stack = ability != null ? ability.stack : 0;
                if (pl != null && pl.ability != null)
                {
                    for (int i = 0; i < pl.ability.Count; i++)
                    {
                        StackableStatBonus.Instance si = pl.ability[i] as StackableStatBonus.Instance;
                        if (si != null && si.ability != null)
                        {
                            StackableStatBonus cand = si.ability;
                            // The upgrade's own definition, or one shaped like it (5 stacks, 5 seconds).
                            if (cand == ability || (cand.maxStack == 5 && Math.Abs(cand.duration - 5f) < 0.01f)) stack = Math.Max(stack, cand.stack);
                        }
                    }
                }
                if (!has || stack <= 0 || pl.stat == null) { Detach(ref _lethalValues, pl); return; }
                // Example: level 2 with 3 stacks gives 0.06 × 2 × 3 = 0.36, which is +36%. A level
                // below 1 counts as 1.
                double cd = 0.06 * Math.Max(1, level) * stack;   // 6% per stack and level

                // The same value goes to both skill cooldown speed and general cooldown speed. The
                // block is created once and then updated in place.
                if (_lethalValues == null)
                {
                    _lethalValues = new Stat.Values(
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillCooldownSpeed, cd),
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CooldownSpeed, cd));
                    pl.stat.AttachValues(_lethalValues);
                }
                else { _lethalValues.values[0].value = cd; _lethalValues.values[1].value = cd; }
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                // A log line is written only when the count differs from the last logged one.
                if (stack != _lethalLastLog && _lethalLastLog < 20) { _lethalLastLog = stack; Probe.Append("dark upgrades: 致命速度 " + stack + " 层 ⇒ 技能冷却速度 +" + (cd * 100d).ToString("0.#") + "%"); }
            }
            catch { }
        }


        // KingSlayer: stacks 1-5 -> +10% physical/magic attack each, 6-10 -> +20% each (capped at +150%),
        // and every stack above ten adds 0.04 to an attack damage factor.
        static void ApplyKing(Character pl, bool has, int level)
        {
            // Without the upgrade, both the stat block and the badge are removed.
            try
            {
                if (!has)
                {
                    Detach(ref _kingValues, pl);
                    KingBadge.Detach();
                    return;
                }
                // With the upgrade but no stacks, the stat block is dropped while the badge stays
                // visible.
                if (_kingStack <= 0)
                {
                    Detach(ref _kingValues, pl);
                    KingBadge.Attach(pl); KingBadge.Update(1f, 0); KingBadge.SetActive(true);   // the badge shows 0 until the first kill
                    return;
                }
                // Example: 3 stacks give 0.3. 8 stacks give 0.5 + 0.2 × 3 = 1.1. Anything above 10
                // stays at 1.5.
                double per = _kingStack <= 5 ? 0.1 * _kingStack : _kingStack <= 10 ? 0.5 + 0.2 * (_kingStack - 5) : 1.5;
                // Example: 12 stacks give 1.08 and 15 stacks give 1.20. At 10 stacks or fewer the
                // factor is 1.0.
                double factor = 1.0 + 0.04 * Math.Max(0, _kingStack - 10);

                // Three values sit in one block, in a fixed order that the in-place update below
                // relies on.
                if (_kingValues == null)
                {
                    _kingValues = new Stat.Values(
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, per),
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, per),
                        new Stat.Value(Stat.Category.Percent, Stat.Kind.AttackDamage, factor));
                    pl.stat.AttachValues(_kingValues);
                }
                else { _kingValues.values[0].value = per; _kingValues.values[1].value = per; _kingValues.values[2].value = factor; }
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                KingBadge.Attach(pl);
                KingBadge.Update(1f, _kingStack);   // progress "1" = filled ring
                KingBadge.SetActive(true);
            }
            catch { }
        }

        // BeastBlood: the buff's duration and its _bounsTime field are set to 15 seconds.
        static void TuneBeastBlood(UpgradeObject u, int level, Character pl)
        {
            // Runs every scan while BeastBlood is equipped and edits the upgrade's own buff
            // definition. `_bounsTime` is written as an integer by reflection, and it is skipped
            // if the field is not found.
            try
            {
                StatBonusAndTimeBonusByTrigger ab = FindAbility<StatBonusAndTimeBonusByTrigger>(u);
                if (ab == null) return;
                ab.duration = 15.0f;
                System.Reflection.FieldInfo cnt = AccessTools.Field(typeof(StatBonusAndTimeBonusByTrigger), "_bounsTime");
                if (cnt != null) cnt.SetValue(ab, 15);
            }
            catch { }
        }

        static void ApplyBeast(Character pl, bool active, int level)
        {
            try
            {
                // The block exists only while the buff instance is running.
                if (!active || pl.stat == null) { Detach(ref _beastValues, pl); return; }
                // Example: level 3 gives 0.75, which is +75% on each of the four speed stats. A
                // level below 1 counts as 1.
                double v = 0.25 * Math.Max(1, level);

                // The block is created once and its four values are then overwritten in place, in
                // the order they were created.
                if (_beastValues == null)
                {
                    _beastValues = new Stat.Values(
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.AttackSpeed, v),
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.BasicAttackSpeed, v),
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillAttackSpeed, v),
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillCooldownSpeed, v));
                    pl.stat.AttachValues(_beastValues);
                    if (_log < 10) { _log++; Probe.Append("dark upgrades: 野兽之血 buff 期间攻速/技能冷却 +" + (v * 100d).ToString("0") + "%（面板攻速=" + pl.stat.GetFinal(Stat.Kind.AttackSpeed).ToString("0.###") + " 冷却=" + pl.stat.GetFinal(Stat.Kind.SkillCooldownSpeed).ToString("0.###") + "）"); }
                }
                else { _beastValues.values[0].value = v; _beastValues.values[1].value = v; _beastValues.values[2].value = v; _beastValues.values[3].value = v; }
                pl.stat.Update(); pl.stat.SetNeedUpdate();
                if (_log < 10) { _log++;
                    Probe.Append("dark upgrades: 野兽之血面板攻速=" + pl.stat.GetFinal(Stat.Kind.AttackSpeed).ToString("0.###") + " 普攻=" + pl.stat.GetFinal(Stat.Kind.BasicAttackSpeed).ToString("0.###") + " 技能=" + pl.stat.GetFinal(Stat.Kind.SkillAttackSpeed).ToString("0.###") + " 冷却=" + pl.stat.GetFinal(Stat.Kind.SkillCooldownSpeed).ToString("0.###"));
                }
            }
            catch { }
        }

        // "The buff is running": a StatBonusAndTimeBonusByTrigger instance is in the ability collection
        // with time remaining.
        static bool HasBeastInstance(Character pl)
        {
            try
            {
                // Any instance of this buff type with time left counts. A lookup failure reads as
                // "not running".
                if (pl == null || pl.ability == null) return false;
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    IAbilityInstance ii = pl.ability[i];
                    if (ii is StatBonusAndTimeBonusByTrigger.Instance && ii.remainTime > 0f) return true;
                }
            }
            catch { }
            return false;
        }

        static void RefreshBeastBlood(Character pl)
        {
            // Every running instance of this buff type gets 15-second values on its definition
            // before `Refresh` is called on it. It is called both on activation and on each 20%
            // boss-damage threshold.
            try
            {
                if (pl == null || pl.ability == null) return;
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    StatBonusAndTimeBonusByTrigger.Instance bi = pl.ability[i] as StatBonusAndTimeBonusByTrigger.Instance;
                    if (bi == null) continue;
                    bi.ability.duration = 15f;
                    System.Reflection.FieldInfo cnt = AccessTools.Field(typeof(StatBonusAndTimeBonusByTrigger), "_bounsTime");
                    if (cnt != null) cnt.SetValue(bi.ability, 15);
                    bi.Refresh();
                }
            }
            catch { }
        }

        // Achievement rewards: on every map load and on every boss kill.
        const int ACHIEVEMENT_MAP_GOLD = 100;
        const int ACHIEVEMENT_MAP_BONE = 1;
        const int ACHIEVEMENT_BOSS_GOLD = 1000;
        const int ACHIEVEMENT_BOSS_BONE = 10;
        /// <summary>
        /// Caps the KingSlayer count when adding a kill, loading and saving.
        /// </summary>
        const int MAX_KING_STACK = 15;


        // Achievement: the upgrade's original abilities are removed from the player, since the rewards
        // above replace them.
        static void PurgeAchievement(List<UpgradeObject> ups, Character pl)
        {
            // Removes the Achievement upgrade's abilities from the player's ability collection on
            // every scan, because the rewards above replace them. It stops after the first
            // Achievement entry.
            try
            {
                if (pl == null || ups == null) return;
                for (int i = 0; i < ups.Count; i++)
                {
                    UpgradeObject u = ups[i];
                    if (u == null || u.name != "Achievement") continue;
                    AbilityComponent[] comps = u.GetComponentsInChildren<AbilityComponent>(true);
                    for (int k = 0; k < comps.Length; k++)
                    {
                        IAbility ab = comps[k] != null ? comps[k].ability : null;
                        if (ab != null && pl.ability.Contains(ab)) pl.ability.Remove(ab);
                    }
                    // The upgrade object itself is detached only once per player instance, because
                    // the flag is reset for a new instance and by `ResetRun`.
                    if (!_achievementPurged)
                    {
                        _achievementPurged = true;
                        u.Detach();
                        Probe.Append("dark upgrades: 成就原效果能力已从玩家移除（改由模组发奖励）");
                    }
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases one stat block, using `_lastPlayer` when no character is given. The reference
        /// is set to null even if detaching throws, so the next apply builds a fresh block.
        /// </summary>
        static void Detach(ref Stat.Values values, Character pl)
        {
            try
            {
                if (values == null) return;
                Character target = pl != null ? pl : _lastPlayer;
                if (target != null && target.stat != null) { target.stat.DetachValues(values); target.stat.Update(); }
                values = null;
            }
            catch { values = null; }
        }

        /// <summary>
        /// Also clears the BeastBlood activation flag so the next activation gets its one-time
        /// refresh.
        /// </summary>
        static void DetachAll(Character pl)
        {
            Detach(ref _superValues, pl);
            Detach(ref _lethalValues, pl);
            Detach(ref _kingValues, pl);
            Detach(ref _beastValues, pl);
            _beastDurationSet = false;
        }

        // ───────────────────────── state (all static: one player, one mod instance) ─────────────────────────

        static readonly Badge KingBadge = new Badge("KingSlayer stacks", () => Badge.ItemIcon("KingSlayer"), Badge.Glyph.Cross, new Color(0.85f, 0.75f, 1f, 1f));
        static readonly Dictionary<string, int> KingSeeds = new Dictionary<string, int>();

        /// <summary>
        /// The current run's KingSlayer count, kept in the range 0..15. It is shared by the kill
        /// handler, the stat bonus, the badge and the save and load calls.
        /// </summary>
        static int _kingStack;
        /// <summary>
        /// Caps the statue-skip log lines at 5.
        /// </summary>
        static int _statueSkipLog;

        /// <summary>
        /// Each stat block field is null while detached. An apply method creates and attaches it,
        /// and `Detach` sets it back to null.
        /// </summary>
        static Stat.Values _superValues;
        static bool _superActive;
        static double _superPct;
        static Stat.Values _lethalValues;
        static Stat.Values _kingValues;
        static Stat.Values _beastValues;
        /// <summary>
        /// Seed whose stored count has been loaded. When it equals `_kingSeed`, the count is
        /// current and may be snapshotted.
        /// </summary>
        static int _kingLoadedSeed;
        /// <summary>
        /// Last seed read from the save. It also builds the `PlayerPrefs` keys.
        /// </summary>
        static int _kingSeed;
        /// <summary>
        /// Set by `ResetRun` after an F5 and consumed when the next player instance is hooked.
        /// </summary>
        static bool _preserveKingOnNextPlayer;
        static bool _subscribed;
        /// <summary>
        /// Player that holds the `EnsureSubscriptions` handlers, so they can be removed when the
        /// player changes.
        /// </summary>
        static Character _subscribedPlayer;
        static bool _achievementHooked;
        /// <summary>
        /// Instance id of the level manager last hooked for map loads.
        /// </summary>
        static int _achievementLmId;
        static bool _achievementPurged;   // the original effect is detached once, not every 0.25s
        static StackableShield _hardShell;
        /// <summary>
        /// True once the current buff activation has had its 15-second refresh.
        /// </summary>
        static bool _beastDurationSet;
        /// <summary>
        /// Per-boss accumulated damage keyed by instance id. It is cleared on map load and by
        /// `ResetRun`.
        /// </summary>
        static readonly Dictionary<int, double> BeastBossDamage = new Dictionary<int, double>();
        /// <summary>
        /// Cached `Input.GetKeyDown` method, or null when the lookup failed.
        /// </summary>
        static MethodInfo _getKeyDown;
        static bool _keyInitialized;
        static float _liveUntil;
        static int _lethalLastLog;
        /// <summary>
        /// `Time.time` of the last F5 press seen by `Tick`. `ResetRun` treats presses within one
        /// second as a reload.
        /// </summary>
        static float _f5At;
    }
}
