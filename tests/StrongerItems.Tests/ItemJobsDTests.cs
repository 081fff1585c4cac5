/*
 * Exercises the plugin's per-item jobs one item at a time, against the single running plugin that
 * Started holds for the whole process. Each test builds a fresh run through NewRun and sets up the
 * item or the abilities it carries. It then advances frames with Started.Pump so the per-frame
 * jobs get their turn. Finally it checks rewritten fields, final stats to six places, and lines in
 * the probe log. Hit and TakeFrom build 10-point physical melee damage, one dealt by the player
 * and one taken by it. OmenBranchDiagPatch needs no player, so it skips the run reset.
 */
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Abilities.Items;
using Characters.Abilities.Weapons.Gambler;
using Characters.Abilities.Weapons.Skeleton_Sword;
using Characters.Actions;
using Characters.Actions.Constraints;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations;
using UnityEngine;
using Xunit;

namespace StrongerItems.Tests
{
    public class ItemJobsDTests
    {
        [Fact]
        public void TreasureChestAutoOpenPatch()
        {
            var player = NewRun();
            // The chest starts unopened and nobody touches it, so any opening must come from the
            // job itself.
            var chest = new GameObject("Chest").AddComponent<Level.TreasureChest>();
            Started.Pump(0.5f);
            // The chest is still shut after about 0.5 s of frames and open by about 1.2 s, so the
            // auto-open delay falls between the two. The recorded opener must be this run's
            // player.
            Assert.False(chest.opened);
            Started.Pump(0.7f);
            Assert.True(chest.opened);
            Assert.Same(player, chest.openedBy);
            Assert.True(Started.Logged("auto chest: 已自动开启宝物宝箱 ✓"));
        }

        [Fact]
        public void VeiledMaskPatch()
        {
            var pl = NewRun();
            var mask = Game.GiveItem(pl, "VeiledMask");
            // This puts a −0.2 PercentPoint crit-chance penalty on the mask. After one tick the
            // job has emptied that list and the player's final crit damage reads 1.70.
            mask._stat = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, -0.2));
            Started.Pump(0.3f);
            Assert.Empty(mask._stat.values);
            Assert.Equal(1.70, pl.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
            var d = Hit(pl, Damage.MotionType.Basic);
            // Forcing the critical keeps the check free of chance.
            d.guaranteedCritical = true;
            pl.Attack(Game.NewEnemy(), ref d);
            // The lowered bonus shows only after the next tick: this one critical hit takes 1.70
            // down to 1.66, a 0.04 drop.
            Started.Pump(0.3f);
            Assert.Equal(1.66, pl.stat.GetFinal(Stat.Kind.CriticalDamage), 6);
            Assert.True(Started.Logged("veiled mask: 暴击命中 ⇒ 暴击伤害加成 70% -> 66%"));
        }

        [Fact]
        public void AbsoluteZeroPatch()
        {
            var pl = NewRun();
            pl.playerComponents.inventory.synergy = new Synergy();
            // Three AbsoluteZero inscriptions are set; after a tick, freezing an enemy leaves the
            // player's final magic attack at 1.14.
            pl.playerComponents.inventory.synergy.inscriptions[Inscription.Key.AbsoluteZero].baseCount = 3;
            Started.Pump(0.3f);
            pl.GiveStatus(Game.NewEnemy(), new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
            Assert.Equal(1.14, pl.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
            // The original 15 s basic-attack freeze ability is taken off again whenever the bonus is recomputed.
            var step1 = new GameObject("Step1").AddComponent<AbilityComponent<AbilityBuff>>();
            step1._ability = new AbilityBuff();
            var az = new GameObject("AbsoluteZero").AddComponent<AbsoluteZero>();
            // The component needs its character and step-1 ability set by hand so UpdateBonus has
            // an ability on the player to take off.
            az.character = pl;
            az._step1Ability = step1;
            az.UpdateBonus(true, false);
            Assert.False(pl.ability.Contains(step1._ability));
        }

        [Fact]
        public void OmenBranchDiagPatch()
        {
            Started.Ensure();
            var enemy = Game.NewEnemy();
            // The enemy's name and the damage key both appear in the diagnostic line checked
            // below.
            enemy.name = "OmenDummy";
            var d = new Damage(default, 100, Vector2.zero, Damage.Attribute.Magic, Damage.AttackType.Melee, Damage.MotionType.Item, key: "omen_branch_1");
            // The diagnostic leaves the damage alone: all 100 base points are dealt.
            enemy.health.TakeDamage(ref d, out double dealt);
            Assert.Equal(100, dealt, 6);
            Assert.True(Started.Logged("omen branch diag: 命中 'OmenDummy' key='omen_branch_1' base=100"));
        }

        [Fact]
        public void ChosenThiefTwinSwordsPatch()
        {
            var pl = NewRun();
            var swords = Game.GiveItem(pl, "TheChosenThiefsTwinSwords");
            // Builds the daggers ability by hand. It has an owner buff and a target ability
            // holding a HitBomb at multiplier 0.2 with a 500 cap. The ability is attached to the
            // swords' GameObject and added to the player.
            var owner = new GameObject("Owner").AddComponent<AbilityComponent<AbilityBuff>>();
            owner._ability = new AbilityBuff();
            var bomb = new GameObject("Bomb").AddComponent<AbilityComponent<HitBomb>>();
            bomb._ability = new HitBomb { _hitDamageMultiplier = 0.2f, _maxDamage = 500f };
            var daggers = new ChosenThiefDaggers { _ownerAbility = owner };
            daggers._targetAbility._components = new AbilityComponent[] { bomb };
            swords.gameObject.AddComponent<ChosenThiefDaggersComponent>()._ability = daggers;
            pl.ability.Add(daggers);
            var enemy = Game.NewEnemy();
            // A single basic hit lands the bomb ability on the enemy.
            var d = Hit(pl, Damage.MotionType.Basic);
            pl.Attack(enemy, ref d);
            Started.Pump(0.3f);
            Assert.True(enemy.ability.Contains(bomb._ability));
            // After the tick both physical and magic attack read 1.7.
            Assert.Equal(1.7, pl.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(1.7, pl.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
            // A hit before the first tick after pickup still leaves the HitBomb fields to the tick.
            Assert.Equal(0.4f, bomb._ability._hitDamageMultiplier, 4);
            Assert.Equal(1e9f, bomb._ability._maxDamage);
        }

        [Fact]
        public void ChosenWarriorsArmorPatch()
        {
            var pl = NewRun();
            Game.GiveItem(pl, "TheChosenWarriorsArmor");
            // A boss exists only while the Map appears and the first frames pass. It is destroyed
            // in finally so later tests never see a boss.
            var boss = Game.NewCharacter("Boss", Character.Type.Boss);
            try
            {
                new GameObject("Map").AddComponent<Level.Map>();
                Started.Pump(0.2f);
            }
            finally { Object.Destroy(boss.gameObject); }
            // Entering that map with a boss present gave a 40-point shield and 1.4 on both attack
            // stats.
            Assert.Equal(40, pl.health.shield.amount, 6);
            Assert.Equal(1.4, pl.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(1.4, pl.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
            // These are two 10-point hits from opposite sides; the one from x = 3 must deal
            // exactly half of the one from x = −3.
            double front = TakeFrom(pl, Game.NewEnemy(new Vector3(3, 0, 0)));
            double back = TakeFrom(pl, Game.NewEnemy(new Vector3(-3, 0, 0)));
            Assert.Equal(back * 0.5, front, 6);
        }

        [Fact]
        public void ChosenHerosCircletPatch()
        {
            var pl = NewRun();
            // The next tick triples both fields: 0.1 becomes 0.3 and 0.2 becomes 0.6.
            var circlet = new ChosenHerosCirclet { _triggerHealthPercent = 0.1f, _recoverMaxPercent = 0.2f };
            pl.ability.Add(circlet);
            Started.Pump(0.3f);
            Assert.Equal(0.3f, circlet._triggerHealthPercent);
            Assert.Equal(0.6f, circlet._recoverMaxPercent);
        }

        [Fact]
        public void SymbolOfToughnessPatch()
        {
            var pl = NewRun();
            // Three shield points and a 0.135 per-shield multiplier are set up. Yet for the
            // toughness_shockwave key, OnGiveDamage must leave the damage multiplier at 1.0.
            pl.health.shield.amount = 3;
            var inst = new SymbolOfToughness.Instance(pl, new SymbolOfToughness { _damageMultiplierPerShield = 0.135f });
            var d = Hit(pl, Damage.MotionType.Item);
            d.key = "toughness_shockwave";
            inst.OnGiveDamage(Game.NewEnemy(), ref d);
            Assert.Equal(1.0, d.multiplier);
            Assert.True(Started.Logged("symbol of toughness: 跳过原版倍率乘区 ✓（key='toughness_shockwave'"));
        }

        [Fact]
        public void SurvivalKnifePatch()
        {
            var pl = NewRun();
            // A range check on an object 10000 units away from everything must still pass.
            var far = new GameObject("Far") { transform = { position = new Vector3(10000, 10000, 0) } };
            Assert.True(far.AddComponent<EnemyWithinRangeConstraint>().Pass());
            // A Skill-type Action under the player holds a child ApplyStatus that wounds at chance
            // 10; the tick raises that chance to 100.
            var skill = new GameObject("Skill").AddComponent<Action>();
            skill.type = Action.Type.Skill;
            skill.transform.SetParent(pl.transform);
            var wound = new GameObject("Wound").AddComponent<ApplyStatus>();
            wound.transform.SetParent(skill.transform);
            wound._status = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound);
            wound._chance = 10;
            Started.Pump(0.3f);
            Assert.Equal(100, wound._chance);
        }

        [Fact]
        public void MummyGunPatch()
        {
            var pl = NewRun();
            var a = new MummyPassive.GunMap { key = "Gun_A", ammo = 30 };
            var b = new MummyPassive.GunMap { key = "Gun_B", ammo = 20 };
            var gauge = new GameObject("Ammo").AddComponent<ValueGauge>();
            // The gauge starts at 10 of 30. Gun A, the one in hand, carries 30 ammo and gun B
            // carries 20.
            gauge.maxValue = 30;
            gauge.Set(10);
            var mummy = new MummyPassive { _gunMaps = new[] { a, b }, _current = a, _gauge = gauge };
            pl.ability.Add(mummy);
            // Picked up before any tick has synced the held gun: it still gets its 10%.
            mummy.PickUpWeapon("Gun_B");
            // Picking up Gun_B keeps A in hand and adds 10% of the gauge's 30 maximum, so 10 + 3 =
            // 13. Meanwhile B's own ledger fills to its 20.
            Assert.Same(a, mummy._current);
            Assert.Equal(13f, gauge.currentValue);
            Assert.True(Started.Logged("mummy gun: 拾取 'Gun_B' ⇒ 该枪补满 20"));
            // The next tick keeps Gun_B's full ledger, so the down key switches to it.
            Started.Pump(0.3f);
            // One 0.1 s frame with the down key held switches to B, and the gauge then shows B's
            // 20.
            var input = pl.gameObject.AddComponent<Characters.Controllers.PlayerInput>();
            input.down._wasPressed = true;
            Started.Pump(0.1f);
            input.down._wasPressed = false;
            Assert.Same(b, mummy._current);
            Assert.Equal(20f, gauge.currentValue);
        }

        [Fact]
        public void OliveTreeCudgelPatch()
        {
            var pl = NewRun();
            var cudgel = Game.GiveItem(pl, "OliveTreeCudgel");
            // The test starts from Brave and Duel; only the first keyword is expected to change.
            cudgel.keyword1 = Inscription.Key.Brave;
            cudgel.keyword2 = Inscription.Key.Duel;
            // With only a +2.0 Percent magic bonus attached, the first keyword becomes Wisdom.
            pl.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, 2.0)));
            Started.Pump(0.6f);
            Assert.Equal(Inscription.Key.Wisdom, cudgel.keyword1);
            Assert.Equal(Inscription.Key.Duel, cudgel.keyword2);
            // Adding +4.0 Percent physical, more than the magic bonus, turns it back to Brave.
            pl.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, 4.0)));
            Started.Pump(0.6f);
            Assert.Equal(Inscription.Key.Brave, cudgel.keyword1);
        }

        [Fact]
        public void SkeletonSwordPatch()
        {
            var pl = NewRun();
            // Chances start at 10 and 50. With a legendary Skeleton_Sword wielded, the tick raises
            // them to 20 and 70 and lets Skill hits count.
            var sword = new Skeleton_SwordPassive { _chance = 10, _chanceWithBonus = 50 };
            pl.ability.Add(sword);
            Game.Gauge(Game.Wield(pl, "Skeleton_Sword", Characters.Rarity.Legendary));
            Started.Pump(0.6f);
            Assert.Equal(20, sword._chance);
            Assert.Equal(70, sword._chanceWithBonus);
            Assert.True(sword._motionTypeFilter[Damage.MotionType.Skill]);
            var enemy = Game.NewEnemy();
            var wound = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound);
            // Two wounds leave physical attack at 1.1. ResetGame plus a tick takes it back to 1.0,
            // so the stacks last only for the run.
            pl.GiveStatus(enemy, wound);
            pl.GiveStatus(enemy, wound);
            Assert.Equal(1.1, pl.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
            Services.Service.Instance.levelManager.ResetGame();
            Started.Pump(0.6f);
            Assert.Equal(1.0, pl.stat.GetFinal(Stat.Kind.PhysicalAttackDamage), 6);
        }

        [Fact]
        public void WizardManaPatch()
        {
            var pl = NewRun();
            var gauge = Game.Gauge(Game.Wield(pl, "Wizard_3", Characters.Rarity.Legendary));
            // The tick lifts the 150 maximum to 250.
            gauge.maxValue = 150;
            Started.Pump(0.3f);
            Assert.Equal(250f, gauge.maxValue);
            var enemy = Game.NewEnemy();
            var d = Hit(pl, Damage.MotionType.Basic);
            // One basic hit fills 6 mana.
            pl.Attack(enemy, ref d);
            Assert.Equal(6f, gauge.currentValue);
            var burn = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Burn);
            // Two burns give 1.08 magic attack.
            pl.GiveStatus(enemy, burn);
            pl.GiveStatus(enemy, burn);
            Assert.Equal(1.08, pl.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
        }

        [Fact]
        public void GamblerPatch()
        {
            var pl = NewRun();
            var chips = new GameObject("Chips").AddComponent<ValueGauge>();
            // Four chips, with 0.1 skill attack speed and 0.05 extra damage per stack.
            chips.Set(4);
            var perStack = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillAttackSpeed, 0.1));
            var passive = new GamblerPassive { _stackGauge = chips, _statPerStack = perStack, _additionalDamagePercentPerStack = 0.05f };
            pl.ability.Add(passive);
            // After the tick, magic attack is 1.4, crit chance 1.2 and skill attack speed 3.0. The
            // per-stack damage is doubled to 0.1 and the given per-stack speed value is zeroed.
            Started.Pump(0.6f);
            Assert.Equal(1.4, pl.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
            Assert.Equal(1.2, pl.stat.GetFinal(Stat.Kind.CriticalChance), 6);
            Assert.Equal(3.0, pl.stat.GetFinal(Stat.Kind.SkillAttackSpeed), 6);
            Assert.Equal(0.1f, passive._additionalDamagePercentPerStack);
            Assert.Equal(0, perStack.values[0].value);
        }

        // A new run, as the game starts one: ResetGame clears every job's run state (say a buff window left open by another test).
        private static Character NewRun()
        {
            // Ensure comes first so the plugin runs before the run is reset and the player is
            // made.
            Started.Ensure();
            Services.Service.Instance.levelManager.ResetGame();
            return Game.NewPlayer();
        }

        /// <summary>
        /// Builds 10 physical melee damage from the player with the given motion type, not yet
        /// dealt.
        /// </summary>
        private static Damage Hit(Character pl, Damage.MotionType motion) =>
            new Damage(new Attacker(pl), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, motion);

        private static double TakeFrom(Character pl, Character attacker)
        {
            // Builds 10 physical basic damage from the attacker into the player; dealt is what
            // remains after the player's own handling of the hit.
            var d = new Damage(new Attacker(attacker), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            pl.health.TakeDamage(ref d, out double dealt);
            return dealt;
        }
    }
}
