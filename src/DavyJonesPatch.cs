/*
 * Harmony patches that rework one weapon's passive and the crew minions it summons. The swap-in
 * bonus is suppressed. In its place, two cannonballs chosen from the equipped skills are loaded,
 * and an attack-speed buff is granted that is removed after four more pushes. Deckhand crew always
 * crit, jump onto the nearest enemy and trigger two extra summons. Every projectile fired by a
 * rifle crew minion gets a DavyTrackingProjectile that steers it at the nearest living non-player
 * character. Install applies the patches once, and ResetRun clears the static per-run state
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Weapons.DavyJones;
using Characters.Projectiles;
using Characters.Projectiles.Movements;
using Characters.Player;
using Characters.Gear.Weapons;
using HarmonyLib;
using UnityEngine;
using DavyPassiveClass = Characters.Abilities.Weapons.DavyJones.DavyJonesPassive;
using DavyInstanceClass = Characters.Abilities.Weapons.DavyJones.DavyJonesPassive.Instance;

namespace StrongerItems;

/// <summary>
/// Movement that ignores time and always returns the base direction with a fixed speed, so a
/// projectile using it flies straight; ReplaceParabola sets the speed and initializes it.
/// </summary>
internal sealed class DavyStraightMovement : Movement
{
    /// <summary>
    /// Fallback only; ReplaceParabola overwrites it with the original movement's starting speed,
    /// never below 1.
    /// </summary>
    internal float speed = 10f;

    public override (Vector2 direction, float speed) GetSpeed(float time, float deltaTime) => (base.directionVector, speed);
}

/// <summary>
/// Per-projectile steering component: each LateUpdate it points the projectile's 2D direction at a
/// living target, re-picking the target when the held one is gone or dead.
/// </summary>
internal sealed class DavyTrackingProjectile : MonoBehaviour
{
    /// <summary>
    /// Static, so all instances share one cap of 10 log lines from Bind and ReplaceParabola;
    /// ResetRun does not reset it.
    /// </summary>
    private static int _reports;
    private Projectile _projectile;
    private Character _target;
    private bool _explosive;
    private bool _exploded;
    /// <summary>
    /// Nearest-enemy result shared by every tracking projectile, valid until the unscaled time in
    /// _cachedUntil.
    /// </summary>
    private static Character _cachedTarget;
    private static float _cachedUntil;

    /// <summary>
    /// Resets per-flight state so a component already on the projectile starts fresh; with
    /// _explosive set false here, LateUpdate only steers.
    /// </summary>
    internal void Bind(Projectile projectile)
    {
        _projectile = projectile;
        _target = null;
        _exploded = false;
        string projectileName = projectile != null && projectile.gameObject != null ? projectile.gameObject.name : "";
        _explosive = false;
        if (_reports < 10)
        {
            _reports++;
            Probe.Append("davy jones: 追踪挂载 '" + projectileName + "' 模式=持续追踪（仅骷髅射手）");
        }
    }

    private void LateUpdate()
    {
        try
        {
            if (_projectile == null || _exploded) return;
            // The lookup may return a result up to 0.4 s old that was found from another
            // projectile's position, so this is not always the enemy nearest to this projectile.
            if (_target == null || _target.health == null || _target.health.dead) _target = FindNearestCached(_projectile.transform.position);
            if (_target == null) return;
            Vector3 toTarget = _target.transform.position - _projectile.transform.position;
            // 1.44 is 1.2 units squared, compared with the squared distance so no square root is
            // needed.
            if (_explosive && toTarget.sqrMagnitude <= 1.44f)
            {
                ExplodeNow(_target);
                return;
            }
            // Within 0.01 units (squared 0.0001) the offset is too small to give a usable
            // direction, so the current heading is kept.
            if (toTarget.sqrMagnitude < 0.0001f) return;
            // Only the direction changes; the speed still comes from the projectile's movement.
            _projectile.direction = new Vector2(toTarget.x, toTarget.y).normalized;
        }
        catch { }
    }

    /// <summary>
    /// The flag is set before Despawn so repeat calls and later LateUpdates return at once.
    /// </summary>
    private void ExplodeNow(Character target)
    {
        try
        {
            if (_exploded || _projectile == null) return;
            _exploded = true;
            Probe.Append("davy jones: 追踪炮弹接近 '" + (target != null ? target.name : "?") + "' ⇒ 主动引爆（穿墙）");
            _projectile.Despawn();
        }
        catch (Exception e)
        {
            ManualLogSource log = Plugin.Log;
            if (log != null) log.LogError("[STRONGERITEMS] davy jones forced explode failed: " + e);
        }
    }

    /// <summary>
    /// Swaps the projectile's movement for a DavyStraightMovement that keeps the original direction
    /// and its speed at time zero.
    /// </summary>
    private static void ReplaceParabola(Projectile projectile)
    {
        try
        {
            if (projectile == null) return; Movement original = projectile.movement; if (original == null) return;
            DavyStraightMovement straight = projectile.GetComponent<DavyStraightMovement>(); if (straight == null) straight = projectile.gameObject.AddComponent<DavyStraightMovement>();
            // Reads the original's speed at time 0; if it reports 0.01 or less, or throws, the
            // fallback of 10 is kept.
            float initialSpeed = 10f; try { (UnityEngine.Vector2 d, float s) info = original.GetSpeed(0, 0); if (info.s > 0.01f) initialSpeed = info.s; } catch { }
            straight.speed = Mathf.Max(1f, initialSpeed); straight.Initialize(projectile, original.direction);
            // The movement field is private, so it is set by reflection before the original
            // component is disabled.
            FieldInfo movementField = AccessTools.Field(typeof(Projectile), "_movement"); if (movementField != null) movementField.SetValue(projectile, straight);
            original.enabled = false;
            if (_reports < 10) Probe.Append("davy jones: 取消抛物线 '" + projectile.name + "' ⇒ 直线追踪（速度 " + straight.speed.ToString("0.##") + "）");
        }
        catch (Exception e) { ManualLogSource log = Plugin.Log; if (log != null) log.LogError("[STRONGERITEMS] davy jones remove parabola failed: " + e); }
    }

    /// <summary>
    /// Sets the collision detector's terrain mask to LayerMask 0, which matches no layer, and turns
    /// off despawn on terrain hit, so the projectile passes through walls.
    /// </summary>
    private static void DisableTerrainCollision(Projectile projectile)
    {
        try
        {
            if (projectile == null) return;
            FieldInfo detectorField = AccessTools.Field(typeof(Projectile), "_collisionDetector");
            object detector = detectorField != null ? detectorField.GetValue(projectile) : null;
            if (detector != null)
            {
                FieldInfo layerField = AccessTools.Field(detector.GetType(), "_terrainLayer");
                if (layerField != null) layerField.SetValue(detector, (LayerMask)0);
            }
            FieldInfo despawnField = AccessTools.Field(typeof(Projectile), "_despawnOnTerrainHit");
            if (despawnField != null) despawnField.SetValue(projectile, false);
        }
        catch (Exception e) { ManualLogSource log = Plugin.Log; if (log != null) log.LogError("[STRONGERITEMS] davy jones pierce wall failed: " + e); }
    }

    /// <summary>
    /// Limits the scene-wide search to one FindNearest per 0.4 s for all projectiles together;
    /// unscaled time keeps that interval in real seconds when game time is slowed or paused.
    /// </summary>
    private static Character FindNearestCached(Vector3 from)
    {
        try
        {
            if (Time.unscaledTime < _cachedUntil) return _cachedTarget;
            _cachedUntil = Time.unscaledTime + 0.4f;
            _cachedTarget = FindNearest(from);
            return _cachedTarget;
        }
        catch { return null; }
    }

    /// <summary>
    /// Scans every Character in the scene, skipping null, dead or health-less ones, players, player
    /// minions and inactive objects, and keeps the smallest squared distance; an empty scene or any
    /// exception gives null.
    /// </summary>
    private static Character FindNearest(Vector3 from)
    {
        try
        {
            Character[] all = FindObjectsOfType<Character>();
            Character best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                Character c = all[i];
                if (c == null || c.health == null || c.health.dead) continue;
                if (c.type == Character.Type.Player || c.type == Character.Type.PlayerMinion) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                float sqr = (c.transform.position - from).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = c; }
            }
            return best;
        }
        catch { return null; }
    }
}

internal static class DavyJonesPatch
{
    /// <summary>
    /// Instance ids of deckhands that already carry the crit handler, so each character gets it
    /// once.
    /// </summary>
    private static readonly HashSet<int> DeckhandCritAdded = new HashSet<int>();
    /// <summary>
    /// Instance ids of rifle crew; AfterProjectileFire adds tracking only to projectiles owned by
    /// these. Both sets are cleared only in ResetRun.
    /// </summary>
    private static readonly HashSet<int> RangedMinions = new HashSet<int>();
    private static readonly List<Character> EnemyBuffer = new List<Character>(64);

    /// <summary>
    /// The attack-speed values currently attached, the id of the player that holds them, and how
    /// many pushes remain before they are removed.
    /// </summary>
    private static Stat.Values _quickValues;
    private static int _quickPlayerId;
    private static int _quickReloads;

    private static int _log;

    /// <summary>
    /// Re-entrancy guard, plus start time and count for the 0.5 s window that limits extra deckhand
    /// summons.
    /// </summary>
    private static bool _addingDeckhandExtra;
    private static float _lastDeckhandAt;
    private static int _deckhandExtras;

    internal static void Install(Harmony harmony)
    {
        try
        {
            // PatchAll on this type applies only the attributed methods below.
            harmony.PatchAll(typeof(DavyJonesPatch));
            // Description notes keyed by text keys, matched case-insensitively.
            ItemTextPatch.AddNotes(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["weapon/DavyJones/desc"] = "替换后自动装填 2 发当前技能对应的强化特殊炮弹，装填普通炮弹已取消",
                ["skill/PrepareForBattle/desc"] = "召唤的骷髅甲板兵必定暴击；普通版和加强版都会额外召唤 2 名；骷髅甲板兵会瞬移到敌人位置",
                ["skill/ReadyToShoot/desc"] = "召唤的骷髅射手的攻击会追踪敌人",
            });
            Probe.Append("davy jones: 已挂替换装弹/甲板兵/追踪补丁 ✓（替换=2 发加强技能炮弹 + 2 层快速；登陆 +2/必暴/瞬移；射击追踪）");
        }
        catch (Exception e)
        {
            ManualLogSource log = Plugin.Log;
            if (log != null) log.LogError("[STRONGERITEMS] davy jones install failed: " + e);
            Probe.Append("davy jones: 安装失败 ✗ " + e.GetType().Name + "：" + e.Message);
        }
    }

    /// <summary>
    /// DetachQuick(null) runs before _quickPlayerId is zeroed, so the buff is removed from the
    /// current player while its values are still known.
    /// </summary>
    internal static void ResetRun()
    {
        DeckhandCritAdded.Clear();
        RangedMinions.Clear();
        _addingDeckhandExtra = false;
        _lastDeckhandAt = 0f;
        _deckhandExtras = 0;
        _quickReloads = 0;
        DetachQuick(null);
        _quickPlayerId = 0;
    }

    /// <summary>
    /// Looks up by reflection each member the patches need and logs ok or MISSING for each; the
    /// result is PASS only if all five are found.
    /// </summary>
    internal static void SelfCheck()
    {
        try
        {
            bool passiveType = AccessTools.TypeByName("Characters.Abilities.Weapons.DavyJones.DavyJonesPassive") != null;
            bool onAttach = AccessTools.Method(typeof(DavyInstanceClass), "OnAttach") != null;
            bool swapMethod = AccessTools.Method(typeof(DavyInstanceClass), "PushSwapBonusCannonBall") != null;
            bool minionSummon = AccessTools.Method(typeof(MinionLeader), "Summon") != null;
            bool projectileFire = AccessTools.Method(typeof(Projectile), "Fire") != null;
            Probe.Append("self-check davy jones: passive=" + (passiveType ? "ok" : "MISSING")
                + " Instance.OnAttach=" + (onAttach ? "ok" : "MISSING")
                + " PushSwapBonusCannonBall=" + (swapMethod ? "ok" : "MISSING")
                + " MinionLeader.Summon=" + (minionSummon ? "ok" : "MISSING")
                + " Projectile.Fire=" + (projectileFire ? "ok" : "MISSING")
                + " -> " + ((passiveType && onAttach && swapMethod && minionSummon && projectileFire) ? "PASS" : "FAIL"));
        }
        catch (Exception e) { Probe.Append("self-check davy jones failed: " + e.Message); }
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips the original method, so the stock swap bonus
    /// never runs.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DavyInstanceClass), "PushSwapBonusCannonBall")]
    private static bool BeforeSwapBonus()
    {
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DavyInstanceClass), "OnAttach")]
    private static void AfterSwapAttach(DavyInstanceClass __instance)
    {
        try
        {
            DavyPassiveClass passive = __instance != null ? __instance.ability : null;
            if (passive == null) return;
            Character owner = __instance.owner;
            if (owner == null) return;
            Weapon weapon = passive._weapon;
            if (weapon == null || !IsDavyWeapon(weapon)) return;
            List<CannonBallType> loaded = new List<CannonBallType>(2);
            DavyPassiveClass.SkillInfoCannonBallMap[] maps = passive._skillInfoCannonBallMaps;
            if (maps != null && weapon.currentSkills != null)
            {
                // Walks the equipped skills in order until two types are loaded; for each skill,
                // the first map with the same key supplies a type.
                for (int i = 0; i < weapon.currentSkills.Count && loaded.Count < 2; i++)
                {
                    SkillInfo skill = weapon.currentSkills[i];
                    if (skill == null) continue;
                    for (int m = 0; m < maps.Length; m++)
                    {
                        if (maps[m]._skillInfo != null && maps[m]._skillInfo.key == skill.key)
                        {
                            // Takes the enum value one past the mapped type, e.g. a mapped value
                            // of 3 loads value 4; if two skills give the same type it is loaded
                            // only once.
                            CannonBallType special = (CannonBallType)((int)maps[m]._cannonBallType + 1);
                            if (loaded.Contains(special)) break;
                            loaded.Add(special);
                            break;
                        }
                    }
                }
            }
            while (loaded.Count < 2) loaded.Add(CannonBallType.Normal);
            // These pushes also reach AfterCannonPush; GrantQuick runs after them and resets the
            // counter, so they don't use up the new four-push allowance.
            passive.Push(loaded[0], 1);
            passive.Push(loaded[1], 1);
            GrantQuick(owner, 2);
            if (_log < 8)
            {
                _log++;
                Probe.Append("davy jones: 替换装弹 ⇒ 加强技能炮弹 '" + loaded[0] + "' / '" + loaded[1] + "'，快速状态 ×2（原版普通弹+4次装填加速已取消）");
            }
        }
        catch (Exception e)
        {
            ManualLogSource log = Plugin.Log;
            if (log != null) log.LogError("[STRONGERITEMS] davy jones swap loadout failed: " + e);
            Probe.Append("davy jones: 替换装弹失败 ✗ " + e.GetType().Name + "：" + e.Message);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DavyPassiveClass), "Push", new[] { typeof(CannonBallType), typeof(int) })]
    private static void AfterCannonPush()
    {
        try
        {
            if (_quickReloads <= 0) return;
            _quickReloads--;
            if (_quickReloads <= 0)
            {
                DetachQuick(null);
                Probe.Append("davy jones: 快速状态 4 次装填已用完 ⇒ 撤掉装填加速");
            }
        }
        catch { }
    }

    /// <summary>
    /// Each grant replaces the buff rather than stacking it. Values left on a previously tracked
    /// player are removed first, then any on this owner. Two stacks give 0.2 × 2 = 0.4 PercentPoint
    /// attack speed (logged as +40%); zero or fewer stacks count as one.
    /// </summary>
    private static void GrantQuick(Character owner, int stacks)
    {
        try
        {
            if (owner == null || owner.stat == null) return;
            if (_quickPlayerId != owner.GetInstanceID())
            {
                DetachQuick(null);
                _quickPlayerId = owner.GetInstanceID();
            }
            DetachQuick(owner);
            _quickValues = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.AttackSpeed, 0.2 * Math.Max(1, stacks)));
            owner.stat.AttachValues(_quickValues);
            // Recalculates stats so the attached values take effect at once.
            owner.stat.Update();
            _quickReloads = 4;
            Probe.Append("davy jones: 获得快速状态 ×" + stacks + "（装填速度 +" + (20 * Math.Max(1, stacks)) + "%，持续到第 4 次装填）");
        }
        catch (Exception e) { Probe.Append("davy jones: 快速状态挂载失败 ✗ " + e.GetType().Name); }
    }

    /// <summary>
    /// With no owner given, it falls back to ItemCopies.CurrentPlayer(). _quickValues is cleared
    /// even when no character is found or an exception occurs, so the next grant starts clean.
    /// </summary>
    private static void DetachQuick(Character owner)
    {
        try
        {
            if (_quickValues == null) return;
            if (owner == null) owner = ItemCopies.CurrentPlayer();
            if (owner != null && owner.stat != null)
            {
                owner.stat.DetachValues(_quickValues);
                owner.stat.Update();
            }
            _quickValues = null;
        }
        catch { _quickValues = null; }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MinionLeader), "Summon")]
    private static void AfterMinionSummon(MinionLeader __instance, Minion minionPrefab, Vector3 position, Characters.Minions.MinionSetting seting, Minion __result)
    {
        try
        {
            // Prefab name substrings identify deckhands and ranged crew; all other summons return
            // here untouched.
            if (__result == null || __result.character == null || minionPrefab == null) return;
            string pn = minionPrefab.name ?? "";
            bool isDeckhand = pn.IndexOf("DavyJones_PrepareForBattle_Crew", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isRanged = pn.IndexOf("DavyJones_ReadyToShoot_Crew", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isDeckhand && !isRanged) return;
            Character ch = __result.character;
            if (isDeckhand)
            {
                AddDeckhandCrit(ch);
                TeleportToEnemy(ch);
                // Summon calls made below re-enter this postfix; the guard lets those extras get
                // the crit and teleport without spawning more.
                if (!_addingDeckhandExtra)
                {
                    float now = Time.unscaledTime;
                    // The window opens at the first deckhand after 0.5 s of quiet and is not
                    // extended by later ones. Summons at t=0, 0.3 and 0.6 give 2 extras at 0, none
                    // at 0.3, and 2 again at 0.6.
                    if (now - _lastDeckhandAt > 0.5f) { _lastDeckhandAt = now; _deckhandExtras = 0; }
                    if (_deckhandExtras < 2)
                    {
                        _addingDeckhandExtra = true;
                        try
                        {
                            int need = 2 - _deckhandExtras;
                            for (int i = 0; i < need; i++) __instance.Summon(minionPrefab, position, seting);
                            _deckhandExtras = 2;
                            Probe.Append("davy jones: 准备登陆 ⇒ 额外召唤 2 名骷髅甲板兵 ✓（" + pn + "）");
                        }
                        finally { _addingDeckhandExtra = false; }
                    }
                }
            }
            if (isRanged)
            {
                // Only prefabs whose name contains "Rifle" are tracked; other ranged crew are
                // logged and left alone.
                if (pn.IndexOf("Rifle", StringComparison.OrdinalIgnoreCase) < 0) { Probe.Append("davy jones: 跳过非射手 '" + pn + "'（掷弹兵/炮手改动已取消）"); return; }
                RangedMinions.Add(ch.GetInstanceID());
                Probe.Append("davy jones: 标记准备射击骷髅射手 '" + ch.name + "' 的攻击追踪");
            }
        }
        catch (Exception e)
        {
            // The guard is also cleared here so a failure cannot block later extras.
            _addingDeckhandExtra = false;
            ManualLogSource log = Plugin.Log; if (log != null) log.LogError("[STRONGERITEMS] davy jones minion mark failed: " + e);
            Probe.Append("davy jones: 甲板兵/射击召唤处理失败 ✗ " + e.GetType().Name + "：" + e.Message);
        }
    }

    private static void AddDeckhandCrit(Character ch)
    {
        try
        {
            int id = ch.GetInstanceID();
            // HashSet.Add returns false for an id already present, so no second handler is added.
            if (!DeckhandCritAdded.Add(id)) return;
            // Registers GuaranteedCritical at priority 1000 on the deckhand's outgoing damage.
            ch.onGiveDamage.Add(1000, GuaranteedCritical);
            Probe.Append("davy jones: 骷髅甲板兵必定暴击 ✓（'" + ch.name + "'）");
        }
        catch (Exception e) { Probe.Append("davy jones: 甲板兵必定暴击挂载失败 ✗ " + e.GetType().Name); }
    }

    private static bool GuaranteedCritical(ITarget target, ref Damage damage)
    {
        damage.SetGuaranteedCritical(1000, true);
        return false;
    }

    /// <summary>
    /// Moves the minion onto the nearest enemy and resets its movement controller's bounds after
    /// the jump; with no enemy it stays where it was summoned.
    /// </summary>
    private static void TeleportToEnemy(Character ch)
    {
        try
        {
            Character target = FindNearestEnemy(ch.transform.position);
            if (target == null) return;
            ch.transform.position = target.transform.position;
            if (ch.movement != null && ch.movement.controller != null) ch.movement.controller.ResetBounds();
            Probe.Append("davy jones: 骷髅甲板兵瞬移到 '" + target.name + "' ✓");
        }
        catch (Exception e) { ManualLogSource log = Plugin.Log; if (log != null) log.LogError("[STRONGERITEMS] davy jones teleport failed: " + e); }
    }

    /// <summary>
    /// Uses the same filter as DavyTrackingProjectile.FindNearest but without caching; on equal
    /// distances the first one found is kept.
    /// </summary>
    private static Character FindNearestEnemy(Vector3 from)
    {
        try
        {
            EnemyBuffer.Clear();
            Character[] all = UnityEngine.Object.FindObjectsOfType<Character>();
            Character best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                Character c = all[i];
                if (c == null || c.health == null || c.health.dead) continue;
                if (c.type == Character.Type.Player || c.type == Character.Type.PlayerMinion) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                float sqr = (c.transform.position - from).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = c; }
            }
            return best;
        }
        catch { return null; }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Projectile), "Fire")]
    private static void AfterProjectileFire(Projectile __instance, Character owner)
    {
        try
        {
            if (__instance == null || owner == null) return;
            if (!RangedMinions.Contains(owner.GetInstanceID())) return;
            // An existing component is reused, and Bind resets its state for the new flight.
            DavyTrackingProjectile tracking = __instance.GetComponent<DavyTrackingProjectile>();
            if (tracking == null) tracking = __instance.gameObject.AddComponent<DavyTrackingProjectile>();
            tracking.Bind(__instance);
        }
        catch (Exception e) { ManualLogSource log = Plugin.Log; if (log != null) log.LogError("[STRONGERITEMS] davy jones tracking attach failed: " + e); }
    }

    private static bool IsDavyWeapon(Weapon w)
    {
        if (w == null) return false;
        // Name and display name are joined with "|" so a match cannot span the two; either Latin
        // spelling matches case-insensitively, and the third substring matches ordinally.
        string id = w.name + "|" + w.displayName;
        return id.IndexOf("DavyJones", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("Davy Jones", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("戴维", StringComparison.Ordinal) >= 0;
    }
}
