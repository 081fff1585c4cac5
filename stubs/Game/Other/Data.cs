// Stand-in for the game's Data types (GameData: currencies, save, gear unlocks): only what the plugin names; plain bodies.
using System.Collections.Generic;

namespace Data
{
    public static partial class GameData
    {
        public partial class Currency
        {
            public enum Type { Gold, DarkQuartz, Bone, HeartQuartz }

            public static Currency gold = new Currency { type = Type.Gold };
            public static Currency bone = new Currency { type = Type.Bone };

            public Type type;
            public int balance;

            public bool Has(int amount) => balance >= amount;

            public bool Consume(int amount)
            {
                if (!Has(amount)) return false;
                balance -= amount;
                return true;
            }

            public void Earn(int amount) => balance += amount;
        }

        public partial class Save
        {
            public static Save instance { get; set; }

            public int randomSeed;
        }

        public static partial class Gear
        {
            public static HashSet<string> unlocked = new HashSet<string>();

            public static bool IsUnlocked(string type, string name) => unlocked.Contains(type + "/" + name);
        }
    }
}
