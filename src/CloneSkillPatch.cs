/*
 * Redirects damage made by clone characters so that the player is credited as the attacker, and
 * makes clone minions raise both give-damage and gave-damage triggers. Install hooks two Stat
 * damage methods with GetDamage_Postfix and Minion.InitializeState with MinionInitialize_Prefix.
 * Each hook first resolves the owning character and tests it with IsClone, leaving non-clones
 * untouched. Private fields of Stat and Minion are found by reflection and cached in static
 * fields, while per-object results are memoized in weak tables. Each hook catches and logs its own
 * exceptions, so a failure leaves the game's original result in place.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.AI;
using Characters.Minions;
using Singletons;
using Services;

namespace StrongerItems
{
    internal static class CloneSkillPatch
    {
        /// <summary>
        /// Multiplier applied to the base damage by Rebuild when GetDamage_Postfix selects it; at
        /// 1.0 the base stays unchanged.
        /// </summary>
        internal const double CloneDamageScale = 1.0;

        /// <summary>
        /// Names of the private fields read by reflection: the owner on Stat and the default
        /// setting on Minion.
        /// </summary>
        private const string OwnerFieldName = "_owner";
        private const string SettingFieldName = "_defaultSetting";

        /// <summary>
        /// Filled lazily by OwnerField and SettingField. A null result is not stored, so a failed
        /// lookup is retried, and logged again, on every access.
        /// </summary>
        private static System.Reflection.FieldInfo _ownerField;
        private static System.Reflection.FieldInfo _settingField;

        /// <summary>
        /// Looks up an instance field in three stages: HarmonyLib's AccessTools.Field, then a
        /// manual walk of the type and its base types, and finally a log line listing every
        /// instance field of the hierarchy as Type.Field(FieldType) so the right name can be
        /// picked. Returns null in that last case.
        /// </summary>
        private static System.Reflection.FieldInfo ResolveField(Type type, string name)
        {
            try
            {
                var f = AccessTools.Field(type, name);
                if (f != null) return f;
            }
            catch (Exception e) { LogError("AccessTools.Field(" + type.Name + ", " + name + ") 失败: " + e.GetType().Name + " " + e.Message); }

            // Stops before System.Object. Each level is queried with DeclaredOnly because private
            // fields of a base class are not returned when querying through a derived type.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                try
                {
                    var f = t.GetField(name, System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.DeclaredOnly);
                    if (f != null) return f;
                }
                catch { }
            }

            var candidates = new System.Collections.Generic.List<string>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                try
                {
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.DeclaredOnly))
                        candidates.Add(t.Name + "." + f.Name + "(" + f.FieldType.Name + ")");
                }
                catch { }
            }
            LogError("找不到字段 " + type.FullName + "." + name +
                     "；实例字段候选 = " +
                     (candidates.Count > 0 ? string.Join(", ", candidates.ToArray()) : "（一个都没有）"));
            return null;
        }

        private static System.Reflection.FieldInfo OwnerField
        {
            get { return _ownerField ?? (_ownerField = ResolveField(typeof(Stat), OwnerFieldName)); }
        }

        private static System.Reflection.FieldInfo SettingField
        {
            get { return _settingField ?? (_settingField = ResolveField(typeof(Minion), SettingFieldName)); }
        }

        private static void LogError(string message)
        {
            if (Plugin.Log != null) Plugin.Log.LogError("[MONKEYCLONE] " + message);
        }

        /// <summary>
        /// Memoizes IsClone per character as boxed bools. Weak keys let a destroyed character be
        /// collected instead of being kept alive by the cache.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, object> CloneCache =
            new ConditionalWeakTable<Character, object>();

        /// <summary>
        /// Maps each original MinionSetting to its single patched copy, so every clone built from
        /// the same setting reuses one instance.
        /// </summary>
        private static readonly ConditionalWeakTable<MinionSetting, MinionSetting> SettingCopies =
            new ConditionalWeakTable<MinionSetting, MinionSetting>();

        /// <summary>
        /// Reads Stat._owner. Returns null when the stat, the field or the read is missing, which
        /// makes the damage hook skip.
        /// </summary>
        private static Character OwnerOf(Stat stat)
        {
            if (stat == null) return null;
            var f = OwnerField;
            if (f == null) return null;
            try { return f.GetValue(stat) as Character; }
            catch (Exception e) { LogError("读 Stat._owner 失败: " + e.Message); return null; }
        }

        /// <summary>
        /// Any exception from the service chain yields null instead of propagating into the damage
        /// hook.
        /// </summary>
        private static Character Player()
        {
            try { return Service.Instance.levelManager.player; } catch { return null; }
        }

        /// <summary>
        /// A character counts as a clone in either of two cases. In the first, it or one of up to
        /// five ancestors has "bunshin" in its name, ignoring case. In the second, it has a Minion
        /// component and a StoneMonkeyBunsin sits on it, a parent or a child, including inactive
        /// children. The verdict is cached for the character's lifetime, including false after an
        /// exception, so later renaming or re-parenting does not change it.
        /// </summary>
        internal static bool IsClone(Character character)
        {
            if (character == null) return false;

            object cached;
            if (CloneCache.TryGetValue(character, out cached)) return (bool)cached;

            bool clone = false;
            try
            {
                if (NameHasBunsin(character.transform)) clone = true;
                else if (character.GetComponent<Minion>() != null &&
                         (character.GetComponentInParent<StoneMonkeyBunsin>() != null ||
                          character.GetComponentInChildren<StoneMonkeyBunsin>(true) != null))
                    clone = true;
            }
            catch (Exception e) { LogError("分身判定失败: " + e.GetType().Name + " " + e.Message); }

            // Add throws for an existing key; this point is reached only after TryGetValue missed.
            CloneCache.Add(character, clone);
            return clone;
        }

        private static bool NameHasBunsin(Transform t)
        {
            // The guard limits the walk to six transforms: the starting one plus five parents.
            int guard = 0;
            while (t != null && guard++ < 6)
            {
                var n = t.name;
                if (n != null && n.IndexOf("bunshin", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Copies every field of the damage into a new Damage whose attacker is the player, keeping
        /// the original projectile if there was one. The existing Attacker is reused when it
        /// already is the player. forceMelee overrides the attack type, and scale multiplies only
        /// the base: base 20 with scale 1.5 gives 30, while multipliers and crit values are copied
        /// as they are. critical goes through the initializer because it is not among the
        /// constructor arguments.
        /// </summary>
        internal static Damage Rebuild(in Damage d, Character player, bool forceMelee, double scale)
        {
            var oldAtt = d.attacker;
            var newAtt = ReferenceEquals(oldAtt.character, player)
                ? oldAtt
                : (oldAtt.projectile != null
                    ? new Attacker(player, oldAtt.projectile)
                    : new Attacker(player));

            var type = forceMelee ? Damage.AttackType.Melee : d.attackType;
            double newBase = d.@base * scale;

            var rebuilt = new Damage(newAtt, newBase, d.hitPoint, d.attribute, type, d.motionType,
                                     d.key, d.multiplier, d.stoppingPower, d.criticalChance,
                                     d.criticalDamageMultiplier, d.criticalDamagePercentMultiplier,
                                     d.canCritical, d.@null, d.extraFixedDamage, d.ignoreDamageReduction,
                                     d.priority, d.guaranteedCritical, d.percentMultiplier)
            {
                critical = d.critical,
            };
            return rebuilt;
        }

        /// <summary>
        /// The three patches are independent, so a missing target disables only that hook. Both
        /// damage methods share one postfix. GetProjectileDamage is resolved by name alone.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Patch(harmony, "Stat.GetDamage(double, Vector2, HitInfo)",
                AccessTools.Method(typeof(Stat), "GetDamage",
                    new[] { typeof(double), typeof(Vector2), typeof(Characters.Operations.HitInfo) }),
                null, "GetDamage_Postfix");

            Patch(harmony, "Stat.GetProjectileDamage(IProjectile, double, Vector2, HitInfo)",
                AccessTools.Method(typeof(Stat), "GetProjectileDamage"),
                null, "GetDamage_Postfix");

            Patch(harmony, "Minion.InitializeState(MinionLeader, MinionGroup)",
                AccessTools.Method(typeof(Minion), "InitializeState"),
                "MinionInitialize_Prefix", null);
        }

        private static void Patch(Harmony harmony, string label, System.Reflection.MethodInfo target,
                                  string prefix = null, string postfix = null)
        {
            // A null target means AccessTools found no such method; the patch is skipped with a
            // log line instead of an exception.
            if (target == null)
            {
                LogError("patch FAILED " + label + ": 目标方法找不到（游戏版本对不上？）");
                return;
            }
            try
            {
                // Hooks are found by name on this class. A renamed hook resolves to null and is
                // passed to Harmony as no prefix or postfix, with nothing logged.
                var pre = prefix == null ? null : AccessTools.Method(typeof(CloneSkillPatch), prefix);
                var post = postfix == null ? null : AccessTools.Method(typeof(CloneSkillPatch), postfix);
                harmony.Patch(target,
                    prefix: pre == null ? null : new HarmonyMethod(pre),
                    postfix: post == null ? null : new HarmonyMethod(post));
            }
            catch (Exception e) { LogError("patch FAILED " + label + ": " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Runs after the game computes damage from a stat. Only results from a stat owned by a
        /// clone (never the player itself) are considered. They are rebuilt with the player as
        /// attacker when the recorded attacker is someone else or the attack type is Fall, and Fall
        /// damage is turned into Melee.
        /// </summary>
        private static void GetDamage_Postfix(Stat __instance, ref Damage __result)
        {
            try
            {
                var owner = OwnerOf(__instance);
                if (owner == null || !IsClone(owner)) return;

                var player = Player();
                if (player == null || ReferenceEquals(player, owner)) return;

                bool notPlayer = !ReferenceEquals(__result.attacker.character, player);
                bool falling = __result.attackType == Damage.AttackType.Fall;
                bool monkeyMinion = false;
                // Damage already attributed to the player and not of type Fall is returned
                // unchanged.
                if (!notPlayer && !falling && !monkeyMinion) return;

                __result = Rebuild(__result, player,
                                   forceMelee: falling || monkeyMinion,
                                   scale: monkeyMinion ? CloneDamageScale : 1.0);
            }
            catch (Exception e) { LogError("GetDamage 后缀失败: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Before a clone minion initializes, swaps its default MinionSetting for a copy with both
        /// damage triggers on. Settings that already have both flags set are left alone. The
        /// original object is not modified, so other minions using it keep their behaviour.
        /// </summary>
        private static void MinionInitialize_Prefix(Minion __instance)
        {
            try
            {
                var character = __instance != null ? __instance.character : null;
                if (character == null || !IsClone(character)) return;

                var field = SettingField;
                if (field == null) return;
                var setting = field.GetValue(__instance) as MinionSetting;
                if (setting == null) return;
                if (setting.triggerOnGiveDamage && setting.triggerOnGaveDamage) return;

                // The reference is replaced only on this minion instance; the copy comes from
                // SettingCopy's cache.
                field.SetValue(__instance, SettingCopy(setting));
            }
            catch (Exception e) { LogError("Minion.InitializeState 前缀失败: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Clones the setting with Object.Instantiate once per original and caches the copy, so
        /// repeated spawns reuse it. The name suffix marks the copy.
        /// </summary>
        private static MinionSetting SettingCopy(MinionSetting original)
        {
            MinionSetting copy;
            if (SettingCopies.TryGetValue(original, out copy)) return copy;

            copy = UnityEngine.Object.Instantiate<MinionSetting>(original);
            copy.name = original.name + "_CloneAsPlayerSource";
            copy.triggerOnGiveDamage = true;
            copy.triggerOnGaveDamage = true;

            SettingCopies.Add(original, copy);
            return copy;
        }
    }
}
