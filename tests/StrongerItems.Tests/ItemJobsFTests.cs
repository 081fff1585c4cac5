/*
 * Checks the item patches, one behaviour per test. Each test makes a fresh player with
 * Game.NewPlayer. It then gives the player items by GameObject name, or builds the game objects
 * directly. It drives the game by calling game methods or by advancing time with Started.Pump.
 * Finally it asserts on stats, patched fields, object counts or Started.Logged messages. The tests
 * share game-wide state, so tests whose items would keep acting after their assertions empty the
 * player's item list at the end. Action builds the bare actions that are fed to RaiseStartAction.
 */
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Items;
using Characters.Abilities.Statuses;
using Characters.Abilities.Triggers;
using Characters.Gear.Items;
using Characters.Gear.Synergy;
using Characters.Operations.Attack;
using Characters.Operations.Customs;
using Characters.Operations.Summon;
using Level;
using UnityEngine;
using Xunit;
using GameAction = Characters.Actions.Action;
using Key = Characters.Gear.Synergy.Inscriptions.Inscription.Key;
using static StrongerItems.Tests.Game;

namespace StrongerItems.Tests
{
    public class ItemJobsFTests
    {
        [Fact]
        public void PrismSuperPartPatch_PrismExplosionDropsTwoMoreCores()
        {
            // The drop operation is a child of an object named MultidimensionalPrism, and the core
            // with its own PoolObject exists before the count is taken. The PoolObject count is
            // taken right before Run, so the difference measures only what Run adds: exactly two
            // more pooled objects.
            var p = Game.NewPlayer();
            var core = new GameObject("SuperManatechPart").AddComponent<DroppedSuperManatechPart>();
            core.poolObject = new GameObject("CorePool").AddComponent<PoolObject>();
            var prism = new GameObject("MultidimensionalPrism");
            var op = new GameObject("Drop").AddComponent<DropManatechPart>();
            op.transform.SetParent(prism.transform);
            int before = Object.FindObjectsOfType<PoolObject>().Length;
            op.Run(p);
            Assert.Equal(before + 2, Object.FindObjectsOfType<PoolObject>().Length);
            Assert.True(Started.Logged("prism super part: 棱镜额外掉落 2 个魔工学核心"));
        }

        [Fact]
        public void ChimerasFangPatch_ExecutionLinePlus2_5PerPoisoningUpTo10()
        {
            // Worked numbers: with _executeHealthPercent 10 and 3 Poisoning inscriptions the value
            // is 10 + 3 × 2.5 = 17.5. With 6 inscriptions the raw 10 + 15 = 25 is held at 20. Each
            // assertion follows a call to UpdateSynergy after the baseCount change.
            var p = Game.NewPlayer();
            var inv = p.playerComponents.inventory;
            inv.synergy = new Synergy();
            var fang = Game.GiveItem(p, "ChimerasFang");
            var ab = new ChimerasFang { _executeHealthPercent = 10f };
            fang.gameObject.AddComponent<ChimerasFangComponent>()._ability = ab;
            inv.synergy.inscriptions[Key.Poisoning].baseCount = 3;
            inv.UpdateSynergy();
            Assert.Equal(17.5f, ab._executeHealthPercent);
            inv.synergy.inscriptions[Key.Poisoning].baseCount = 6;
            inv.UpdateSynergy();
            Assert.Equal(20f, ab._executeHealthPercent);
        }

        [Fact]
        public void PoisonTickDamagePatch_FangDoublesThePlayersPoisonTick()
        {
            // A Poison with baseDamage 10 on a 1000-health enemy leaves it at 980 with the fang, a
            // 20 tick, against 990 in the no-fang test below. A plain fixed 10 melee hit
            // afterwards lowers health by exactly 10 to 970, so here only the poison tick is
            // doubled.
            var p = Game.NewPlayer();
            Game.GiveItem(p, "ChimerasFang");
            var e = Enemy(1000);
            new Poison(e) { baseDamage = 10 }.GiveDamage(p);
            Assert.Equal(980, e.health.currentHealth, 3);
            Assert.True(Started.Logged("chimeras fang: 毒跳 ×2（1 把）-> Enemy"));
            var d = new Damage(new Attacker(p), 10, Vector2.zero, Damage.Attribute.Fixed, Damage.AttackType.Melee, Damage.MotionType.Basic);
            e.health.TakeDamage(ref d, out _);
            Assert.Equal(970, e.health.currentHealth, 3);
            p.playerComponents.inventory.item.items.Clear(); // its 0.2 s window would boost later tests' hits
        }

        [Fact]
        public void PoisonTickDamagePatch_NoFangNoBoost()
        {
            // Same poison without the item: the tick deals its base 10, taking the enemy from 1000
            // to 990.
            var p = Game.NewPlayer();
            var e = Enemy(1000);
            new Poison(e) { baseDamage = 10 }.GiveDamage(p);
            Assert.Equal(990, e.health.currentHealth, 3);
        }

        [Fact]
        public void ContaminatedCorePatch_VanillaOffHalfPoisonReappliedWhenItEnds()
        {
            // Enforce drops the trigger's _possibility from 0.3 to 0. With duration 4 the applied
            // poison has 2 remaining, and UpdateTime(3f) still leaves 2. Clearing the applying
            // flag and pumping shows poisoned true again, which is the reapplication named in the
            // test.
            var p = Game.NewPlayer();
            var item = Game.GiveItem(p, "ContaminatedCore");
            var trig = new Trigger { _possibility = 0.3f };
            item.gameObject.AddComponent<OperationByTriggerComponent>()._ability = new OperationByTrigger { _trigger = trig };
            ContaminatedCorePatch.Enforce(item);
            Assert.Equal(0f, trig._possibility);

            var e = Enemy(1000);
            e.status.poison = new Poison(e) { duration = 4 };
            e.status.ApplyPoison(p);
            Assert.Equal(2f, e.status.poison.remainTime);
            e.status.poison.UpdateTime(3f);
            Assert.Equal(2f, e.status.poison.remainTime);
            e.status._applying[(int)CharacterStatus.Kind.Poison] = false; // the game ends the poison
            Started.Pump(0.1f);
            Assert.True(e.status.poisoned);
            p.playerComponents.inventory.item.items.Clear(); // later tests' poisons are not renewed
        }

        [Fact]
        public void HolyFootstepsPatch_RelicBecomesWisdomOnPickup()
        {
            // The item is listed in the inventory before SetOwner. Only keyword2 changes, from
            // Relic to Wisdom, while keyword1 Heirloom stays. The next test shows a Relic on a
            // differently named item is left alone.
            var p = Game.NewPlayer();
            var item = new GameObject("HolyFootsteps").AddComponent<Item>();
            item.keyword1 = Key.Heirloom;
            item.keyword2 = Key.Relic;
            p.playerComponents.inventory.item.items.Add(item);
            item.SetOwner(p);
            Assert.Equal(Key.Heirloom, item.keyword1);
            Assert.Equal(Key.Wisdom, item.keyword2);
            Assert.True(Started.Logged("holy footsteps: 圣物刻印(14) -> 智慧刻印(28)（道具 'HolyFootsteps'"));
        }

        [Fact]
        public void HolyFootstepsPatch_OtherItemKeepsRelic()
        {
            // An item named HolyGrail with Relic in keyword1, not placed in the inventory;
            // SetOwner leaves the keyword unchanged.
            var p = Game.NewPlayer();
            var item = new GameObject("HolyGrail").AddComponent<Item>();
            item.keyword1 = Key.Relic;
            item.SetOwner(p);
            Assert.Equal(Key.Relic, item.keyword1);
        }

        [Fact]
        public void ProofOfFellowshipPatch_OneSwapFillsAllFiveStacks()
        {
            // The bonus belongs to the ProofOfFellowship item through its component. Adding it to
            // the player yields one stack, and a single Refresh takes it straight to the maximum
            // of 5. The unrelated bonus goes from 1 on Add to 2 after its Refresh and a pump.
            var p = Game.NewPlayer();
            var bonus = new StackableStatBonus { _maxStack = 5 };
            Game.GiveItem(p, "ProofOfFellowship").gameObject.AddComponent<StackableStatBonusComponent>()._ability = bonus;
            var inst = (StackableStatBonus.Instance)p.ability.Add(bonus);
            Assert.Equal(1, bonus.stack);
            inst.Refresh();
            Assert.Equal(5, bonus.stack);
            // Another item's stackable bonus only gains its own stack, in the prefix and in the poll.
            var other = new StackableStatBonus { _maxStack = 5 };
            ((StackableStatBonus.Instance)p.ability.Add(other)).Refresh();
            Started.Pump(0.1f);
            Assert.Equal(2, other.stack);
        }

        [Fact]
        public void GoldenManeRapierPatch_HeldGivesPlus20PercentAttackSpeed()
        {
            // After a pump, holding the rapier gives 0.2 PercentPoint AttackSpeed. Removing the
            // rapier from the item list and pumping again brings the value back to 0, so the bonus
            // follows the item list instead of staying once applied.
            var p = Game.NewPlayer();
            var rapier = Game.GiveItem(p, "GoldenManeRapier");
            Started.Pump(0.3f);
            Assert.Equal(0.2, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.AttackSpeed), 3);
            p.playerComponents.inventory.item.items.Remove(rapier);
            Started.Pump(0.3f);
            Assert.Equal(0, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.AttackSpeed), 3);
        }

        [Fact]
        public void GoldenManeSlashPatch_EachTriggerMakesThreeSlashes()
        {
            // Run counts as the first slash. Each loop clears owner, and a pump after which owner
            // is the player again counts as a rerun. Eight pumps of 0.1 s must give exactly two
            // reruns, three slashes in all.
            var p = Game.NewPlayer();
            var slash = new GameObject("GoldenManeSlash").AddComponent<SweepAttack>();
            slash.Run(p);
            int runs = 1;
            for (int i = 0; i < 8; i++)
            {
                slash.owner = null;
                Started.Pump(0.1f);
                if (slash.owner == p) runs++;
            }
            Assert.Equal(3, runs);
        }

        [Fact]
        public void AttackPercentPatch_DoomsdayHalfAndTenPercentPerFellowshipStack()
        {
            // The expected 0.8 is 0.5 + 3 stacks × 0.1, for both physical and magic PercentPoint.
            // Had the 9-stack bonus added earlier been counted, the value would read 0.5 + 0.9 =
            // 1.4.
            var p = Game.NewPlayer();
            Game.GiveItem(p, "Doomsday");
            var fellowship = new StackableStatBonus { _maxStack = 3, stack = 3 };
            Game.GiveItem(p, "ProofOfFellowship").gameObject.AddComponent<StackableStatBonusComponent>()._ability = fellowship;
            // Another item's stackable bonus, added first, is not read as the item's stacks.
            p.ability.Add(new StackableStatBonus { _maxStack = 9, stack = 9 });
            p.ability.Add(fellowship);
            Started.Pump(0.3f);
            Assert.Equal(0.8, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage), 3);
            Assert.Equal(0.8, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);
        }

        [Fact]
        public void SylphidsWingPatch_AirborneDoublesAttackAndWindBladeCanCrit()
        {
            // Clearing isGrounded and pumping gives +1.0 PercentPoint to both physical and magic
            // attack. The damage passed to Attack starts as Fixed, projectile and item motion with
            // canCritical false. After Attack it is Physical and can crit.
            var p = Game.NewPlayer();
            Game.GiveItem(p, "SylphidsWing");
            p.movement.isGrounded = false;
            Started.Pump(0.2f);
            Assert.Equal(1.0, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage), 3);
            Assert.Equal(1.0, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);
            var d = new Damage(new Attacker(p), 10, Vector2.zero, Damage.Attribute.Fixed, Damage.AttackType.Projectile, Damage.MotionType.Item, canCritical: false);
            p.Attack(Enemy(1000), ref d);
            Assert.Equal(Damage.Attribute.Physical, d.attribute);
            Assert.True(d.canCritical);
        }

        [Fact]
        public void KendoStickPatch_HeldAddsBraveDuelHeirloom()
        {
            // After a pump, the held stick's bonusKeyword holds Brave, Duel and Heirloom in that
            // order, each with count 1.
            var p = Game.NewPlayer();
            var stick = Game.GiveItem(p, "KendoStick");
            Started.Pump(0.3f);
            Assert.Equal(new[] { Key.Brave, Key.Duel, Key.Heirloom }, stick.bonusKeyword.Select(b => b.keyword));
            Assert.All(stick.bonusKeyword, b => Assert.Equal(1, b.count));
        }

        [Fact]
        public void DarkCloudsPatch_Cooldown10AndEachSkillCutsOneSecond()
        {
            // SetOwner on an item named DarkClouds halves the trigger's 20 s cooldown to 10 and
            // turns keyword1 Mystery into ManaCycle. After a pump, a skill start with 6 s
            // remaining leaves 5, one second cut per skill.
            var p = Game.NewPlayer();
            var item = new GameObject("DarkClouds").AddComponent<Item>();
            item.keyword1 = Key.Mystery;
            var trig = new Trigger { _cooldownTime = 20f };
            item.gameObject.AddComponent<OperationByTriggerComponent>()._ability = new OperationByTrigger { _cooldownTime = 20f, _trigger = trig };
            p.playerComponents.inventory.item.items.Add(item);
            item.SetOwner(p);
            Assert.Equal(10f, trig._cooldownTime);
            Assert.Equal(Key.ManaCycle, item.keyword1);
            Started.Pump(0.6f);
            trig._remainCooldownTime = 6f;
            p.RaiseStartAction(Action(GameAction.Type.Skill));
            Assert.Equal(5f, trig._remainCooldownTime);
        }

        [Fact]
        public void DarkCloudsDiagPatch_DumpsInscriptionsAndCooldownsOnPickup()
        {
            // The item has neither keyword set and is never put in the inventory. SetOwner alone
            // produces the dump, which shows both keywords as NONE and the owner as Player.
            var p = Game.NewPlayer();
            var item = new GameObject("DarkCloudsDiag").AddComponent<Item>();
            item.gameObject.AddComponent<OperationByTriggerComponent>()._ability = new OperationByTrigger { _cooldownTime = 7f };
            item.SetOwner(p);
            Assert.True(Started.Logged("dark clouds diag: 道具 'DarkCloudsDiag' 刻印 NONE/NONE，拥有者 Player"));
        }

        [Fact]
        public void MagesManaBraceletPatch_Plus60PercentMagicWhileEffectIsOn()
        {
            // While the effect is present, magic reads +0.6 PercentPoint after a pump; once it is
            // removed, the value is 0 after the next pump.
            var p = Game.NewPlayer();
            var effect = new MagesManaBracelet();
            p.ability.Add(effect);
            Started.Pump(0.2f);
            Assert.Equal(0.6, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);
            p.ability.Remove(effect);
            Started.Pump(0.2f);
            Assert.Equal(0, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);
        }

        [Fact]
        public void BattlefieldCupPatch_MysteryToExecutionAndSkillFiresTheSlash()
        {
            // The slash runner is a child of the cup, and Enforce turns keyword2 Mystery into
            // Execution. The 31 s pump passes the keeper's interval. After it, a basic attack
            // summons nothing and a skill summons once.
            var p = Game.NewPlayer();
            var cup = new GameObject("BattlefieldCup").AddComponent<Item>();
            cup.keyword2 = Key.Mystery;
            var runner = new GameObject("Slash").AddComponent<SummonOperationRunner>();
            runner.transform.SetParent(cup.transform);
            p.playerComponents.inventory.item.items.Add(cup);
            cup.SetOwner(p);
            BattlefieldCupPatch.Enforce(cup);
            Assert.Equal(Key.Execution, cup.keyword2);
            Started.Pump(31f, 1f); // the keeper hooks a new player at most every 30 s
            p.RaiseStartAction(Action(GameAction.Type.BasicAttack));
            Assert.Equal(0, runner.summoned);
            p.RaiseStartAction(Action(GameAction.Type.Skill));
            Assert.Equal(1, runner.summoned);
        }

        private static GameAction Action(GameAction.Type type)
        {
            var a = new GameObject("Action").AddComponent<GameAction>();
            a.type = type;
            return a;
        }
    }
}
