using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Operations;
using Characters.Operations.Decorator;
using UnityEngine;
using Xunit;
using Action = Characters.Actions.Action;
using ChargeAction = Characters.Actions.ChargeAction;
using Motion = Characters.Actions.Motion;
using static StrongerItems.Tests.Game;

namespace StrongerItems.Tests
{
    public class ItemJobsETests
    {
        [Fact]
        public void ThiefPatch()
        {
            var pl = Game.NewPlayer();
            Wield(pl, "Thief_4", Rarity.Legendary);
            // Gold sits in static game data, so this balance carries over to any later test that
            // reads it; 600 gold is 10 steps of 60, giving 0.1.
            Data.GameData.Currency.gold.balance = 600;
            Started.Pump(0.6f);
            // Legendary: +1% physical and magic per 60 gold.
            Assert.Equal(0.1, pl.stat.Get(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(0.1, pl.stat.Get(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage), 6);
        }

        [Fact]
        public void HunterPatch()
        {
            var pl = Game.NewPlayer();
            Wield(pl, "Hunter_3", Rarity.Legendary);
            // The inner ability starts at 0.1 crit chance and 0.2 crit damage multiplier, so the
            // asserts below show the chance kept and the damage multiplier raised to 0.45.
            var inner = new ModifyDamageByDistance { _skipMaxOver = true, additionalCriticalChance = 0.1f, _additionalCriticalDamagePercentMultiplier = 0.2f };
            pl.ability.Add(inner);
            // The skill-damage handler is kept alive on onGiveDamage, which re-adds at most every 30 s.
            Started.Pump(31f, 0.5f);
            Assert.Equal(0.45f, inner._additionalCriticalDamagePercentMultiplier, 4);
            Assert.Equal(0.1f, inner.additionalCriticalChance, 4);
            Assert.True(inner._discrete);

            // Builds a charge action from scratch with charging and charged motions; the charged
            // motion runs twice, once before and once after the 0.3 s hold.
            var charge = new GameObject("HunterCharge").AddComponent<ChargeAction>();
            charge.type = Action.Type.Charge;
            charge._charging = Child(charge.gameObject, "Charging").AddComponent<Motion>();
            charge._charged = Child(charge.gameObject, "Charged").AddComponent<Motion>();
            charge.DoMotion(charge._charging);
            charge.DoMotion(charge._charged);
            Started.Pump(0.3f); // still held: the extra stage starts
            charge.DoMotion(charge._charged);
            // Must be a ranged skill hit made after the extra stage for the 1.75 multiplier to
            // show.
            var d = new Damage(new Attacker(pl), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Ranged, Damage.MotionType.Skill);
            pl.Attack(Game.NewEnemy(), ref d);
            Assert.Equal(1.75, d.percentMultiplier, 6);
        }

        [Fact]
        public void MinotaurPatch()
        {
            var pl = Game.NewPlayer();
            Wield(pl, "Minotaurus_3", Rarity.Legendary);
            // The quake runner sits under a child named "Ability Attacher" of the player, the
            // place in the hierarchy the patch looks at.
            var quake = Child(Child(pl.gameObject, "Ability Attacher"), "Quake").AddComponent<Repeater2>();
            quake._timesToTrigger = new ReorderableArray<float>(0.5f, 1f, 1.5f, 2f);
            var stun = Child(quake.gameObject, "Stun").AddComponent<ApplyStatus>();
            stun._status = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Stun);
            stun._chance = 10;
            // The first pump keeps four trigger times, sets the last to 0.08 and doubles the stun
            // chance from 10 to 20.
            Started.Pump(0.6f);
            Assert.Equal(4, quake._timesToTrigger.values.Length);
            Assert.Equal(0.08f, quake._timesToTrigger.values[3], 4);
            Assert.Equal(20, stun._chance);

            var stomp = new GameObject("PowerStomp").AddComponent<Action>();
            stomp.type = Action.Type.Skill;
            // A skill start, not a dash or attack, adds two trigger times (4 to 6) and doubles the
            // chance again from 20 to 40.
            pl.RaiseStartAction(stomp);
            Started.Pump(0.6f);
            Assert.Equal(6, quake._timesToTrigger.values.Length);
            Assert.Equal(40, stun._chance);
        }

        [Fact]
        public void LoadoutDiagPatch()
        {
            var pl = Game.NewPlayer();
            Wield(pl, "LoadoutDiagSkull", Rarity.Common);
            Game.GiveItem(pl, "LoadoutDiagItem");
            // UpdateSynergy is what writes the loadout line; the expected text must match
            // character for character, separators included.
            pl.playerComponents.inventory.UpdateSynergy();
            Assert.True(Started.Logged("loadout: 头骨 LoadoutDiagSkull / -；道具 LoadoutDiagItem[NONE+NONE]；精华 -；刻印 -"));
        }

        [Fact]
        public void SpearAndArmorPatch()
        {
            var pl = Game.NewPlayer();
            // The armor is built bare and given its keyword and stat before Hold, so the patch
            // rewrites them while the item is picked up.
            var armor = NewItem("HeavyArmor");
            armor.keyword1 = Inscription.Key.Fortress;
            // Worked case: +0.2 in the PercentPoint category becomes a Percent value of 1 + 0.2 =
            // 1.2, and Fortress becomes Chase.
            armor._stat = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.DashAttackDamage, 0.2));
            Hold(pl, armor);
            Assert.Equal(Inscription.Key.Chase, armor.keyword1);
            Assert.Equal(Stat.Category.Percent.index, armor._stat.values[0].categoryIndex);
            Assert.Equal(1.2, armor._stat.values[0].value, 6);
        }

        [Fact]
        public void MithrilArmorPatch()
        {
            var pl = Game.NewPlayer();
            var armor = NewItem("MithrilArmor_2");
            // Nine of ten stacks at 0.08 taking damage each; the component must be wired before
            // Hold so the patch finds it on the item.
            var stack = new StackableStatBonus { _maxStack = 10, stack = 9,
                _statPerStack = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.TakingDamage, 0.08)) };
            Child(armor.gameObject, "Stack").AddComponent<StackableStatBonusComponent>()._ability = stack;
            Hold(pl, armor);
            Started.Pump(0.6f);
            var dash = new GameObject("Dash").AddComponent<Action>();
            dash.type = Action.Type.Dash;
            // Two dashes without a hit: the first attaches and fills the stacks, the second lands on full stacks.
            for (int i = 0; i < 2; i++) { pl.RaiseStartAction(dash); Started.Pump(0.6f); }
            // Stacks end at the cap and the player gains a 1.10 percent multiplier on physical
            // damage.
            Assert.Equal(10, stack.stack);
            Assert.Equal(1.10, pl.stat.Get(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage), 6);
        }

        [Fact]
        public void MasterpieceTransformPatch()
        {
            var pl = Game.NewPlayer();
            // Four Duel inscriptions on a fresh synergy, together with a Duel keyword on the held
            // glove, meet the transform condition.
            var syn = pl.playerComponents.inventory.synergy = new Characters.Gear.Synergy.Synergy();
            syn.inscriptions[Inscription.Key.Duel].baseCount = 4;
            var gear = new GameResources.GearResource();
            gear.itemList.Add(new GameResources.ItemReference { name = "BerserkersGlove_2", prefab = NewItem("BerserkersGlove_2") });
            // Initialize runs after the list is filled so that the BerserkersGlove_2 reference is
            // in place before the glove is held.
            gear.Initialize();
            var glove = NewItem("BerserkersGlove");
            glove.keyword1 = Inscription.Key.Duel;
            Hold(pl, glove);
            Started.Pump(0.6f);
            // Slot 0 now holds an instance cloned from the reference prefab; it keeps the old
            // keyword and the same owner.
            var now = pl.playerComponents.inventory.item.items[0];
            Assert.Equal("BerserkersGlove_2(Clone)", now.name);
            Assert.Equal(Inscription.Key.Duel, now.keyword1);
            Assert.Same(pl, now.owner);
        }

        [Fact]
        public void MasterpieceEffectPatch()
        {
            // Sets the common resource only if no earlier test did.
            GameResources.CommonResource.instance ??= new GameResources.CommonResource();
            var pl = Game.NewPlayer();
            Game.GiveItem(pl, "BerserkersGlove_2");
            pl.health.TakeHealth(35);
            Started.Pump(0.6f);
            // 65% HP is half of the way down to 30%: +15% of the +30% crit chance.
            Assert.Equal(0.15, pl.stat.Get(Stat.Category.PercentPoint, Stat.Kind.CriticalChance), 6);
            // Cup of fate: a discard that TryStackUp settled, and a dropped Omen item torn down with the level, add nothing on destroy.
            Game.GiveItem(pl, "CupOfFate");
            // A new ability object, separate from the CupOfFate item above; its stack is read at
            // the end.
            var cup = new CupOfFate();
            var omen = Game.GiveItem(pl, "OmenRing");
            // Never passed to Hold, so this Omen item has no owner when destroyed.
            var dropped = NewItem("OmenDropped");
            omen.keyword1 = dropped.keyword1 = Inscription.Key.Omen;
            ((CupOfFate.Instance)pl.ability.Add(cup)).TryStackUp(omen);
            omen.OnDestroy();
            dropped.OnDestroy();
            Assert.Equal(2, cup.stack);
        }

        [Fact]
        public void HeartOfAsceticPatch()
        {
            var pl = Game.NewPlayer();
            Game.GiveItem(pl, "HeartOfAscetic");
            pl.health.TakeHealth(70);
            Started.Pump(0.6f);
            // Taking 70 leaves the player with a taking-damage multiplier of 0.7.
            Assert.Equal(0.7, pl.stat.Get(Stat.Category.Percent, Stat.Kind.TakingDamage), 6);
        }

        [Fact]
        public void GrowingWillPatch()
        {
            var pl = Game.NewPlayer();
            var item = NewItem("GrowingWill");
            var will = new GrowingWill { _shieldDurationAfterFocus = 1f };
            Child(item.gameObject, "Will").AddComponent<GrowingWillComponent>()._ability = will;
            Hold(pl, item);
            // Hold already rewrote the field from 1 to 5 and set the crit gain per hit to 0.
            Assert.Equal(5f, will._shieldDurationAfterFocus);
            Assert.Equal(0f, will._criticalChancePerHit);
            // With a shield of 20 present, crit chance rises to 0.3 after a short pump.
            pl.health.shield.amount = 20;
            Started.Pump(0.3f);
            Assert.Equal(0.3, pl.stat.Get(Stat.Category.PercentPoint, Stat.Kind.CriticalChance), 6);
        }

        [Fact]
        public void MiracleGrailPatch()
        {
            var pl = Game.NewPlayer();
            // Both characters sit near x = 1000, away from characters other tests leave at the
            // origin, and are 3 units apart.
            pl.transform.position = new Vector3(1000, 0, 0);
            Game.GiveItem(pl, "MiracleGrail");
            var enemy = Game.NewEnemy(new Vector3(1003, 0, 0));
            int bleeds = 0;
            // Counts only bleeds applied to this enemy.
            pl.status.onApplyBleed += (a, t) => { if (t == enemy) bleeds++; };
            pl.health.TakeHealth(5);
            pl.health.Heal(10, true);
            // 95 + 10 passes the max; the heal wounds the enemy twice (a bleed), the bleed heals 1 and wounds twice more.
            Assert.Equal(106, pl.health.currentHealth, 6);
            Assert.Equal(2, bleeds);
            // After just over a second, health falls back from 106 to 105.
            Started.Pump(1.05f);
            Assert.Equal(105, pl.health.currentHealth, 6);
        }

        [Fact]
        public void SilenceSwordPatch()
        {
            var pl = Game.NewPlayer();
            var mask = NewItem("NinjaMask");
            // The back-attack component sits on a child of the mask so the patch can find it under
            // the held item.
            Child(mask.gameObject, "Back").AddComponent<ExtraDamageToBackComponent>();
            Hold(pl, mask);
            // The keep-alive re-adds a handler at most every 30 s; the effect arms after 3 s without damage.
            Started.Pump(31f, 0.5f);
            var d = new Damage(new Attacker(pl), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            pl.Attack(Game.NewEnemy(), ref d);
            // A basic melee hit after the long pump carries a multiplier of 1.2.
            Assert.Equal(1.2, d.percentMultiplier, 6);
        }

        [Fact]
        public void ShardWoundChancePatch()
        {
            // Only the object whose name matches exactly, including "(Clone)", is doubled from 10
            // to 20 when run; the other keeps 10.
            var shard = Child(new GameObject("HorribleBladeShards_2_Slash(Clone)"), "Wound").AddComponent<ApplyStatus>();
            var other = Child(new GameObject("OtherSlash"), "Wound").AddComponent<ApplyStatus>();
            shard._chance = other._chance = 10;
            var enemy = Game.NewEnemy();
            shard.Run(enemy);
            other.Run(enemy);
            Assert.Equal(20, shard._chance);
            Assert.Equal(10, other._chance);
        }

        [Fact]
        public void PrismDiagnosticsPatch()
        {
            var prism = NewItem("MultidimensionalPrism(Clone)");
            var summon = new GameObject("PrismDiagSummon").AddComponent<OperationRunner>();
            // The runner points at a summon object that carries one component, which the log line
            // reports along with its type name.
            Child(prism.gameObject, "Runner").AddComponent<Characters.Operations.Summon.SummonOperationRunner>()._operationRunner = summon;
            Hold(Game.NewPlayer(), prism);
            // Holding the prism writes the diagnostic line; it must match exactly.
            Assert.True(Started.Logged("prism diag: SummonOperationRunner._operationRunner -> 预制体 'PrismDiagSummon' 的组件类（1 个）: Characters.OperationRunner"));
        }

        /// <summary>
        /// Returns the bare GameObject so the caller picks the component. Because this class
        /// declares its own Child, unqualified calls here bind to it and not to
        /// Game.Child&lt;T&gt;.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }

        /// <summary>
        /// The item has no owner and sits in no inventory until Hold is called.
        /// </summary>
        private static Item NewItem(string name) => new GameObject(name).AddComponent<Item>();
    }
}
