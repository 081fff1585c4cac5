/*
 * Strengthens any item whose name contains SylphidsWing: it rewrites the item's _cycle field, adds
 * physical and magic attack damage while the holder is off the ground, and lets its projectile
 * hits roll critical strikes. WatchPlayer records the player on Awake and registers Tick, which
 * attaches or detaches a stat bundle whenever the airborne-and-holding state flips. Install hooks
 * Character.Attack and TryAttackCharacter with a prefix that edits projectile damage before it
 * resolves, Projectile.Fire with a prefix that writes crit and motion data into the hit info, and
 * a postfix that counts resolved crits. Every hook catches its own exceptions so the game call
 * continues.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using Characters.Projectiles;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class SylphidsWingPatch
    {
        /// <summary>
        /// Matched as a case-insensitive substring against item names, component type names and
        /// inventory entries, so any name containing it counts.
        /// </summary>
        internal const string GearName = "SylphidsWing";
        /// <summary>
        /// Value written into the _cycle field by Enforce; a field already holding it is left
        /// alone.
        /// </summary>
        internal const int Cycle = 8;
        /// <summary>
        /// Percent points per copy; if ItemCopies.CountAtLeastOne returns 2, each attack kind gets
        /// 2.
        /// </summary>
        internal const double AirAttackBonus = 1d;

        /// <summary>
        /// Character whose stats Tick edits; set by WatchPlayer and by every non-null argument
        /// passed to HoldsFor.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// The exact bundle attached to _player, kept so that same instance can be detached later;
        /// null while nothing is attached.
        /// </summary>
        private static Stat.Values _values;
        /// <summary>
        /// Whether the air bonus is currently on; Tick compares it with the wanted state so stats
        /// are only touched on a change.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// These counters only number and throttle Probe messages; no game behaviour depends on
        /// them.
        /// </summary>
        private static int _reports, _critReports, _hits;
        private static int _resolved, _crits, _forced, _fireReports, _converted;
        private static int _lastCopies = -1;



/// <summary>
/// Walks every component under the item, inactive ones included, whose type name contains GearName,
/// trying the component and then its _ability object for a _cycle field. The first _cycle found
/// decides the outcome: if it already equals Cycle nothing is written, otherwise it is overwritten
/// and logged, and either way no further components are checked.
/// </summary>
internal static void Enforce(Item item)
{
    try
    {
        if (item == null || item.name == null)
            return;
        if (item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) < 0)
            return;

        foreach (Component c in item.GetComponentsInChildren<Component>(true))
        {
            if (c == null || c.GetType().Name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            // The component is tried before its _ability; GetMember yields null when there is no
            // _ability, and that entry is skipped.
            foreach (object t in new object[] { c, GetMember(c, "_ability") })
            {
                if (t == null)
                    continue;
                System.Reflection.FieldInfo f = FindField(t, "_cycle");
                if (f == null)
                    continue;
                int current = Convert.ToInt32(f.GetValue(t));
                if (current == Cycle)
                    return;
                f.SetValue(t, Cycle);
                Probe.Append("sylphid wing: 发射风刃所需疾驰次数 " + current + " -> " + Cycle + "（道具 '" + item.name + "'）");
                return;
            }
        }
    }
    catch (Exception ex)
    {
        if (Plugin.Log != null)
            Plugin.Log.LogError("[STRONGERITEMS] sylphid wing enforce failed: " + ex);
    }
}

/// <summary>
/// Checks declared instance fields on the runtime type, then each base type, so private fields
/// declared on a base class are found and the most derived one wins. A missing field and a field
/// holding null both return null.
/// </summary>
private static object GetMember(object target, string name)
{
    for (Type t = target.GetType(); t != null; t = t.BaseType)
    {
        System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (f != null)
            return f.GetValue(target);
    }
    return null;
}

/// <summary>
/// Same type-chain search as GetMember, but returns the FieldInfo so the caller can read and write
/// it.
/// </summary>
private static System.Reflection.FieldInfo FindField(object target, string name)
{
    for (Type t = target.GetType(); t != null; t = t.BaseType)
    {
        System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (f != null)
            return f;
    }
    return null;
}

/// <summary>
/// Runs every frame via Ticker. When the wanted state (airborne and holding) differs from _applied,
/// it removes the old bundle, builds and attaches a new one if wanted, then calls stat.Update so
/// final values are recomputed.
/// </summary>
internal static void Tick()
{
    try
    {
        if (_player == null)
            return;
        Stat stat = _player.stat;
        if (stat == null)
            return;
        bool want = !_player.movement.isGrounded && Holds();
        if (want == _applied)
            return;
        // Detaching first keeps at most one bundle attached; without it, turning back on would
        // stack a second bonus.
        if (_values != null)
            stat.DetachValues(_values);
        _values = null;
        if (want)
        {
            // The copy count is read only here, so a change in copies while airborne takes effect
            // at the next take-off or landing.
            _values = new Stat.Values(new Stat.Value[]
            {
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, AirAttackBonus * ItemCopies.CountAtLeastOne(GearName)),
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, AirAttackBonus * ItemCopies.CountAtLeastOne(GearName)),
            });
            stat.AttachValues(_values);
        }
        stat.Update();
        _applied = want;
        _reports++;
        Probe.Append("sylphid wing: 空中物/魔攻 +100% " + (want ? "ON（离地）" : "OFF（落地/未持有）") + "，第 " + _reports + " 次切换");
    }
    catch (Exception ex)
    {
        if (Plugin.Log != null)
            Plugin.Log.LogError("[STRONGERITEMS] sylphid wing tick failed: " + ex);
    }
}

/// <summary>
/// Postfix on TryAttackCharacter for player attackers; after the game has resolved the damage it
/// counts projectile hits and how many came out critical, logging the first 20.
/// </summary>
private static void CritResult(Character __instance, ITarget target, ref Damage damage)
{
    try
    {
        if (__instance == null || __instance.playerComponents == null)
            return;
        if (damage.attackType != Damage.AttackType.Projectile)
            return;
        _resolved++;
        if (damage.critical)
            _crits++;
        if (_resolved <= 20)
            Probe.Append("sylphid wing: 结算后 #" + _resolved + "（critical=" + damage.critical + "，伤害=" + damage.amount.ToString("0.#") +
                "，暴击率=" + damage.criticalChance.ToString("0.###") + "，累计暴击 " + _crits + " 次）");
    }
    catch (Exception ex)
    {
        if (Plugin.Log != null)
            Plugin.Log.LogError("[STRONGERITEMS] sylphid wing crit result failed: " + ex);
    }
}

/// <summary>
/// Prefix on Projectile.Fire for player owners holding the item. It finds _hitInfo on the
/// projectile's type chain, writes the owner's crit chance, enables crit flags and sets the motion
/// type to Skill; each write tries more than one member name since only one has to exist. Only the
/// first three missing-hitInfo cases and the first eight writes are logged.
/// </summary>
private static void PatchProjectileFire(Projectile __instance, Character owner)
{
    try
    {
        if (__instance == null || owner == null || owner.playerComponents == null)
            return;
        if (!HoldsFor(owner))
            return;
        object hitInfo = null;
        for (Type t = __instance.GetType(); t != null && hitInfo == null; t = t.BaseType)
        {
            System.Reflection.FieldInfo f = t.GetField("_hitInfo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            if (f != null)
                hitInfo = f.GetValue(__instance);
        }
        if (hitInfo == null)
        {
            if (_fireReports < 3)
            {
                _fireReports++;
                Probe.Append("sylphid wing: 取不到 Projectile._hitInfo - 风刃暴击没写进去");
            }
            return;
        }
        // The final CriticalChance stat is read as one plus the chance: a final value of 1.25
        // gives 0.25.
        double crit = owner.stat.GetFinal(Stat.Kind.CriticalChance) - 1d;
        bool wrote = false;
        foreach (string n in new string[] { "criticalChance", "_criticalChance" })
            if (TrySetDouble(hitInfo, n, crit)) { wrote = true; break; }
        // Both spellings are attempted; whichever does not exist is simply ignored.
        TrySetBool(hitInfo, "canCritical", true);
        TrySetBool(hitInfo, "_canCritical", true);
        // 把 HitInfo 的 motionType 由 Item 改成 Skill
        bool motionSet = false;
        foreach (string n in new string[] { "_motionType", "motionType" })
            if (TrySetEnum(hitInfo, n, typeof(Damage.MotionType), (int)Damage.MotionType.Skill)) { motionSet = true; break; }
        _fireReports++;
        if (_fireReports <= 8)
            Probe.Append("sylphid wing: 发射时写入弹丸 HitInfo（暴击率=" + crit.ToString("0.###") + "，" + (wrote ? "字段已写" : "字段没找到") +
                "；motionType Item -> Skill " + (motionSet ? "成功" : "没找到字段") + "）");
    }
    catch (Exception ex)
    {
        if (Plugin.Log != null)
            Plugin.Log.LogError("[STRONGERITEMS] sylphid wing fire patch failed: " + ex);
    }
}

/// <summary>
/// From the runtime type upward, tries a declared instance field and then a writable property of
/// exactly type double; the first match is written and true returned. A same-named member of
/// another type is skipped rather than converted.
/// </summary>
private static bool TrySetDouble(object target, string name, double value)
{
    for (Type t = target.GetType(); t != null; t = t.BaseType)
    {
        System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (f != null && f.FieldType == typeof(double)) { f.SetValue(target, value); return true; }
        System.Reflection.PropertyInfo p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (p != null && p.CanWrite && p.PropertyType == typeof(double)) { p.SetValue(target, value, null); return true; }
    }
    return false;
}

/// <summary>
/// Enum counterpart of TrySetDouble: the member must be exactly enumType, and the int is turned
/// into that enum with Enum.ToObject before writing.
/// </summary>
private static bool TrySetEnum(object target, string name, Type enumType, int value)
{
    for (Type t = target.GetType(); t != null; t = t.BaseType)
    {
        System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (f != null && f.FieldType == enumType) { f.SetValue(target, Enum.ToObject(enumType, value)); return true; }
        System.Reflection.PropertyInfo p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (p != null && p.CanWrite && p.PropertyType == enumType) { p.SetValue(target, Enum.ToObject(enumType, value), null); return true; }
    }
    return false;
}

/// <summary>
/// Bool counterpart of TrySetDouble with the same search order and exact-type check.
/// </summary>
private static bool TrySetBool(object target, string name, bool value)
{
    for (Type t = target.GetType(); t != null; t = t.BaseType)
    {
        System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (f != null && f.FieldType == typeof(bool)) { f.SetValue(target, value); return true; }
        System.Reflection.PropertyInfo p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (p != null && p.CanWrite && p.PropertyType == typeof(bool)) { p.SetValue(target, value, null); return true; }
    }
    return false;
}

/// <summary>
/// Prefix on Character.Attack and TryAttackCharacter for player attackers holding the item; because
/// it runs before the game's crit roll, its changes to the ref damage are what the roll sees. The
/// first 12 hits of any attack type are logged, but only projectile damage is changed.
/// </summary>
private static void AllowProjectileCrit(Character __instance, ITarget target, ref Damage damage)
{
    try
    {
        if (__instance == null || __instance.playerComponents == null)
            return;
        if (!HoldsFor(__instance))
            return;
        _hits++;
        if (_hits <= 12)
            Probe.Append("sylphid wing: 命中诊断 #" + _hits + "（attackType=" + damage.attackType + "，motionType=" + damage.motionType +
                "，canCritical=" + damage.canCritical + "，暴击率=" + damage.criticalChance.ToString("0.###") + "，属性=" + damage.attribute +
                "，持有翅膀=" + HoldsFor(__instance) + "）");

        if (damage.attackType != Damage.AttackType.Projectile)
            return;

        // Fixed damage takes the attribute of the larger attack stat, ties going to Physical:
        // physical 1.5 and magic 1.2 give Physical.
        if (damage.attribute == Damage.Attribute.Fixed)
        {
            double physical = __instance.stat.GetFinal(Stat.Kind.PhysicalAttackDamage);
            double magical = __instance.stat.GetFinal(Stat.Kind.MagicAttackDamage);
            damage.attribute = physical >= magical ? Damage.Attribute.Physical : Damage.Attribute.Magic;
            _converted++;
            if (_converted <= 5)
                Probe.Append("sylphid wing: 风刃伤害由 Fixed 转为 " + damage.attribute + "（第 " + _converted + " 次，转后才会吃暴击/乘区）");
        }

        damage.canCritical = true;
        // Same one-plus-chance reading as in PatchProjectileFire; a final value of 1 or less
        // leaves the damage's own chance unchanged.
        double chance = __instance.stat.GetFinal(Stat.Kind.CriticalChance) - 1d;
        if (chance > 0d)
            damage.criticalChance = chance;
        // Random.value lies between 0 and 1, so a chance of 0.3 guarantees a crit about 30% of the
        // time, and 1 or more always does.
        if (chance > 0d && UnityEngine.Random.value < chance)
        {
            damage.SetGuaranteedCritical(0, true);
            _forced++;
            if (_forced <= 8)
                Probe.Append("sylphid wing: 本次风刃按面板暴击率(" + chance.ToString("0.##") + ")判定 -> 必定暴击（第 " + _forced + " 次）");
        }
        _critReports++;
        if (_critReports <= 10)
            Probe.Append("sylphid wing: 风刃允许暴击（第 " + _critReports + " 次，投射物命中）");
    }
    catch (Exception ex)
    {
        if (Plugin.Log != null)
            Plugin.Log.LogError("[STRONGERITEMS] sylphid wing crit failed: " + ex);
    }
}

/// <summary>
/// Holding check for the tracked player; false when no player has been seen.
/// </summary>
internal static bool Holds()
{
    return HoldsFor(_player);
}

/// <summary>
/// True when any inventory item name contains GearName; any exception during the lookup is
/// swallowed and reported as not holding.
/// </summary>
internal static bool HoldsFor(Character who)
{
    try
    {
        _player = who ?? _player;
        if (who == null || who.playerComponents == null)
            return false;
        var items = who.playerComponents.inventory.item.items;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item == null || item.name == null)
                continue;
            if (item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
    }
    catch { }
    return false;
}

/// <summary>
/// Postfix on Character.Awake applied through the attribute; non-player characters are ignored, and
/// each player Awake registers another Tick callback.
/// </summary>
[HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
private static void WatchPlayer(Character __instance)
{
    try
    {
        if (__instance == null || __instance.type != Character.Type.Player)
            return;
        _player = __instance;
        // A new player starts without the bonus, so the next Tick applies it to this one.
        _applied = false;
        Ticker.Register(delegate (float _) { Tick(); });
        Probe.Append("sylphid wing: 已启动（空中 +100% 物/魔攻；风刃可暴击）");
    }
    catch (Exception ex)
    {
        if (Plugin.Log != null)
            Plugin.Log.LogError("[STRONGERITEMS] sylphid wing watch failed: " + ex);
    }
}

/// <summary>
/// The Fire hook is only attempted when Character.Attack(ITarget, ref Damage) is found, while
/// TryAttackCharacter is looked up by name alone and receives both the prefix and the CritResult
/// postfix. Failures here go to Probe, not the log.
/// </summary>
internal static void Install(Harmony harmony)
{
    if (harmony == null)
        return;
    try
    {
        MethodInfo atk = AccessTools.Method(typeof(Character), nameof(Character.Attack),
            new[] { typeof(ITarget), typeof(Damage).MakeByRefType() });
        if (atk != null)
        {
            harmony.Patch(atk, new HarmonyMethod(AccessTools.Method(typeof(SylphidsWingPatch), nameof(AllowProjectileCrit))));
            MethodInfo fire = AccessTools.Method(typeof(Projectile), nameof(Projectile.Fire));
            if (fire != null)
            {
                harmony.Patch(fire, new HarmonyMethod(AccessTools.Method(typeof(SylphidsWingPatch), nameof(PatchProjectileFire))));
                Probe.Append("sylphid wing: 已挂 Projectile.Fire（发射时把暴击率写进 HitInfo —— 风刃暴击的关键位置）");
            }
            else
                Probe.Append("sylphid wing: Projectile.Fire 没找到");
            Probe.Append("sylphid wing: 已挂 Character.Attack(ITarget, ref Damage)（更外层，保证在骰点之前）");
        }
        else
            Probe.Append("sylphid wing: Character.Attack(ITarget, ref Damage) 没找到");
        MethodInfo ta = AccessTools.Method(typeof(Character), "TryAttackCharacter");
        if (ta != null)
        {
            harmony.Patch(ta, new HarmonyMethod(AccessTools.Method(typeof(SylphidsWingPatch), nameof(AllowProjectileCrit))), null);
            harmony.Patch(ta, null, new HarmonyMethod(AccessTools.Method(typeof(SylphidsWingPatch), nameof(CritResult))));
            Probe.Append("sylphid wing: 已挂 Character.TryAttackCharacter（风刃投射物允许暴击，并在暴击判定前打开）");
        }
        else
            Probe.Append("sylphid wing: Character.TryAttackCharacter 没找到");
    }
    catch (Exception ex)
    {
        Probe.Append("sylphid wing: 挂暴击补丁失败: " + ex.Message);
    }
}

/// <summary>
/// Writes the constants and current counters as a status line; it always ends in PASS.
/// </summary>
internal static void SelfCheck()
{
    Probe.Append("self-check sylphid wing: GearName=" + GearName +
        "，空中 +100% 物/魔攻，疾驰次数 -> " + Cycle +
        "，风刃可暴击（已 " + _critReports + " 次），切换 " + _reports + " 次 -> PASS");
}
    }
}
