// Stand-in for the game's Characters.Player types: only what the plugin names; plain bodies.
using System.Collections.Generic;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using UnityEngine;

namespace Characters.Player
{
    public partial class PlayerComponents
    {
        public Character character;
        public Inventory inventory;
        public MinionLeader minionLeader;

        public PlayerComponents(Character character)
        {
            this.character = character;
            inventory = new Inventory(character);
            minionLeader = new MinionLeader(character);
        }
    }

    public partial class Inventory
    {
        public Character _character;
        public WeaponInventory weapon;
        public ItemInventory item;
        public UpgradeInventory upgrade;
        public QuintessenceInventory quintessence;
        public Characters.Gear.Synergy.Synergy synergy;

        public Inventory(Character character)
        {
            _character = character;
            weapon = character.gameObject.AddComponent<WeaponInventory>();
            item = character.gameObject.AddComponent<ItemInventory>();
            upgrade = character.gameObject.AddComponent<UpgradeInventory>();
            quintessence = character.gameObject.AddComponent<QuintessenceInventory>();
        }

        public void UpdateSynergy() { }
    }

    public partial class WeaponInventory : MonoBehaviour
    {
        public Weapon current;
        public Weapon next;
    }

    public partial class ItemInventory : MonoBehaviour
    {
        public List<Item> items = new List<Item>();
    }

    public partial class UpgradeInventory : MonoBehaviour
    {
        public List<UpgradeObject> upgrades = new List<UpgradeObject>();
    }

    public partial class QuintessenceInventory : MonoBehaviour
    {
        public List<Quintessence> items = new List<Quintessence>();
    }
}
