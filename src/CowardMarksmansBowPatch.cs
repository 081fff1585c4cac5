using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Characters;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Coward's Marksman's Bow: projectile and ranged hits get +40% damage PER copy held
    /// (x1.4 at 1 copy, x1.8 at 2), but only while no living enemy is within the item's range
    /// of the player.
    ///
    /// The range radius is read from the item's CircleCollider2D when it is given an owner; the
    /// gate uses Physics2D.OverlapCircle around the player on the enemy layer (1024), resolving
    /// each collider to its Character and skipping dead ones.
    /// </summary>
    internal static class CowardMarksmansBowPatch
    {
        internal const string ItemName = "CowardMarksmansBow";

        internal const double ProjectileDamageBase = 1.0; // neutral multiplier / base stat
        internal const double ProjectileDamageBonusPerCopy = 0.4; // x1.4 (at 1 copy), x1.8 (at 2)
        /// Projectile damage stat assumed for a single vanilla copy; divided out of the hit.
        internal const double VanillaSingleCopyBonus = 1.4;
        /// Fallback range when the item's CircleCollider2D cannot be read.
        internal const float DefaultRangeRadius = 2.5f;
        /// Enemy layer mask: 1 << 10 = 1024.
        internal const int EnemyLayerMask = 1024;
        /// Max colliders kept by OverlapCircle NonAlloc.
        private const int OverlapBufferSize = 64;

        private static readonly Collider2D[] Buffer = new Collider2D[OverlapBufferSize];
        private static Character _player;
        private static float _rangeRadius = DefaultRangeRadius;
        private static bool _rangeRadiusFromItem;
        private static bool? _lastGateOpen;
        private static long _appliedHits;
        private static readonly HashSet<string> _seenAttackTypes = new HashSet<string>();
        private static bool _attachedToPlayer;
        private static float _badgeTimer;
        private static long _badgeUpdates;

        /// The damage multiplier for a hit with `copies` held: 1.0 at zero copies,
        /// plus ProjectileDamageBonusPerCopy per copy.
        internal static double MultiplierFor(int copies)
        {
            // Negative counts are treated as zero, so the multiplier never drops below 1.0.
            var count = copies > 0 ? copies : 0;
            return 1.0 + ProjectileDamageBonusPerCopy * count;
        }

        /// True for Coward's Marksman's Bow, including "(Clone)" instances.
        internal static bool NameMatches(string name)
        {
            if (name == null)
            {
                return false;
            }
            // Only one trailing "(Clone)" is stripped, using an ordinal comparison. A name ending
            // in "(Clone)(Clone)" does not match.
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length);
            }
            return name == ItemName;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "Awake")]
        private static void AttachToPlayer(Character __instance)
        {
            try
            {
                // Only the player character gets the handler and tick. Every other character's
                // Awake returns here.
                if (__instance == null || __instance.type != Character.Type.Player)
                {
                    return;
                }
                _player = __instance;

                // Keeper first, then the badge tick, in that order,
                // so the damage hook is in place before the badge reads anything.
                // The keeper follows the current player, so the callback registers once.
                Ticker.Register(_ =>
                    SubscriptionKeeper.KeepAlivePriority(
                        _player,
                        "onGiveDamage",
                        typeof(GiveDamageDelegate),
                        (RefFunc<ITarget, Damage, bool>)HandleGiveDamage,
                        0,
                        "coward bow"));
                _attachedToPlayer = true;
                Ticker.Register(Tick);

                Probe.Append(
                    $"coward bow: handler attached to player '{__instance.name}' "
                    + $"(projectile damage x{MultiplierFor(1):0.##} at 1 copy / x{MultiplierFor(2):0.##} at 2, "
                    + "when no enemies within range)");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[STRONGERITEMS] coward bow attach failed: {ex}");
            }
        }

        /// <summary>
        /// When a copy gets an owner, read the range radius from the item's CircleCollider2D
        /// (on the item itself or one of its children); otherwise fall back to the default radius.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void ReadRangeRadius(Item __instance, Character character)
        {
            try
            {
                if (__instance == null || !NameMatches(__instance.name))
                {
                    return;
                }
                var circle = __instance.GetComponent<CircleCollider2D>();
                if (circle == null)
                {
                    // Children may carry the range collider instead.
                    circle = __instance.GetComponentInChildren<CircleCollider2D>(true);
                }
                if (circle != null)
                {
                    // The radius is shared by all copies. Whichever copy most recently got an
                    // owner sets it.
                    _rangeRadius = circle.radius;
                    _rangeRadiusFromItem = true;
                    Probe.Append(
                        $"coward bow: held (item '{__instance.name}') - range collider on the item root: "
                        + $"radius {circle.radius:0.###}, enemy layer mask {EnemyLayerMask}");
                }
                else
                {
                    _rangeRadius = DefaultRangeRadius;
                    _rangeRadiusFromItem = false;
                    Probe.Append(
                        $"coward bow: held (item '{__instance.name}') - range collider NOT FOUND, "
                        + $"falling back to radius {DefaultRangeRadius:0.###}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[STRONGERITEMS] coward bow range read failed: {ex}");
            }
        }

        /// <summary>
        /// Buff badge, refreshed every 0.25s: shown while at least one copy is held, "active" while no
        /// enemy is within range and "inactive" otherwise; removed when no copy is held.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                if (_player == null)
                {
                    return;
                }
                _badgeTimer -= deltaTime;
                if (_badgeTimer > 0f)
                {
                    return;
                }
                // The timer starts at 0, so the first tick after attaching updates the badge at
                // once. After that the badge updates at most once every 0.25s, whatever the frame
                // rate.
                _badgeTimer = 0.25f;

                var copies = CountHeld();
                if (copies <= 0)
                {
                    BuffBadge.Detach();
                    // Clearing the state makes the next gate state, from either the tick or the
                    // damage hook, count as a change.
                    _lastGateOpen = null;
                    return;
                }

                var gateOpen = CountEnemiesWithinRange() == 0;
                _lastGateOpen = gateOpen;
                BuffBadge.Attach(_player);
                // The badge receives 1 while the bonus applies and 0 while it is suppressed, plus
                // the number of copies.
                BuffBadge.Update(gateOpen ? 1f : 0f, copies);
                _badgeUpdates++;
                if (_badgeUpdates <= 3)
                {
                    Probe.Append(
                        $"coward bow badge: {(gateOpen ? "active" : "inactive")} "
                        + $"x{MultiplierFor(copies):0.##}, stacks={copies} (buff bar)");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[STRONGERITEMS] coward bow badge tick failed: {ex}");
            }
        }

        /// <summary>
        /// GiveDamage hook: only projectile and ranged attacks are amplified, and only while no
        /// enemy is within the range. For projectile hits the player's current projectile damage stat
        /// (clamped to [1, 1.4]) is divided out, so the factor is MultiplierFor(N) / stat; ranged hits
        /// get MultiplierFor(N) directly.
        /// </summary>
        private static bool HandleGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                if (_player == null)
                {
                    return false;
                }
                var copies = CountHeld();
                if (copies <= 0)
                {
                    return false;
                }

                bool isAttack = damage.attackType == Damage.AttackType.Projectile;
                bool isRanged = damage.attackType == Damage.AttackType.Ranged;
                ReportAttackTypeOnce(damage, isAttack || isRanged);
                if (!isAttack && !isRanged)
                {
                    return false;
                }

                var enemyCount = CountEnemiesWithinRange();
                var gateOpen = enemyCount == 0;
                // The previous value may have been written by Tick, which also sets it. A null
                // value, after all copies were dropped, always counts as a change, so the first
                // hit afterwards is logged.
                var gateChanged = _lastGateOpen != gateOpen;
                if (gateChanged)
                {
                    _lastGateOpen = gateOpen;
                    Probe.Append(
                        $"coward bow: {(gateOpen ? "no enemies" : enemyCount + " enemy(ies)")} "
                        + $"within {_rangeRadius:0.###} -> bonus "
                        + $"{(gateOpen ? $"ACTIVE x{MultiplierFor(copies):0.##} ({copies} copy(ies))" : "inactive (original behaviour)")}");
                }
                if (!gateOpen)
                {
                    return false;
                }

                var multiplier = MultiplierFor(copies);
                // The player's projectile damage stat is already applied to projectile hits;
                // dividing it out keeps the result at the intended multiplier.
                var vanillaStat = isAttack ? ClampVanilla(VanillaProjectileStat()) : 1.0;
                // Example: 2 copies with a projectile stat of 1.4 gives 1.8 / 1.4 ≈ 1.2857, so a
                // percentMultiplier of 1.0 becomes about 1.2857. A ranged hit at 2 copies is
                // scaled by 1.8 outright.
                var factor = multiplier / vanillaStat;
                var before = damage.percentMultiplier;
                damage.percentMultiplier = before * factor;
                _appliedHits++;
                // Logs the first 5 applied hits, every 25th hit, and any hit on which the gate
                // changed.
                if (_appliedHits <= 5 || _appliedHits % 25 == 0 || gateChanged)
                {
                    string extra = vanillaStat > 1.0
                        ? $", vanilla x{vanillaStat:0.##} already counted in this hit -> factor x{factor:0.####}"
                        : string.Empty;
                    var kind = isAttack ? "projectile" : "ranged";
                    Probe.Append(
                        $"coward bow: {kind} damage target x{multiplier:0.##} ({copies} copy(ies), "
                        + $"no enemies within {_rangeRadius:0.###}){extra} #{_appliedHits}: "
                        + $"percentMultiplier {before:0.####} -> {damage.percentMultiplier:0.####}");
                }
                // Every path, including the exception path, returns false. Only the damage struct
                // is changed.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[STRONGERITEMS] coward bow damage hook failed: {ex}");
                return false;
            }
        }

        /// Logs each attack/motion/attribute combination once (up to 12) and whether the bow
        /// counted it.
        private static void ReportAttackTypeOnce(Damage damage, bool counted)
        {
            try
            {
                // The key uses the integer enum values, so each combination is logged once even if
                // names repeat.
                var key = $"{(int)damage.attackType}/{(int)damage.motionType}/{(int)damage.attribute}";
                // After 12 distinct combinations have been seen, nothing more is recorded.
                if (_seenAttackTypes.Contains(key) || _seenAttackTypes.Count >= 12)
                {
                    return;
                }
                _seenAttackTypes.Add(key);
                Probe.Append(
                    $"coward bow: hit seen attackType={damage.attackType}({(int)damage.attackType}) "
                    + $"motionType={damage.motionType} attribute={damage.attribute} -> "
                    + $"{(counted ? "counted" : "NOT counted")}");
            }
            catch
            {
            }
        }

        /// <summary>Clamps the read projectile stat to [1.0, 1.4].</summary>
        private static double ClampVanilla(double vanilla)
        {
            // The order of these checks matters for NaN. Every comparison with NaN is false, so
            // NaN skips this branch and is caught by the negated test below, returning 1.0.
            if (vanilla >= VanillaSingleCopyBonus)
            {
                return VanillaSingleCopyBonus;
            }
            // Example: 1.6 clamps to 1.4, 0.9 and 1.0 become 1.0, and 1.2 passes through
            // unchanged.
            if (!(vanilla > ProjectileDamageBase)) // <= 1.0: no vanilla bonus to divide out
            {
                return ProjectileDamageBase;
            }
            return vanilla;
        }

        /// <summary>The number of copies in the player's item inventory.</summary>
        private static int CountHeld()
        {
            try
            {
                if (_player == null || _player.playerComponents == null || _player.playerComponents.inventory == null)
                {
                    return 0;
                }
                var inventory = _player.playerComponents.inventory;
                var items = inventory.item != null ? inventory.item.items : null;
                if (items == null)
                {
                    return 0;
                }
                var count = 0;
                for (var index = 0; index < items.Count; index++)
                {
                    var held = items[index];
                    if (held != null && NameMatches(held.name))
                    {
                        count++;
                    }
                }
                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts the living enemies whose colliders overlap the range circle around the player's
        /// position: layer-masked overlap (enemy layer = 1024), resolved via ITarget to its Character.
        /// </summary>
        private static int CountEnemiesWithinRange()
        {
            try
            {
                var centre = (Vector2)_player.transform.position;
                var filter = default(ContactFilter2D);
                filter.SetLayerMask(EnemyLayerMask);
                // Trigger colliders on the enemy layer are ignored. Only solid enemy colliders
                // close the gate.
                filter.useTriggers = false;
                // Only the first 64 hits fit in the shared buffer. The gate only tests whether the
                // count is zero, so a cap above zero does not change the outcome.
                var found = Physics2D.OverlapCircle(centre, _rangeRadius, filter, Buffer);

                var count = 0;
                for (var index = 0; index < found; index++)
                {
                    var collider = Buffer[index];
                    if (collider == null)
                    {
                        continue;
                    }
                    // Colliders on child objects resolve to their owning character. An enemy with
                    // several colliders in range is therefore counted once per collider.
                    var target = collider.GetComponentInParent<ITarget>();
                    var character = target?.character;
                    if (character == null)
                    {
                        continue;
                    }
                    // A character with no health component is treated as living.
                    if (character.health != null && character.health.dead)
                    {
                        continue;
                    }
                    count++;
                }
                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>The player's current final ProjectileAttackDamage stat; 1.0 when unavailable or not positive.</summary>
        private static double VanillaProjectileStat()
        {
            try
            {
                if (_player == null || _player.stat == null)
                {
                    return ProjectileDamageBase;
                }
                var stat = _player.stat.GetFinal(Stat.Kind.ProjectileAttackDamage);
                // A stat of zero or below falls back to the neutral 1.0. This keeps the later
                // division from producing a negative or infinite factor.
                return stat > 0.0 ? stat : ProjectileDamageBase;
            }
            catch
            {
                return ProjectileDamageBase;
            }
        }

        /// <summary>Load-time capability check: the projectile damage stat kind and the AttackType value mapped.</summary>
        internal static void SelfCheck()
        {
            try
            {
                // Looks up the enum member by name through reflection. It returns null when the
                // game's Stat.Kind has no such member.
                var statKind = AccessTools.Field(typeof(Stat.Kind), "ProjectileAttackDamage");
                var statReached = statKind != null;

                var text =
                    $"self-check coward bow: Stat.Kind.ProjectileAttackDamage={(statKind != null ? "ok" : "MISSING")}, "
                    + $"AttackType.Projectile={(int)Damage.AttackType.Projectile}, "
                    + $"x{MultiplierFor(1):0.##}/1 copy, x{MultiplierFor(2):0.##}/2 copies "
                    + $"(base {ProjectileDamageBase:0.##} + {ProjectileDamageBonusPerCopy:0.##}/copy), "
                    + "radius " + (_rangeRadiusFromItem
                        ? $"{_rangeRadius:0.###}"
                        : $"{DefaultRangeRadius:0.###} (default)") + ", "
                    + $"enemyLayer={EnemyLayerMask}, counts Projectile+Ranged, self-implemented gate -> {(statReached ? "PASS" : "FAIL")} "
                    + $"(handler attached: {_attachedToPlayer})";
                Probe.Append(text);
                // Only a missing stat kind counts as FAIL and is raised to the error log. The
                // attach flag is reported but not checked.
                if (!statReached)
                {
                    Plugin.Log?.LogError($"[STRONGERITEMS] {text}");
                }
            }
            catch (Exception ex)
            {
                Probe.Append($"self-check coward bow failed: {ex.Message}");
            }
        }

        private static readonly Badge BuffBadge = new Badge(
            $"coward bow (no enemies nearby)",
            () => Badge.ItemIcon(ItemName), Badge.Glyph.Arrow, new Color(0.50f, 0.95f, 0.45f, 1f));
    }
}
