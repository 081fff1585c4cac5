/*
 * Covers a second group of item jobs, mostly by building an Item GameObject named after the item
 * by hand. Abilities or operations are hung under it with Ab, and the item is handed to a new
 * player with Hold. The asserts then read back the item's rewritten fields, stats or probe lines.
 * Hit here deals 10 basic melee damage of a chosen attribute and key straight into the target's
 * health, and returns the Damage so its multipliers can be checked. These tests do not reset the
 * run; two of them call their patch's own ResetRun instead.
 */
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Abilities.Spirits;
using Characters.Gear.Items;
using Characters.Gear.Synergy;
using Characters.Marks;
using Characters.Operations.Customs;
using Characters.Operations.Summon;
using UnityEngine;
using Xunit;
using Key = Characters.Gear.Synergy.Inscriptions.Inscription.Key;
using OmenInstance = Characters.Abilities.Items.OmenManaCycle.Instance;
using static StrongerItems.Tests.Game;

namespace StrongerItems.Tests
{
    public class ItemJobsGTests
    {
        [Fact]
        public void BattlefieldCupDiagPatch_DumpsPickedUpItemFieldsAndWatchesPlayer()
        {
            // Holding the cup dumps the fields of the components under it, such as the child
            // Spirit's 2.5 attack interval, and then starts recording the player's actions.
            var p = Game.NewPlayer();
            var cup = new GameObject("BattlefieldCup").AddComponent<Item>();
            var spirit = new GameObject("s").AddComponent<Spirit>();
            spirit._attackInterval = 2.5f;
            spirit.transform.SetParent(cup.transform);
            Hold(p, cup);
            Assert.True(Started.Logged("battlefield cup diag: [Spirit] _attackInterval=2.5"));
            Assert.True(Started.Logged("battlefield cup diag: 已开始记录玩家动作"));
        }

        [Fact]
        public void IronArmorPatch_ManaCycleLongerShieldAndAmpPerFiveShield()
        {
            var p = Game.NewPlayer();
            var iron = new GameObject("IronArmor").AddComponent<Item>();
            // Holding the item rewrites a Mystery first keyword to ManaCycle.
            iron.keyword1 = Key.Mystery;
            var shield = Ab(iron, new StackableShield { _duration = 3f });
            var magic = Ab(iron, new StatBonusBySkillsInCooldown { _statPerStack = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, 0.1)) });
            // Holding applies the data changes at once: the shield duration goes from 3 to 5, and
            // the skills-in-cooldown per-stack magic bonus drops to 0.
            Hold(p, iron);
            Assert.Equal(Key.ManaCycle, iron.keyword1);
            Assert.Equal(5f, shield._duration);
            Assert.Equal(0.0, magic._statPerStack.values[0].value);
            // With 12 shield, a tick leaves Percent physical attack at 1.08. With 100 shield,
            // Percent magic attack reads 1.2.
            p.health.shield.amount = 12;
            Started.Pump(0.5f);
            Assert.Equal(1.08, p.stat.Get(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage), 3);
            p.health.shield.amount = 100;
            Started.Pump(0.5f);
            Assert.Equal(1.2, p.stat.Get(Stat.Category.Percent, Stat.Kind.MagicAttackDamage), 3);
        }

        [Fact]
        public void EvilSwordPatch_RapidityAndHalfMoreMagicWhileHeld()
        {
            var p = Game.NewPlayer();
            var sword = Game.GiveItem(p, "EvilSwordoftheEnd");
            sword.keyword2 = Key.Mystery;
            Started.Pump(1.1f); // tweak enforcement's 1 s check
            // Within that second the second keyword becomes Rapidity and 0.5 PercentPoint magic
            // attack is granted.
            Assert.Equal(Key.Rapidity, sword.keyword2);
            Assert.Equal(0.5, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);
        }

        [Fact]
        public void ScepterOfWhispersPatch_CooldownThreeAndThornsPerOmenOrArtifact()
        {
            var p = Game.NewPlayer();
            var syn = p.playerComponents.inventory.synergy = new Synergy();
            // Two Omen inscriptions and one Magic inscription are counted toward the thorn damage.
            syn.inscriptions[Key.Omen].baseCount = 2;
            syn.inscriptions[Key.Magic].baseCount = 1;
            var sc = new GameObject("ScepterOfWhispers").AddComponent<Item>();
            var thorn = new GameObject("thorn").AddComponent<AttackDamage>();
            thorn.minAttackDamage = 10; thorn.maxAttackDamage = 20;
            thorn.transform.SetParent(sc.transform);
            var ob = Ab(sc, new OperationByTrigger { _cooldownTime = 8f });
            // Holding cuts the 8 s cooldown to 3 and lifts the thorn's 10 minimum to 16.
            Hold(p, sc);
            Assert.Equal(3f, ob._cooldownTime);
            Assert.Equal(16f, thorn.minAttackDamage, 3);
            // With Omen back at 0, UpdateSynergy forces the recount without a tick. The minimum
            // becomes 12, so each Omen point was worth 2 here.
            syn.inscriptions[Key.Omen].baseCount = 0;
            p.playerComponents.inventory.UpdateSynergy();
            Assert.Equal(12f, thorn.minAttackDamage, 3);
        }

        [Fact]
        public void PrismManatechDropPatch_PrismDropRunsThroughWithRangeKept()
        {
            var p = Game.NewPlayer();
            var root = new GameObject("MultidimensionalPrism");
            var op = new GameObject("drop").AddComponent<DropManatechPart>();
            op.transform.SetParent(root.transform);
            // A fixed 3~3 range makes the drop count exact, and the job must leave the range as it
            // found it.
            op._countRange = new Vector2(3, 3);
            op._manatechPart = new GameObject("part");
            op.Run(p);
            Assert.Equal(3, op.dropped); // ExtraParts is 0: the 2 extra come as PrismSuperPartPatch's cores
            Assert.Equal(new Vector2(3, 3), op._countRange);
            Assert.True(Started.Logged("prism drop: 棱镜那次原版掉落 3~3 -> 3~3"));
        }

        [Fact]
        public void BeastKingMarkPatch_MarkLastsThreeHits()
        {
            var p = Game.NewPlayer();
            Game.GiveItem(p, "ManeOfBeastKing");
            var e = Game.NewEnemy();
            // The debuff is placed by hand; two hits keep it and the third removes it.
            var debuff = new ManeOfBeastKing.Debuff();
            e.ability.Add(debuff);
            Hit(p, e, Damage.Attribute.Physical);
            Hit(p, e, Damage.Attribute.Physical);
            Assert.True(e.ability.Contains(debuff));
            Hit(p, e, Damage.Attribute.Physical);
            Assert.False(e.ability.Contains(debuff));
            Assert.True(Started.Logged("次攻击 -> 印记消失"));
        }

        [Fact]
        public void GlacierBreakerPatch_FreezeHitsAndMarksMagicTaken()
        {
            var p = Game.NewPlayer();
            Game.GiveItem(p, "GlacierBreaker");
            var e = Game.NewEnemy();
            // Freezing alone already damages the enemy below 100 health. Magic hits then carry a
            // 1.3 percent multiplier, while physical ones stay at 1.0.
            e.status.ApplyFreeze(p);
            Assert.True(e.health.currentHealth < 100);
            var d = Hit(p, e, Damage.Attribute.Magic);
            Assert.Equal(1.3, d.percentMultiplier, 3);
            Assert.Equal(1.0, Hit(p, e, Damage.Attribute.Physical).percentMultiplier, 3);
        }

        [Fact]
        public void SunMoonTransformPatch_SixArmsWithSwordOfSunOrSixMagicWithRingOfMoonAddsSunAndMoon()
        {
            var p = Game.NewPlayer();
            var syn = p.playerComponents.inventory.synergy = new Synergy();
            // ResetRun clears any Sun and Moon grant left from earlier tests in the process.
            SunMoonTransformPatch.ResetRun();
            // Six Weapon with SwordOfSun held grants one bonus SunAndMoon. Dropping to five Weapon
            // takes it away on the next tick.
            syn.inscriptions[Key.Weapon].baseCount = 6;
            Game.GiveItem(p, "SwordOfSun");
            Started.Pump(0.6f);
            Assert.Equal(1, syn.inscriptions[Key.SunAndMoon].bonusCount);
            syn.inscriptions[Key.Weapon].baseCount = 5;
            Started.Pump(0.6f);
            Assert.Equal(0, syn.inscriptions[Key.SunAndMoon].bonusCount);
            // The sword is still held but only five Weapon remain, so six Magic with RingOfMoon
            // grants it again by the other route.
            syn.inscriptions[Key.Magic].baseCount = 6;
            Game.GiveItem(p, "RingOfMoon");
            Started.Pump(0.6f);
            Assert.Equal(1, syn.inscriptions[Key.SunAndMoon].bonusCount);
        }

        [Fact]
        public void DecadenceSwordPatch_ZoneCooldownAndCritDamageInZone()
        {
            var p = Game.NewPlayer();
            // ResetRun clears the job's run state before the sword is built.
            DecadenceSwordPatch.ResetRun();
            var sword = new GameObject("DecadenceSword").AddComponent<Item>();
            var cd = Ab(sword, new OperationByTrigger { _cooldownTime = 30f });
            // This is a summon runner whose runner carries the EffectZone that the job scales.
            var summon = new GameObject("summon").AddComponent<SummonOperationRunner>();
            summon.transform.SetParent(sword.transform);
            summon._operationRunner = new GameObject("zone").AddComponent<OperationRunner>();
            var zone = summon._operationRunner.gameObject.AddComponent<EffectZone>();
            Hold(p, sword);
            // Enforce is called directly, so these checks need no tick: the cooldown goes from 30
            // to 15 and the zone size from 1 to 1.5.
            DecadenceSwordPatch.Enforce(sword);
            Assert.Equal(15f, cd._cooldownTime);
            Assert.Equal(1.5f, zone._sizeMultiplier, 3);
            // A DecadenceZone ability on the player yields 0.04 PercentPoint crit damage once
            // frames pass.
            p.ability.Add(new DecadenceZone());
            Started.Pump(1.2f);
            Assert.Equal(0.04, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage), 3);
        }

        [Fact]
        public void SoulKillerPatch_AbilityNumbersOnceTimesOneAndHalfButNotCooldown()
        {
            var p = Game.NewPlayer();
            var sk = new GameObject("SoulKiller").AddComponent<Item>();
            var ab = Ab(sk, new OperationByTrigger { _duration = 2f, _cooldownTime = 10f });
            Hold(p, sk);
            // A second SetOwner after Hold must not scale again. The duration is 2 × 1.5 = 3, not
            // 4.5, and the 10 s cooldown is left alone.
            sk.SetOwner(p);
            Assert.Equal(3f, ab._duration, 3);
            Assert.Equal(10f, ab._cooldownTime);
        }

        [Fact]
        public void DeicidePatch_AmbushHitAddsHiddenBladeMark()
        {
            var p = Game.NewPlayer();
            var mark = ScriptableObject.CreateInstance<MarkInfo>();
            var de = new GameObject("Deicide").AddComponent<Item>();
            Ab(de, new Deicide { _hiddenBladeMark = mark });
            Hold(p, de);
            var e = Game.NewEnemy();
            // Only the hit keyed DeicideAmbush adds the hidden-blade mark, so there is one stack
            // after both hits.
            Hit(p, e, Damage.Attribute.Physical, "DeicideAmbush");
            Hit(p, e, Damage.Attribute.Physical, "Slash");
            Assert.Equal(1f, e.mark.GetStack(mark));
        }

        [Fact]
        public void RedStarPatch_CooldownSevenAndZoneFollowsPlayer()
        {
            var p = Game.NewPlayer();
            var rs = new GameObject("RevelationOfTheRedStar").AddComponent<Item>();
            var ob = Ab(rs, new OperationByTrigger { _cooldownTime = 20f });
            Hold(p, rs);
            // The zone is spawned before the player moves to x = 5. After a second of frames it
            // sits at x = 5 and the cooldown reads 7.
            var zone = new GameObject("RedStarZone").AddComponent<OperationRunner>().Spawn();
            p.transform.position = new Vector3(5, 0, 0);
            Started.Pump(1.1f);
            Assert.Equal(7f, ob._cooldownTime);
            Assert.Equal(5f, zone.transform.position.x, 3);
        }

        [Fact]
        public void CoinOfExtinctionPatch_OmenOfDisasterGivesMagic()
        {
            var p = Game.NewPlayer();
            Game.GiveItem(p, "CoinOfExtinction");
            var inst = (OmenInstance)new OmenInstance(p, null);
            inst._isA = true;
            inst.Refresh(); // the stand-in's Refresh switches the state: now _isA false
            Assert.False(inst._isA);
            // Switching into the other state grants 0.65 PercentPoint magic attack and logs the
            // switch.
            Assert.Equal(0.65, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);
            Assert.True(Started.Logged("coin of extinction: 状态切换 -> 灾难征兆"));
        }

        [Fact]
        public void DesairPatch_SpiritDamageDoubledWhileHeld()
        {
            var p = Game.NewPlayer();
            // The spirit exists before Desair is picked up. The held item doubles its 3 minimum to
            // 6. Removing Desair from the item list restores 3 within a tick.
            var spirit = new GameObject("Spirit").AddComponent<Spirit>();
            var sd = new GameObject("sd").AddComponent<AttackDamage>();
            sd.minAttackDamage = 3; sd.maxAttackDamage = 4;
            sd.transform.SetParent(spirit.transform);
            var desair = Game.GiveItem(p, "Desair");
            Started.Pump(0.6f);
            Assert.Equal(6f, sd.minAttackDamage);
            p.playerComponents.inventory.item.items.Remove(desair);
            Started.Pump(0.6f);
            Assert.Equal(3f, sd.minAttackDamage);
        }

        private static T Ab<T>(Item item, T ability) where T : Ability
        {
            // Parents an AbilityComponent holding the ability under the item, and returns the
            // ability so its rewritten fields can be read.
            var c = new GameObject("ab").AddComponent<AbilityComponent<T>>();
            c._ability = ability;
            c.transform.SetParent(item.transform);
            return ability;
        }

        private static Damage Hit(Character p, Character e, Damage.Attribute attribute, string key = "")
        {
            // Deals 10 basic melee damage of the given attribute and key straight into the
            // target's health. The returned copy shows the multipliers that were applied.
            var d = new Damage(new Attacker(p), 10, Vector2.zero, attribute, Damage.AttackType.Melee, Damage.MotionType.Basic, key);
            e.health.TakeDamage(ref d, out _);
            return d;
        }

        /// <summary>
        /// A plain component carrying the size field that the Decadence job scales, starting at 1.
        /// </summary>
        private sealed class EffectZone : MonoBehaviour { public float _sizeMultiplier = 1f; }

        private sealed class DecadenceZone : Ability
        {
            /// <summary>
            /// An ability with no fields of its own; the test only needs one on the player.
            /// </summary>
            public override IAbilityInstance CreateInstance(Character owner) => new PlainInstance<DecadenceZone>(owner, this);
        }
    }
}
