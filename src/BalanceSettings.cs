/*
 * Keeps the enhancement switches and the monster health multiplier as BepInEx config entries and
 * decides which named patches may be installed. Initialize binds the entries, copies the three
 * switches once into properties with private setters, and hands the health entry to
 * MonsterHealthPatch. The page's setters write the entries but leave those properties untouched,
 * so install decisions follow the values read at start.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace StrongerItems {
    // 「平衡性加强」总开关：
    //   头骨加强开 → 「头骨类」(Skull) 补丁启用；关 → 不装；
    //   黑暗技能加强 / 诅咒黑暗技能加强 / 道具加强 → 分别对应的配置项；
    //   永远运行的功能补丁不受影响。
    // 配置项在 BepInEx 配置文件里可改，修改后需重启生效。
    internal static class BalanceSettings {
        private static ConfigEntry<bool> _items;
        private static ConfigEntry<bool> _dark;
        private static ConfigEntry<bool> _cursed;
        private static ConfigEntry<float> _monsterHp;   // 怪物血量倍率（1~5，0.1 一档；交给 MonsterHealthPatch）

        internal static void Initialize(ConfigFile config) {
            try {
                _items  = config.Bind("General", "ItemsEnhancements", true, "道具/刻印/精华加强总开关（重启生效）");
                _dark   = config.Bind("General", "DarkUpgrades", true, "黑暗技能加强总开关（重启生效）");
                _cursed = config.Bind("General", "CursedUpgrades", true, "被诅咒的黑暗技能加强总开关（重启生效）");
                // AcceptableValueRange limits the stored multiplier to 1..5.
                _monsterHp = config.Bind("General", "MonsterHealthScale", 1.0f,
                    new ConfigDescription("怪物血量倍率（×1 ~ ×5，0.1 一档）；在 ESC『平衡』页右栏拖动滑块即时生效", new AcceptableValueRange<float>(1f, 5f)));
                Items  = _items.Value;
                Dark   = _dark.Value;
                Cursed = _cursed.Value;
                MonsterHealthPatch.BindConfig(_monsterHp);   // 同步持久化值 → Scale
                Probe.Append("balance settings: 道具=" + (Items ? "开" : "关") + " 黑暗=" + (Dark ? "开" : "关") + " 诅咒=" + (Cursed ? "开" : "关")
                             + " 怪物血量=×" + MonsterHealthPatch.Fmt(MonsterHealthPatch.Scale));
            } catch (Exception ex) {
                // If binding fails, every switch is left on, so AllowInstall still permits all
                // non-skull patches.
                Items = Dark = Cursed = true;   // 出问题时默认全开（不阻断任何补丁）
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] balance settings failed: " + ex);
            }
        }

        // ESC「平衡」页滑块拖动：Scale 立即生效 + 同步写配置
        internal static void SetMonsterHealth(float value) {
            // Passes the value to SetScale with true, then logs the Scale read back. Errors are
            // swallowed, so a slider drag never throws into UI code.
            try { MonsterHealthPatch.SetScale(value, true); Probe.Append("balance settings: 怪物血量倍率 -> ×" + MonsterHealthPatch.Fmt(MonsterHealthPatch.Scale) + "（即时生效）"); } catch { }
        }

        // ESC「平衡」页的开关（写配置项存盘）——道具/黑暗/诅咒重启生效
        internal static void SetItems(bool on) {
            try {
                // Only the config entry changes; Items keeps its startup value, hence the restart
                // note. A null entry, when Initialize has not run or failed, just skips the write.
                if (_items != null) _items.Value = on;
                Probe.Append("balance settings: 道具加强 -> " + (on ? "开" : "关") + "（重启生效）");
            } catch { }
        }

        /// <summary>
        /// Same pattern as SetItems, for the dark upgrades entry.
        /// </summary>
        internal static void SetDark(bool on) {
            try {
                if (_dark != null) _dark.Value = on;
                Probe.Append("balance settings: 黑暗技能加强 -> " + (on ? "开" : "关") + "（重启生效）");
            } catch { }
        }

        internal static void SetCursed(bool on) {
            try {
                if (_cursed != null) _cursed.Value = on;
                Probe.Append("balance settings: 诅咒技能加强 -> " + (on ? "开" : "关") + "（重启生效）");
            } catch { }
        }

        // 某个补丁该不该装：头骨类看头骨加强开关；道具加强关时只装永远运行的与头骨类
        internal static bool AllowInstall(string label) {
            // Skull patches follow SkullEnhance.Enabled whatever Items says. Otherwise Items on
            // allows everything, and Items off allows only names in Always. Names compare
            // case-insensitively: with Items off, "noteenglish" gives true and "SomeOtherPatch"
            // gives false, while "ThiefPatch" follows SkullEnhance.Enabled either way.
            if (Skull.Contains(label)) return SkullEnhance.Enabled;
            if (Items) return true;
            if (Always.Contains(label) || Skull.Contains(label)) return true;
            return false;
        }

        /// <summary>
        /// Default true, so AllowInstall permits patches even if Initialize never ran.
        /// </summary>
        internal static bool Items { get; private set; } = true;
        internal static bool Dark { get; private set; } = true;
        internal static bool Cursed { get; private set; } = true;

        /// <summary>
        /// Patch labels installed regardless of the items switch.
        /// </summary>
        private static readonly HashSet<string> Always = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "ItemTextPatch", "NoteEnglish", "ItemNotes", "NoteRetryFix", "RunReset", "MonsterHealthPatch",
            "SubscriptionKeeper", "UIManagerCastPatch", "LogSpamPatch", "CursedRerollPatch",
            "BalancePage", "SkullEnhanceSettings",
            "DarkUpgradesPatch", "CursedUpgradesPatch", "TweakEnforcementPatch"
        };
        /// <summary>
        /// Patch labels governed only by the skull switch.
        /// </summary>
        private static readonly HashSet<string> Skull = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "ClownSkullPatch", "BerserkerPatch", "WarlockAbyssPatch", "WarlockAbyssNotesPatch",
            "GladiatorWarlordPatch", "SkeletonSwordPatch", "WizardManaPatch", "GamblerPatch",
            "ThiefPatch", "HunterPatch", "MinotaurPatch", "SpearAndArmorPatch",
            "MithrilArmorPatch", "GuardSkullPatch", "AdaptiveKingPatch", "UnknownKingManaPatch",
            "HerculesSkullPatch", "DavyJonesPatch", "GargoylePatch", "RiderPatch",
            "SamuraiPatch", "SamuraiMarkDisplayPatch", "SamuraiNotesPatch", "MonkeyCloneDamagePatch",
            "MonkeyCloneExtrasPatch", "GlacialSkullPatch", "ChampionPatch", "LivingArmorPatch",
            "LivingArmorNotesPatch", "HeartOfAsceticPatch", "BeastKingMarkPatch"
        };
    }
}
