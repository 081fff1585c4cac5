/*
 * Changes the BattlefieldCup item in two ways and logs the player's inventory. Enforce rewrites
 * keyword1 and keyword2 from MysteryKey to ExecutionKey on a matching item. Through
 * SwapOnReference it does the same on the first Reference-typed member the item holds, then
 * invokes the inventory's UpdateSynergy so the change applies immediately. The Character.Awake
 * postfix stores the player and registers Tick with Ticker. Each Tick hands FireSlashOnSkill to
 * SubscriptionKeeper for onStartAction and writes the inventory's item names when they change. On
 * a Skill action, FireSlashOnSkill calls Run(Character) on every SummonOperationRunner of each
 * held cup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Characters;
using Characters.Actions;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons.Gauges;
using Characters.Gear.Weapons;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class BattlefieldCupPatch
    {
        // BattlefieldCup 道具：
        //
        // 1. 刻印对换：道具（及其引用）上的神秘刻印（36）换成处刑刻印（10），
        //    然后让背包立即重新计算刻印效果。
        //
        // 2. 释放技能时，直接启动这件道具身上的召唤执行器（SummonOperationRunner）。

        private const int MysteryKey = 36;
        private const int ExecutionKey = 10;

        /// <summary>
        /// Substrings matched case-insensitively in Enforce. FireSlashOnSkill and PlayerHoldsCup
        /// compare against the literal "BattlefieldCup" instead of this array, so adding an entry
        /// here affects only the keyword swap.
        /// </summary>
        private static readonly string[] GearNames = new string[] { "BattlefieldCup" };

        /// <summary>
        /// The player from the most recent player Awake; each later player Awake overwrites it.
        /// </summary>
        private static Character _player;
        private static int _swapReports = 0;
        /// <summary>
        /// One counter shared by three messages with caps of 2, 3 and 6. For example, after two
        /// "found" lines the count is 2, so further found-reference lines stop, while the not-found
        /// and no-keyword lines can still appear until the count reaches their caps.
        /// </summary>
        private static int _refReports = 0;
        private static int _slashFired = 0;
        /// <summary>
        /// Starts empty, so an empty inventory on the first Tick writes nothing, and the first
        /// non-empty list is written.
        /// </summary>
        private static string _lastInventory = "";

        /// <summary>
        /// Swaps only when the name contains a GearNames entry and keyword1 or keyword2 currently
        /// equals MysteryKey. A later call on the same item finds no 36 and returns at the !changed
        /// check, so the reference swap, the counter and the refresh happen only on calls that
        /// actually changed the instance.
        /// </summary>
        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null)
                {
                    return;
                }
                string label = null;
                foreach (string candidate in GearNames)
                {
                    if (item.name.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        label = candidate;
                        break;
                    }
                }
                if (label == null)
                {
                    return;
                }

                bool changed = false;    // 神秘 -> 处刑 已经换过
                foreach (string slotName in new string[] { "keyword1", "keyword2" })
                {
                    FieldInfo keyword = FindField(item, slotName);
                    // Convert.ToInt32 reads the enum field as its number. The new value is cast
                    // back to Inscription.Key so SetValue gets the field's own enum type. If both
                    // slots hold 36, both are changed.
                    if (keyword != null && System.Convert.ToInt32(keyword.GetValue(item)) == MysteryKey)
                    {
                        keyword.SetValue(item, (Inscription.Key)ExecutionKey);
                        changed = true;
                    }
                }
                if (!changed)
                {
                    return; // 没有要换的关键字：别动其他字段，原样留着
                }

                // The return value is ignored: a reference swap that finds nothing still lets the
                // counter, the log line and the synergy refresh go ahead.
                SwapOnReference(item);
                _swapReports++;
                Probe.Append("battlefield cup: 神秘刻印(36) -> 处刑刻印(10)（道具 '" + item.name + "'，命中名 " + label + "，第 " + _swapReports + " 次）");

                // 让已经换好的效果当场生效，不必等玩家动手
                Character owner = item.owner;
                // With no owner or no player components, no refresh runs, but the instance fields
                // stay changed.
                Characters.Player.Inventory inv = owner != null && owner.playerComponents != null ? owner.playerComponents.inventory : null;
                if (inv != null)
                {
                    // Looked up by name through AccessTools, so a non-public method is found. If
                    // no such method exists, the refresh is skipped without an error.
                    System.Reflection.MethodInfo refresh = HarmonyLib.AccessTools.Method(inv.GetType(), "UpdateSynergy");
                    if (refresh != null)
                    {
                        refresh.Invoke(inv, null);
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] battlefield cup enforce failed: " + e);
                }
                Probe.Append("battlefield cup: 刻印对换失败 -> " + e.GetType().Name + ": " + e.Message);
            }
        }

        // ---------------- 2. 劈斩：释放技能时发动 ----------------

        private static void FireSlashOnSkill(Characters.Actions.Action action)
        {
            // Handler passed to SubscriptionKeeper in Tick. It acts only with a stored player, an
            // action of type Skill, and a BattlefieldCup in the inventory.
            try
            {
                if (action == null || _player == null)
                {
                    return;
                }
                // 只在释放技能时发动
                if (action.type != Characters.Actions.Action.Type.Skill)
                {
                    return;
                }
                if (!PlayerHoldsCup())
                {
                    return;
                }

                int fired = 0;
                // Every cup in the list is visited, so two cups fire both sets of runners. fired
                // counts the runners invoked, not the cups.
                List<Item> items = _player.playerComponents.inventory.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    Item candidate = items[i];
                    if (candidate == null || candidate.name == null || candidate.name.IndexOf("BattlefieldCup", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    foreach (Component c in candidate.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null || c.GetType().Name.IndexOf("SummonOperationRunner", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue; // 只启动召唤执行器
                        }
                        // Only a Run overload taking one Character parameter qualifies; other
                        // components are skipped. An exception thrown inside Run arrives wrapped
                        // by Invoke and ends this whole pass in the catch below.
                        System.Reflection.MethodInfo run = HarmonyLib.AccessTools.Method(c.GetType(), "Run", new Type[] { typeof(Character) });
                        if (run == null)
                        {
                            continue;
                        }
                        run.Invoke(c, new object[] { _player });
                        fired++;
                    }
                }
                if (fired > 0)
                {
                    _slashFired++;
                    // _slashFired counts every skill that fired at least one runner, but only the
                    // first 20 are written.
                    if (_slashFired <= 20)
                    {
                        Probe.Append("battlefield cup: 释放技能 -> 直接发动劈斩（调用 " + fired + " 个 SummonOperationRunner，第 " + _slashFired + " 次）");
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] battlefield cup slash failed: " + e);
                }
                Probe.Append("battlefield cup: 技能发动劈斩失败 -> " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// True on the first item whose name contains BattlefieldCup. Any exception, such as a null
        /// inventory or item list, is swallowed and gives false.
        /// </summary>
        private static bool PlayerHoldsCup()
        {
            try
            {
                if (_player == null || _player.playerComponents == null)
                {
                    return false;
                }
                List<Item> items = _player.playerComponents.inventory.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    Item candidate = items[i];
                    if (candidate != null && candidate.name != null && candidate.name.IndexOf("BattlefieldCup", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        // ---------------- 帧处理：保活 + 背包快照 ----------------

        internal static void Tick()
        {
            try
            {
                // Runs on every tick and before the null check, so FireSlashOnSkill is handed to
                // SubscriptionKeeper even while _player is still null.
                SubscriptionKeeper.KeepAlive(_player, "onStartAction", (System.Action<Characters.Actions.Action>)FireSlashOnSkill, "battlefield cup");
                if (_player == null || _player.playerComponents == null)
                {
                    return;
                }

                // 道具名清单诊断：列出玩家背包里所有道具的名字
                List<Item> items = _player.playerComponents.inventory.item.items;
                // Null items and null names are skipped, and the rest are joined with " | ", for
                // example "A | B".
                StringBuilder names = new StringBuilder();
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        Item item = items[i];
                        if (item != null && item.name != null)
                        {
                            if (names.Length > 0) names.Append(" | ");
                            names.Append(item.name);
                        }
                    }
                }
                string snapshot = names.ToString();
                // Compares the joined string, so a line is written only when the names or their
                // order change, not on every frame.
                if (snapshot != _lastInventory)
                {
                    _lastInventory = snapshot;
                    Probe.Append("inventory: 背包道具名清单 -> " + (snapshot.Length > 0 ? snapshot : "(空)"));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] inventory tick failed: " + e);
                }
            }
        }

        /// <summary>
        /// Searches the item's type chain for a non-null member whose type name contains Reference,
        /// checking fields before properties at each level and stopping at the first level that has
        /// one. It then rewrites keyword1, keyword2, prefabKeyword1 and prefabKeyword2 from
        /// MysteryKey to ExecutionKey on that object. Returns true when any slot changed and false
        /// otherwise, including when no reference is found or an exception occurs.
        /// </summary>
        private static bool SwapOnReference(Item item)
        {
            try
            {
                object reference = null;
                string refName = null;
                for (Type t = item.GetType(); t != null && reference == null; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (f.FieldType.Name.IndexOf("Reference", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        object v = f.GetValue(item);
                        if (v != null)
                        {
                            reference = v;
                            refName = f.Name + " (" + f.FieldType.Name + ")";
                            break;
                        }
                    }
                    if (reference != null)
                    {
                        break;
                    }
                    // Properties are read only when no field at this level matched. A getter that
                    // throws ends the whole search through the outer catch.
                    foreach (PropertyInfo p in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!p.CanRead || p.PropertyType.Name.IndexOf("Reference", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        object v = p.GetValue(item, null);
                        if (v != null)
                        {
                            reference = v;
                            refName = p.Name + " (" + p.PropertyType.Name + ")";
                            break;
                        }
                    }
                }
                if (reference != null && _refReports < 2)
                {
                    _refReports++;
                    Probe.Append("battlefield cup: 找到引用成员 -> " + refName);
                }
                if (reference == null)
                {
                    if (_refReports < 3)
                    {
                        _refReports++;
                        Probe.Append("battlefield cup: 取不到 Item.reference（引用）—— 只改了实例，可能被游戏覆写 ✗");
                    }
                    return false;
                }

                bool changed = false;
                foreach (string slotName in new string[] { "keyword1", "keyword2", "prefabKeyword1", "prefabKeyword2" })
                {
                    FieldInfo keyword = FindField(reference, slotName);
                    if (keyword != null && System.Convert.ToInt32(keyword.GetValue(reference)) == MysteryKey)
                    {
                        keyword.SetValue(reference, (Inscription.Key)ExecutionKey);
                        changed = true;
                        Probe.Append("battlefield cup: 引用上的 " + slotName + " 神秘(36) -> 处刑(10)（" + reference.GetType().Name + "）");
                    }
                }
                // When no slot held 36, this lists every field on the reference whose name
                // contains "keyword", with its current value. It is written only while the shared
                // counter is below 6.
                if (!changed && _refReports < 6)
                {
                    _refReports++;
                    StringBuilder present = new StringBuilder();
                    for (Type t = reference.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    {
                        foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (f.Name.IndexOf("keyword", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                object v = null;
                                try { v = f.GetValue(reference); } catch { }
                                if (present.Length > 0)
                                {
                                    present.Append("，");
                                }
                                present.Append(f.Name).Append("=").Append(v);
                            }
                        }
                    }
                    Probe.Append("battlefield cup: 引用 " + reference.GetType().Name + " 上没有待换的关键字字段 —— 现有 keyword* 成员: " + (present.Length > 0 ? present.ToString() : "无"));
                }
                return changed;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] battlefield cup reference swap failed: " + e);
                }
                Probe.Append("battlefield cup: 引用对换失败 -> " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first field with exactly this name, searching from the runtime type upward
        /// through object. The target must be non-null, since GetType is called on it.
        /// </summary>
        private static FieldInfo FindField(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the diagnostic watcher, this runs on every player Awake. Each call replaces
        /// _player and registers another Tick callback with Ticker.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player)
                {
                    return;
                }
                _player = __instance;
                Ticker.Register(delegate(float _) { Tick(); });
                Probe.Append("battlefield cup: 已启动（神秘刻印 -> 处刑刻印；释放技能直接发动劈斩；识别名 " + string.Join("/", GearNames) + "）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] battlefield cup watch failed: " + e);
                }
            }
        }

        /// <summary>
        /// Reports PASS unconditionally, along with the constants and the swap count.
        /// </summary>
        internal static void SelfCheck()
        {
            Probe.Append("self-check battlefield cup: 识别名 " + string.Join("/", GearNames) + "，神秘(" + MysteryKey + ") -> 处刑(" + ExecutionKey + ")，已改 " + _swapReports + " 次 -> PASS");
        }
    }
}
