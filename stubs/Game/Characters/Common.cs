// Stand-in for the game's shared Characters helpers (Rarity, EnumArray, Cooldowns): only what the plugin names; plain bodies.
using System;

namespace Characters
{
    public enum Rarity { Common, Rare, Epic, Legendary }

    public partial class EnumArray<TEnum, T> where TEnum : struct, Enum
    {
        public T[] _array = new T[Enum.GetValues(typeof(TEnum)).Length];

        public T[] Array => _array;

        public int Count => _array.Length;

        public T this[TEnum key]
        {
            get { return _array[Convert.ToInt32(key)]; }
            set { _array[Convert.ToInt32(key)] = value; }
        }

        public T this[int index]
        {
            get { return _array[index]; }
            set { _array[index] = value; }
        }
    }
}

namespace Characters.Cooldowns
{
    public partial class CooldownTime
    {
        public float cooldownTime;
        public float remainTime;
        public Func<float> GetCooldownSpeed = () => 1f;

        public CooldownTime(float cooldownTime) { this.cooldownTime = cooldownTime; }
    }

    public partial class CooldownSerializer
    {
        public float _cooldownTime;
        public CooldownTime time;
        public int maxStack = 1;
        public int stacks = 1;

        public bool canUse => stacks > 0;

        public void Serialize()
        {
            Func<float> speed = time?.GetCooldownSpeed;
            time = new CooldownTime(_cooldownTime);
            if (speed != null) time.GetCooldownSpeed = speed;
        }
    }
}
