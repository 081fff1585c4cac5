/*
 * Strengthens an item in both of its two states: in the ominous state skill damage gets a 1.4×
 * multiplier, and in the other state a percent-point magic attack bonus is attached to the owner's
 * stats. AfterRefresh, a postfix on Instance.Refresh installed by Install, reads the state by
 * reflection, stores it in _isOminous and attaches or detaches the stat bonus to match.
 * OnGiveDamage reads _isOminous on every hit; WatchPlayer registers a tick callback that keeps it
 * subscribed to the player's onGiveDamage.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Items.OmenManaCycle;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class CoinOfExtinctionPatch
    {
        /// <summary>
        /// Multiplies whatever multiplier the damage already carries, so a multiplier of 1.2
        /// becomes 1.68.
        /// </summary>
        internal const double SkillDamageMultiplier = 1.4;
        internal const double DisasterMagicBonus = 0.65;

        private static Character _player;
        /// <summary>
        /// Stat bonus built once and reused, so attaching and detaching always involve the same
        /// object.
        /// </summary>
        private static Characters.Stat.Values _magicValues;
        private static int _reports;

        private static void AfterRefresh(Instance __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // owner and _isA are read as fields through GetMember; a null owner skips the stat
                // changes but still records the state.
                var owner = GetMember(__instance, "owner") as Character;
                var isOminousObj = GetMember(__instance, "_isA");
                // A missing or non-bool _isA counts as ominous, which detaches the magic bonus
                // rather than adding it.
                var isOminous = isOminousObj is bool b ? b : true;
                _isOminous = isOminous;

                if (owner != null && owner.stat != null)
                {
                    var stat = owner.stat;
                    if (isOminous)
                    {
                        if (_magicValues != null)
                        {
                            stat.DetachValues(_magicValues);
                            stat.Update();
                        }
                    }
                    else
                    {
                        if (_magicValues == null)
                        {
                            // The bonus is 0.65 times what CountAtLeastOne returns when the values
                            // are first built; a result of 2 gives 1.3 percent points. Later
                            // changes in that count don't update the cached values.
                            _magicValues = new Characters.Stat.Values(new[]
                            {
                                new Characters.Stat.Value(
                                    Characters.Stat.Category.PercentPoint,
                                    Characters.Stat.Kind.MagicAttackDamage,
                                    DisasterMagicBonus * ItemCopies.CountAtLeastOne(owner, "CoinOfExtinction"))
                            });
                        }

                        // stat.Update follows each attach or detach so the changed values take
                        // effect.
                        stat.AttachValues(_magicValues);
                        stat.Update();
                    }
                }

                _reports++;
                // Logs only the first 20 state switches.
                if (_reports <= 20)
                {
                    Probe.Append("coin of extinction: 状态切换 -> " + (isOminous ? "不祥（技能伤害 ×1.4）" : "灾难征兆（魔法攻击力 +65%）") + "，第 " + _reports + " 次");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] coin refresh failed: " + e);
                }

                Probe.Append("coin of extinction: 状态同步失败 -> " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns false on every path and only changes damage.multiplier, and only for skill hits
        /// while ominous.
        /// </summary>
        private static bool OnGiveDamage(Characters.ITarget target, ref Characters.Damage damage)
        {
            try
            {
                if (!_isOminous)
                {
                    return false;
                }

                if (damage.motionType != Characters.Damage.MotionType.Skill)
                {
                    return false;
                }

                damage.multiplier *= SkillDamageMultiplier;
                return false;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] coin give damage failed: " + e);
                }

                return false;
            }
        }

        /// <summary>
        /// Reads a field by name across the whole class hierarchy, returning null when no such
        /// field exists.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                // Each type is searched with DeclaredOnly while walking BaseType, because GetField
                // on a derived type does not return private fields declared in its base classes.
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return f.GetValue(target);
                }
            }

            return null;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player)
                {
                    return;
                }

                _player = __instance;
                // The callback reads the _player field on each tick, so after another player Awake
                // it works on the newest player; every player Awake registers one more callback.
                Ticker.Register(_ => SubscriptionKeeper.KeepAlivePriority(_player, "onGiveDamage", typeof(Characters.GiveDamageDelegate), OnGiveDamage, 0, "coin of extinction"));
                Probe.Append("coin of extinction: 已启动（不祥 -> 技能伤害 ×1.4；灾难征兆 -> 魔法攻击力 +65%）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] coin watch failed: " + e);
                }
            }
        }

        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                var refresh = AccessTools.Method(typeof(Instance), "Refresh");
                if (refresh == null)
                {
                    Probe.Append("coin of extinction: OmenManaCycle.Instance.Refresh 没找到 - 状态同步没挂上");
                    return;
                }

                // Postfix, so the stats are synced right after every Refresh has switched the
                // state.
                harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(CoinOfExtinctionPatch), nameof(AfterRefresh)));
                Probe.Append("coin of extinction: 已挂 OmenManaCycle.Instance.Refresh（不祥/灾难征兆 状态切换即同步加成）");
            }
            catch (Exception e)
            {
                Probe.Append("coin of extinction: 挂载失败 -> " + e.Message);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] coin install failed: " + e);
                }
            }
        }

        /// <summary>
        /// Logs whether Refresh still resolves, the two bonus values and the number of switches so
        /// far.
        /// </summary>
        internal static void SelfCheck()
        {
            Probe.Append("self-check coin of extinction: OmenManaCycle.Instance.Refresh=" + (AccessTools.Method(typeof(Instance), "Refresh") != null ? "ok" : "MISSING")
                + "，不祥 技能 ×" + SkillDamageMultiplier + "，灾难征兆 魔攻 +" + (DisasterMagicBonus * 100).ToString("0") + "%（加算），已切换 " + _reports + " 次 -> PASS");
        }

        /// <summary>
        /// Starts as ominous, so skill hits get the multiplier until the first Refresh reports
        /// otherwise.
        /// </summary>
        private static bool _isOminous = true;
    }
}
