/*
 * Tests the second group of item, weapon and essence changes by building players, enemies, items
 * and essences with bare components and checking pools, stats, cooldowns, statuses and log lines.
 * Started.Pump advances time so timed patches apply and timed buffs expire, and several tests pump
 * past earlier windows first so leftover effects do not leak in. The helper Hit routes damage
 * through Attacker.Attack, Skill makes a skill action under the owner with a set remaining
 * cooldown, Essence puts a quintessence in the owner's inventory, and Carriers counts living
 * treasure carriers.
 */
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Customs;
using Characters.Abilities.Essences;
using Characters.Abilities.Items;
using Characters.Abilities.Weapons.GrimReaper;
using Characters.Cooldowns;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using UnityEngine;
using Xunit;
using GameAction = Characters.Actions.Action;
using static StrongerItems.Tests.Game;

namespace StrongerItems.Tests
{
    public class ItemJobsCTests
    {
        [Fact]
        public void DoomsdayPatch_PoolCountsPhysicalMagicAndFixedOnce()
        {
            var p = Game.NewPlayer();
            Started.Pump(1.3f); // past any explosion guard
            var inst = (Doomsday.Instance)p.ability.Add(new Doomsday());
            var e = Enemy(1000);
            Hit(p, e, 10, Damage.Attribute.Physical);
            Hit(p, e, 20, Damage.Attribute.Magic);
            Hit(p, e, 30, Damage.Attribute.Fixed);
            Assert.Equal(60, inst._stackedDamage, 3);
            Assert.True(Started.Logged("doomsday: Magic 伤害 20 计入天启池"));
        }

        [Fact]
        public void DoomsdayPerTarget_ExplosionHitsEveryEnemyForHalfThePool()
        {
            var p = Game.NewPlayer();
            Started.Pump(1.3f);
            var inst = (Doomsday.Instance)p.ability.Add(new Doomsday());
            inst._stackedDamage = 200;
            Character a = Enemy(1000), b = Enemy(1000);
            double ha = a.health.currentHealth, hb = b.health.currentHealth;
            inst.Explode();
            Assert.Equal(100, ha - a.health.currentHealth, 3);
            Assert.Equal(100, hb - b.health.currentHealth, 3);
            Assert.Equal(0, inst._stackedDamage);
            Assert.Equal(0, inst._explodeCount); // the stand-in body was skipped
        }

        [Fact]
        public void DoomsdayTriggerPatch_FirstHitOpensWindowAndBlowsWhenHalfPoolBeatsTopEnemy()
        {
            var p = Game.NewPlayer();
            var item = Game.GiveItem(p, "Doomsday");
            var ab = new Doomsday();
            item.gameObject.AddComponent<DoomsdayComponent>()._ability = ab;
            Started.Pump(1.3f);
            Assert.Equal(11f, ab.duration); // window 11 s (DoomsdayPatch.Enforce via tweak enforcement)
            Character a = Enemy(100), b = Enemy(100);
            double ha = a.health.currentHealth, hb = b.health.currentHealth;
            Hit(p, a, 1e7, Damage.Attribute.Physical);
            // Enemy b only takes explosion damage, so its loss is half of a's, and equality shows
            // a single explosion.
            Assert.Equal((ha - a.health.currentHealth) * 0.5, hb - b.health.currentHealth, 3); // one explosion
            Assert.Null(p.ability.GetInstance(ab));
            Assert.True(Started.Logged("doomsday trigger: 触发天启 ⇒ 立即进入 22 秒冷却"));
            Assert.True(Started.Logged("doomsday trigger: 天启爆炸结束"));
        }

        [Fact]
        public void GrimReaperPatch_SoulsBoostSpeedHarvestAndSkillKillsLeaveASoul()
        {
            var p = Game.NewPlayer();
            // The current weapon's GameObject is named GrimReaper so the patch finds the wielded
            // weapon.
            p.playerComponents.inventory.weapon.current = new GameObject("GrimReaper").AddComponent<Weapon>();
            var passive = new GrimReaperPassive { stack = 600, _grimReaperSoul = new GameObject("Soul").AddComponent<GrimReaperSoul>() };
            var harvest = new GrimReaperHarvestPassive { _stack = 10 };
            p.ability.Add(passive);
            p.ability.Add(harvest);
            Started.Pump(0.3f);
            Assert.Equal(3.0, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.SkillAttackSpeed), 3);
            Assert.Equal(0.1, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);

            var e = Enemy(1000);
            // The collider is set on the enemy before the Harvest-keyed skill hit.
            e.collider = e.gameObject.AddComponent<BoxCollider2D>();
            var d = new Damage(new Attacker(p), 1, Vector2.zero, Damage.Attribute.Magic, Damage.AttackType.Melee, Damage.MotionType.Skill, "Harvest");
            e.health.TakeDamage(ref d, out _);
            Assert.Equal(29, harvest._stack); // +19 here, the game's own hit adds the 20th

            // Marks the enemy's type as eligible so the soul spawn depends only on the skill kill.
            passive._characterType[e.type] = true;
            var kill = new Damage(new Attacker(p), 1, Vector2.zero, Damage.Attribute.Magic, Damage.AttackType.Melee, Damage.MotionType.Skill);
            passive.OnKilledEnemy(e, ref kill);
            Assert.Equal(1, passive._grimReaperSoul.spawned);
            Assert.True(Started.Logged("grim reaper: 技能击杀 ⇒ 必定生成灵魂"));
        }

        [Fact]
        public void LivingArmorPatch_EnergyScalesWithSkillCooldownSpeedAndSwapRefills()
        {
            var p = Game.NewPlayer();
            var w = new GameObject("LivingArmor").AddComponent<Weapon>();
            var g = w.gameObject.AddComponent<ValueGauge>();
            w._gauge = g;
            p.playerComponents.inventory.weapon.current = w;
            p.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.SkillCooldownSpeed, 1.5)));
            g.Add(10f);
            Assert.Equal(15f, g.currentValue, 3);
            Started.Pump(0.1f);
            var swap = new GameObject("Swap").AddComponent<GameAction>();
            swap.type = GameAction.Type.Swap;
            p.RaiseStartAction(swap);
            Assert.Equal(100f, g.currentValue, 3);
        }

        [Fact]
        public void BansheePatch_UseAppliesAttentivenessThatDoublesMagicAndEndsAfterThreeHits()
        {
            var p = Game.NewPlayer();
            var q = Essence(p, "Banshee");
            q.gameObject.AddComponent<AbilityComponent<Attentiveness>>()._ability = new Attentiveness { _maxCount = 1 };
            var e = Enemy(1000, new Vector3(3, 0, 0));
            // Layer 10 and a collider are set before Use, since Use is given no target and has to
            // find the enemy itself.
            e.gameObject.layer = 10;
            e.gameObject.AddComponent<BoxCollider2D>();
            q.Use();
            var inst = e.ability.GetInstanceByInstanceType<Attentiveness.Instance>();
            Assert.NotNull(inst);
            Assert.Equal(3, inst._maxcount);
            for (int i = 0; i < 3; i++)
            {
                var d = new Damage(new Attacker(p), 10, Vector2.zero, Damage.Attribute.Magic, Damage.AttackType.Melee, Damage.MotionType.Basic);
                e.health.TakeDamage(ref d, out double dealt);
                Assert.Equal(20, dealt, 3);
            }
            Assert.Null(e.ability.GetInstanceByInstanceType<Attentiveness.Instance>());
        }

        [Fact]
        public void ShadowKnightsPatch_CooldownFortyAndEssenceHitsStackPhysical()
        {
            var p = Game.NewPlayer();
            var q = Essence(p, "ShadowKnights");
            q._cooldown._cooldownTime = 60;
            q.Use();
            Assert.Equal(40f, q._cooldown._cooldownTime);
            var e = Enemy(1000);
            var d = new Damage(new Attacker(p), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Quintessence);
            e.health.TakeDamage(ref d, out _);
            var skill = new Damage(new Attacker(p), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Skill);
            e.health.TakeDamage(ref skill, out _);
            Started.Pump(0.3f);
            Assert.Equal(1.02, p.stat.Get(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage), 3);
            Started.Pump(10.3f);
            Assert.Equal(1.0, p.stat.Get(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage), 3);
        }

        [Fact]
        public void SpecterPatch_SpecterVictimDyingResetsSkillCooldowns()
        {
            var p = Game.NewPlayer();
            var skill = Skill(p, 5);
            var e = Enemy(100);
            var specter = new Specter();
            e.ability.Add(specter);
            e.health.Die();
            e.ability.Remove(specter);
            Assert.Equal(0f, skill.cooldown.time.remainTime);
            Assert.True(Started.Logged("specter: ★状态在期被击杀"));
        }

        [Fact]
        public void SpecterPatch_LivingHostKeepsCooldowns()
        {
            var p = Game.NewPlayer();
            var skill = Skill(p, 5);
            var e = Enemy(100);
            var specter = new Specter();
            e.ability.Add(specter);
            e.ability.Remove(specter);
            Assert.Equal(5f, skill.cooldown.time.remainTime);
        }

        [Fact]
        public void SuonisioPatch_CooldownSixtyAndUseAmplifiesHigherAttack()
        {
            var p = Game.NewPlayer();
            var q = Essence(p, "Suonisio");
            q._cooldown._cooldownTime = 90;
            p.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, 2.0)));
            q.Use();
            Started.Pump(0.3f);
            Assert.Equal(60f, q._cooldown._cooldownTime);
            Assert.Equal(3.0, p.stat.Get(Stat.Category.Percent, Stat.Kind.MagicAttackDamage), 3); // magic was the higher side
            Started.Pump(10.2f);
            Assert.Equal(2.0, p.stat.Get(Stat.Category.Percent, Stat.Kind.MagicAttackDamage), 3);
        }

        [Fact]
        public void TrollPatch_UseGivesCritDamageForFiveSeconds()
        {
            var p = Game.NewPlayer();
            Essence(p, "Troll").Use();
            Started.Pump(0.3f);
            Assert.Equal(0.3, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage), 3);
            Started.Pump(5.2f);
            Assert.Equal(0.0, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage), 3);
        }

        [Fact]
        public void TrollPatch_OtherEssenceGivesNothing()
        {
            var p = Game.NewPlayer();
            Started.Pump(5.6f); // past any earlier Troll window
            Essence(p, "Fire").Use();
            Started.Pump(0.3f);
            Assert.Equal(0.0, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage), 3);
        }

        [Fact]
        public void ImpPatch_ImpsAlwaysBurnAndUseBurnsEnemiesAround()
        {
            Started.Ensure();
            var go = new GameObject("Imp");
            // The components are attached while the object is inactive, so the chance is already
            // set when activation runs.
            go.SetActive(false);
            var ability = new ApplyStatusOnGaveDamage { _chance = 30 };
            go.AddComponent<ApplyStatusOnGaveDamageComponent>()._ability = ability;
            go.AddComponent<Character>().type = Character.Type.Summoned;
            go.SetActive(true);
            Assert.Equal(100, ability._chance);

            var p = Game.NewPlayer();
            var e = Enemy(100, new Vector3(5, 0, 0));
            e.gameObject.layer = 10;
            e.gameObject.AddComponent<BoxCollider2D>();
            var other = Essence(p, "Fire");
            // An essence whose description mentions impact damage does not burn, but the Imp
            // essence burns the enemy 5 units away.
            other.activeDescription = "Deals impact damage";
            other.Use();
            Assert.False(e.status.burning);
            Essence(p, "Imp").Use();
            Assert.True(e.status.burning);
        }

        [Fact]
        public void HareubangPatch_BigCooldownSpeedBuffGivesSeventyPercentAttack()
        {
            var p = Game.NewPlayer();
            Essence(p, "Hareubang");
            p.ability.Add(new StatBonus { _stat = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.CooldownSpeed, 3.0)) });
            Started.Pump(0.3f);
            Assert.Equal(0.7, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage), 3);
            Assert.Equal(0.7, p.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 3);
        }

        [Fact]
        public void DarkPriestsRobesPatch_ShieldNoLongerWaitsForLowHealth()
        {
            var p = Game.NewPlayer();
            var go = new GameObject("DarkPriestsRobes");
            var robes = new DarkPriestsRobes();
            go.AddComponent<DarkPriestsRobesComponent>()._ability = robes;
            var item = go.AddComponent<Characters.Gear.Items.Item>();
            p.playerComponents.inventory.item.items.Add(item);
            item.SetOwner(p);
            Assert.Equal(1f, robes._triggerHealthPercent);
        }

        [Fact]
        public void CretanBullPatch_TreasureMysteryAndOneTreasureEnemyPerRoom()
        {
            var p = Game.NewPlayer();
            var inv = p.playerComponents.inventory;
            // A fresh synergy with two Treasure inscriptions and a Map object are set up first,
            // since the patch reads both.
            inv.synergy = new Synergy();
            inv.synergy.inscriptions[Inscription.Key.Treasure].baseCount = 2;
            new GameObject("Map").AddComponent<Level.Map>();
            var go = new GameObject("CretanBull");
            var original = new StatBonus();
            go.AddComponent<AbilityComponent<StatBonus>>()._ability = original;
            p.ability.Add(original);
            var item = go.AddComponent<Characters.Gear.Items.Item>();
            inv.item.items.Add(item);
            item.SetOwner(p);
            Assert.Equal(Inscription.Key.Treasure, item.keyword1);
            Assert.Equal(Inscription.Key.Mystery, item.keyword2);
            Enemy(100);
            int before = Carriers();
            Started.Pump(0.6f);
            Assert.False(p.ability.Contains(original));
            Assert.Equal(before + 1, Carriers());
        }

        /// <summary>
        /// Counts only living characters carrying treasure, so dead carriers do not count.
        /// </summary>
        private static int Carriers() => Object.FindObjectsOfType<Character>().Count(c => c.carryingTreasure && !c.health.dead);

        private static void Hit(Character attacker, Character target, double amount, Damage.Attribute attribute)
        {
            var d = new Damage(new Attacker(attacker), amount, Vector2.zero, attribute, Damage.AttackType.Melee, Damage.MotionType.Basic);
            attacker.Attack(target, ref d);
        }

        private static GameAction Skill(Character owner, float remain)
        {
            var skill = new GameObject("Skill").AddComponent<GameAction>();
            // The skill is parented under the owner with a 10 s cooldown and the given remaining
            // time, so cooldown resets can be read from remainTime.
            skill.transform.SetParent(owner.transform);
            skill.type = GameAction.Type.Skill;
            skill.cooldown = new CooldownSerializer { _cooldownTime = 10 };
            skill.cooldown.Serialize();
            skill.cooldown.time.remainTime = remain;
            return skill;
        }

        private static Quintessence Essence(Character owner, string name)
        {
            var q = new GameObject(name).AddComponent<Quintessence>();
            // The essence is owned by the character and listed in its quintessence inventory, but
            // not used; tests call Use themselves.
            q.owner = owner;
            owner.playerComponents.inventory.quintessence.items.Add(q);
            return q;
        }
    }
}
