/*
 * Keeps a separate ammo count for each gun of the MummyPassive ability in the Ammo ledger, keyed
 * by each gun map's key, and lets the player switch among guns that still have ammo. A Harmony
 * prefix takes over PickUpWeapon: the picked gun is filled, every other keyed gun gains a tenth of
 * its maximum, and the picked gun is equipped only when no gun is held. Tick is registered with
 * the ticker and polls the switch keys on each call, which drives Cycle and SwitchTo. At most
 * every 0.25 s, Tick also copies the held gun's live gauge value into the ledger. Reflection
 * fields are resolved once, from the first gun map's runtime type, and all helpers share them;
 * until Resolve succeeds, those helpers return null or default values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Gear.Weapons.Gauges;
using FX;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // 僵尸少女：每把枪自己记自己的弹药。
    //   * 上下键切换当前最终形态。
    //   * 拾取补给：只对拾取的那把枪补满，其他枪各补上限的十分之一。
    //   * 拾取补给不再强制换当前枪。
    //   * 被动长按显示弹药条：显示当前枪的弹药（PickUpWeapon 也会刷新，且该枪没枪时不再复用别的枪的弹药）。
    // 弹药记在 Ammo 里（按 GunMap.key）；当前枪的数字以实时弹药条为准，切走时写回。
    internal static class MummyGunPatch
    {
        /// <summary>
        /// Minimum gap in seconds between ledger syncs in Tick; input polling is not throttled by
        /// it.
        /// </summary>
        private const float TickInterval = 0.25f;
        private const double OtherGunRefillRatio = 0.1;   // 其他持有枪补充的百分比

        /// <summary>
        /// Text that TryNote adds once to the skull description rows that match its search strings.
        /// </summary>
        private const string Note =
            "[ ] 切换枪械；每把枪弹药独立；拾取补给不再强制换枪，" +
            "对应枪补满、其他枪各补上限的十分之一";

        /// <summary>
        /// Ledger of remaining ammo per gun key. The held gun's entry can trail the live bar by up
        /// to one sync interval, so SwitchTo writes the bar back before it changes guns.
        /// </summary>
        private static readonly Dictionary<string, double> Ammo = new Dictionary<string, double>();

        /// <summary>
        /// Set on the first attempt, but the fast path in Resolve also needs the gauge field and
        /// gun map type to be non-null, so a failed resolution is tried again on the next call.
        /// </summary>
        private static bool _resolved;
        private static FieldInfo _gaugeField;
        private static FieldInfo _gunMapsField;
        private static FieldInfo _currentField;
        private static FieldInfo _keyField;
        private static FieldInfo _ammoField;
        private static FieldInfo _colorField;
        private static FieldInfo _losingField;
        private static FieldInfo _polyField;
        private static Type _gunMapType;

        /// <summary>
        /// Last MummyPassive that Tick found. HandleInput does nothing while this is null, so
        /// switching only works after a tick has found the ability; ResetRun clears it.
        /// </summary>
        private static MummyPassive _ability;
        /// <summary>
        /// Instance ID of the player whose ledger Ammo holds; 0 means no run has been claimed yet.
        /// </summary>
        private static int _playerId;
        /// <summary>
        /// Time.time value at which the next ledger sync may run.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Key of the gun held at the last sync. If a later sync finds no gun in hand, this key's
        /// ammo is set to 0, so Cycle stops offering that gun.
        /// </summary>
        private static string _lastKey;
        /// <summary>
        /// Counters that cap how many probe and error messages each path writes.
        /// </summary>
        private static int _logPickup;
        private static int _logSwitch;
        private static int _logSync;
        private static int _logFail;

        /// <summary>
        /// PlayerInput reflection members; GetInput fills these lazily once the type is found.
        /// </summary>
        private static Type _inputType;
        private static PropertyInfo _upProp;
        private static PropertyInfo _downProp;
        private static PropertyInfo _wasPressedProp;
        private static MethodInfo _spawnMethod;
        private static int _logInput;
        /// <summary>
        /// Keeps InitKeys to a single run, even when it fails to find GetKeyDown.
        /// </summary>
        private static bool _keyInit;
        private static MethodInfo _getKeyDown;

        /// <summary>
        /// TryNote stops after a successful write or after 41 attempts, because the try counter is
        /// checked before it is incremented.
        /// </summary>
        private static bool _noteDone;
        private static int _noteTries;

        /// <summary>
        /// Registers the tick before looking up PickUpWeapon. Ammo syncing and key switching
        /// therefore still run when the pickup method is missing and the prefix is never attached.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);

            var pickUp = AccessTools.Method(typeof(MummyPassive), "PickUpWeapon", new[] { typeof(string) });
            if (pickUp == null)
            {
                Probe.Append("mummy gun: MummyPassive.PickUpWeapon NOT FOUND ✗");
                return;
            }

            try
            {
                // The prefix returns false on its normal path, which skips the original
                // PickUpWeapon entirely.
                harmony.Patch(
                    pickUp,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MummyGunPatch), nameof(BeforePickUpWeapon))));
                Probe.Append("mummy gun: PickUpWeapon 前缀已挂 ✓（拾取不再强制换枪；对应枪补满、其他枪 +10%）");
            }
            catch (Exception ex)
            {
                Probe.Append("mummy gun: 前缀挂载失败 ✗ " + ex.GetType().Name + ": " + ex.Message);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] mummy gun patch failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Empties the ledger and drops the cached ability, so key switching stays inert until the
        /// next tick finds the ability again.
        /// </summary>
        internal static void ResetRun()
        {
            Ammo.Clear();
            _ability = null;
            _playerId = 0;
            _lastKey = null;
        }

        /// <summary>
        /// A different player instance ID is treated as a new run, and the ledger starts empty.
        /// Because ResetRun zeroes _playerId, the next tick (or pickup) after it also counts as a
        /// new run.
        /// </summary>
        private static bool StartRunIfNew(Character pl)
        {
            var id = pl.GetInstanceID();
            if (id == _playerId) return false;
            _playerId = id;
            Ammo.Clear();
            _lastKey = null;
            return true;
        }

        // ---------------- 字段解析 ----------------

        private static bool Resolve(MummyPassive ability)
        {
            try
            {
                // Fast path once the core fields and the gun map type are known.
                if (_resolved && _gaugeField != null && _gunMapType != null)
                {
                    return true;
                }

                // The flag is set before any lookup, so an exception below still counts as an
                // attempt; the check above still lets a later call try again.
                _resolved = true;
                _gaugeField = AccessTools.Field(typeof(MummyPassive), "_gauge");
                _gunMapsField = AccessTools.Field(typeof(MummyPassive), "_gunMaps");
                _currentField = AccessTools.Field(typeof(MummyPassive), "_current");
                if (_gaugeField == null || _gunMapsField == null || _currentField == null)
                {
                    Probe.Append("mummy gun: 字段解析失败 ✗（_gauge/_gunMaps/_current）");
                    return false;
                }

                // The GunMap type is taken from the runtime type of element 0. An empty or missing
                // array fails here, and the next call retries.
                var arr = _gunMapsField.GetValue(ability) as Array;
                if (arr == null || arr.Length == 0)
                {
                    Probe.Append("mummy gun: _gunMaps 为空 ✗");
                    return false;
                }

                _gunMapType = arr.GetValue(0).GetType();
                _keyField = AccessTools.Field(_gunMapType, "key");
                _ammoField = AccessTools.Field(_gunMapType, "ammo");
                _colorField = AccessTools.Field(_gunMapType, "gaugeColor");
                _losingField = AccessTools.Field(_gunMapType, "losingEffect");
                _polyField = AccessTools.Field(_gunMapType, "polymorphBody");
                // Color and losing effect are optional; ColorOf and LosingOf fall back to white
                // and null when those fields are absent.
                if (_keyField == null || _ammoField == null || _polyField == null)
                {
                    Probe.Append("mummy gun: GunMap 字段解析失败 ✗");
                    return false;
                }

                Probe.Append("mummy gun: 已解析 ✓ 枪械 " + arr.Length + " 把 -> " + DescribeGuns(ability));
                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] mummy gun resolve failed: " + ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Copies the gun maps into a plain object array so callers can index them without knowing
        /// the element type. Returns null when the field is missing, holds no array, or the read
        /// throws.
        /// </summary>
        private static object[] Maps(MummyPassive ability)
        {
            try
            {
                var arr = _gunMapsField.GetValue(ability) as Array;
                if (arr == null)
                {
                    return null;
                }

                var result = new object[arr.Length];
                Array.Copy(arr, result, arr.Length);
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds "key(max)" pairs for log lines, for example "a(30), b(20)", or "?" when the maps
        /// cannot be read.
        /// </summary>
        private static string DescribeGuns(MummyPassive ability)
        {
            try
            {
                var maps = Maps(ability);
                if (maps == null)
                {
                    return "?";
                }

                var sb = new StringBuilder();
                for (int i = 0; i < maps.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(KeyOf(maps[i]) + "(" + MaxOf(maps[i]).ToString("0") + ")");
                }

                return sb.ToString();
            }
            catch
            {
                return "?";
            }
        }

        private static string KeyOf(object map)
        {
            try
            {
                return _keyField.GetValue(map) as string;
            }
            catch
            {
                return null;
            }
        }

        private static double MaxOf(object map)
        {
            try
            {
                return Convert.ToDouble(_ammoField.GetValue(map));
            }
            catch
            {
                return 0.0;
            }
        }

        private static Color ColorOf(object map)
        {
            try
            {
                return _colorField != null ? (Color)_colorField.GetValue(map) : Color.white;
            }
            catch
            {
                return Color.white;
            }
        }

        private static PolymorphBody PolyOf(object map)
        {
            try
            {
                return _polyField.GetValue(map) as PolymorphBody;
            }
            catch
            {
                return null;
            }
        }

        private static EffectInfo LosingOf(object map)
        {
            try
            {
                return _losingField != null ? _losingField.GetValue(map) as EffectInfo : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the field directly; an exception is reported as no gun held.
        /// </summary>
        private static object Current(MummyPassive ability)
        {
            try
            {
                return ability._current;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first map whose key matches, ignoring case, so the earliest entry wins when
        /// keys repeat. Returns null when the maps cannot be read.
        /// </summary>
        private static object FindByKey(MummyPassive ability, string key)
        {
            var maps = Maps(ability);
            if (maps == null)
            {
                return null;
            }

            for (int i = 0; i < maps.Length; i++)
            {
                if (string.Equals(KeyOf(maps[i]), key, StringComparison.OrdinalIgnoreCase))
                {
                    return maps[i];
                }
            }

            return null;
        }

        private static ValueGauge Gauge(MummyPassive ability)
        {
            try
            {
                return ability._gauge;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Harmony prefix: returning true lets the original pickup run, returning false replaces
        /// it. The original runs on null input, failed resolution, an unknown key, a missing gauge,
        /// or any exception.
        /// </summary>
        private static bool BeforePickUpWeapon(MummyPassive __instance, string key)
        {
            try
            {
                if (__instance == null || string.IsNullOrEmpty(key))
                {
                    return true;
                }

                if (!Resolve(__instance))
                {
                    return true;
                }

                // A pickup before the run's first tick starts the run's ledger, so that tick keeps it.
                if (__instance.owner != null) StartRunIfNew(__instance.owner);

                var map = FindByKey(__instance, key);
                var gauge = Gauge(__instance);
                if (map == null || gauge == null)
                {
                    return true;
                }

                // The picked gun is recorded at its full maximum, whatever it held before.
                var max = MaxOf(map);
                Ammo[key] = max;

                // 拾取时：其他枪各补上限的 10%
                var maps = Maps(__instance);
                int refilled = 0;
                if (maps != null)
                {
                    for (int i = 0; i < maps.Length; i++)
                    {
                        var k = KeyOf(maps[i]);
                        // Skips unkeyed maps and the picked gun itself, matched ignoring case.
                        if (string.IsNullOrEmpty(k) || string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;   // 拾取的枪留到后面统一走当前/目标显示逻辑
                        }

                        var otherMax = MaxOf(maps[i]);
                        double otherAmount;
                        if (!Ammo.TryGetValue(k, out otherAmount))
                        {
                            // The gun in hand that no tick has synced yet starts from its live bar.
                            otherAmount = string.Equals(k, KeyOf(Current(__instance)), StringComparison.OrdinalIgnoreCase) ? gauge.currentValue : 0.0;
                        }
                        // Refill is min(max, stored + max × 0.1). With a maximum of 30: stored 25
                        // gives 28, stored 29 gives 30, and any other gun with no entry starts from
                        // 0 and gets 3. Every keyed gun in the map gets an entry this way, including
                        // guns never picked up. Once its share exceeds 0.5, Cycle will offer it.
                        var refillAmount = Math.Min(otherMax, otherAmount + otherMax * OtherGunRefillRatio);   // 补 10%（记账）
                        // Only guns that actually gained ammo are counted for the log; guns
                        // already full add nothing.
                        if (refillAmount > otherAmount)
                        {
                            refilled++;
                        }
                        Ammo[k] = refillAmount;
                    }
                }

                // The held gun is read after the ledger update, so the branches below see the
                // refilled values.
                var current = Current(__instance);
                var curKey = current != null ? KeyOf(current) : null;
                // With nothing in hand, SwitchTo has no old gun to write back or end. It loads the
                // new gun's ammo from the ledger, which was just set to max, so the bar starts
                // full.
                if (current == null)
                {
                    // 本来没枪：装上它
                    SwitchTo(__instance, map, false);
                    Probe.Append("mummy gun: 拾取 '" + key + "' ⇒ 原来没有枪，装上它（弹药 " + max.ToString("0") + "）✓");
                }
                else if (string.Equals(curKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    // 手上正好是这把枪：直接满弹药
                    gauge.maxValue = (float)max;
                    // The ledger already holds max for this key, so the bar and the ledger agree
                    // until the next sync.
                    gauge.Set((float)max);
                    gauge.defaultBarColor = ColorOf(map);
                }
                else
                {
                    // 手上是别的枪：目标枪记满，当前显示的枪显示它自己的弹药（未记账则按当前弹药条）
                    double curAmmo;
                    // The loop above normally refilled the held gun's entry, so the bar shows the
                    // new value. For example, with max 30 and 25 stored, the entry becomes 28 and
                    // the bar shows 28. The live bar is used only when there is no entry.
                    if (!Ammo.TryGetValue(curKey, out curAmmo))
                    {
                        curAmmo = gauge.currentValue;
                    }
                    gauge.maxValue = (float)MaxOf(current);
                    gauge.Set((float)curAmmo);
                    gauge.defaultBarColor = ColorOf(current);
                    // Checked against the counter before it is incremented below, so this extra
                    // line appears for at most the first 12 pickups.
                    if (_logPickup < 12)
                    {
                        Probe.Append("mummy gun: 手上 '" + curKey + "' 属于其他枪 ⇒ 也补 " +
                                     (MaxOf(current) * OtherGunRefillRatio).ToString("0.##") + "（现 " +
                                     curAmmo.ToString("0") + "/" + MaxOf(current).ToString("0") + "，弹药条已刷新 ✓）");
                    }
                }

                _logPickup++;
                if (_logPickup <= 12)
                {
                    Probe.Append("mummy gun: 拾取 '" + key + "' ⇒ 该枪补满 " + max.ToString("0") +
                                 "，其他枪 +" + (OtherGunRefillRatio * 100.0).ToString("0") + "% 上限（" + refilled +
                                 " 把）；当前枪=" + (curKey ?? "无") + "（不强制切换 ✓）");
                }

                // Skipping the original is what keeps the held gun from being swapped out.
                return false;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] mummy gun pickup failed: " + ex);
                }

                // On failure the original pickup runs, and any ledger entries already written stay
                // in place.
                return true;
            }
        }

        // 切枪：先把旧枪弹药写回记账，再把新枪的弹药条拉回来
        private static void SwitchTo(MummyPassive ability, object target, bool spawnLosing)
        {
            try
            {
                // Order matters in the steps that follow. The bar still holds the old gun's ammo
                // until the new gun is loaded, so it must be written back first. The old polymorph
                // also ends before the new one starts.
                var gauge = Gauge(ability);
                var ch = ability.owner;
                if (gauge == null || ch == null || target == null)
                {
                    return;
                }

                var current = Current(ability);
                if (current != null)
                {
                    var curKey = KeyOf(current);
                    if (!string.IsNullOrEmpty(curKey))
                    {
                        // At this point gauge.currentValue still belongs to the outgoing gun.
                        Ammo[curKey] = gauge.currentValue;
                    }

                    // Cycle passes true only when a gun was already in hand; pickups pass false.
                    if (spawnLosing)
                    {
                        SpawnLosing(LosingOf(current), ch);
                    }

                    var poly = PolyOf(current);
                    if (poly != null)
                    {
                        poly.EndPolymorph();
                    }
                }

                _currentField.SetValue(ability, target);
                var key = KeyOf(target);
                var newPoly = PolyOf(target);
                if (newPoly != null)
                {
                    newPoly.character = ch;
                    // The new body always gets the owner, but it is only started while the ability
                    // is attached.
                    if (ability.attached)
                    {
                        newPoly.StartPolymorph();
                    }
                }

                double ammo;
                // A gun with no ledger entry starts full.
                if (!Ammo.TryGetValue(key, out ammo))
                {
                    ammo = MaxOf(target);
                }

                gauge.maxValue = (float)MaxOf(target);
                gauge.Set((float)ammo);
                gauge.defaultBarColor = ColorOf(target);
                // Updating _lastKey keeps the next sync from treating the old gun as lost and
                // zeroing it.
                _lastKey = key;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] mummy gun switch failed: " + ex);
                }
            }
        }

        // 非运行时那张卡不播气泡（只有真正上枪才播）
        private static void SpawnLosing(EffectInfo effect, Character owner)
        {
            try
            {
                if (effect == null || owner == null)
                {
                    return;
                }

                // The Spawn method is looked up on the first effect's runtime type and cached for
                // every later call. Any failure is swallowed, so a missing effect never blocks a
                // switch.
                if (_spawnMethod == null)
                {
                    _spawnMethod = AccessTools.Method(effect.GetType(), "Spawn",
                        new[] { typeof(Vector3), typeof(Character), typeof(float), typeof(float) });
                }

                _spawnMethod?.Invoke(effect, new object[] { owner.transform.position, owner, 0f, 1f });
            }
            catch
            {
            }
        }

        // direction: +1 下一把 / -1 上一把；只在已记账（拿到过、有过弹药）的枪之间切；整轮一把都没有才忽略
        private static void Cycle(MummyPassive ability, int direction)
        {
            try
            {
                var maps = Maps(ability);
                if (maps == null)
                {
                    return;
                }

                // 收集带弹药的枪
                var pool = new List<object>();
                for (int i = 0; i < maps.Length; i++)
                {
                    var k = KeyOf(maps[i]);
                    double amount;
                    // Entries at 0.5 or below count as empty. A gun with 0.4 stored is skipped,
                    // while a never-picked gun refilled to 3 by pickups qualifies.
                    if (!string.IsNullOrEmpty(k) && Ammo.TryGetValue(k, out amount) && amount > 0.5)
                    {
                        pool.Add(maps[i]);
                    }
                }

                if (pool.Count == 0)
                {
                    if (_logSwitch < 6)
                    {
                        _logSwitch++;
                        Probe.Append("mummy gun: 上下键切换被忽略 —— 没有任何带弹药的枪");
                    }

                    return;
                }

                var current = Current(ability);
                int idx = -1;
                if (current != null)
                {
                    var curKey = KeyOf(current);
                    for (int i = 0; i < pool.Count; i++)
                    {
                        if (string.Equals(KeyOf(pool[i]), curKey, StringComparison.OrdinalIgnoreCase))
                        {
                            idx = i;
                            break;
                        }
                    }
                }

                object target;
                // If the held gun is not in the pool (empty or untracked), the next key goes to
                // the first gun in the pool and the previous key to the last.
                if (idx < 0)
                {
                    target = direction > 0 ? pool[0] : pool[pool.Count - 1];
                }
                else
                {
                    // Wraps around the pool. With three guns, index 2 moving next goes to 0, and
                    // index 0 moving back goes to 2.
                    int ni = idx + direction;
                    if (ni < 0)
                    {
                        ni = pool.Count - 1;
                    }

                    if (ni >= pool.Count)
                    {
                        ni = 0;
                    }

                    target = pool[ni];
                }

                // A pool that holds only the current gun resolves to that same object, so nothing
                // switches.
                if (target == current)
                {
                    return;
                }

                var fromKey = current != null ? KeyOf(current) : "无";
                SwitchTo(ability, target, current != null);
                _logSwitch++;
                if (_logSwitch <= 20)
                {
                    double ammo;
                    Ammo.TryGetValue(KeyOf(target), out ammo);
                    Probe.Append("mummy gun: " + (direction > 0 ? "下键" : "上键") + "切换 '" + fromKey + "' -> '" +
                                 KeyOf(target) + "' ✓（弹药 " + ammo.ToString("0") + "/" + MaxOf(target).ToString("0") + "）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] mummy gun cycle failed: " + ex);
                }
            }
        }

        // ---------------- 每 0.25s ----------------

        private static void Tick(float deltaTime)
        {
            try
            {
                // Input is read before the throttle so that key presses on frames between syncs
                // are still handled.
                HandleInput();
            }
            catch
            {
            }

            try
            {
                if (Time.time < _nextTick)
                {
                    return;
                }

                _nextTick = Time.time + TickInterval;
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.ability == null)
                {
                    return;
                }

                MummyPassive ability = null;
                // The first MummyPassive in the player's ability list is the one tracked.
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    var inst = pl.ability[i];
                    if (inst == null)
                    {
                        continue;
                    }

                    var m = inst.ability as MummyPassive;
                    if (m != null)
                    {
                        ability = m;
                        break;
                    }
                }

                if (ability == null)
                {
                    return;
                }

                _ability = ability;
                if (!Resolve(ability))
                {
                    return;
                }

                // Checked only after Resolve succeeds. A new player ID clears the ledger before
                // the held gun is recorded.
                var newRun = StartRunIfNew(pl);

                var gauge = Gauge(ability);
                if (gauge == null)
                {
                    return;
                }

                var current = Current(ability);
                var curKey = current != null ? KeyOf(current) : null;

                if (newRun && curKey != null)
                {
                    // 接手游戏时持有的那把枪的弹药 = 当前弹药条
                    Ammo[curKey] = gauge.currentValue;
                    _lastKey = curKey;
                    Probe.Append("mummy gun: 接手时当前枪 '" + curKey + "' 弹药 " + gauge.currentValue.ToString("0") +
                                 "/" + MaxOf(current).ToString("0") + "（枪械 " + DescribeGuns(ability) + "）");
                }
                else if (curKey != null)
                {
                    double stored;
                    // A 0.01 tolerance stops float-to-double round trips from forcing a rewrite
                    // and a log line on every sync.
                    if (!Ammo.TryGetValue(curKey, out stored) || Math.Abs(stored - gauge.currentValue) > 0.01)
                    {
                        Ammo[curKey] = gauge.currentValue;
                        _logSync++;
                        if (_logSync <= 6)
                        {
                            Probe.Append("mummy gun: 同步当前枪 '" + curKey + "' 弹药 " + gauge.currentValue.ToString("0") +
                                         "/" + MaxOf(current).ToString("0") + "（每把枪独立记账）");
                        }
                    }

                    _lastKey = curKey;
                }
                else if (_lastKey != null)
                {
                    // No gun is in hand now, but one was at the last sync, so that gun is recorded
                    // as empty and Cycle will skip it.
                    Ammo[_lastKey] = 0.0;
                    _lastKey = null;
                }

                // Retried on every sync until the note has been written or the attempt limit is
                // reached.
                TryNote();
            }
            catch (Exception ex)
            {
                // Only the first three tick failures are logged; later failures are silent.
                if (_logFail < 3)
                {
                    _logFail++;
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogError("[STRONGERITEMS] mummy gun tick failed: " + ex);
                    }
                }
            }
        }

        // 方括号键：英文默认 '[' 上一把 / ']' 下一把，用传统 Input.GetKeyDown（不依赖 PlayerInput 的指针解析）
        private static void HandleInput()
        {
            // Uses the ability that Tick cached, so presses are ignored until a sync has found it.
            var ability = _ability;
            if (ability == null)
            {
                return;
            }

            var pl = ItemCopies.CurrentPlayer();
            if (pl == null)
            {
                return;
            }

            // Bracket keys take priority, and each call handles at most one press.
            if (BracketPressed(-1))
            {
                _logInput++;
                if (_logInput <= 10)
                {
                    Probe.Append("mummy gun: 收到 '[' ✓（已记账 " + Ammo.Count + " 把枪）");
                }

                Cycle(ability, -1);
                return;
            }

            if (BracketPressed(1))
            {
                _logInput++;
                if (_logInput <= 10)
                {
                    Probe.Append("mummy gun: 收到 ']' ✓（已记账 " + Ammo.Count + " 把枪）");
                }

                Cycle(ability, 1);
                return;
            }

            // 备用：PlayerInput 的 up/down（WasPressed）
            var input = GetInput(pl);
            // The PlayerInput fallback needs all three reflected members; if any is missing, only
            // the bracket keys work.
            if (input == null || _upProp == null || _downProp == null || _wasPressedProp == null)
            {
                return;
            }

            var up = _upProp.GetValue(input);
            if (up != null && (bool)_wasPressedProp.GetValue(up))
            {
                _logInput++;
                if (_logInput <= 10)
                {
                    Probe.Append("mummy gun: 收到上键 ✓（已记账 " + Ammo.Count + " 把枪）");
                }

                Cycle(ability, -1);
                return;
            }

            var down = _downProp.GetValue(input);
            if (down != null && (bool)_wasPressedProp.GetValue(down))
            {
                _logInput++;
                if (_logInput <= 10)
                {
                    Probe.Append("mummy gun: 收到下键 ✓（已记账 " + Ammo.Count + " 把枪）");
                }

                Cycle(ability, 1);
            }
        }

        // ---------------- 键位（传统 Input.GetKeyDown：'[' 上一把 / ']' 下一把）----------------

        private static void InitKeys()
        {
            try
            {
                // GetKeyDown(KeyCode) is looked up on the first type found by these names. Because
                // InitKeys runs once, a failed lookup leaves the bracket keys off for the rest of
                // the session.
                var inputType = AccessTools.TypeByName("UnityEngine.Input") ??
                                AccessTools.TypeByName("UnityEngine.InputLegacyModule");
                _getKeyDown = inputType != null ? inputType.GetMethod("GetKeyDown", new[] { typeof(KeyCode) }) : null;
                Probe.Append("mummy gun: 键位来源 = 传统 Input.GetKeyDown(" + (_getKeyDown != null ? "ok ✓" : "MISSING ✗") +
                             ")，切换键 ['[' 上一把 / ']' 下一把]");
            }
            catch (Exception ex)
            {
                Probe.Append("mummy gun: 键位解析失败 ✗ " + ex.GetType().Name);
            }
        }

        private static bool BracketPressed(int direction)
        {
            try
            {
                if (!_keyInit)
                {
                    _keyInit = true;
                    InitKeys();
                }

                if (_getKeyDown == null)
                {
                    return false;
                }

                // A negative direction maps to the left bracket, and anything else to the right
                // bracket.
                var kc = direction < 0 ? KeyCode.LeftBracket : KeyCode.RightBracket;
                var r = _getKeyDown.Invoke(null, new object[] { kc });
                // Anything other than a boolean true counts as not pressed.
                return r is bool && (bool)r;
            }
            catch
            {
                return false;
            }
        }

        // 取当前玩家身上的 PlayerInput（类型不公开，用属性 + 反射读取 WasPressed）
        private static object GetInput(Character pl)
        {
            try
            {
                // The type lookup repeats on every call while it fails; once the type is found,
                // its properties are cached and not looked up again.
                if (_inputType == null)
                {
                    _inputType = AccessTools.TypeByName("Characters.Controllers.PlayerInput");
                    if (_inputType != null)
                    {
                        _upProp = _inputType.GetProperty("up", BindingFlags.Public | BindingFlags.Instance);
                        _downProp = _inputType.GetProperty("down", BindingFlags.Public | BindingFlags.Instance);
                        var inputActionType = _upProp != null ? _upProp.PropertyType : null;
                        if (inputActionType != null)
                        {
                            _wasPressedProp = inputActionType.GetProperty("WasPressed", BindingFlags.Public | BindingFlags.Instance);
                        }

                        Probe.Append("mummy gun: 输入解析 " + (_upProp != null && _downProp != null && _wasPressedProp != null ? "ok ✓" : "失败 ✗") +
                                     "（PlayerInput.up/down.WasPressed）");
                    }
                }

                if (_inputType == null)
                {
                    return null;
                }

                // Checks the player object first, then its children, including inactive ones.
                var input = pl.GetComponent(_inputType);
                if (input == null)
                {
                    input = pl.GetComponentInChildren(_inputType, true);
                }

                // This shares its counter with the press logs, so after three logged presses the
                // missing-input warning is no longer written.
                if (input == null && _logInput < 3)
                {
                    _logInput++;
                    Probe.Append("mummy gun: 玩家身上找不到 PlayerInput ✗（上下键切换不可用）");
                }

                return input;
            }
            catch
            {
                return null;
            }
        }

        // ---------------- 头骨说明追加 ----------------

        private static void TryNote()
        {
            if (_noteDone || _noteTries > 40)
            {
                return;
            }

            _noteTries++;
            try
            {
                int n = 0;
                // Counts matching rows for both description texts; a match on either one completes
                // the note.
                n += ItemTextPatch.AppendNoteToRowsContaining("击杀敌人时有一定概率掉落武器", Note);
                n += ItemTextPatch.AppendNoteToRowsContaining("每40秒会派送任意武器补给品", Note);
                if (n > 0)
                {
                    _noteDone = true;
                    Probe.Append("mummy gun: 头骨介绍旁注已写入 " + n + " 行 ✓（" + Note + "）");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks only the pickup method and the three ability fields, not the GunMap fields that
        /// Resolve also needs, and writes PASS or FAIL to the probe log.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                var pu = AccessTools.Method(typeof(MummyPassive), "PickUpWeapon", new[] { typeof(string) }) != null;
                var fields = AccessTools.Field(typeof(MummyPassive), "_gauge") != null &&
                             AccessTools.Field(typeof(MummyPassive), "_gunMaps") != null &&
                             AccessTools.Field(typeof(MummyPassive), "_current") != null;
                Probe.Append("self-check mummy gun: PickUpWeapon=" + (pu ? "ok" : "MISSING") + " _gauge/_gunMaps/_current=" +
                             (fields ? "ok" : "MISSING") + " -> " + (pu && fields ? "PASS" : "FAIL") +
                             "（每把枪独立弹药 + 上下键切换 + 拾取不强制换枪 + 其他枪 +10% 上限）");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check mummy gun failed: " + ex.Message);
            }
        }
    }
}
