using System;
using Characters;
using Characters.Gear.Items;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Gunpowder Sword's per-copy crit: +<see cref="GunpowderPatch.CritPerCopy"/> crit chance
    /// (PercentPoint) for every sword the owner holds. One Values set sits on the current owner; it
    /// moves when the sword changes hands and is rebuilt when the copy count changes.
    /// </summary>
    internal static class CritDriver
    {
        private static Character _owner;
        private static Stat.Values _values;
        private static int _applied;
        private static float _next;
        private static int _reports;

        /// <summary>Called on every SetOwner of a Gunpowder Sword; <paramref name="owner"/> is null when it is dropped.</summary>
        internal static void Attach(Item item, Character owner)
        {
            try
            {
                Ticker.Register(Tick);
                // 换了主人：先从旧主人身上摘掉
                if (owner != null && !ReferenceEquals(owner, _owner))
                {
                    Detach();
                    _owner = owner;
                }
                Refresh();
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] gunpowder crit attach failed: " + e); }
        }

        private static void Tick(float deltaTime)
        {
            // 每 0.5 秒按持有把数核对一次
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            try { Refresh(); }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] gunpowder crit tick failed: " + e); }
        }

        private static void Refresh()
        {
            if (_owner == null) { _owner = null; _values = null; _applied = 0; return; }
            int copies = ItemCopies.Count(_owner, GunpowderPatch.ItemName);
            if (copies == _applied) return;
            Detach();
            if (copies > 0)
            {
                _values = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, GunpowderPatch.CritPerCopy * copies));
                _owner.stat.AttachValues(_values);
                _owner.stat.Update();
                _applied = copies;
            }
            if (_reports++ < 10)
                Probe.Append("gunpowder crit: " + copies + " 把 ⇒ 暴击率 +" + (GunpowderPatch.CritPerCopy * copies * 100).ToString("0") + "%");
        }

        private static void Detach()
        {
            if (_values != null && _owner != null && _owner.stat != null)
            {
                _owner.stat.DetachValues(_values);
                _owner.stat.Update();
            }
            _values = null;
            _applied = 0;
        }
    }
}
