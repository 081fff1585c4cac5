/*
 * Tests how each item and weapon change alters play by building a bare player with Game.NewPlayer,
 * attaching a weapon, item or stat through local helpers and then checking stats, gauges, damage
 * fields or log lines. Most tests call Started.Pump before asserting, so changes that apply after
 * time passes have taken effect. Wield and Gauge hand back the weapon and its energy gauge, and
 * Child adds a named component under a gear object. Bonus attaches a raw stat value, and Hit
 * builds a 10-point physical melee damage owned by the player.
 */
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Weapons.DavyJones;
using Characters.Abilities.Weapons.Hercules;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Marks;
using Characters.Operations;
using Characters.Operations.Customs;
using UnityEngine;
using Xunit;
using Kind = Characters.Stat.Kind;
using Cat = Characters.Stat.Category;
using static StrongerItems.Tests.Game;

namespace StrongerItems.Tests
{
    public class ItemJobsBTests
    {
        // The Samurai mark is one game asset shared by every Samurai weapon (the mark display caches it).
        private static readonly MarkInfo SamuraiMark = NewMark();

        [Fact]
        public void AdaptiveKingPatch_BodyHitsTakeHigherAttribute()
        {
            var pl = Game.NewPlayer();
            Wield(pl, "UnknownKing");
            Bonus(pl, Cat.Percent, Kind.MagicAttackDamage, 2.0);
            // Pump lets the weapon patch run before any damage is resolved.
            Started.Pump(0.3f);
            var basic = new HitInfo { _motionType = Damage.MotionType.Basic };
            var item = new HitInfo { _motionType = Damage.MotionType.Item };
            pl.stat.GetDamage(10, Vector2.zero, basic);
            pl.stat.GetDamage(10, Vector2.zero, item);
            Assert.Equal(Damage.Attribute.Magic, basic.attribute);
            Assert.Equal(Damage.Attribute.Physical, item.attribute);
            Assert.True(Started.Logged("adaptive king: 本体伤害属性 ⇒ Magic"));
            var foe = Game.NewEnemy();
            Bonus(foe, Cat.Percent, Kind.MagicAttackDamage, 2.0);
            var foeHit = new HitInfo { _motionType = Damage.MotionType.Basic };
            foe.stat.GetDamage(10, Vector2.zero, foeHit);
            Assert.Equal(Damage.Attribute.Physical, foeHit.attribute);
        }

        [Fact]
        public void UnknownKingManaPatch_ManaGainTimesCooldownPlusAttackSpeed()
        {
            var pl = Game.NewPlayer();
            var g = Gauge(Wield(pl, "UnknownKing"));
            Bonus(pl, Cat.Percent, Kind.SkillCooldownSpeed, 1.2);
            Bonus(pl, Cat.Percent, Kind.AttackSpeed, 1.5);
            Started.Pump(0.3f);
            g.Add(10f);
            Assert.Equal(27f, g.currentValue, 3);
            Assert.True(Started.Logged("unknown king: 魔力获取 ×2.7"));
        }

        [Fact]
        public void HerculesSkullPatch_AsceticMightThreeSecondsAndCastSpeed()
        {
            var pl = Game.NewPlayer();
            var w = Wield(pl, "Ascetic");
            // The passive is wired to both the weapon's Passive child and the player's ability
            // list so the patch can find it through the wielded weapon.
            var hp = new HerculesPassive { _clearTime = 2f, _gauge = Gauge(w) };
            Child<HerculesPassiveComponent>(w, "Passive")._ability = hp;
            pl.ability.Add(hp);
            Started.Pump(0.3f);
            Assert.Equal(3f, hp._clearTime);
            Assert.Equal(3.0, pl.stat.Get(Cat.PercentPoint, Kind.SkillAttackSpeed), 6);
            Assert.True(Started.Logged("hercules: 巨力持续时间 2 -> 3 秒"));
        }

        [Fact]
        public void DavyJonesPatch_SwapLoadsSpecialBallsAndQuickState()
        {
            var pl = Game.NewPlayer();
            var w = Wield(pl, "DavyJones");
            var si = Child<SkillInfo>(w, "SkillA");
            si.key = "A";
            w.currentSkills.Add(si);
            var passive = new DavyJonesPassive { _weapon = w };
            passive._skillInfoCannonBallMaps = new[] { new DavyJonesPassive.SkillInfoCannonBallMap { _skillInfo = si, _cannonBallType = CannonBallType.Special } };
            pl.ability.Add(passive);
            Assert.Equal(new[] { CannonBallType.SpecialEnhanced, CannonBallType.Normal }, passive._cannonBalls);
            // Quick state raises final attack speed to 1.4; it lasts four loads, so after four
            // pushes speed falls back to 1.0 and the end is logged.
            Assert.Equal(1.4, pl.stat.GetFinal(Kind.AttackSpeed), 6);
            for (int i = 0; i < 4; i++) passive.Push(CannonBallType.Normal, 1);
            Assert.Equal(1.0, pl.stat.GetFinal(Kind.AttackSpeed), 6);
            Assert.True(Started.Logged("davy jones: 快速状态 4 次装填已用完"));
        }

        [Fact]
        public void RiderPatch_DashAmplificationAndEnergyByPhysicalAttack()
        {
            var pl = Game.NewPlayer();
            var w = Wield(pl, "Rider_3", Rarity.Legendary);
            var g = Gauge(w);
            Started.Pump(0.3f);
            var d = Hit(pl, Damage.MotionType.Dash);
            pl.Attack(Game.NewEnemy(), ref d);
            Assert.Equal(1.9 / 1.3, d.multiplier, 6);
            // Gauge gain follows physical attack damage: with Percent 2.0, adding 10 gives 20.
            Bonus(pl, Cat.Percent, Kind.PhysicalAttackDamage, 2.0);
            g.Add(10f);
            Assert.Equal(20f, g.currentValue, 3);
        }

        [Fact]
        public void SamuraiDiagPatch_DumpsIlseomValues()
        {
            var pl = Game.NewPlayer();
            var w = Wield(pl, "Samurai");
            Child<Samurai2IlseomInstantAttack>(w, "Ilseom")._damagePercents = new[] { 1.5f, 2f };
            // Pump waits longer (0.6 s) than most tests, giving the diagnostic time to run.
            Started.Pump(0.6f);
            Assert.True(Started.Logged("Samurai2IlseomInstantAttack @Samurai/Ilseom/ _damagePercents[2] = [1.5, 2]"));
            Assert.True(Started.Logged("一闪数值已 dump（1 处）✓"));
        }

        [Fact]
        public void SamuraiPatch_MarksScaleCapGrowsConsumingGivesEnergyAndResetsCooldown()
        {
            var pl = Game.NewPlayer();
            // The weapon is not activated by Wield; it is made current by hand further down, after
            // its operation, skill and stat are set up.
            var w = Wield(pl, "Samurai2", Rarity.Legendary, activate: false);
            var g = Gauge(w);
            g._maxValue = 150f;
            var op = Child<Samurai2IlseomInstantAttack>(w, "Ilseom");
            op._mark = SamuraiMark;
            // Ten entries up to 1.8; the patch extends the table in steps of 0.1, so index 14 is
            // 1.8 + 0.1 × 5 = 2.3.
            op._damagePercents = new[] { 0f, 1f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f, 1.7f, 1.8f };
            var skill = op.gameObject.AddComponent<Characters.Actions.Action>();
            // The cooldown has 5 of 10 seconds left so that the reset to 0 on clearing can be
            // seen.
            skill.cooldown = new Characters.Cooldowns.CooldownSerializer { _cooldownTime = 10f };
            skill.cooldown.Serialize();
            skill.cooldown.time.remainTime = 5f;
            Bonus(pl, Cat.Percent, Kind.PhysicalAttackDamage, 3.0);
            pl.playerComponents.inventory.weapon.current = w;
            Started.Pump(0.3f);
            Assert.Equal(27f, SamuraiMark.maxStack);
            Assert.Equal(1.8f + 0.1f * 5, op._damagePercents[14], 4);
            var en = Game.NewEnemy();
            // Adding 4.5 stacks reads back as 9 after the patch's scaling.
            en.mark.AddStack(SamuraiMark, 4.5f);
            Assert.Equal(9f, en.mark.GetStack(SamuraiMark));
            // Clearing those 9 stacks gives 45 energy on the 150-max gauge, and the skill cooldown
            // drops to 0.
            en.mark.ClearStack(SamuraiMark);
            Assert.Equal(45f, g.currentValue);
            Assert.Equal(0f, skill.cooldown.time.remainTime);
        }

        [Fact]
        public void SamuraiMarkDisplayPatch_ShowsStackUnderEnemy()
        {
            var pl = Game.NewPlayer();
            var w = Wield(pl, "Samurai2");
            Child<Samurai2IlseomInstantAttack>(w, "Ilseom")._mark = SamuraiMark;
            var en = Game.NewEnemy(new Vector3(40f, 3f, 0f));
            // The stack is written straight into the mark dictionary, with no AddStack scaling, so
            // the label must show exactly 3.
            en.mark._stacks[SamuraiMark] = 3f;
            Started.Pump(0.5f);
            var label = Object.FindObjectsOfType<TextMesh>().Single(t => t.name == "SamuraiMarkText"
                && t.transform.position == new Vector3(40f, 2.35f, -0.8f));
            Assert.Equal("3", label.text);
            Assert.True(label.gameObject.activeSelf);
        }

        [Fact]
        public void MonkeyCloneDamagePatch_CloneDamageCountsAsPlayerMelee()
        {
            var pl = Game.NewPlayer();
            var clone = Game.NewCharacter("Bunshin", Character.Type.PlayerMinion);
            var d = clone.stat.GetDamage(10, Vector2.zero, new HitInfo(Damage.AttackType.Fall));
            Assert.Same(pl, d.attacker.character);
            Assert.Equal(Damage.AttackType.Melee, d.attackType);
            var other = Game.NewEnemy();
            Assert.Same(other, other.stat.GetDamage(10, Vector2.zero, new HitInfo(Damage.AttackType.Fall)).attacker.character);
        }

        [Fact]
        public void MonkeyCloneExtrasPatch_CloneHitTakenAsPlayerHit()
        {
            var pl = Game.NewPlayer();
            var clone = Game.NewCharacter("Bunshin_1", Character.Type.PlayerMinion);
            var d = new Damage(new Attacker(clone), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Additional, Damage.MotionType.Basic);
            Game.NewEnemy().health.TakeDamage(ref d, out _);
            Assert.Same(pl, d.attacker.character);
            Assert.Equal(Damage.AttackType.Melee, d.attackType);
        }

        [Fact]
        public void GlacialSkullPatch_FreezeChancesAndBasicHitFreezes()
        {
            var pl = Game.NewPlayer();
            var w = Wield(pl, "GlacialSkull_3");
            var low = Freeze(w, 3);
            var aoe = Freeze(w, 10);
            Started.Pump(0.3f);
            Assert.Equal(0, low._chance);
            Assert.Equal(100, aoe._chance);
            var en = Game.NewEnemy(new Vector3(-40f, 0f, 0f));
            var d = Hit(pl, Damage.MotionType.Basic);
            // The fixed seed keeps the random freeze rolls repeatable; the loop stops as soon as
            // the enemy is frozen, with 300 hits as the upper bound.
            UnityEngine.Random.InitState(8);
            for (int i = 0; i < 300 && !en.status.IsApplying(CharacterStatus.Kind.Freeze); i++)
                pl.onGaveDamage(en, in d, in d, 10);
            Assert.True(en.status.IsApplying(CharacterStatus.Kind.Freeze));
            Assert.True(Started.Logged("[冰河] 普攻/技能命中 ⇒ 结冰（5% 档）✓"));
        }

        [Fact]
        public void ChampionPatch_SwapRefillsAndGainScalesDoubledOnChallengers()
        {
            var pl = Game.NewPlayer();
            var g = Gauge(Wield(pl, "Champion"));
            g._maxValue = 150f;
            Started.Pump(0.3f);
            var swap = new GameObject("Swap").AddComponent<Characters.Actions.Action>();
            swap.type = Characters.Actions.Action.Type.Swap;
            pl.RaiseStartAction(swap);
            Assert.Equal(150f, g.currentValue);
            // The gauge is emptied after the swap so the later gains can be read from zero.
            g.Set(0f);
            Bonus(pl, Cat.Percent, Kind.SkillCooldownSpeed, 1.5);
            g.Add(10f);
            Assert.Equal(15f, g.currentValue, 3);
            var d = Hit(pl, Damage.MotionType.Basic);
            pl.Attack(Game.NewCharacter("Challenger", Character.Type.Named), ref d);
            g.Add(10f);
            Assert.Equal(45f, g.currentValue, 3);
        }

        [Fact]
        public void DespairAndPainPatch_FullStacksBasicHitAddsExtraHit()
        {
            var pl = Game.NewPlayer();
            var go = new GameObject("DespairAndPain");
            var item = go.AddComponent<Item>();
            Child<StackableStatBonusComponent>(item, "Stacks")._ability = new StackableStatBonus { _maxStack = 20, stack = 20 };
            // The item has to be in the inventory and owned by the player before the patch can tie
            // it to the player's hits.
            pl.playerComponents.inventory.item.items.Add(item);
            item.SetOwner(pl);
            var motions = new List<Damage.MotionType>();
            pl.onGaveDamage += (ITarget t, in Damage o, in Damage g, double dealt) => motions.Add(o.motionType);
            var d = Hit(pl, Damage.MotionType.Basic);
            pl.Attack(Game.NewEnemy(), ref d);
            Assert.Equal(1, motions.Count(m => m == Damage.MotionType.Item));
            Assert.True(Started.Logged("despair & pain: 普攻命中且满层"));
        }

        private static ApplyStatus Freeze(Weapon w, int chance)
        {
            var a = Child<ApplyStatus>(w, "Freeze" + chance);
            a._status = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze);
            a._chance = chance;
            return a;
        }

        private static void Bonus(Character pl, Cat cat, Kind kind, double value) =>
            pl.stat.AttachValues(new Stat.Values(new Stat.Value(cat, kind, value)));

        private static Damage Hit(Character pl, Damage.MotionType motion) =>
            new Damage(new Attacker(pl), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, motion);

        private static MarkInfo NewMark()
        {
            var m = ScriptableObject.CreateInstance<MarkInfo>();
            m.maxStack = 9f;
            return m;
        }
    }
}
