/*
 * Changes how the Doomsday ability pools and spends damage. WatchPlayer subscribes AddToPool to
 * each player character's onGaveDamage at Awake. AddToPool then adds every positive hit on another
 * character to the _stackedDamage of the player's Doomsday.Instance. Install places
 * ExplodePerTarget as a last-priority prefix on Doomsday.Instance.Explode; it deals half the pool
 * as fixed damage to each living enemy in the scene, clears the pool, and skips the original. An
 * explosion guard window keeps those hits out of the pool. Enforce sets the Doomsday ability
 * duration to 11 seconds on matching items.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities.Customs;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Doomsday, the parts DoomsdayTriggerPatch (trigger, 22 s cooldown, early blow) and
    /// AttackPercentPatch (+50% attack) leave out: the pool counts physical, magic and fixed damage
    /// ("DoomsdayPatch"); the explosion deals 50% of the pool to every enemy on the field, with no
    /// cap ("DoomsdayPerTarget"); the window lasts 11 s (Enforce). The explosion guard keeps the
    /// explosion's own hits out of the pool.
    /// </summary>
    internal static class DoomsdayPatch
    {
        private const string ItemName = "Doomsday";
        internal const double ExplosionRatio = 0.5;
        internal const float WindowSeconds = 11f;

        /// <summary>
        /// Time.time until which pooling is paused; it only grows (see BeginExplosionGuard).
        /// </summary>
        private static float _guardUntil;
        /// <summary>
        /// The last player character seen at Awake; AddToPool uses it, and the explosion falls back
        /// to it as owner.
        /// </summary>
        private static Character _player;
        private static MethodInfo _explode;
        private static bool _perTarget;
        /// <summary>
        /// _pooled and _enforced each limit logging to the first five events; _explosions only
        /// feeds SelfCheck.
        /// </summary>
        private static int _pooled, _explosions, _enforced;

        /// <summary>True while the window opened by <see cref="BeginExplosionGuard"/> lasts (Time.time).</summary>
        internal static bool InExplosionGuard()
        {
            return Time.time < _guardUntil;
        }

        internal static void BeginExplosionGuard(float seconds)
        {
            // Mathf.Max keeps a longer window already set: a guard running to t=10 stays when a
            // call at t=9 asks for 0.5 s, which would end at 9.5.
            _guardUntil = Mathf.Max(_guardUntil, Time.time + seconds);
        }

        // --- 累计池：物理/魔法/固定伤害都计入 ---------------------------------------------------
        /// <summary>
        /// Subscribes at the player's Awake, before DoomsdayTriggerPatch does (on its tick), so the
        /// hit that opens the window (which the trigger adds by hand) is not counted twice.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;
                // Removing first keeps a single subscription if Awake runs again on the same
                // character.
                __instance.onGaveDamage -= AddToPool;
                __instance.onGaveDamage += AddToPool;
                _player = __instance;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] doomsday pool watch failed: " + e); }
        }

        private static void AddToPool(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                // Adds nothing for zero or negative damage, for hits during the explosion guard,
                // or when no player has gone through Awake yet.
                if (damageDealt <= 0d || InExplosionGuard() || _player == null) return;
                // Damage to the player itself is excluded.
                if (target == null || target.character == null || target.character == _player) return;
                Doomsday.Instance inst = FindActive(_player);
                // Without a Doomsday.Instance in the player's ability list, there is no pool to
                // add to.
                if (inst == null) return;
                inst._stackedDamage += damageDealt;
                // Post-increment, so logging happens for _pooled values 0 to 4, the first five
                // pooled hits.
                if (_pooled++ < 5)
                    Probe.Append("doomsday: " + gaveDamage.attribute + " 伤害 " + damageDealt.ToString("0.#") + " 计入天启池 ⇒ " + inst._stackedDamage.ToString("0.#"));
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] doomsday pool failed: " + e); }
        }

        // --- 爆炸：累计池 × 50%，对每个敌人各打一次，无上限 -----------------------------------
        internal static void Install(Harmony harmony)
        {
            _explode = AccessTools.Method(typeof(Doomsday.Instance), "Explode");
            if (_explode == null) { Probe.Append("doomsday: Doomsday.Instance.Explode NOT FOUND - 爆炸仍按原版结算"); return; }
            // 排在触发补丁的 SkipExplode 之后，被它拦下的那次不结算
            harmony.Patch(_explode, prefix: new HarmonyMethod(AccessTools.Method(typeof(DoomsdayPatch), nameof(ExplodePerTarget))) { priority = Priority.Last });
            _perTarget = true;
            Probe.Append("doomsday: 已接管天启爆炸 ✓（累计池 × 50%，逐个敌人结算，无上限）");
        }

        private static bool ExplodePerTarget(Doomsday.Instance __instance, bool __runOriginal)
        {
            // If an earlier prefix has already cancelled the original, this one does nothing and
            // keeps it cancelled.
            if (!__runOriginal) return false;
            try
            {
                Character owner = ItemCopies.CurrentPlayer() ?? _player;
                // Returning true lets the original Explode run when there is no instance or no
                // owner to attack with.
                if (__instance == null || owner == null) return true;
                // The 1.2 s guard covers the hits dealt below. They come back through onGaveDamage
                // and would otherwise be added to the very pool they are paid from.
                BeginExplosionGuard(1.2f);
                // Example: a pool of 8000 gives 4000 fixed damage to each enemy, so three enemies
                // take 12000 in total, since nothing is split or capped.
                double amount = __instance._stackedDamage * ExplosionRatio;
                int hits = 0;
                if (amount > 0d)
                {
                    foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
                    {
                        if (!IsEnemy(c)) continue;
                        var damage = new Damage(new Attacker(owner), amount, (Vector2)c.transform.position, Damage.Attribute.Fixed, Damage.AttackType.Additional, Damage.MotionType.Item,
                                                "", 1d, 0f, 0d, 1d, 1d, false, false, 0d, false, 0, false, 1d);
                        owner.Attack(c, ref damage);
                        hits++;
                    }
                }
                Probe.Append("doomsday: 天启爆炸 ⇒ 池 " + __instance._stackedDamage.ToString("0.#") + " × 50% = " + amount.ToString("0.#") + "，命中 " + hits + " 个敌人（各自全额，无上限）");
                // The pool is cleared only after the loop completes; on an exception the catch
                // returns true and the original Explode runs without this reset.
                __instance._stackedDamage = 0d;
                _explosions++;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] doomsday explosion failed: " + e);
                return true;
            }
        }

        private static bool IsEnemy(Character c)
        {
            // Skips characters that are missing, dead, have no health or are inactive, and any
            // type outside the four enemy kinds listed, such as the player.
            if (c == null || c.health == null || c.health.dead || !c.gameObject.activeInHierarchy) return false;
            Character.Type t = c.type;
            return t == Character.Type.TrashMob || t == Character.Type.Named || t == Character.Type.Adventurer || t == Character.Type.Boss;
        }

        private static Doomsday.Instance FindActive(Character pl)
        {
            if (pl.ability == null) return null;
            // Returns the first Doomsday.Instance in the list.
            for (int i = 0; i < pl.ability.Count; i++)
                if (pl.ability[i] is Doomsday.Instance d) return d;
            return null;
        }

        // --- 道具数据：天启窗口 11 秒（换图/读档后改回） -----------------------------------------
        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                foreach (DoomsdayComponent dc in item.GetComponentsInChildren<DoomsdayComponent>(true))
                {
                    // _ability is read by reflection on the component's runtime type.
                    FieldInfo f = dc != null ? AccessTools.Field(dc.GetType(), "_ability") : null;
                    Doomsday ab = f != null ? f.GetValue(dc) as Doomsday : null;
                    // Mathf.Approximately skips abilities already at 11 s, so repeated calls
                    // change and log nothing.
                    if (ab == null || Mathf.Approximately(ab.duration, WindowSeconds)) continue;
                    float before = ab.duration;
                    ab.duration = WindowSeconds;
                    if (_enforced++ < 5) Probe.Append("doomsday: 天启窗口 " + before.ToString("0.#") + " -> " + WindowSeconds + " 秒（'" + item.name + "'）");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] doomsday enforce failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Doomsday.Instance), "Explode") != null;
                Probe.Append("self-check doomsday: Explode=" + (ok ? "ok" : "MISSING") + ", per-target=" + (_perTarget ? "on" : "off")
                    + ", pool=physical/magic/fixed (" + _pooled + " hits), explosion " + (ExplosionRatio * 100) + "% of pool no cap (" + _explosions + "), window " + WindowSeconds + "s -> " + (ok ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check doomsday failed: " + e.Message); }
        }
    }
}
