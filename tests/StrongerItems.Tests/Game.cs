using Characters;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Services;
using UnityEngine;

namespace StrongerItems.Tests
{
    /// <summary>Builds game stand-in objects the way the game would have them when a job's trigger runs.</summary>
    public static class Game
    {
        /// <summary>A character of the given type; Awake runs once the type is set, as the game's serialized type would be.</summary>
        public static Character NewCharacter(string name, Character.Type type, Vector3 position = default)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            var c = go.AddComponent<Character>();
            c.type = type;
            go.SetActive(true);
            return c;
        }

        /// <summary>A player that the level manager holds, so ItemCopies.CurrentPlayer() returns it.</summary>
        public static Character NewPlayer()
        {
            Started.Ensure();
            var player = NewCharacter("Player", Character.Type.Player);
            Service.Instance.levelManager.player = player;
            return player;
        }

        public static Character NewEnemy(Vector3 position = default) => NewCharacter("Enemy", Character.Type.TrashMob, position);

        /// <summary>An enemy at full health <paramref name="hp"/>.</summary>
        public static Character Enemy(double hp, Vector3 position = default)
        {
            var e = NewEnemy(position);
            e.health.SetHealth(hp, hp);
            return e;
        }

        /// <summary>An item of that name in the owner's inventory, picked up through SetOwner.</summary>
        public static Item GiveItem(Character owner, string name)
        {
            var item = new GameObject(name).AddComponent<Item>();
            Hold(owner, item);
            return item;
        }

        public static void Hold(Character owner, Item item)
        {
            owner.playerComponents.inventory.item.items.Add(item);
            item.SetOwner(owner);
        }

        /// <summary>A skull of that name and rarity, in the player's hand unless <paramref name="activate"/> is false.</summary>
        public static Weapon Wield(Character player, string name, Rarity rarity = Rarity.Common, bool activate = true)
        {
            var w = new GameObject(name).AddComponent<Weapon>();
            w.rarity = rarity;
            if (activate) player.playerComponents.inventory.weapon.current = w;
            return w;
        }

        public static ValueGauge Gauge(Weapon w)
        {
            var g = w.gameObject.AddComponent<ValueGauge>();
            w._gauge = g;
            return g;
        }

        public static T Child<T>(Component parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go.AddComponent<T>();
        }
    }
}
