using Characters;
using Characters.Gear.Items;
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

        /// <summary>An item of that name in the owner's inventory, picked up through SetOwner.</summary>
        public static Item GiveItem(Character owner, string name)
        {
            var go = new GameObject(name);
            var item = go.AddComponent<Item>();
            owner.playerComponents.inventory.item.items.Add(item);
            item.SetOwner(owner);
            return item;
        }
    }
}
