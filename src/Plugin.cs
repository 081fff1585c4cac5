/*
 * Loads the plugin's shared settings file, then applies a long list of independent Harmony balance
 * changes to the game. Every change goes through InstallPatches, which asks BalanceSettings
 * whether that label may be installed, runs the install, and records success or failure in both
 * Probe and the BepInEx log. All installs share one Harmony instance created in Awake. The
 * RunReset group is installed near the end and registers per-run reset callbacks from many of the
 * classes patched above. Groups whose self-checks are not run inside their install lambda are
 * checked at the very end of Awake through SelfCheckSafe, which only logs failures.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace StrongerItems
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin. The same Guid is also used as
    /// the Harmony instance id in Awake, so every patch applied here is owned by that one id.
    /// </summary>
    [BepInPlugin(Guid, PluginName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "torririx.sword";
        public const string PluginName = "strongeritems";
        public const string Version = "1.75.71";

        /// <summary>
        /// Static so that static members can log. It is assigned at the top of Awake, so nothing in
        /// this file logs through it while it is still null.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Unity calls Awake once, when BepInEx creates the plugin component. The order here
        /// matters: logging is set up first, then the config, then every patch install, then the
        /// remaining self-checks. A failure in any one stage is caught and logged, so the stages
        /// after it still run.
        /// </summary>
        private void Awake()
        {
            // Must come before every other statement, because Probe, InstallPatches and
            // SelfCheckSafe all write through Log.
            Log = Logger;
            // Runs before the first Append, so every probe entry from this load follows the reset.
            Probe.Reset();
            // Logs the loaded assembly's path next to the version, so the log shows which DLL
            // actually ran.
            Log.LogInfo("[STRONGERITEMS] plugin awake, version " + Version + ", asm=" + Assembly.GetExecutingAssembly().Location);
            Probe.Append("plugin-loaded v" + Version + " 'strongeritems' (vanilla items / skulls / essences, single package)");
            // Config setup has its own try so that an error here is logged and patching still goes
            // ahead. Because both Initialize calls share this try, an exception in
            // SkullEnhance.Initialize means BalanceSettings.Initialize is never reached.
            try
            {
                // The second argument tells BepInEx to save the file when it is created, so
                // StrongerItems.cfg exists under the config folder after the first run. One
                // ConfigFile instance is handed to both initializers, so they share a single file.
                ConfigFile masterConfig = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "StrongerItems.cfg"), true);
                SkullEnhance.Initialize(masterConfig);
                // BalanceSettings has to be set up here, before the first InstallPatches call,
                // because InstallPatches consults BalanceSettings.AllowInstall and several lambdas
                // below read BalanceSettings.Dark and BalanceSettings.Cursed.
                BalanceSettings.Initialize(masterConfig);
            }
            catch (Exception ex)
            {
                Log.LogError("[STRONGERITEMS] config init failed: " + ex);
            }
            // This single instance is captured by every install lambda below, so all patches are
            // registered under Guid.
            var harmony = new Harmony(Guid);
            InstallPatches("GunpowderPatch", () => harmony.PatchAll(typeof(GunpowderPatch)));
            InstallPatches("AftershockPatch", () => harmony.PatchAll(typeof(AftershockPatch)));
            InstallPatches("BoneOfSpeedPatch", () => harmony.PatchAll(typeof(BoneOfSpeedPatch)));
            // Some groups apply attribute patches with PatchAll(typeof(...)). Others call the
            // class's own Install with the shared harmony instance. Which form a group uses
            // depends only on the class.
            InstallPatches("BurnMagicDamagePatch", () => BurnMagicDamagePatch.InstallPatches(harmony));
            InstallPatches("ChestOfFlamesPatch", () => harmony.PatchAll(typeof(ChestOfFlamesPatch)));
            InstallPatches("CursedLiveEmbersPatch", () => harmony.PatchAll(typeof(CursedLiveEmbersPatch)));
            InstallPatches("ClericsCrossStaffPatch", () => harmony.PatchAll(typeof(ClericsCrossStaffPatch)));
            InstallPatches("CowardMarksmansBowPatch", () => harmony.PatchAll(typeof(CowardMarksmansBowPatch)));
            InstallPatches("ItemTextPatch", () => harmony.PatchAll(typeof(ItemTextPatch)));
            InstallPatches("NoteEnglish", () => NoteEnglish.Install());
            InstallPatches("ItemNotes", () => ItemNotes.Install());


            InstallPatches("ClownSkullPatch", () => ClownSkullPatch.Install(harmony));
            // When Install and SelfCheck share one lambda, an exception from SelfCheck is reported
            // as PATCH FAILED for this label and the "patches installed" line is not written, even
            // though Install has already run.
            InstallPatches("BerserkerPatch", () => { BerserkerPatch.Install(harmony); BerserkerPatch.SelfCheck(); });
            InstallPatches("SkullBodyModePatch", () => { SkullBodyModePatch.Install(harmony); SkullBodyModePatch.SelfCheck(); });
            InstallPatches("CursedRerollPatch", () => { CursedRerollPatch.Install(harmony); CursedRerollPatch.SelfCheck(); });
            InstallPatches("WarlockAbyssPatch", () => { WarlockAbyssPatch.Install(harmony); WarlockAbyssPatch.SelfCheck(); });
            InstallPatches("WarlockAbyssNotesPatch", () => WarlockAbyssNotesPatch.Install());
            InstallPatches("GladiatorWarlordPatch", () => { GladiatorWarlordPatch.Install(harmony); GladiatorWarlordPatch.SelfCheck(); });
            InstallPatches("GuardSkullPatch", () => { GuardSkullPatch.Install(harmony); GuardSkullPatch.SelfCheck(); });
            InstallPatches("AdaptiveKingPatch", () => { AdaptiveKingPatch.Install(harmony); AdaptiveKingPatch.SelfCheck(); });
            InstallPatches("UnknownKingManaPatch", () => { UnknownKingManaPatch.Install(harmony); UnknownKingManaPatch.SelfCheck(); });
            InstallPatches("HerculesSkullPatch", () => { HerculesSkullPatch.Install(harmony); HerculesSkullPatch.SelfCheck(); });
            InstallPatches("DavyJonesPatch", () => { DavyJonesPatch.Install(harmony); DavyJonesPatch.SelfCheck(); });
            InstallPatches("GargoylePatch", () => { GargoylePatch.Install(harmony); GargoylePatch.SelfCheck(); });
            InstallPatches("RiderPatch", () => { RiderPatch.Install(harmony); RiderPatch.SelfCheck(); });
            InstallPatches("SamuraiDiagPatch", () => { SamuraiDiagPatch.Install(harmony); SamuraiDiagPatch.SelfCheck(); });
            InstallPatches("SamuraiPatch", () => { SamuraiPatch.Install(harmony); SamuraiPatch.SelfCheck(); });
            InstallPatches("SamuraiMarkDisplayPatch", () => SamuraiMarkDisplayPatch.Install(harmony));
            InstallPatches("SamuraiNotesPatch", () => SamuraiNotesPatch.Install());
            // The label and the installed class differ here. A setting or log search must use the
            // label string, not the class name.
            InstallPatches("MonkeyCloneDamagePatch", () => CloneSkillPatch.Install(harmony));
            InstallPatches("MonkeyCloneExtrasPatch", () => MonkeyExtrasPatch.Install(harmony));
            InstallPatches("GlacialSkullPatch", () => { GlacialSkullPatch.Install(harmony); GlacialSkullPatch.SelfCheck(); });
            InstallPatches("ChampionPatch", () => { ChampionPatch.Install(harmony); ChampionPatch.SelfCheck(); });


            InstallPatches("DespairAndPainPatch", () => harmony.PatchAll(typeof(DespairAndPainPatch)));
            InstallPatches("DoomsdayPatch", () => harmony.PatchAll(typeof(DoomsdayPatch)));
            InstallPatches("DoomsdayPerTarget", () => DoomsdayPatch.Install(harmony));
            InstallPatches("DoomsdayTriggerPatch", () => DoomsdayTriggerPatch.Install(harmony));
            InstallPatches("GrimReaperPatch", () => GrimReaperPatch.Install(harmony));
            InstallPatches("LivingArmorPatch", () => LivingArmorPatch.Install(harmony));
            InstallPatches("LivingArmorNotesPatch", () => LivingArmorNotesPatch.Install());
            InstallPatches("BansheePatch", () => { BansheePatch.Install(harmony); BansheePatch.SelfCheck(); });
            InstallPatches("ShadowKnightsPatch", () => { ShadowKnightsPatch.Install(harmony); ShadowKnightsPatch.SelfCheck(); });
            InstallPatches("SpecterPatch", () => { SpecterPatch.Install(harmony); SpecterPatch.SelfCheck(); });
            InstallPatches("SuonisioPatch", () => { SuonisioPatch.Install(harmony); SuonisioPatch.SelfCheck(); });
            InstallPatches("TrollPatch", () => { TrollPatch.Install(harmony); TrollPatch.SelfCheck(); });
            InstallPatches("EssenceUseGatePatch", () => EssenceUseGate.Install(harmony));
            InstallPatches("WeaponMasterPatch", () => { WeaponMasterPatch.Install(harmony); WeaponMasterPatch.SelfCheck(); });
            InstallPatches("ImpPatch", () => { ImpPatch.Install(harmony); ImpPatch.SelfCheck(); });
            InstallPatches("HareubangPatch", () => { HareubangPatch.Install(harmony); HareubangPatch.SelfCheck(); });
            InstallPatches("DarkPriestsRobesPatch", () => harmony.PatchAll(typeof(DarkPriestsRobesPatch)));
            // Statements in a lambda run in order. If PatchAll throws, Install is never called,
            // and the whole label is logged as failed.
            InstallPatches("CretanBullPatch", () => { harmony.PatchAll(typeof(CretanBullPatch)); CretanBullPatch.Install(harmony); });
            InstallPatches("TreasureChestAutoOpenPatch", () => harmony.PatchAll(typeof(TreasureChestAutoOpenPatch)));
            InstallPatches("VeiledMaskPatch", () => { harmony.PatchAll(typeof(VeiledMaskPatch)); VeiledMaskPatch.Install(harmony); });
            InstallPatches("AbsoluteZeroPatch", () => { AbsoluteZeroPatch.Install(harmony); AbsoluteZeroPatch.SelfCheck(); });
            InstallPatches("OmenBranchDiagPatch", () => OmenBranchDiagPatch.Install(harmony));
            InstallPatches("ChosenThiefTwinSwordsPatch", () => { ChosenThiefTwinSwordsPatch.Install(harmony); ChosenThiefTwinSwordsPatch.SelfCheck(); });
            InstallPatches("ChosenWarriorsArmorPatch", () => { ChosenWarriorsArmorPatch.Install(harmony); ChosenWarriorsArmorPatch.SelfCheck(); });
            InstallPatches("ChosenHerosCircletPatch", () => { ChosenHerosCircletPatch.Install(harmony); ChosenHerosCircletPatch.SelfCheck(); });
            InstallPatches("SymbolOfToughnessPatch", () => { SymbolOfToughnessPatch.Install(harmony); SymbolOfToughnessPatch.SelfCheck(); });
            InstallPatches("SurvivalKnifePatch", () => { SurvivalKnifePatch.Install(harmony); SurvivalKnifePatch.SelfCheck(); });
            InstallPatches("MummyGunPatch", () => { MummyGunPatch.Install(harmony); MummyGunPatch.SelfCheck(); });
            InstallPatches("OliveTreeCudgelPatch", () => { OliveTreeCudgelPatch.Install(harmony); OliveTreeCudgelPatch.SelfCheck(); });
            InstallPatches("SkeletonSwordPatch", () => { SkeletonSwordPatch.Install(harmony); SkeletonSwordPatch.SelfCheck(); });
            InstallPatches("WizardManaPatch", () => { WizardManaPatch.Install(harmony); WizardManaPatch.SelfCheck(); });
            InstallPatches("GamblerPatch", () => { GamblerPatch.Install(harmony); GamblerPatch.SelfCheck(); });
            InstallPatches("ThiefPatch", () => { ThiefPatch.Install(harmony); ThiefPatch.SelfCheck(); });
            InstallPatches("HunterPatch", () => { HunterPatch.Install(harmony); HunterPatch.SelfCheck(); });
            InstallPatches("MinotaurPatch", () => { MinotaurPatch.Install(harmony); MinotaurPatch.SelfCheck(); });
            InstallPatches("LoadoutDiagPatch", () => { LoadoutDiagPatch.Install(harmony); LoadoutDiagPatch.SelfCheck(); });
            InstallPatches("SpearAndArmorPatch", () => { SpearAndArmorPatch.Install(harmony); SpearAndArmorPatch.SelfCheck(); });
            InstallPatches("MithrilArmorPatch", () => { MithrilArmorPatch.Install(harmony); MithrilArmorPatch.SelfCheck(); });
            InstallPatches("MasterpieceTransformPatch", () => { MasterpieceTransformPatch.Install(); MasterpieceTransformPatch.SelfCheck(); });
            InstallPatches("MasterpieceEffectPatch", () => { MasterpieceEffectPatch.Install(); MasterpieceEffectPatch.SelfCheck(); });


            InstallPatches("HeartOfAsceticPatch", () => { HeartOfAsceticPatch.Install(harmony); harmony.PatchAll(typeof(HeartOfAsceticPatch)); });
            InstallPatches("GrowingWillPatch", () => harmony.PatchAll(typeof(GrowingWillPatch)));
            // The tick callback is registered only after both PatchAll calls succeed. An exception
            // in either one leaves Tick unregistered.
            InstallPatches("MiracleGrailPatch", () => { harmony.PatchAll(typeof(MiracleGrailPatch)); harmony.PatchAll(typeof(MiracleGrailHealRefPatch)); Ticker.Register(MiracleGrailPatch.Tick); });
            InstallPatches("SilenceSwordPatch", () => harmony.PatchAll(typeof(SilenceSwordPatch)));
            InstallPatches("ShardWoundChancePatch", () => harmony.PatchAll(typeof(ShardWoundChancePatch)));
            InstallPatches("PrismDiagnosticsPatch", () => harmony.PatchAll(typeof(PrismDiagnosticsPatch)));
            InstallPatches("TweakEnforcementPatch", () => harmony.PatchAll(typeof(TweakEnforcementPatch)));
            InstallPatches("NoteRetryFix", () => NoteRetryFix.Install());
            InstallPatches("PrismSuperPartPatch", () => harmony.PatchAll(typeof(PrismSuperPartPatch)));
            InstallPatches("ChimerasFangPatch", () => ChimerasFangPatch.Install(harmony));
            InstallPatches("PoisonTickDamagePatch", () => PoisonTickDamagePatch.Install(harmony));
            InstallPatches("ContaminatedCorePatch", () => { ContaminatedCorePatch.Install(harmony); harmony.PatchAll(typeof(ContaminatedCorePatch)); });
            InstallPatches("HolyFootstepsPatch", () => harmony.PatchAll(typeof(HolyFootstepsPatch)));
            InstallPatches("ProofOfFellowshipPatch", () => { ProofOfFellowshipPatch.Install(harmony); harmony.PatchAll(typeof(ProofOfFellowshipPatch)); });
            InstallPatches("GoldenManeRapierPatch", () => harmony.PatchAll(typeof(GoldenManeRapierPatch)));
            InstallPatches("GoldenManeSlashPatch", () => GoldenManeSlashPatch.Install(harmony));
            InstallPatches("AttackPercentPatch", () => harmony.PatchAll(typeof(AttackPercentPatch)));
            InstallPatches("SylphidsWingPatch", () => { SylphidsWingPatch.Install(harmony); harmony.PatchAll(typeof(SylphidsWingPatch)); });
            InstallPatches("KendoStickPatch", () => harmony.PatchAll(typeof(KendoStickPatch)));
            InstallPatches("DarkCloudsPatch", () => { DarkCloudsPatch.Install(harmony); harmony.PatchAll(typeof(DarkCloudsPatch)); });
            InstallPatches("DarkCloudsDiagPatch", () => harmony.PatchAll(typeof(DarkCloudsDiagPatch)));
            InstallPatches("MagesManaBraceletPatch", () => MagesManaBraceletPatch.Install(harmony));
            InstallPatches("BattlefieldCupPatch", () => harmony.PatchAll(typeof(BattlefieldCupPatch)));
            InstallPatches("BattlefieldCupDiagPatch", () => harmony.PatchAll(typeof(BattlefieldCupDiagPatch)));
            InstallPatches("IronArmorPatch", () => harmony.PatchAll(typeof(IronArmorPatch)));
            InstallPatches("EvilSwordPatch", () => harmony.PatchAll(typeof(EvilSwordPatch)));
            // This group does no patching. It only runs SubscriptionKeeper's self-check, but it
            // still passes through AllowInstall and the success or failure logging.
            InstallPatches("SubscriptionKeeper", () => SubscriptionKeeper.SelfCheck());
            InstallPatches("ScepterOfWhispersPatch", () => { ScepterOfWhispersPatch.Install(harmony); harmony.PatchAll(typeof(ScepterOfWhispersPatch)); });
            InstallPatches("PrismManatechDropPatch", () => { PrismManatechDropPatch.Install(harmony); harmony.PatchAll(typeof(PrismManatechDropPatch)); });
            InstallPatches("BeastKingMarkPatch", () => { BeastKingMarkPatch.Install(harmony); harmony.PatchAll(typeof(BeastKingMarkPatch)); });
            InstallPatches("GlacierBreakerPatch", () => { GlacierBreakerPatch.Install(harmony); harmony.PatchAll(typeof(GlacierBreakerPatch)); });
            InstallPatches("SunMoonTransformPatch", () => { SunMoonTransformPatch.Install(harmony); SunMoonTransformPatch.SelfCheck(); });
            InstallPatches("DecadenceSwordPatch", () => { harmony.PatchAll(typeof(DecadenceSwordPatch)); DecadenceSwordPatch.SelfCheck(); });
            InstallPatches("SoulKillerPatch", () => { harmony.PatchAll(typeof(SoulKillerPatch)); SoulKillerPatch.SelfCheck(); });
            InstallPatches("DeicidePatch", () => { harmony.PatchAll(typeof(DeicidePatch)); DeicidePatch.SelfCheck(); });
            InstallPatches("RedStarPatch", () => { harmony.PatchAll(typeof(RedStarPatch)); RedStarPatch.SelfCheck(); });
            InstallPatches("CoinOfExtinctionPatch", () => { CoinOfExtinctionPatch.Install(harmony); harmony.PatchAll(typeof(CoinOfExtinctionPatch)); });
            InstallPatches("DesairPatch", () => harmony.PatchAll(typeof(DesairPatch)));
            InstallPatches("SpiritAttackIntervalPatch", () => { harmony.PatchAll(typeof(SpiritAttackIntervalPatch)); SpiritAttackIntervalPatch.SelfCheck(); });
            InstallPatches("FrostGiantsLeatherPatch", () => { harmony.PatchAll(typeof(FrostGiantsLeatherPatch)); FrostGiantsLeatherPatch.SelfCheck(); });
            InstallPatches("FrostWitchsStaffPatch", () => { harmony.PatchAll(typeof(FrostWitchsStaffPatch)); FrostWitchsStaffPatch.SelfCheck(); });
            InstallPatches("MagicalPocketWatchPatch", () => { harmony.PatchAll(typeof(MagicalPocketWatchPatch)); MagicalPocketWatchPatch.SelfCheck(); });
            InstallPatches("LandingGracePatch", () => { harmony.PatchAll(typeof(LandingGracePatch)); LandingGracePatch.SelfCheck(); });
            InstallPatches("PrismSuperPartPatch", () => { PrismSuperPartPatch.SelfCheck(); });
            InstallPatches("SymbolOfDeathPatch", () => { SymbolOfDeathPatch.Install(harmony); harmony.PatchAll(typeof(SymbolOfDeathPatch)); });
            InstallPatches("AttackDamageBoostPatch", () => AttackDamageBoostPatch.InstallOnce(harmony));
            InstallPatches("RavenLordPatch", () => RavenLordPatch.InstallOnce(harmony));
            InstallPatches("ArchDemonPatch", () => ArchDemonPatch.InstallOnce(harmony));
            InstallPatches("IfritPatch", () => IfritPatch.InstallOnce(harmony));
            InstallPatches("EvileEyePatch", () => { EvileEyePatch.Install(harmony); EvileEyePatch.SelfCheck(); });
            InstallPatches("FlameDragonPatch", () => { FlameDragonPatch.Install(harmony); FlameDragonPatch.SelfCheck(); });
            InstallPatches("KoboldGoldVeinPatch", () => { KoboldGoldVeinPatch.Install(harmony); KoboldGoldVeinPatch.SelfCheck(); });
            // This group is gated twice: first by AllowInstall for its label, then by
            // BalanceSettings.Dark inside the lambda. When Dark is off, the lambda only appends a
            // skip note and returns normally, so InstallPatches still records "patches installed:
            // DarkUpgradesPatch" right after that note.
            InstallPatches("DarkUpgradesPatch", () => { if (BalanceSettings.Dark) { DarkUpgradesPatch.Install(harmony); DarkUpgradesPatch.SelfCheck(); } else { Probe.Append("balance settings: 黑暗技能加强=关，跳过 DarkUpgradesPatch"); } });
            // Same double gate as the Dark group, on BalanceSettings.Cursed, and the same skip
            // note followed by a success line when the flag is off. No self-check is run for this
            // group.
            InstallPatches("CursedUpgradesPatch", () => { if (BalanceSettings.Cursed) { CursedUpgradesPatch.Install(harmony); } else { Probe.Append("balance settings: 诅咒技能加强=关，跳过 CursedUpgradesPatch"); } });
            InstallPatches("BalancePage", () => BalancePage.Install(harmony));
            InstallPatches("MonsterHealthPatch", () => { MonsterHealthPatch.Install(harmony); MonsterHealthPatch.SelfCheck(); });
            InstallPatches("UIManagerCastPatch", () => { UIManagerCastPatch.Install(harmony); UIManagerCastPatch.SelfCheck(); });
            InstallPatches("LogSpamPatch", () => { LogSpamPatch.Install(harmony); LogSpamPatch.SelfCheck(); });
            // The RunReset patches are applied first, then its sweep is added to the ticker, then
            // the per-run reset callbacks are registered. The calls run in sequence, so if any of
            // them throws, the registrations after it are skipped and the whole label is logged as
            // failed.
            InstallPatches("RunReset", () => {
                harmony.PatchAll(typeof(RunReset));
                Ticker.Register(RunReset.SweepCallback);
                // These registrations do not depend on whether the named groups were installed,
                // skipped or failed above. Each callback is added whenever this lambda reaches it.
                RunReset.Register(DecadenceSwordPatch.ResetRun);
                RunReset.Register(SymbolOfDeathPatch.ResetRun);
                RunReset.Register(SunMoonTransformPatch.ResetRun);
                RunReset.Register(LivingArmorPatch.ResetRun);
                RunReset.Register(DoomsdayTriggerPatch.ResetRun);
                RunReset.Register(GrimReaperPatch.ResetRun);
                RunReset.Register(CursedRerollPatch.ResetRun);
                RunReset.Register(DavyJonesPatch.ResetRun);
                RunReset.Register(GargoylePatch.ResetRun);
                RunReset.Register(RiderPatch.ResetRun);
                RunReset.Register(BerserkerPatch.ResetRun);
                RunReset.Register(SkullBodyModePatch.ResetRun);
                RunReset.Register(HeartOfAsceticPatch.ResetRun);
                RunReset.Register(DarkUpgradesPatch.ResetRun);
                RunReset.Register(CursedUpgradesPatch.ResetRun);
                RunReset.Register(MasterpieceTransformPatch.ResetRun);
                RunReset.Register(MasterpieceEffectPatch.ResetRun);
                // Runs after every Register call, so the check sees the full set of callbacks
                // added in this lambda.
                RunReset.SelfCheck();
            });
            // These self-checks cover groups whose install lambdas did not run a check. They are
            // not gated by AllowInstall and run even when the matching install was skipped or
            // failed. Each one is wrapped separately, so one throwing check does not stop the
            // rest.
            SelfCheckSafe("GunpowderPatch", GunpowderPatch.SelfCheck);
            SelfCheckSafe("AftershockPatch", AftershockPatch.SelfCheck);
            SelfCheckSafe("BoneOfSpeedPatch", BoneOfSpeedPatch.SelfCheck);
            SelfCheckSafe("BurnMagicDamagePatch", BurnMagicDamagePatch.SelfCheck);
            SelfCheckSafe("ChestOfFlamesPatch", ChestOfFlamesPatch.SelfCheck);
            SelfCheckSafe("CursedLiveEmbersPatch", CursedLiveEmbersPatch.SelfCheck);
            SelfCheckSafe("ClericsCrossStaffPatch", ClericsCrossStaffPatch.SelfCheck);
            SelfCheckSafe("CowardMarksmansBowPatch", CowardMarksmansBowPatch.SelfCheck);
            SelfCheckSafe("ItemTextPatch", ItemTextPatch.SelfCheck);
            SelfCheckSafe("DarkPriestsRobesPatch", DarkPriestsRobesPatch.SelfCheck);
            SelfCheckSafe("CretanBullPatch", CretanBullPatch.SelfCheck);
            SelfCheckSafe("DespairAndPainPatch", DespairAndPainPatch.SelfCheck);
            SelfCheckSafe("DoomsdayPatch", DoomsdayPatch.SelfCheck);
            SelfCheckSafe("GrimReaperPatch", GrimReaperPatch.SelfCheck);
            SelfCheckSafe("FrostGiantsLeatherPatch", FrostGiantsLeatherPatch.SelfCheck);
            SelfCheckSafe("FrostWitchsStaffPatch", FrostWitchsStaffPatch.SelfCheck);
            SelfCheckSafe("SpiritAttackIntervalPatch", SpiritAttackIntervalPatch.SelfCheck);
            SelfCheckSafe("MagicalPocketWatchPatch", MagicalPocketWatchPatch.SelfCheck);
            SelfCheckSafe("LandingGracePatch", LandingGracePatch.SelfCheck);
            SelfCheckSafe("HeartOfAsceticPatch", HeartOfAsceticPatch.SelfCheck);
            SelfCheckSafe("GlacierBreakerPatch", GlacierBreakerPatch.SelfCheck);
            SelfCheckSafe("GrowingWillPatch", GrowingWillPatch.SelfCheck);
            SelfCheckSafe("MiracleGrailPatch", MiracleGrailPatch.SelfCheck);
            SelfCheckSafe("SilenceSwordPatch", SilenceSwordPatch.SelfCheck);
            SelfCheckSafe("ShardWoundChancePatch", ShardWoundChancePatch.SelfCheck);
            SelfCheckSafe("PrismDiagnosticsPatch", PrismDiagnosticsPatch.SelfCheck);
            SelfCheckSafe("PrismManatechDropPatch", PrismManatechDropPatch.SelfCheck);
            SelfCheckSafe("PrismSuperPartPatch", PrismSuperPartPatch.SelfCheck);
            SelfCheckSafe("ChimerasFangPatch", ChimerasFangPatch.SelfCheck);
            SelfCheckSafe("PoisonTickDamagePatch", PoisonTickDamagePatch.SelfCheck);
            SelfCheckSafe("ContaminatedCorePatch", ContaminatedCorePatch.SelfCheck);
            SelfCheckSafe("HolyFootstepsPatch", HolyFootstepsPatch.SelfCheck);
            SelfCheckSafe("ProofOfFellowshipPatch", ProofOfFellowshipPatch.SelfCheck);
            SelfCheckSafe("GoldenManeRapierPatch", GoldenManeRapierPatch.SelfCheck);
            SelfCheckSafe("GoldenManeSlashPatch", GoldenManeSlashPatch.SelfCheck);
            SelfCheckSafe("AttackPercentPatch", AttackPercentPatch.SelfCheck);
            SelfCheckSafe("SylphidsWingPatch", SylphidsWingPatch.SelfCheck);
            SelfCheckSafe("KendoStickPatch", KendoStickPatch.SelfCheck);
            SelfCheckSafe("DarkCloudsDiagPatch", DarkCloudsDiagPatch.SelfCheck);
            SelfCheckSafe("DarkCloudsPatch", DarkCloudsPatch.SelfCheck);
            SelfCheckSafe("MagesManaBraceletPatch", MagesManaBraceletPatch.SelfCheck);
            SelfCheckSafe("BattlefieldCupPatch", BattlefieldCupPatch.SelfCheck);
            SelfCheckSafe("BattlefieldCupDiagPatch", BattlefieldCupDiagPatch.SelfCheck);
            SelfCheckSafe("IronArmorPatch", IronArmorPatch.SelfCheck);
            SelfCheckSafe("EvilSwordPatch", EvilSwordPatch.SelfCheck);
            SelfCheckSafe("VeiledMaskPatch", VeiledMaskPatch.SelfCheck);
            SelfCheckSafe("AbsoluteZeroPatch", AbsoluteZeroPatch.SelfCheck);
            SelfCheckSafe("ChosenThiefTwinSwordsPatch", ChosenThiefTwinSwordsPatch.SelfCheck);
            SelfCheckSafe("ChosenWarriorsArmorPatch", ChosenWarriorsArmorPatch.SelfCheck);
            SelfCheckSafe("ChosenHerosCircletPatch", ChosenHerosCircletPatch.SelfCheck);
            SelfCheckSafe("SymbolOfToughnessPatch", SymbolOfToughnessPatch.SelfCheck);
            SelfCheckSafe("SurvivalKnifePatch", SurvivalKnifePatch.SelfCheck);
            SelfCheckSafe("MummyGunPatch", MummyGunPatch.SelfCheck);
            SelfCheckSafe("OliveTreeCudgelPatch", OliveTreeCudgelPatch.SelfCheck);
            SelfCheckSafe("SkeletonSwordPatch", SkeletonSwordPatch.SelfCheck);
            SelfCheckSafe("WizardManaPatch", WizardManaPatch.SelfCheck);
            SelfCheckSafe("GamblerPatch", GamblerPatch.SelfCheck);
            SelfCheckSafe("ThiefPatch", ThiefPatch.SelfCheck);
            SelfCheckSafe("HunterPatch", HunterPatch.SelfCheck);
            SelfCheckSafe("MinotaurPatch", MinotaurPatch.SelfCheck);
            SelfCheckSafe("BeastKingMarkPatch", BeastKingMarkPatch.SelfCheck);
        }

        /// <summary>
        /// Runs one self-check and turns any exception it throws into a probe entry and a log
        /// error, so nothing escapes Awake. Unlike InstallPatches, it never consults
        /// BalanceSettings.
        /// </summary>
        private static void SelfCheckSafe(string label, Action selfCheck)
        {
            try { selfCheck(); }
            catch (Exception ex)
            {
                // The probe gets only the exception type name and message, which keeps each entry
                // to one line. The full exception, including its stack trace, goes to the log
                // below.
                Probe.Append("SELF-CHECK FAILED (" + label + "): " + ex.GetType().Name + ": " + ex.Message);
                // The logging call has its own empty catch, so an error while logging the failure
                // cannot escape from SelfCheckSafe either.
                try { Log.LogError(string.Format("[STRONGERITEMS] self-check FAILED ({0}): {1}", label, ex)); } catch { }
            }
        }

        // Every Harmony patch install goes through here — one failing install is logged but never
        // escapes Awake() and aborts the rest of the patches.
        private void InstallPatches(string label, Action install)
        {
            // The try covers the AllowInstall call as well as the install, so an exception from
            // the settings check is also logged as PATCH FAILED for this label instead of aborting
            // Awake.
            try
            {
                // A denied label returns before install runs and writes only a probe note, with no
                // log line. Nothing of that group is applied.
                if (!BalanceSettings.AllowInstall(label))
                {
                    Probe.Append("balance settings: 道具加强=关，跳过 " + label);
                    return;
                }
                // Everything the lambda does runs here, including any self-check or ticker
                // registration inside it, so a throw from any of those steps lands in the catch
                // below.
                install();
                // Reached only when the lambda returns without throwing. A lambda that skips its
                // work by its own flag and returns normally still gets this success entry.
                Probe.Append("patches installed: " + label);
                Log.LogInfo("[STRONGERITEMS] patches installed: " + label);
            }
            catch (Exception ex)
            {
                // The probe records only the message, while the log gets the whole exception.
                // Nothing is retried or undone, so any changes the lambda applied before it threw
                // stay in place.
                Probe.Append("PATCH FAILED (" + label + "): " + ex.Message);
                Log.LogError(string.Format("[STRONGERITEMS] patch FAILED ({0}): {1}", label, ex));
            }
        }
    }
}
