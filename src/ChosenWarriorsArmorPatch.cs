using System;
using System.Reflection;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 天选战士的铠甲 (TheChosenWarriorsArmor)：
    ///   进入地图获得最大生命值 10% 护盾，首领地图 40%（护盾上限 = 最大生命的 100%）；
    ///   每点总护盾 +1% 物理/魔法攻击力（PercentPoint）；无条件获得 50% 正面减伤。
    /// 地图切换按 Level.Map.Instance 的实例 id 判断；正面 = 攻击者在玩家朝向一侧。
    /// </summary>
    internal static class ChosenWarriorsArmorPatch
    {
        internal const string ItemName = "ChosenWarriorsArmor";
        internal const double ShieldShare = 0.10, BossShieldShare = 0.40, ShieldCapShare = 1.00;
        internal const double AttackPerShieldPoint = 0.01;
        internal const double FrontDamageTaken = 0.5;
        private static Character _owner;
        private static Stat.Values _values;
        private static int _mapId;
        private static float _next;
        private static bool _installed;
        private static int _shields, _blocked;

        internal static void Install(Harmony harmony)
        {
            MethodInfo take = AccessTools.Method(typeof(Health), "TakeDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
            if (take == null) Probe.Append("chosen warriors armor: Health.TakeDamage(ref Damage, out double) NOT FOUND ✗（正面减伤没法生效）");
            else harmony.Patch(take, prefix: new HarmonyMethod(typeof(ChosenWarriorsArmorPatch), nameof(FrontGuard)));
            Ticker.Register(Tick);
            _installed = take != null;
            Probe.Append("chosen warriors armor: 已启动 ✓（进图护盾 10%/首领 40%，每点护盾 +1% 物/魔攻，正面减伤 50%）");
        }

        private static bool Holds(Character pl) { return pl != null && ItemCopies.Count(pl, ItemName) > 0; }

        // 正面来的伤害减半
        private static void FrontGuard(Health __instance, ref Damage damage)
        {
            try
            {
                Character pl = __instance != null ? __instance.owner : null;
                if (pl == null || pl.type != Character.Type.Player || !Holds(pl)) return;
                Character attacker = damage.attacker.character;
                if (attacker == pl) return;
                float dx = (attacker != null ? attacker.transform.position.x : damage.hitPoint.x) - pl.transform.position.x;
                bool front = pl.lookingDirection == Character.LookingDirection.Right ? dx >= 0f : dx <= 0f;
                if (!front) return;
                damage.percentMultiplier *= FrontDamageTaken;
                _blocked++;
                Probe.Append("chosen warriors armor: 正面受击 ⇒ 伤害 x" + FrontDamageTaken + "（第 " + _blocked + " 次）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] chosen warriors armor guard failed: " + e); }
        }

        private static bool BossOnMap()
        {
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
                if (c != null && c.type == Character.Type.Boss) return true;
            return false;
        }

        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.1f;
                Character pl = ItemCopies.CurrentPlayer();
                bool held = pl != null && pl.stat != null && pl.health != null && pl.health.shield != null && Holds(pl);
                Level.Map map = Level.Map.Instance;
                int mapId = map != null ? map.GetInstanceID() : 0;
                if (mapId != _mapId)
                {
                    _mapId = mapId;
                    if (held && map != null)
                    {
                        double share = BossOnMap() ? BossShieldShare : ShieldShare;
                        double max = pl.health.maximumHealth;
                        double before = pl.health.shield.amount;
                        pl.health.shield.amount = Math.Min(before + max * share, max * ShieldCapShare);
                        _shields++;
                        Probe.Append("chosen warriors armor: 进入地图 ⇒ 护盾 +" + (share * 100).ToString("0") + "% 最大生命（" + before.ToString("0.#") + " -> " + pl.health.shield.amount.ToString("0.#") + "，第 " + _shields + " 次）");
                    }
                }
                // 每点护盾 +1% 物理/魔法攻击力
                double bonus = held ? pl.health.shield.amount * AttackPerShieldPoint : 0.0;
                if (!ItemCopies.KeepBonus(ref _values, ref _owner, pl, bonus > 0.0, null,
                    new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, bonus), new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, bonus))) return;
                Probe.Append("chosen warriors armor: 护盾 " + pl.health.shield.amount.ToString("0.#") + " ⇒ 物/魔攻 +" + (bonus * 100).ToString("0.#") + "%");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] chosen warriors armor tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                MethodInfo take = AccessTools.Method(typeof(Health), "TakeDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                bool ok = take != null;
                Probe.Append("self-check chosen warriors armor: Health.TakeDamage(ref Damage, out double)=" + (ok ? "ok" : "MISSING") + ", patched=" + _installed
                    + " -> " + (ok ? "PASS" : "FAIL") + "（护盾 10%/40% 上限 100%，+1%/点，正面 x" + FrontDamageTaken + "）");
            }
            catch (Exception e) { Probe.Append("self-check chosen warriors armor failed: " + e.Message); }
        }
    }
}
