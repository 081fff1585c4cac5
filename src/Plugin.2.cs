/*
 * Sets up the plugin. When the game creates this component, Awake stores the logger in a static
 * field, clears Probe, reads StrongerItems.cfg into SkullEnhance and BalanceSettings, and then
 * creates one Harmony instance. It installs each patch group in a fixed sequence through
 * InstallPatches. InstallPatches asks BalanceSettings.AllowInstall whether a label may be
 * installed, runs the install delegate, and turns any exception into a Probe line and a log error,
 * so later groups are still attempted. After every group has been tried, a second pass runs
 * further self-checks through SelfCheckSafe, which also catches failures.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;

namespace StrongerItems {

    /// <summary>
    /// BepInEx reads the plugin identifier, name and version from this attribute. Attribute
    /// arguments must be compile-time constants, which is why the three fields below are const.
    /// </summary>
    [BepInPlugin(Guid, PluginName, Version)]
    public class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Guid also names the Harmony instance created in Awake, so every patch applied through
        /// that instance is registered under this identifier. Changing it changes both the plugin
        /// identity and the patch owner.
        /// </summary>
        public const string Guid = "skulgunpowder.sword";
        public const string PluginName = "strongeritems";
        /// <summary>
        /// Version is written into both the log line and the Probe banner at startup.
        /// </summary>
        public const string Version = "1.74.8";

        /// <summary>
        /// Static copy of the plugin's logger, so static code such as SelfCheckSafe can log without
        /// a plugin instance. It is internal, so other types in this assembly can reach it. It
        /// stays null until Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Unity calls Awake once when this component is created. Every step below runs
        /// synchronously inside that call, so the order written here is the order in which
        /// configuration is read and patch groups are applied.
        /// </summary>
        private void Awake() {
            Log = Logger;
            // Probe is cleared before the first Append, so its contents start fresh for this load.
            // Every later step only appends to it.
            Probe.Reset();
            // The executing assembly's file location is logged next to the version, which shows
            // which copy of the DLL was actually loaded.
            Log.LogInfo("[STRONGERITEMS] plugin awake, version " + Version + ", asm=" +
                        Assembly.GetExecutingAssembly().Location);
            Probe.Append("plugin-loaded v" + Version + " '" + PluginName + "' (gunpowder sword + aftershocks + "
                + "bone of swiftness + burn-magic + chest of flames + cursed live embers + clerics cross staff + coward bow)");

            // Config must be read BEFORE any patch runs.
            try {
                // The second argument makes ConfigFile save on creation, so the file under
                // BepInEx's config folder is written with its entries when the binding code runs.
                var cfg = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "StrongerItems.cfg"), true);
                // Both initializers receive the same ConfigFile instance, so SkullEnhance and
                // BalanceSettings keep their entries in one file. SkullEnhance is initialized
                // first.
                SkullEnhance.Initialize(cfg);
                BalanceSettings.Initialize(cfg);
            } catch (Exception ex) {
                // A config failure is only logged. Awake continues and every patch group below is
                // still attempted, with SkullEnhance and BalanceSettings in whatever state their
                // Initialize calls left them.
                Log.LogError("[STRONGERITEMS] config init failed: " + ex);
            }

            // One Harmony instance is shared by every install delegate below that takes a harmony
            // argument.
            var harmony = new Harmony(Guid);

            // Each install is wrapped so one broken patch can't take down the rest.
            InstallPatches("GunpowderPatch", () => harmony.PatchAll(typeof(GunpowderPatch)));
            InstallPatches("AftershockPatch", () => harmony.PatchAll(typeof(AftershockPatch)));
            InstallPatches("BoneOfSpeedPatch", () => harmony.PatchAll(typeof(BoneOfSpeedPatch)));
            // Groups use two install styles. PatchAll(typeof(X)) applies the Harmony attributes
            // declared on that one class, while X.Install(harmony) hands the shared instance to
            // the class itself. The label string is separate from the type and is the key passed
            // to BalanceSettings.AllowInstall.
            InstallPatches("BurnMagicDamagePatch", () => BurnMagicDamagePatch.InstallPatches(harmony));
            InstallPatches("ChestOfFlamesPatch", () => harmony.PatchAll(typeof(ChestOfFlamesPatch)));
            InstallPatches("CursedLiveEmbersPatch", () => harmony.PatchAll(typeof(CursedLiveEmbersPatch)));
            InstallPatches("ClericsCrossStaffPatch", () => harmony.PatchAll(typeof(ClericsCrossStaffPatch)));
            InstallPatches("CowardMarksmansBowPatch", () => harmony.PatchAll(typeof(CowardMarksmansBowPatch)));
            InstallPatches("ItemTextPatch", () => harmony.PatchAll(typeof(ItemTextPatch)));
            // Parameterless Install calls like this one are not given the shared Harmony instance
            // from here.
            InstallPatches("NoteEnglish", () => NoteEnglish.Install());
            InstallPatches("ItemNotes", () => ItemNotes.Install());
            InstallPatches("ClownSkullPatch", () => ClownSkullPatch.Install(harmony));
            // When a delegate runs Install and then SelfCheck, a throw from Install skips
            // SelfCheck. A throw from SelfCheck makes InstallPatches report the whole label as
            // failed, even though Install already completed.
            InstallPatches("BerserkerPatch", () => { BerserkerPatch.Install(harmony); BerserkerPatch.SelfCheck(); });
            InstallPatches("CursedRerollPatch", () => { CursedRerollPatch.Install(harmony); CursedRerollPatch.SelfCheck(); });
            InstallPatches("WarlockAbyssPatch", () => { WarlockAbyssPatch.Install(harmony); WarlockAbyssPatch.SelfCheck(); });
            InstallPatches("WarlockAbyssNotesPatch", () => WarlockAbyssNotesPatch.Install());
            InstallPatches("GladiatorWarlordPatch", () => { GladiatorWarlordPatch.Install(harmony); GladiatorWarlordPatch.SelfCheck(); });
            InstallPatches("BalancePage", () => BalancePage.Install(harmony));
            InstallPatches("DarkPriestsRobesPatch", () => harmony.PatchAll(typeof(DarkPriestsRobesPatch)));
            // CretanBullPatch is applied both ways: its attribute patches first, then its Install
            // method. If PatchAll throws, Install is not reached.
            InstallPatches("CretanBullPatch", () => {
                harmony.PatchAll(typeof(CretanBullPatch));
                CretanBullPatch.Install(harmony);
            });
            InstallPatches("TreasureChestAutoOpenPatch", () => harmony.PatchAll(typeof(TreasureChestAutoOpenPatch)));
            // Same two-step order as CretanBullPatch: attribute patches first, then Install.
            InstallPatches("VeiledMaskPatch", () => {
                harmony.PatchAll(typeof(VeiledMaskPatch));
                VeiledMaskPatch.Install(harmony);
            });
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
            InstallPatches("GuardSkullPatch", () => { GuardSkullPatch.Install(harmony); GuardSkullPatch.SelfCheck(); });
            InstallPatches("AdaptiveKingPatch", () => { AdaptiveKingPatch.Install(harmony); AdaptiveKingPatch.SelfCheck(); });
            InstallPatches("UnknownKingManaPatch", () => { UnknownKingManaPatch.Install(harmony); UnknownKingManaPatch.SelfCheck(); });
            InstallPatches("HerculesSkullPatch", () => { HerculesSkullPatch.Install(harmony); HerculesSkullPatch.SelfCheck(); });
            InstallPatches("DavyJonesPatch", () => { DavyJonesPatch.Install(harmony); DavyJonesPatch.SelfCheck(); });
            InstallPatches("GargoylePatch", () => { GargoylePatch.Install(harmony); GargoylePatch.SelfCheck(); });
            InstallPatches("RiderPatch", () => { RiderPatch.Install(harmony); RiderPatch.SelfCheck(); });
            InstallPatches("DarkUpgradesPatch", () => {
                // This group has two gates: AllowInstall for the label, then BalanceSettings.Dark.
                // When Dark is false, the delegate returns normally, so InstallPatches still
                // records the label as installed even though nothing was patched. Only the Probe
                // note shows the skip.
                if (BalanceSettings.Dark) { DarkUpgradesPatch.Install(harmony); DarkUpgradesPatch.SelfCheck(); }
                else Probe.Append("balance settings: 黑暗技能加强=关，跳过 DarkUpgradesPatch");
            });
            InstallPatches("CursedUpgradesPatch", () => {
                // Cursed gating works like the Dark branch above, but this group runs no SelfCheck
                // inside its delegate.
                if (BalanceSettings.Cursed) CursedUpgradesPatch.Install(harmony);
                else Probe.Append("balance settings: 诅咒技能加强=关，跳过 CursedUpgradesPatch");
            });
            InstallPatches("SamuraiDiagPatch", () => { SamuraiDiagPatch.Install(harmony); SamuraiDiagPatch.SelfCheck(); });
            InstallPatches("SamuraiPatch", () => { SamuraiPatch.Install(harmony); SamuraiPatch.SelfCheck(); });
            InstallPatches("SamuraiMarkDisplayPatch", () => SamuraiMarkDisplayPatch.Install(harmony));
            InstallPatches("SamuraiNotesPatch", () => SamuraiNotesPatch.Install());
            InstallPatches("MonkeyCloneDamagePatch", () => CloneSkillPatch.Install(harmony));
            InstallPatches("MonkeyCloneExtrasPatch", () => MonkeyExtrasPatch.Install(harmony));
            InstallPatches("GlacialSkullPatch", () => { GlacialSkullPatch.Install(harmony); GlacialSkullPatch.SelfCheck(); });
            InstallPatches("ChampionPatch", () => { ChampionPatch.Install(harmony); ChampionPatch.SelfCheck(); });
            // DarkPriestsRobesPatch handled above
            InstallPatches("DespairAndPainPatch", () => harmony.PatchAll(typeof(DespairAndPainPatch)));
            // DoomsdayPatch is installed under two labels: its attribute patches here, and its
            // Install method under DoomsdayPerTarget further down. Either half can therefore be
            // disallowed or fail without affecting the other.
            InstallPatches("DoomsdayPatch", () => harmony.PatchAll(typeof(DoomsdayPatch)));
            InstallPatches("FrostGiantsLeatherPatch", () => harmony.PatchAll(typeof(FrostGiantsLeatherPatch)));
            InstallPatches("FrostWitchsStaffPatch", () => harmony.PatchAll(typeof(FrostWitchsStaffPatch)));
            InstallPatches("SpiritAttackIntervalPatch", () => harmony.PatchAll(typeof(SpiritAttackIntervalPatch)));
            InstallPatches("ItemDataTweaksPatch", () => harmony.PatchAll(typeof(ItemDataTweaksPatch)));
            InstallPatches("MagicalPocketWatchPatch", () => harmony.PatchAll(typeof(MagicalPocketWatchPatch)));
            InstallPatches("LandingGracePatch", () => harmony.PatchAll(typeof(LandingGracePatch)));
            // Here Install runs before PatchAll, the reverse of the CretanBullPatch order, so a
            // throwing Install leaves HeartOfAsceticPatch's attribute patches unapplied.
            InstallPatches("HeartOfAsceticPatch", () => { HeartOfAsceticPatch.Install(harmony); harmony.PatchAll(typeof(HeartOfAsceticPatch)); });
            InstallPatches("GrowingWillPatch", () => harmony.PatchAll(typeof(GrowingWillPatch)));
            InstallPatches("MiracleGrailPatch", () => harmony.PatchAll(typeof(MiracleGrailPatch)));
            InstallPatches("SilenceSwordPatch", () => harmony.PatchAll(typeof(SilenceSwordPatch)));
            InstallPatches("ShardWoundChancePatch", () => harmony.PatchAll(typeof(ShardWoundChancePatch)));
            InstallPatches("PrismDiagnosticsPatch", () => harmony.PatchAll(typeof(PrismDiagnosticsPatch)));
            InstallPatches("TweakEnforcementPatch", () => harmony.PatchAll(typeof(TweakEnforcementPatch)));
            // Second half of DoomsdayPatch, gated by its own label rather than by DoomsdayPatch.
            InstallPatches("DoomsdayPerTarget", () => DoomsdayPatch.Install(harmony));
            InstallPatches("DoomsdayTriggerPatch", () => DoomsdayTriggerPatch.Install(harmony));
            InstallPatches("GrimReaperPatch", () => GrimReaperPatch.Install(harmony));
            InstallPatches("NoteRetryFix", () => NoteRetryFix.Install());
            InstallPatches("PrismSuperPartPatch", () => harmony.PatchAll(typeof(PrismSuperPartPatch)));
            InstallPatches("ChimerasFangPatch", () => ChimerasFangPatch.Install(harmony));
            InstallPatches("PoisonTickDamagePatch", () => PoisonTickDamagePatch.Install(harmony));
            InstallPatches("ContaminatedCorePatch", () => ContaminatedCorePatch.Install(harmony));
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
            // Nothing is patched under this label; only SubscriptionKeeper.SelfCheck runs. A false
            // AllowInstall for this label still skips the check.
            InstallPatches("SubscriptionKeeper", () => SubscriptionKeeper.SelfCheck());
            InstallPatches("ScepterOfWhispersPatch", () => { ScepterOfWhispersPatch.Install(harmony); harmony.PatchAll(typeof(ScepterOfWhispersPatch)); });
            InstallPatches("AttackDamageBoostPatch", () => AttackDamageBoostPatch.InstallOnce(harmony));
            InstallPatches("RavenLordPatch", () => RavenLordPatch.InstallOnce(harmony));
            InstallPatches("ArchDemonPatch", () => ArchDemonPatch.InstallOnce(harmony));
            InstallPatches("IfritPatch", () => IfritPatch.InstallOnce(harmony));
            InstallPatches("CoinOfExtinctionPatch", () => { CoinOfExtinctionPatch.Install(harmony); harmony.PatchAll(typeof(CoinOfExtinctionPatch)); });
            InstallPatches("DesairPatch", () => harmony.PatchAll(typeof(DesairPatch)));
            InstallPatches("SymbolOfDeathPatch", () => { SymbolOfDeathPatch.Install(harmony); harmony.PatchAll(typeof(SymbolOfDeathPatch)); });
            // From here some groups call PatchAll first and SelfCheck second, so each check runs
            // after that class's attribute patches have been applied.
            InstallPatches("DecadenceSwordPatch", () => { harmony.PatchAll(typeof(DecadenceSwordPatch)); DecadenceSwordPatch.SelfCheck(); });
            InstallPatches("SoulKillerPatch", () => { harmony.PatchAll(typeof(SoulKillerPatch)); SoulKillerPatch.SelfCheck(); });
            InstallPatches("DeicidePatch", () => { harmony.PatchAll(typeof(DeicidePatch)); DeicidePatch.SelfCheck(); });
            InstallPatches("RedStarPatch", () => { harmony.PatchAll(typeof(RedStarPatch)); RedStarPatch.SelfCheck(); });
            InstallPatches("SunMoonTransformPatch", () => { SunMoonTransformPatch.Install(harmony); SunMoonTransformPatch.SelfCheck(); });
            InstallPatches("LivingArmorPatch", () => LivingArmorPatch.Install(harmony));
            InstallPatches("LivingArmorNotesPatch", () => LivingArmorNotesPatch.Install());
            InstallPatches("RunReset", () => {
                // RunReset's attribute patches are applied before any tracker is registered. If
                // PatchAll throws, neither the ticker callback nor any ResetRun delegate below is
                // registered.
                harmony.PatchAll(typeof(RunReset));
                // One ticker callback sweeps every registered tracker.
                Ticker.Register(RunReset.SweepCallback);
                // These ResetRun registrations do not depend on whether their own groups
                // installed. DarkUpgradesPatch.ResetRun and CursedUpgradesPatch.ResetRun are added
                // even when the Dark or Cursed setting skipped those groups, and a failed or
                // disallowed install elsewhere does not remove its entry.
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
                RunReset.Register(HeartOfAsceticPatch.ResetRun);
                RunReset.Register(DarkUpgradesPatch.ResetRun);
                RunReset.Register(CursedUpgradesPatch.ResetRun);
                // SelfCheck runs after all fourteen Register calls, so it sees the complete list.
                RunReset.SelfCheck();
            });
            // Install runs before PatchAll here. This group's SelfCheck is not called in the
            // delegate; it runs later in the SelfCheckSafe pass.
            InstallPatches("PrismManatechDropPatch", () => {
                PrismManatechDropPatch.Install(harmony);
                harmony.PatchAll(typeof(PrismManatechDropPatch));
            });
            InstallPatches("BeastKingMarkPatch", () => {
                BeastKingMarkPatch.Install(harmony);
                harmony.PatchAll(typeof(BeastKingMarkPatch));
            });
            InstallPatches("GlacierBreakerPatch", () => { GlacierBreakerPatch.Install(harmony); harmony.PatchAll(typeof(GlacierBreakerPatch)); });
            InstallPatches("BansheePatch", () => { BansheePatch.Install(harmony); BansheePatch.SelfCheck(); });
            InstallPatches("EvileEyePatch", () => { EvileEyePatch.Install(harmony); EvileEyePatch.SelfCheck(); });
            InstallPatches("FlameDragonPatch", () => { FlameDragonPatch.Install(harmony); FlameDragonPatch.SelfCheck(); });
            InstallPatches("KoboldGoldVeinPatch", () => { KoboldGoldVeinPatch.Install(harmony); KoboldGoldVeinPatch.SelfCheck(); });
            InstallPatches("LogSpamPatch", () => { LogSpamPatch.Install(harmony); LogSpamPatch.SelfCheck(); });
            InstallPatches("ShadowKnightsPatch", () => { ShadowKnightsPatch.Install(harmony); ShadowKnightsPatch.SelfCheck(); });
            InstallPatches("SpecterPatch", () => { SpecterPatch.Install(harmony); SpecterPatch.SelfCheck(); });
            InstallPatches("SuonisioPatch", () => { SuonisioPatch.Install(harmony); SuonisioPatch.SelfCheck(); });
            InstallPatches("TrollPatch", () => { TrollPatch.Install(harmony); TrollPatch.SelfCheck(); });
            InstallPatches("WeaponMasterPatch", () => { WeaponMasterPatch.Install(harmony); WeaponMasterPatch.SelfCheck(); });
            InstallPatches("ImpPatch", () => { ImpPatch.Install(harmony); ImpPatch.SelfCheck(); });
            InstallPatches("HareubangPatch", () => { HareubangPatch.Install(harmony); HareubangPatch.SelfCheck(); });
            InstallPatches("UIManagerCastPatch", () => { UIManagerCastPatch.Install(harmony); UIManagerCastPatch.SelfCheck(); });

            // This pass runs after every install group has been attempted and is not gated by
            // BalanceSettings.AllowInstall. A check therefore runs even when its group was
            // disallowed, skipped by a setting, or failed. SelfCheckSafe isolates each call, so
            // one throwing check does not stop the rest.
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
            // AbsoluteZeroPatch and several checks after it were already called inside their
            // install delegates, so they run a second time here.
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
        /// Gates one patch group on BalanceSettings.AllowInstall(label), runs its install delegate,
        /// and reports the outcome to Probe and the log. The label is both the settings key and the
        /// log tag, so renaming a label changes which setting controls the group. Any exception,
        /// whether from AllowInstall or from the delegate, is caught here so Awake moves on to the
        /// next group. Nothing is undone here when a delegate throws partway through.
        /// </summary>
        private void InstallPatches(string label, Action install) {
            try {
                // 道具加强开关：关闭后跳过道具 Patch
                if (!BalanceSettings.AllowInstall(label)) {
                    // A disallowed label returns before install runs and is recorded only in
                    // Probe, not in the BepInEx log.
                    Probe.Append("balance settings: 道具加强=关，跳过 " + label);
                    return;
                }
                install();
                // The success lines are written only after install returns without throwing.
                Probe.Append("patches installed: " + label);
                Log.LogInfo("[STRONGERITEMS] patches installed: " + label);
            } catch (Exception ex) {
                // Probe receives only ex.Message, while the log receives the full exception text,
                // including its stack trace.
                Probe.Append("PATCH FAILED (" + label + "): " + ex.Message);
                Log.LogError("[STRONGERITEMS] patch FAILED (" + label + "): " + ex);
            }
        }

        /// <summary>
        /// Counterpart of InstallPatches for self-checks. It has no AllowInstall gate and reports
        /// only failures, never success.
        /// </summary>
        private static void SelfCheckSafe(string label, Action selfCheck) {
            try { selfCheck(); }
            catch (Exception ex) {
                // The Probe entry carries the exception type name and message, which is enough to
                // tell kinds of failure apart without the stack trace that goes to the log.
                Probe.Append("SELF-CHECK FAILED (" + label + "): " + ex.GetType().Name + ": " + ex.Message);
                // The log call has its own empty catch, so a failure while logging is swallowed
                // instead of escaping SelfCheckSafe and stopping the remaining checks in Awake.
                try { Log.LogError("[STRONGERITEMS] self-check FAILED (" + label + "): " + ex); }
                catch { }
            }
        }
    }
}
