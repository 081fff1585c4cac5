/*
 * Makes the player's own hits with two named weapons use whichever damage attribute suits the
 * current stats. This is done through HitInfo.ChangeAdaptiveDamageAttribute. Tick runs every 0.25
 * seconds, matches the equipped weapon's internal and display names, and sets _active and the
 * player ID. The Stat.GetDamage prefix reads those shared fields, so it does nothing until Tick
 * has run. Tick also keeps trying to append a note to the matching description rows in the
 * localization table.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Gear.Weapons;
using Characters.Operations;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // ===== 无名之王 && 骑士王（英雄王）：本体伤害的属性按「物理 / 魔法」中更高的那个 =====
    //
    // 1) Harmony 前缀挂 Stat.GetDamage(double, Vector2, HitInfo)：持有对应武器时，
    //    对本体动作（普攻 / 技能 / 冲刺 / 切换）的 HitInfo 调 ChangeAdaptiveDamageAttribute(owner)，
    //    属性随物攻 / 魔攻较高者变化；
    // 2) 每 0.25 秒按当前武器的名称判断是否生效，并给物品介绍追加说明（只追加一次）。
    // 鲁棒性：钳位 / 探测 / 写介绍任一失败都不崩游戏（静默回退游戏原版行为）。
    internal static class AdaptiveKingPatch
    {
        const float TickInterval = 0.25f;
        const string NoteOpen = "<color=#F25D1C>（本模组：";   // 已有模组注释的标记
        const string NoteClose = "）</color>";

        /// <summary>
        /// Set only by Tick. If the player or weapon chain is null, Tick sets it to false, so the
        /// prefix then does nothing.
        /// </summary>
        static bool _active;
        static int _playerId;
        static float _next;
        /// <summary>
        /// This holds Stat's private _owner field. Without it, the prefix cannot tell whose damage
        /// is being computed, so it returns early.
        /// </summary>
        static FieldInfo _statOwnerField;
        static int _log;
        static bool _notesDone;
        static int _noteTries;

        // ========================= 安装 =========================
        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            try
            {
                // The owner field is looked up before the method. If GetDamage turns out to be
                // missing, the field is still filled for SelfCheck.
                _statOwnerField = AccessTools.Field(typeof(Stat), "_owner");
                MethodInfo getDamage = AccessTools.Method(typeof(Stat), "GetDamage",
                    new Type[] { typeof(double), typeof(Vector2), typeof(HitInfo) });
                if (getDamage == null)
                {
                    Probe.Append("adaptive king: 找不到 Stat.GetDamage ✗（自适应属性不生效）");
                    return;
                }
                // A prefix runs before GetDamage, so an attribute change made to hitInfo is
                // already in place when the damage is computed.
                harmony.Patch(getDamage,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(AdaptiveKingPatch), nameof(BeforeGetDamage))));
                Probe.Append("adaptive king: 已挂 Stat.GetDamage 前缀 ✓（无名之王/英雄王本体伤害随物魔较高者）");
            }
            catch (Exception e)
            {
                Probe.Append("adaptive king: 安装失败 ✗ " + e.GetType().Name + "：" + e.Message);
            }
        }

        static void BeforeGetDamage(Stat __instance, HitInfo hitInfo)
        {
            try
            {
                // _active 已在 Tick 里按当前持有武器刷新；_statOwnerField 取不到 ⇒ 静默回退游戏原版行为。
                if (!_active || __instance == null || hitInfo == null) return;
                if (_statOwnerField == null) return;
                Character owner = _statOwnerField.GetValue(__instance) as Character;
                // Comparing instance IDs with the one Tick saved limits the change to the current
                // player's Stat, not enemies or other characters sharing the method.
                if (owner == null || owner.GetInstanceID() != _playerId) return;
                // 只改写本体动作段：普攻 / 技能 / 冲刺 / 切换
                Damage.MotionType motionType = hitInfo.motionType;
                if (motionType != Damage.MotionType.Basic && motionType != Damage.MotionType.Skill
                    && motionType != Damage.MotionType.Dash && motionType != Damage.MotionType.Swap) return;
                // The call is left to decide the attribute from the owner's stats. The probe line
                // below reads both final attack stats so the choice can be checked.
                hitInfo.ChangeAdaptiveDamageAttribute(owner);
                if (_log < 10)
                {
                    _log++;
                    Probe.Append("adaptive king: 本体伤害属性 ⇒ " + hitInfo.attribute + "（物攻 " + owner.stat.GetFinal(Stat.Kind.PhysicalAttackDamage).ToString("0.##") + " / 魔攻 " + owner.stat.GetFinal(Stat.Kind.MagicAttackDamage).ToString("0.##") + "，第 " + _log + " 次）");
                }
            }
            catch { }
        }

        // ========================= 介绍旁注 =========================
        // 在各行第 3 列（简体中文）的介绍末尾追加说明；已含「（本模组」的不再重复追加。
        static void TryNotes()
        {
            // Tries at most 41 times. It stops for good once any row is written.
            if (_notesDone || _noteTries > 40) return;
            _noteTries++;
            try
            {
                var lang = GameResources.LocalizationStringResource.instance;
                if (lang == null) return;
                // The string arrays are edited in place, so the appended note becomes part of the
                // loaded text that is later read from these rows.
                var sets = lang.stringsByLanguage;
                // Column 3 (Simplified Chinese) is read in every row.
                int column = 3;
                int knightRows = 0;
                int swordRows = 0;
                string kingBaseNote = "<color=#F25D1C>（本模组：本体造成伤害的属性随物理或魔法攻击较高者变化）</color>";
                string kingKnightNote = "<color=#F25D1C>（本模组：本体造成伤害的属性随物理或魔法攻击较高者变化；获得的魔力随技能冷却速度与攻击速度之和提高）</color>";
                for (int i = 0; i < sets.Length; i++)
                {
                    string[] strings = sets[i].strings;
                    if (strings == null || column < 0 || column >= strings.Length) continue;
                    string text = strings[column];
                    // Rows shorter than 8 characters, or already carrying the marker, are skipped.
                    // That makes a rerun leave noted rows alone instead of appending twice.
                    if (string.IsNullOrEmpty(text) || text.Length < 8 || text.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                    // The check order matters: a row with the first phrase gets the longer note
                    // and is never tested for the second phrase.
                    if (text.IndexOf("重铸断剑并成为骑士王", StringComparison.Ordinal) >= 0)
                    {
                        strings[column] = text + " " + kingKnightNote;
                        knightRows++;
                    }
                    else if (text.IndexOf("持有圣剑时会持续消耗魔力", StringComparison.Ordinal) >= 0)
                    {
                        strings[column] = text + " " + kingBaseNote;
                        swordRows++;
                    }
                }
                if (knightRows + swordRows > 0)
                {
                    _notesDone = true;
                    Probe.Append("adaptive king: 介绍旁注已写入 无名之王 " + knightRows + " 行 / 骑士王（英雄王） " + swordRows + " 行 ✓");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] adaptive king notes failed: " + e);
            }
        }

        static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next) return;
                // Notes are tried before _next is advanced. Both still run only once per interval,
                // because the time check above returns first.
                TryNotes();
                _next = Time.time + TickInterval;
                Character pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.playerComponents == null || pl.playerComponents.inventory == null
                    || pl.playerComponents.inventory.weapon == null || pl.playerComponents.inventory.weapon.current == null)
                {
                    _active = false;
                    return;
                }
                Weapon current = pl.playerComponents.inventory.weapon.current;
                int pid = pl.GetInstanceID();
                if (pid != _playerId) _playerId = pid;
                // 按内部名与显示名识别无名之王 / 骑士王（英雄王）
                string key = current.name + "|" + current.displayName;
                bool active = key.IndexOf("无名之王", StringComparison.Ordinal) >= 0
                    || key.IndexOf("英雄王", StringComparison.Ordinal) >= 0
                    || key.IndexOf("骑士王", StringComparison.Ordinal) >= 0
                    || key.IndexOf("UnknownKing", StringComparison.OrdinalIgnoreCase) >= 0
                    || key.IndexOf("KingArthur", StringComparison.OrdinalIgnoreCase) >= 0
                    || key.IndexOf("KingOfHeroes", StringComparison.OrdinalIgnoreCase) >= 0;
                // Only changes of state are logged, so holding the same weapon writes nothing
                // further.
                if (active != _active)
                {
                    _active = active;
                    Probe.Append("adaptive king: '" + current.displayName + "' 自适应属性 " + (active ? "开启 ✓" : "关闭"));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] adaptive king tick failed: " + e);
            }
        }

        // 自检（用于启动自检阶段的表格）
        internal static void SelfCheck()
        {
            try
            {
                // PASS needs both type names to resolve and the owner field to have been found
                // during Install.
                bool hasTypes = AccessTools.TypeByName("Characters.Stat") != null && AccessTools.TypeByName("Characters.Operations.HitInfo") != null;
                bool hasField = _statOwnerField != null;
                Probe.Append("self-check adaptive king: 类型=" + (hasTypes ? "ok" : "MISSING") + " 字段=" + (hasField ? "ok" : "MISSING") + " -> " + (hasTypes && hasField ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check adaptive king failed: " + e.Message); }
        }
    }
}
