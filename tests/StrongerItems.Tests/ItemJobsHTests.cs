/*
 * Continues the item, essence, spirit and upgrade patch checks in the same way. Each test uses a
 * fresh player, objects named after game content, and time advanced with Started.Pump. Assertions
 * read stat values in the Percent category, where 1.0 means no change, and in PercentPoint, where
 * 0 means none, along with patched fields and log lines. Sweep, Essence and Upgrade build the
 * attack, essence and upgrade objects the tests need. The last test chains several upgrades on the
 * same players and restores the map instance and bone balance it changes.
 */
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Essences;
using Characters.Abilities.Items;
using Characters.Abilities.Spirits;
using Characters.Abilities.Triggers;
using Characters.Abilities.Upgrades;
using Characters.Gear.Quintessences;
using Characters.Gear.Upgrades;
using Characters.Operations;
using Characters.Operations.Attack;
using Level;
using UnityEngine;
using Xunit;
using GameAction = Characters.Actions.Action;
using Kind = Characters.Stat.Kind;
using Cat = Characters.Stat.Category;
using static StrongerItems.Tests.Game;

namespace StrongerItems.Tests
{
    public class ItemJobsHTests
    {
        [Fact]
        public void SpiritAttackIntervalPatch_HalvesTheSpiritsInterval()
        {
            var p = Game.NewPlayer();
            // The spirit sits on a child named Body under a root named SylphidWindSpirit;
            // Initialize takes _attackInterval from 2 to 1.
            var spirit = Child<Spirit>(new GameObject("SylphidWindSpirit").transform, "Body");
            spirit._attackInterval = 2f;
            spirit.Initialize(p);
            Assert.Equal(1f, spirit._attackInterval);
            Assert.True(Started.Logged("spirit interval: 'SylphidWindSpirit' _attackInterval 2s -> 1s"));
        }

        [Fact]
        public void FrostGiantsLeatherPatch_Protection20Cooldown10_FreezeRaisesMagic()
        {
            // SetOwner rewrites the ability's 5 s buff time to 20 and its 30 s cooldown to 10.
            // With one item, one freeze reads magic Percent 1.04. After a second item and a second
            // freeze the value reads 1.16.
            var p = Game.NewPlayer();
            var item = Game.GiveItem(p, "FrostGiantsLeather");
            var ab = new FrostGiantsLeather { _buffTime = 5f, _cooldownTime = 30f };
            Child<FrostGiantsLeatherComponent>(item, "Ability")._ability = ab;
            item.SetOwner(p);
            Assert.Equal(20f, ab._buffTime);
            Assert.Equal(10f, ab._cooldownTime);
            new FrostGiantsLeather.Instance(p, ab).AttachBuff();
            p.GiveStatus(Game.NewEnemy(), new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
            Assert.Equal(1.04, p.stat.Get(Cat.Percent, Kind.MagicAttackDamage), 6);
            Assert.True(Started.Logged("frost giants leather: froze 'Enemy' -> magic attack x1.04"));
            Game.GiveItem(p, "FrostGiantsLeather");
            p.GiveStatus(Game.NewEnemy(), new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
            Assert.Equal(1.16, p.stat.Get(Cat.Percent, Kind.MagicAttackDamage), 6);
        }

        [Fact]
        public void FrostWitchsStaffPatch_Cooldown0_2_MaxStacksMagicX1_1()
        {
            var p = Game.NewPlayer();
            // SetOwner cuts the trigger cooldown from 1 to 0.2. A full 10/10 stack gives magic
            // Percent 1.1 after a pump. With a second staff, the stack is emptied and refilled
            // across two pumps so the bonus is set again, and it then reads 1.2, or 0.1 per staff.
            var item = Game.GiveItem(p, "FrostWitchsStaff");
            var trig = Child<OnApplyStatusComponent>(item, "Trigger")._trigger;
            trig._cooldownTime = 1f;
            var stack = new StackableStatBonus { _maxStack = 10, stack = 10 };
            Child<StackableStatBonusComponent>(item, "Stacks")._ability = stack;
            item.SetOwner(p);
            Assert.Equal(0.2f, trig._cooldownTime);
            Started.Pump(0.5f);
            Assert.Equal(1.1, p.stat.Get(Cat.Percent, Kind.MagicAttackDamage), 6);
            Assert.True(Started.Logged("frost witch staff: max-stack magic bonus ON"));
            Game.GiveItem(p, "FrostWitchsStaff");
            stack.stack = 0;
            Started.Pump(0.5f);
            stack.stack = 10;
            Started.Pump(0.5f);
            Assert.Equal(1.2, p.stat.Get(Cat.Percent, Kind.MagicAttackDamage), 6);
        }

        [Fact]
        public void MagicalPocketWatchPatch_Plus40PercentMagic()
        {
            var p = Game.NewPlayer();
            // After a pump the watch adds 0.4 PercentPoint magic.
            Game.GiveItem(p, "MagicalPocketWatch");
            Started.Pump(0.5f);
            Assert.Equal(0.4, p.stat.Get(Cat.PercentPoint, Kind.MagicAttackDamage), 6);
            Assert.True(Started.Logged("magical pocket watch: 魔法攻击力 +40%（加算）已挂到"));
        }

        [Fact]
        public void LandingGracePatch_AirEffectLastsOneSecondAfterLanding()
        {
            // The air ability's effect is the trigger component. After a jump and then a landing,
            // the effect is still on the player 0.6 s later and gone after 1.2 s, so the 1 s grace
            // ends between the two checks.
            var p = Game.NewPlayer();
            var item = Game.GiveItem(p, "Rosary");
            var air = Child<AirAndGroundAbility>(item, "Air");
            air._type = AirAndGroundAbility.Type.Air;
            air._owner = p;
            var effect = Child<OperationByTriggerComponent>(item, "Effect");
            effect._ability = new OperationByTrigger();
            air._abilityComponent = effect;
            air.OnJump();
            air.OnGrounded();
            Started.Pump(0.6f);
            Assert.True(p.ability.Contains(effect._ability));
            Started.Pump(0.6f);
            Assert.False(p.ability.Contains(effect._ability));
            Assert.True(Started.Logged("landing grace: 'Rosary' 落地宽限 1s 到期"));
        }

        [Fact]
        public void SymbolOfDeathPatch_Crit10_FullStackBurstTakenOver()
        {
            var p = Game.NewPlayer();
            // Holding the item gives +0.1 PercentPoint crit. Refreshing a mark at 4 of 5 stacks
            // resets it to 0 at once. After a pump, with _attackDamage 10, the enemy's health
            // reads 50 and the burst is logged.
            var item = Game.GiveItem(p, "SymbolOfDeath");
            Started.Pump(0.3f);
            Assert.Equal(0.1, p.stat.Get(Cat.PercentPoint, Kind.CriticalChance), 6);
            var e = Game.NewEnemy();
            var ab = new OmenMisfortune { _maxStack = 5, _ownerItem = item, _hitInfo = new HitInfo(Damage.AttackType.Additional) };
            ab._attackDamage.value = 10;
            var mark = new OmenMisfortune.Instance(e, ab) { _stack = 4 };
            mark.Refresh();
            Assert.Equal(0, mark._stack);
            Started.Pump(0.5f);
            Assert.Equal(50, e.health.currentHealth, 3);
            Assert.True(Started.Logged("symbol of death: 我方引爆完成（5 下"));
        }

        [Fact]
        public void AttackDamageBoostPatch_GoldenManeX1_5_ToughnessShieldX10()
        {
            // Worked numbers: a GoldenManeRapier sweep of 7~9 times 1.5 gives 10.5~13.5, which the
            // test expects as 10 and 14. For SymbolOfToughness with shield amount 3, the max of 1
            // becomes 30, the shield of 3 times 10.
            var p = Game.NewPlayer();
            var mane = Sweep("GoldenManeRapier", 7, 9);
            mane.Run(p);
            Assert.Equal(10, mane._attackDamage._minAttackDamage);
            Assert.Equal(14, mane._attackDamage._maxAttackDamage);
            p.health.shield.amount = 3;
            var tough = Sweep("SymbolOfToughness", 1, 1);
            tough.Run(p);
            Assert.Equal(30, tough._attackDamage._maxAttackDamage);
            Assert.True(Started.Logged("attack boost: 金鬃刀痕（GoldenManeRapier）基础值 x1.5 —— 基准 7~9 到 10~14"));
        }

        [Fact]
        public void RavenLordPatch_SoldierOnFieldGivesMagicX1_02()
        {
            Services.Service.Instance.levelManager.ResetGame(); // a new run: no essence use in the last 20 s
            // One essence named RavenLord and one spawned RavenLord_Soldier give magic Percent
            // 1.02 after a pump. The soldier is destroyed afterwards so it is not on the field in
            // later tests.
            var p = Game.NewPlayer();
            p.playerComponents.inventory.quintessence.items.Add(new GameObject("RavenLord").AddComponent<Quintessence>());
            var soldier = new GameObject("RavenLord_Soldier").AddComponent<OperationRunner>().Spawn();
            Started.Pump(0.5f);
            Assert.Equal(1.02, p.stat.Get(Cat.Percent, Kind.MagicAttackDamage), 6);
            Object.Destroy(soldier.gameObject);
            Assert.True(Started.Logged("raven lord: 场上士兵 1 只 -> 魔法攻击增幅 ×1.02"));
        }

        [Fact]
        public void ArchDemonPatch_Magic20_40AfterUse_Cooldown40()
        {
            // The cooldown already reads 40 instead of the 90 set by Essence when Essence returns,
            // before any pump. Magic Percent reads 1.2 when idle and 1.4 after Use and a pump.
            var p = Game.NewPlayer();
            var q = Essence(p, "ArchDemon", 90f);
            Assert.Equal(40f, q._cooldown._cooldownTime);
            Started.Pump(0.5f);
            Assert.Equal(1.2, p.stat.Get(Cat.Percent, Kind.MagicAttackDamage), 6);
            q.Use();
            Started.Pump(0.5f);
            Assert.Equal(1.4, p.stat.Get(Cat.Percent, Kind.MagicAttackDamage), 6);
            Assert.True(Started.Logged("arch demon: 使用精华 ⇒ 10 秒内魔法攻击增幅 40%"));
        }

        [Fact]
        public void IfritPatch_BalrogCooldownAtMost60()
        {
            // Unlike the ArchDemon case, the 90 s Balrog cooldown is read only after a pump, where
            // it is 60.
            var p = Game.NewPlayer();
            var q = Essence(p, "Balrog", 90f);
            Started.Pump(0.6f);
            Assert.Equal(60f, q._cooldown._cooldownTime);
            Assert.True(Started.Logged("balrog: ★CD 序列化值 90 -> 60 秒"));
        }

        [Fact]
        public void EvileEyePatch_DamageX2_5_TicksUseTheHigherAttack()
        {
            // Magic Percent 2 is attached to the player. Attach multiplies attackDamage 10 by 2.5
            // to 25. TakeDamage then makes the hit Magic and leaves the enemy at 75.
            var p = Game.NewPlayer();
            p.stat.AttachValues(new Stat.Values(new Stat.Value(Cat.Percent, Kind.MagicAttackDamage, 2)));
            var e = Game.NewEnemy();
            var ab = new EvileEye { attackDamage = 10, hitInfo = new HitInfo() };
            var eye = new EvileEye.Instance(e, ab) { attacker = p };
            eye.Attach();
            Assert.Equal(25f, ab.attackDamage);
            eye.TakeDamage();
            Assert.Equal(Damage.Attribute.Magic, ab.hitInfo.attribute);
            Assert.Equal(75, e.health.currentHealth, 3);
        }

        [Fact]
        public void FlameDragonPatch_EssenceDamageByHigherAttackAndBurns()
        {
            // With a FlameDragon essence held and magic Percent 2 attached, a physical
            // quintessence-motion hit turns Magic. It gets percentMultiplier 2.0, equal to the
            // attached magic value, and sets Burn on the enemy.
            var p = Game.NewPlayer();
            p.playerComponents.inventory.quintessence.items.Add(new GameObject("FlameDragon").AddComponent<Quintessence>());
            p.stat.AttachValues(new Stat.Values(new Stat.Value(Cat.Percent, Kind.MagicAttackDamage, 2)));
            Started.Pump(0.5f);
            var e = Game.NewEnemy();
            var d = new Damage(new Attacker(p), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Quintessence);
            p.Attack(e, ref d);
            Assert.Equal(Damage.Attribute.Magic, d.attribute);
            Assert.Equal(2.0, d.percentMultiplier, 6);
            Assert.True(e.status.IsApplying(CharacterStatus.Kind.Burn));
        }

        [Fact]
        public void KoboldGoldVeinPatch_GoldVeinBreaksInOneHit()
        {
            // The vein has three phases of 100 health each, and a hit of 1 damage destroys all of
            // them at once.
            var p = Game.NewPlayer();
            var prop = new GameObject("GoldVein").AddComponent<Prop>();
            prop._destructionPhase.phaseHealths = new double[] { 100, 100, 100 };
            var d = new Damage(new Attacker(p), 1, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            prop.Hit(p, ref d, Vector2.zero);
            Assert.True(prop._destructionPhase.destroyed);
            Assert.True(Started.Logged("kobold: 金矿脉 'GoldVein' 一击打穿全部阶段"));
        }

        [Fact]
        public void DarkUpgradesPatch_SuperBabyLevel2At400HpAllDamageX1_2()
        {
            // With maximum health 400 and SuperBaby at level 2, AttackDamage Percent reads 1.2
            // after a pump.
            var p = Game.NewPlayer();
            p.health._maximumHealth = 400;
            Upgrade(p, "SuperBaby", 2);
            Started.Pump(0.5f);
            Assert.Equal(1.2, p.stat.Get(Cat.Percent, Kind.AttackDamage), 6);
            Assert.True(Started.Logged("dark upgrades: 超级宝贝 maxHP=400 ⇒ 取消面板攻击，全伤害 ×1.2"));
        }

        [Fact]
        public void CursedUpgradesPatch_LastPresentBombOff_ReadyToDieStacksFor10s()
        {
            // Explode leaves the bomb's _explodeCount at 0. Map.Instance is held aside as null
            // while ReadyToDie is taken and used, then restored. A skill start sets AttackDamage
            // and TakingDamage Percent to 1.25, and 10.5 s later TakingDamage is back to 1.0.
            var p = Game.NewPlayer();
            var bomb = new TimeBomb.Instance(p, new TimeBomb());
            bomb.Explode();
            Assert.Equal(0, bomb._explodeCount);
            var map = Map.Instance;
            Map.Instance = null;
            Upgrade(p, "ReadyToDie", 1);
            Started.Pump(0.3f);
            var skill = new GameObject("Skill").AddComponent<GameAction>();
            skill.type = GameAction.Type.Skill;
            p.RaiseStartAction(skill);
            Assert.Equal(1.25, p.stat.Get(Cat.Percent, Kind.AttackDamage), 6);
            Assert.Equal(1.25, p.stat.Get(Cat.Percent, Kind.TakingDamage), 6);
            Started.Pump(10.5f);
            Assert.Equal(1.0, p.stat.Get(Cat.Percent, Kind.TakingDamage), 6);
            Map.Instance = map;
            // CottonBat: the crit bonus moves to a new player and comes off when the upgrade is lost.
            Upgrade(p, "CottonBat", 1);
            Started.Pump(0.1f);
            // The second player is placed at x 2000, beside the enemy made further down. Once it
            // has its own CottonBat, p's crit is 0 and q holds 0.3; removing q's upgrade brings q
            // back to 0.
            var q = Game.NewPlayer();
            q.transform.position = new Vector3(2000, 0, 0);
            var cotton = Upgrade(q, "CottonBat", 1);
            Started.Pump(0.1f);
            Assert.Equal(0, p.stat.Get(Cat.PercentPoint, Kind.CriticalChance), 6);
            Assert.Equal(0.3, q.stat.Get(Cat.PercentPoint, Kind.CriticalChance), 6);
            q.playerComponents.inventory.upgrade.upgrades.Remove(cotton);
            Started.Pump(0.1f);
            Assert.Equal(0, q.stat.Get(Cat.PercentPoint, Kind.CriticalChance), 6);
            // Paranoia: its own ability comes off; the pulse hits for 1, and a hit right after it keeps its damage (×1.3 mark).
            var enemy = Enemy(100, new Vector3(2001, 0, 0));
            // The bonus is added to q and also set as Paranoia's ability. After a pump, Remove
            // returns false because the ability is already off. The pulse takes the enemy from 100
            // to 99, and the 10-damage hit then costs 13 (99 to 86), the ×1.3 mark.
            var old = new StackableStatBonus();
            q.ability.Add(old);
            Upgrade(q, "Paranoia", 1).gameObject.AddComponent<StackableStatBonusComponent>()._ability = old;
            Started.Pump(0.1f);
            Assert.False(q.ability.Remove(old));
            Assert.Equal(99, enemy.health.currentHealth, 6);
            var hit = new Damage(new Attacker(q), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            q.Attack(enemy, ref hit);
            Assert.Equal(86, enemy.health.currentHealth, 6);
            // BoneShield at 150 bones: a physical hit is halved once, by the TakingDamage value.
            q.playerComponents.inventory.upgrade.upgrades.Clear();
            // The bone balance is saved and put back before the assertion, so a failed check does
            // not leave 150 for later tests. A 40 physical hit at 150 bones costs 20, half.
            int bones = Data.GameData.Currency.bone.balance;
            Data.GameData.Currency.bone.balance = 150;
            Upgrade(q, "BoneShield", 1);
            Started.Pump(0.1f);
            var blow = new Damage(new Attacker(enemy), 40, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            double health = q.health.currentHealth;
            q.health.TakeDamage(ref blow);
            Data.GameData.Currency.bone.balance = bones;
            Assert.Equal(20, health - q.health.currentHealth, 6);
        }

        private static SweepAttack Sweep(string name, int min, int max)
        {
            var go = new GameObject(name);
            var sweep = go.AddComponent<SweepAttack>();
            sweep._attackDamage = go.AddComponent<AttackDamage>();
            sweep._attackDamage._minAttackDamage = min;
            sweep._attackDamage._maxAttackDamage = max;
            return sweep;
        }

        private static Quintessence Essence(Character p, string name, float cooldown)
        {
            // The object stays inactive while it is parented, given its cooldown and listed in the
            // inventory. In Unity, components added to an inactive object are not awakened or
            // enabled until SetActive(true), so code that runs on activation finds the cooldown
            // and the inventory entry already in place.
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(p.transform);
            var q = go.AddComponent<Quintessence>();
            q._cooldown._cooldownTime = cooldown;
            p.playerComponents.inventory.quintessence.items.Add(q);
            go.SetActive(true);
            return q;
        }

        private static UpgradeObject Upgrade(Character p, string name, int level)
        {
            var u = new GameObject(name).AddComponent<UpgradeObject>();
            u.level = level;
            p.playerComponents.inventory.upgrade.upgrades.Add(u);
            return u;
        }
    }
}
