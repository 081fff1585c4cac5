using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Abilities.Triggers;
using Characters.Actions;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Marks;
using Characters.Operations.Movement;
using Data;
using FX;
using GameResources;
using Services;
using Singletons;
using TMPro;
using UI.Inventory;
using UI.Upgrades;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Action = Characters.Actions.Action;
using static StrongerItems.Tests.Game;

namespace StrongerItems.Tests
{
    public class ItemJobsATests
    {
        [Fact]
        public void GunpowderPatch()
        {
            var player = Game.NewPlayer();
            // Crit chance is read before the pickup so the expected +0.1 is measured against
            // whatever base the player starts with.
            double crit = Crit(player);
            var sword = Game.GiveItem(player, "GunpowderSword");
            Assert.Equal(Inscription.Key.VoidOrb, sword.keyword1);
            Assert.Equal(Inscription.Key.Unstable, sword.keyword2);
            Assert.True(Started.Logged("inscription: GunpowderSword keywords"));
            Assert.Equal(crit + 0.1, Crit(player), 6);
            // The flame is a separate object that only shares the item's name, and it gets its
            // 100..100 range after creation. It must still read 130, a factor of 1.3, so the boost
            // is matched by name and not set once at pickup.
            var flame = new GameObject("GunpowderSword").AddComponent<AttackDamage>();
            flame.minAttackDamage = flame.maxAttackDamage = 100;
            Assert.Equal(130f, flame.amount, 3);
            Assert.True(Started.Logged("flame explosion: base range 100..100"));
            // GearResource.instance is saved before Initialize and put back after, so this
            // throwaway resource with one GunpowderSword reference does not stay shared with later
            // tests.
            var old = GearResource.instance;
            var gear = new GearResource { itemList = { new ItemReference { name = "GunpowderSword" } } };
            gear.Initialize();
            GearResource.instance = old;
            Assert.Equal(Inscription.Key.Unstable, gear.itemList[0].prefabKeyword2);
            Assert.True(Started.Logged("reference: GunpowderSword prefabKeywords"));
        }

        [Fact]
        public void GunpowderPatch_OtherItemKeepsKeywords()
        {
            // Control case: an item with another name keeps its keywords, and an AttackDamage on
            // an object named Torch keeps its 100 as 100.
            var item = Game.GiveItem(Game.NewPlayer(), "OtherSword");
            Assert.NotEqual(Inscription.Key.VoidOrb, item.keyword1);
            var torch = new GameObject("Torch").AddComponent<AttackDamage>();
            torch.minAttackDamage = torch.maxAttackDamage = 100;
            Assert.Equal(100f, torch.amount, 3);
        }

        [Fact]
        public void AftershockPatch()
        {
            var item = NewItem("Aftershocks", out GameObject child);
            var trigger = child.AddComponent<OnApplyStatusComponent>()._trigger;
            // Both cooldowns start nonzero, so the zeros asserted after SetOwner can only come
            // from the job. The logged path joins the item name and the child name Trigger from
            // NewItem.
            trigger._cooldownTime = 1f; trigger._remainCooldownTime = 0.5f;
            item.SetOwner(Game.NewPlayer());
            Assert.Equal(0f, trigger._cooldownTime);
            Assert.Equal(0f, trigger._remainCooldownTime);
            Assert.True(Started.Logged("aftershock cd removed: Aftershocks/Trigger _cooldownTime 1 -> 0"));
        }

        [Fact]
        public void BoneOfSpeedPatch()
        {
            var item = NewItem("BoneOfSpeed", out GameObject child);
            var bone = new BoneOfSpeed { _baseDamage = 10 };
            child.AddComponent<BoneOfSpeedComponent>()._ability = bone;
            var player = Game.NewPlayer();
            item.SetOwner(player);
            // Picking up twice must still give 15, not 22.5: the ×1.5 on the base damage of 10 is
            // applied once.
            item.SetOwner(player);
            Assert.Equal(15, bone._baseDamage, 6);
            Assert.True(Started.Logged("bone of swiftness: _baseDamage 10 -> 15"));
        }

        [Fact]
        public void BurnMagicDamagePatch()
        {
            var player = Game.NewPlayer();
            Game.GiveItem(player, "ChestOfFlames");
            var enemy = Game.NewEnemy();
            // Burn is marked by setting its slot in _applying directly, indexed by the Kind value,
            // without running any status effect.
            enemy.status._applying[(int)CharacterStatus.Kind.Burn] = true;
            Assert.Equal(1.2, MagicHit(enemy), 6);
            Assert.True(Started.Logged("burn-magic: magic damage on burning 'Enemy' x1.2 (ChestOfFlames x1)"));
        }

        [Fact]
        public void BurnMagicDamagePatch_NeedsChestHeld()
        {
            // This uses the same burning enemy but no ChestOfFlames, so the multiplier staying at
            // 1.0 shows the boost depends on the chest being held.
            Game.NewPlayer();
            var enemy = Game.NewEnemy();
            enemy.status._applying[(int)CharacterStatus.Kind.Burn] = true;
            Assert.Equal(1.0, MagicHit(enemy), 6);
        }

        [Fact]
        public void ChestOfFlamesPatch()
        {
            var item = NewItem("ChestOfFlames", out GameObject child);
            var ability = new OperationByTrigger { _cooldownTime = 3f };
            // The ability is attached under the item before SetOwner runs, so the job finds it
            // during pickup and cuts its cooldown from 3 to 0.5.
            child.AddComponent<OperationByTriggerComponent>()._ability = ability;
            item.SetOwner(Game.NewPlayer());
            Assert.Equal(0.5f, ability._cooldownTime);
            Assert.True(Started.Logged("chest of flames: 内置冷却 3 -> 0.5"));
        }

        [Fact]
        public void CursedLiveEmbersPatch()
        {
            var item = NewItem("CursedLiveEmbers", out GameObject child);
            var ability = new OperationByTrigger { _cooldownTime = 1.5f };
            child.AddComponent<OperationByTriggerComponent>()._ability = ability;
            item.SetOwner(Game.NewPlayer());
            Assert.Equal(0f, ability._cooldownTime);
            // This AttackDamage sits on the item's own object and is added after pickup, yet its
            // 12.5..12.5 range must read 25, twice the base.
            var blast = item.gameObject.AddComponent<AttackDamage>();
            blast.minAttackDamage = blast.maxAttackDamage = 12.5f;
            Assert.Equal(25f, blast.amount, 3);
            Assert.True(Started.Logged("cursed embers explosion: base range 12.5..12.5 x2"));
            Assert.True(Started.Logged("cursed embers: ability _cooldownTime 1.5 -> 0"));
        }

        [Fact]
        public void ClericsCrossStaffPatch()
        {
            var player = Game.NewPlayer();
            Game.GiveItem(player, "ClericsCrossStaff");
            // Worked case: from 100 health a fixed 75 hit leaves 25, which is 25% and under the
            // 30% line. The item then heals 40% of 100, so health ends at 65.
            var hit = new Damage(new Attacker(Game.NewEnemy()), 75, Vector2.zero, Damage.Attribute.Fixed, Damage.AttackType.Melee, Damage.MotionType.Basic);
            player.health.TakeDamage(ref hit, out _);
            Assert.Equal(65, player.health.currentHealth, 6);
            Assert.True(Started.Logged("clerics cross staff: 生命 25% < 30% ⇒ 回复最大生命的 40%"));
        }

        [Fact]
        public void CowardMarksmansBowPatch()
        {
            var player = Game.NewPlayer();
            // The player is moved far from the origin so enemies made at the origin are outside
            // the 2.5 range the job checks. Ranged basic hits then get ×1.4 while melee stays 1.0.
            player.transform.position = new Vector3(5000, 5000, 0);
            Game.GiveItem(player, "CowardMarksmansBow");
            Started.Pump(31f, 31f); // the keeper adds a handler at most every 30 s
            Assert.Equal(1.4, Hit(player, Game.NewEnemy(), Damage.AttackType.Ranged, Damage.MotionType.Basic), 6);
            Assert.Equal(1.0, Hit(player, Game.NewEnemy(), Damage.AttackType.Melee, Damage.MotionType.Basic), 6);
            Assert.True(Started.Logged("coward bow: ranged damage target x1.4 (1 copy(ies), no enemies within 2.5)"));
        }

        [Fact]
        public void ClownSkullPatch()
        {
            var player = Game.NewPlayer();
            var joker = Wield(player, "Joker");
            // The job acts on a tick, so the test pumps once after wielding and before testing the
            // step.
            Started.Pump(0.1f);
            var move = new GameObject("Step").AddComponent<Move>();
            // The step sits under an object named ComboAttack and pushes to x=-1 while the player
            // faces Right, which is a backward step; moved staying 0 shows it was cancelled.
            move.transform.SetParent(new GameObject("ComboAttack").transform);
            move._force._vector = new Vector2(-1, 0);
            move.Run(player);
            Assert.Equal(0, move.moved);
            Assert.True(Started.Logged("clown skull: 取消普攻后撤 ✓（Player 朝向 Right，推力 x=-1）"));
            Assert.True(Started.Logged("皇牌小丑每次负面 +7 能量"));
            var burst = new OnMarkMaxStack { _mark = ScriptableObject.CreateInstance<MarkInfo>() };
            burst._mark.maxStack = 3;
            var enemy = Game.NewEnemy();
            // The loop stops at the first applied status, so only one burst adds energy. At a 60%
            // chance per try, 40 misses in a row have odds of 0.4^40, about 1.2e-16.
            for (int i = 0; i < 40 && !enemy.status._applying.Any(a => a); i++) burst.OnStack(enemy.mark, 3); // 60% a burst
            Assert.True(Started.Logged("clown skull: 能量 +7 ⇒ 7/100"));
            Assert.Equal(7f, ((ValueGauge)joker._gauge).currentValue);
        }

        [Fact]
        public void BerserkerPatch()
        {
            var player = Game.NewPlayer();
            Wield(player, "Skul");
            // Skul is wielded and pumped first so that taking up Berserker is seen as a swap from
            // another skull.
            Started.Pump(0.3f);
            Wield(player, "Berserker");
            Started.Pump(0.3f);
            // The 100 health before the swap halves to 50. Afterward, setting 80 must still read
            // 50, heals are halved (30 to 15), and so are incoming hits (40 to 20).
            Assert.Equal(50, player.health.currentHealth, 6);
            Assert.True(Started.Logged("berserker: 切换进入狂战士 ⇒ 当前生命减半（切换前 100 → 50"));
            player.health.SetCurrentHealth(80);
            Assert.Equal(50, player.health.currentHealth, 6);
            double heal = 30;
            player.health.Heal(ref heal, false);
            Assert.Equal(15, heal, 6);
            var hit = new Damage(new Attacker(Game.NewEnemy()), 40, Vector2.zero, Damage.Attribute.Fixed, Damage.AttackType.Melee, Damage.MotionType.Basic);
            player.health.TakeDamage(ref hit, out _);
            Assert.Equal(20, hit.@base, 6);
            Wield(player, "Skul");
            Started.Pump(0.3f);
            player.health.SetCurrentHealth(30); // hurt after the last tick's reading of 60
            Wield(player, "Berserker");
            Started.Pump(0.3f);
            // 15 is half of 30, so the halving uses health at the moment of the swap, not the
            // earlier tick's reading.
            Assert.Equal(15, player.health.currentHealth, 6);
        }

        [Fact]
        public void SkullBodyModePatch()
        {
            var player = Game.NewPlayer();
            var skull = Wield(player, "Madman");
            skull.displayName = "魔神X";
            var option = new GameObject("WeaponOption").AddComponent<WeaponOption>();
            option._category = new GameObject("Category").AddComponent<TextMeshProUGUI>();
            option._passive = new GameObject("Passive").AddComponent<TextMeshProUGUI>();
            option.Set(skull);
            Assert.Contains("本体模式分身不再出现，技能伤害 +160%", option._passive.text);
            // The button is found under the category text by a name built from the weapon's
            // GameObject name, Madman, not from its display name.
            var button = option._category.transform.Find("StrongerItemsSkullModeButton_Madman").GetComponent<Button>();
            button.onClick.Invoke();
            Started.Pump(0.1f);
            // The click switches to body mode, where skill attack damage reads 2.6, that is +160%
            // over 1.0.
            Assert.Equal(2.6, player.stat.Get(Stat.Category.Percent, Stat.Kind.SkillAttackDamage), 6);
            Assert.True(Started.Logged("skull mode: 魔神 本体模式 ⇒ 技能伤害 ×2.6"));
            // After a clone effect named illusion is spawned for the player, an additional skill
            // hit from the player must be refused and leave the enemy at its full 100.
            var clone = new EffectInfo { effect = new GameObject("illusion").AddComponent<EffectPoolInstance>() };
            clone.Spawn(Vector3.zero, player, 0f, 0f);
            var enemy = Game.NewEnemy();
            var d = new Damage(new Attacker(player), 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Additional, Damage.MotionType.Skill);
            Assert.False(player.TryAttackCharacter(enemy, ref d));
            Assert.Equal(100, enemy.health.currentHealth, 6);
            button.onClick.Invoke(); // back to clone mode
        }

        [Fact]
        public void CursedRerollPatch()
        {
            Started.Ensure();
            // Starting from 6000 gold, the 5000 reroll leaves the expected 1000.
            GameData.Save.instance = new GameData.Save { randomSeed = 808001 };
            var shop = Singleton<UpgradeShop>.Instance;
            shop._riskObjects = Risks("A", "B");
            Singleton<UpgradeManager>.Instance.references = Risks("A", "B", "C", "D");
            GameData.Currency.gold.balance = 6000;
            var go = new GameObject("UpgradePanel");
            // The panel object stays inactive until its fields are set, so code that runs on
            // activation finds them filled; the reroll button is then found as its child.
            go.SetActive(false);
            var panel = go.AddComponent<Panel>();
            panel.upgradableContainer = go.AddComponent<UpgradableContainer>();
            panel._current = new GameObject("Option").AddComponent<Option>();
            panel._current._remove = new GameObject("Remove").AddComponent<Image>();
            go.SetActive(true);
            var button = go.transform.Find("CursedRerollButton").GetComponent<Button>();
            button.onClick.Invoke();
            Assert.Equal(1000, GameData.Currency.gold.balance);
            // A and B are on offer and the references hold A to D, so replacing both leaves
            // exactly C and D. The names are sorted because their order is not fixed.
            Assert.Equal(new[] { "C", "D" }, new[] { shop._riskObjects[0].name, shop._riskObjects[1].name }.OrderBy(n => n));
            Assert.True(Started.Logged("cursed reroll: 已花 5000 金币重置诅咒技能"));
        }

        [Fact]
        public void WarlockAbyssPatch()
        {
            var player = Game.NewPlayer();
            Wield(player, "AbyssMonarch");
            player.stat.AttachValues(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillCooldownSpeed, 1.5)));
            Service.Instance.levelManager.ResetGame(); // a new run: the job follows the new player
            Started.Pump(0.3f);
            Assert.Equal(5.0, player.stat.Get(Stat.Category.PercentPoint, Stat.Kind.ChargingSpeed), 6);
            Assert.Equal(0.3, player.stat.Get(Stat.Category.PercentPoint, Stat.Kind.SkillAttackDamage), 6);
            var enemy = Game.NewEnemy();
            // Abyss is added to the enemy's abilities and hit once, and its hit count must stay 0.
            // A melee skill hit from the player on that enemy must then read ×1.3.
            var abyss = (Abyss.Instance)enemy.ability.Add(new Abyss());
            abyss.Hit();
            Assert.Equal(0, abyss.hits);
            Assert.Equal(1.3, Hit(player, enemy, Damage.AttackType.Melee, Damage.MotionType.Skill), 6);
            Assert.True(Started.Logged("warlock/abyss: 深渊技能易伤 ×1.3 ✓"));
        }

        [Fact]
        public void GladiatorWarlordPatch()
        {
            var player = Game.NewPlayer();
            Wield(player, "Gladiator");
            Service.Instance.levelManager.ResetGame();
            Started.Pump(0.3f);
            Assert.Equal(3.0, player.stat.Get(Stat.Category.PercentPoint, Stat.Kind.ChargingSpeed), 6);
            var charge = new GameObject("Charge").AddComponent<ChargeAction>();
            charge.type = Action.Type.Charge;
            charge.owner = player;
            // Each stage is a separate Motion object, so currentMotion can be compared by
            // reference.
            charge._anticipation = Motion("antic"); charge._charging = Motion("charging");
            charge._charged = Motion("charged"); charge._finish = Motion("finish");
            // Running anticipation, charging and charged in order reaches the charged stage, and
            // the pump must then send the action back to charging for one more stage.
            charge.DoMotion(charge._anticipation);
            charge.DoMotion(charge._charging);
            charge.DoMotion(charge._charged);
            Started.Pump(0.6f); // the held button replays the charging stage
            Assert.Same(charge._charging, charge.currentMotion);
            // Reaching charged a second time gives the extra stage: a melee skill hit reads ×1.3,
            // and finishing the action leaves character size at 1.5.
            charge.DoMotion(charge._charged);
            Assert.Equal(1.3, Hit(player, Game.NewEnemy(), Damage.AttackType.Melee, Damage.MotionType.Skill), 6);
            charge.DoMotion(charge._finish);
            Assert.Equal(1.5, player.stat.Get(Stat.Category.Percent, Stat.Kind.CharacterSize), 6);
            Assert.True(Started.Logged("gladiator/warlord: 额外集中 1 段 ⇒ 技能伤害 ×1.3 ✓"));
        }

        [Fact]
        public void GuardSkullPatch()
        {
            var player = Game.NewPlayer();
            var skull = Wield(player, "Warmonger");
            var guard = new GameObject("Guard").AddComponent<GuardAction>();
            guard.transform.SetParent(skull.transform);
            guard.owner = player;
            // The guard motion is set before ResetGame and the pump, so the job finds it and
            // clears _blockMovement.
            guard.motions = new[] { Motion("guard") };
            Service.Instance.levelManager.ResetGame();
            Started.Pump(0.3f);
            Assert.False(guard.motions[0]._blockMovement);
            guard.DoMotion(guard.motions[0]);
            var d = new Damage();
            // Five blocked hits must fill the gauge to 100. Starting a normal attack then gives
            // ×1.5 attack damage, and taking any hit, here 5 damage, drops it back to 1.0.
            for (int i = 0; i < 5; i++) guard.OnTakeDamage(ref d);
            Assert.Equal(100f, ((ValueGauge)skull._gauge).currentValue);
            var attack = new GameObject("Attack").AddComponent<Action>();
            attack.type = Action.Type.Normal;
            player.RaiseStartAction(attack);
            Assert.Equal(1.5, player.stat.Get(Stat.Category.Percent, Stat.Kind.AttackDamage), 6);
            var hit = new Damage(new Attacker(Game.NewEnemy()), 5, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic);
            player.health.TakeDamage(ref hit, out _);
            Assert.Equal(1.0, player.stat.Get(Stat.Category.Percent, Stat.Kind.AttackDamage), 6);
            Assert.True(Started.Logged("guard skull: 战争状态 开启 ⇒ 所有伤害 ×1.5"));
        }

        private static Item NewItem(string name, out GameObject child)
        {
            var item = new GameObject(name).AddComponent<Item>();
            child = new GameObject("Trigger");
            child.transform.SetParent(item.transform);
            return item;
        }

        private static Motion Motion(string name) => new GameObject(name).AddComponent<Motion>();

        /// <summary>
        /// Each name becomes an upgrade reference of type Risk.
        /// </summary>
        private static List<UpgradeResource.Reference> Risks(params string[] names) =>
            names.Select(n => new UpgradeResource.Reference { name = n, type = UpgradeObject.Type.Risk }).ToList();

        private static double Hit(Character attacker, Character victim, Damage.AttackType type, Damage.MotionType motion)
        {
            // Builds a 10-point physical hit of the given attack and motion type and returns its
            // percentMultiplier after TryAttackCharacter, whether or not the attack landed.
            var d = new Damage(new Attacker(attacker), 10, Vector2.zero, Damage.Attribute.Physical, type, motion);
            attacker.TryAttackCharacter(victim, ref d);
            return d.percentMultiplier;
        }

        private static double Crit(Character c) => c.stat.GetFinal(Stat.Kind.CriticalChance);

        private static double MagicHit(Character victim)
        {
            // The attacker is ItemCopies.CurrentPlayer(), the player the level manager holds. The
            // magic ranged skill hit goes straight to the victim's TakeDamage, and its multiplier
            // is returned.
            var d = new Damage(new Attacker(ItemCopies.CurrentPlayer()), 10, Vector2.zero, Damage.Attribute.Magic, Damage.AttackType.Ranged, Damage.MotionType.Skill);
            victim.health.TakeDamage(ref d, out _);
            return d.percentMultiplier;
        }
    }
}
