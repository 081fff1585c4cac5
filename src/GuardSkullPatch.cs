/*
 * Extends four guard-type skull weapons. A per-frame tick registered with Ticker throttles itself
 * to one main pass every quarter second. That pass identifies the equipped weapon from its names
 * and clears the movement block on its guard motions. For the Warmonger and DemiGod it also keeps
 * an energy gauge attached and bound to the HUD. Harmony postfixes on the two guard actions'
 * OnTakeDamage feed successful blocks into OnGuarded, which fills the shared static energy; the
 * player's onStartAction handler spends a full bar on a thirty-second AttackDamage multiplier, and
 * onTookDamage or the tick ends it through EndState.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Player;
using HarmonyLib;
using UI.Hud;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace StrongerItems
{
    /// <summary>
    /// 防卫类头骨（奴隶 / 剑客 / 战争狂人 / 半神）。
    ///
    /// 第一件：防卫动作（GuardAction / GuardChainAction / ParryAction）的 motion 默认 _blockMovement，
    /// 按住防卫就走不动。这里把它们统一改成允许移动。
    ///
    /// 第二件：战争狂人和半神有专属的"格挡反击"逻辑：
    ///   - 防卫时成功格挡 → 战争狂人 +20、半神 +25 能量（上限 100）；
    ///   - 能量满时普通攻击 / 技能 → 进入 30 秒状态：战争狂人伤害 ×1.5、半神伤害 ×2；受到伤害立即结束；
    ///   - 进入状态时能量归 0，能量条显示状态剩余时间。
    /// 状态通过 Characters.Stat.Values 挂在玩家 stat 上。
    ///
    /// 第三件：给战争狂人和半神挂一条能量条（Characters.Gear.Weapons.Gauges.ValueGauge，
    /// 上限 100），并绑定到 HUD 的 GaugeBar。
    /// </summary>
    internal static class GuardSkullPatch
    {
        /// <summary>
        /// Minimum seconds between the tick's main passes; TryNotes runs before this throttle
        /// check, so it is not limited by it.
        /// </summary>
        private const float TickInterval = 0.25f;
        private const float MaxEnergy = 100f;
        /// <summary>
        /// Blocks needed to fill the bar: 100 / 20 = 5 for the Warmonger, 100 / 25 = 4 for the
        /// DemiGod. The same numbers are written into the description notes in TryNotes, so those
        /// strings must be edited alongside these.
        /// </summary>
        private const float GainWarmonger = 20f;
        private const float GainDemiGod = 25f;
        private const float StateDuration = 30f;
        /// <summary>
        /// Percent AttackDamage values attached to the player's stat while the state lasts.
        /// </summary>
        private const double MultWarmonger = 1.5;
        private const double MultDemiGod = 2.0;

        /// <summary>
        /// Values stored in _kind by IdentifyKind. Only the last two get energy, the gauge and the
        /// damage state; the move-only kind just has its guard motions unblocked.
        /// </summary>
        private const int KindNone = 0;
        private const int KindMoveOnly = 1;
        private const int KindWarmonger = 2;
        private const int KindDemiGod = 3;

        /// <summary>
        /// Time.time at which the next throttled tick pass may run.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Instance IDs of the player last subscribed to and of the weapon whose guard motions were
        /// last unblocked; zero forces that work to be redone.
        /// </summary>
        private static int _playerId;
        private static int _weaponId;
        private static bool _subscribed;

        private static float _energy;
        /// <summary>
        /// Time.time when the damage state expires. Any value of zero or less means no state is
        /// active, and every check treats it that way.
        /// </summary>
        private static float _stateUntil = -1f;
        private static int _kind;
        /// <summary>
        /// Stat bundle attached to the player while the multiplier applies. OnStartAction and
        /// EndState detach it before dropping the reference.
        /// </summary>
        private static Stat.Values _values;
        private static ValueGauge _gauge;
        private static GaugeBar _hudBar;
        /// <summary>
        /// Counters that cap how many messages of each kind are appended to Probe.
        /// </summary>
        private static int _logGuard;
        private static int _logState;
        private static int _logMove;
        private static int _logGauge;

        /// <summary>
        /// Looked up by name in Install and checked for the install log and SelfCheck; the code
        /// below reaches these members directly.
        /// </summary>
        private static FieldInfo _blockMovementField;
        private static FieldInfo _weaponGaugeField;
        private static FieldInfo _maxValueField;
        private static FieldInfo _gaugeBarField;
        private static FieldInfo _baseGaugeColorField;
        private static FieldInfo _secondGaugeColorField;

        /// <summary>
        /// Wraps each note appended to a description. TryNotes also searches for the opening marker
        /// text to skip rows already annotated.
        /// </summary>
        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";
        /// <summary>
        /// TryNotes stops after any row is rewritten or once the attempt counter passes 60,
        /// retrying at most every 2 seconds.
        /// </summary>
        private static bool _notesDone;
        private static int _noteTries;
        private static float _nextNoteTry;

        /// <summary>
        /// Registers the tick before any reflection, so the runtime features still run if patching
        /// throws. Each Harmony patch is applied only when its target method was found, and the
        /// result is summarized in one Probe line.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);

            try
            {
                _blockMovementField = AccessTools.Field(typeof(Motion), "_blockMovement");
                _weaponGaugeField = AccessTools.Field(typeof(Weapon), "_gauge");
                _maxValueField = AccessTools.Field(typeof(ValueGauge), "_maxValue");
                _gaugeBarField = AccessTools.Field(typeof(UI.Hud.HeadupDisplay), "_gaugeBar");
                _baseGaugeColorField = AccessTools.Field(typeof(ValueGauge), "_baseBarGaugeColor");
                _secondGaugeColorField = AccessTools.Field(typeof(ValueGauge), "_scoundBarGaugeColor");

                var guardAct = AccessTools.Method(typeof(GuardAction), "OnTakeDamage");
                var guardChainAct = AccessTools.Method(typeof(GuardChainAction), "OnTakeDamage");
                if (guardAct != null)
                    harmony.Patch(guardAct, postfix: new HarmonyMethod(AccessTools.Method(typeof(GuardSkullPatch), "AfterGuardAction")));
                if (guardChainAct != null)
                    harmony.Patch(guardChainAct, postfix: new HarmonyMethod(AccessTools.Method(typeof(GuardSkullPatch), "AfterGuardChain")));

                // ValueGauge.Awake 之前先补两个颜色字段
                var gaugeAwakeEarly = AccessTools.Method(typeof(ValueGauge), "Awake");
                if (gaugeAwakeEarly != null)
                    harmony.Patch(gaugeAwakeEarly, prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardSkullPatch), "BeforeValueGaugeAwake")));

                bool fieldsOk = _blockMovementField != null && _weaponGaugeField != null && _maxValueField != null;
                Probe.Append("guard skull: 已启动 ✓（四只头骨防卫时可移动；战争狂人 +20/×1.5、半神 +25/×2，满能量按攻击进入 30 秒状态）"
                    + (fieldsOk ? "" : " ⚠ 反射字段不全")
                    + "（GuardAction=" + (guardAct != null ? "ok" : "null") + " GuardChainAction=" + (guardChainAct != null ? "ok" : "null") + "）");
            }
            catch (Exception ex)
            {
                Probe.Append("guard skull: 安装失败 ✗ " + ex.GetType().Name + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Called for a new run. It ends any active state so the multiplier is detached from the
        /// current player, then zeroes energy and the player and weapon IDs so the next tick
        /// resubscribes and re-unblocks guard motions. _kind and the cached HUD bar are kept; the
        /// next tick recomputes _kind.
        /// </summary>
        internal static void ResetRun()
        {
            _energy = 0f;
            if (_values != null) EndState("重置", ItemCopies.CurrentPlayer());
            _stateUntil = -1f;
            _values = null;
            _gauge = null;
            _subscribed = false;
            _playerId = 0;
            _weaponId = 0;
        }

        // ValueGauge.Awake 之前先补两个颜色字段
        private static void BeforeValueGaugeAwake(ValueGauge __instance)
        {
            try
            {
                if (__instance == null) return;
                // Each missing GaugeInfo gets a fresh instance; fields already set are left alone.
                // EnsureGauge adds ValueGauge components at runtime, and AddComponent on an active
                // object runs Awake at once, so those gauges pass through here too.
                if (__instance._baseBarGaugeColor == null) __instance._baseBarGaugeColor = new Gauge.GaugeInfo();
                if (__instance._scoundBarGaugeColor == null) __instance._scoundBarGaugeColor = new Gauge.GaugeInfo();
            }
            catch (Exception ex)
            {
                Probe.Append("guard skull: ValueGauge 前缀补字段失败 ✗ " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Postfix on GuardAction.OnTakeDamage whose bool return is passed on as whether the hit
        /// was guarded. Exceptions are swallowed so nothing from here escapes into the game's
        /// damage call.
        /// </summary>
        private static void AfterGuardAction(GuardAction __instance, ref bool __result)
        {
            try
            {
                OnGuarded(__instance != null ? __instance.owner : null, __result);
            }
            catch { }
        }

        /// <summary>
        /// Same as AfterGuardAction, for the chained guard.
        /// </summary>
        private static void AfterGuardChain(GuardChainAction __instance, ref bool __result)
        {
            try
            {
                OnGuarded(__instance != null ? __instance.owner : null, __result);
            }
            catch { }
        }

        /// <summary>
        /// Adds energy only for blocks by the current player while a Warmonger or DemiGod is
        /// equipped and no state is running. The sum is clamped at 100, so a DemiGod at 90 plus 25
        /// gives 100, not 115. The gauge is refreshed at once instead of waiting for the next tick.
        /// </summary>
        private static void OnGuarded(Character owner, bool guarded)
        {
            if (!guarded || owner == null) return;
            var pl = ItemCopies.CurrentPlayer();
            if (pl == null || owner != pl) return;
            if (_kind != KindWarmonger && _kind != KindDemiGod) return;
            if (_stateUntil > 0f && Time.time < _stateUntil) return; // 状态中再格挡不加能量
            float gain = _kind == KindWarmonger ? GainWarmonger : GainDemiGod;
            _energy = Math.Min(MaxEnergy, _energy + gain);
            if (_logGuard < 12)
            {
                _logGuard++;
                Probe.Append("guard skull: 格挡反击成功 ⇒ 能量 " + _energy.ToString("0") + "/100（+" + gain.ToString("0") + "，第 " + _logGuard + " 次）");
            }
            SyncGauge();
        }

        /// <summary>
        /// Appends a note to the Simplified Chinese description rows of the guard skulls. A row
        /// qualifies only if it has at least eight characters, contains the shared guard phrase and
        /// lacks the marker. The first matching phrase then picks its note, so branch order decides
        /// the outcome when a row holds several phrases.
        /// </summary>
        private static void TryNotes()
        {
            if (_notesDone || _noteTries > 60) return;
            if (Time.time < _nextNoteTry) return;
            // The attempt is scheduled and counted before the work, so an early return for a
            // missing resource still uses one of the 61 attempts.
            _nextNoteTry = Time.time + 2f;
            _noteTries++;
            try
            {
                var res = GameResources.LocalizationStringResource.instance;
                if (res == null) return;
                var byLang = res.stringsByLanguage;
                // Only column 3 (Simplified Chinese) of each row is examined and rewritten in place.
                const int idx = 3;
                int slave = 0, swordsman = 0, warmonger = 0, demigod = 0;
                for (int i = 0; i < byLang.Length; i++)
                {
                    var strs = byLang[i].strings;
                    if (strs == null || idx < 0 || idx >= strs.Length) continue;
                    string s = strs[idx];
                    if (string.IsNullOrEmpty(s) || s.Length < 8) continue;
                    // Keeps repeated passes from appending a second note to the same row.
                    if (s.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                    if (s.IndexOf("暂时防卫所有攻击", StringComparison.Ordinal) < 0) continue;
                    if (s.IndexOf("完美防卫", StringComparison.Ordinal) >= 0)
                    {
                        strs[idx] = s + " " + NoteOpen + "防卫时可以移动；格挡反击获得 25 能量（上限 100），能量满时按普通攻击或技能进入神战状态：30 秒内所有伤害 2 倍，受到伤害时结束" + NoteClose;
                        demigod++;
                    }
                    else if (s.IndexOf("使用技能进行反击时", StringComparison.Ordinal) >= 0)
                    {
                        strs[idx] = s + " " + NoteOpen + "防卫时可以移动；格挡反击获得 20 能量（上限 100），能量满时按普通攻击或技能进入战争状态：30 秒内所有伤害 1.5 倍，受到伤害时结束" + NoteClose;
                        warmonger++;
                    }
                    else if (s.IndexOf("可使用普通攻击进行反击", StringComparison.Ordinal) >= 0)
                    {
                        strs[idx] = s + " " + NoteOpen + "防卫时可以移动" + NoteClose;
                        swordsman++;
                    }
                    else if (s.IndexOf("反击", StringComparison.Ordinal) < 0)
                    {
                        strs[idx] = s + " " + NoteOpen + "防卫时可以移动" + NoteClose;
                        slave++;
                    }
                }
                // Success is declared once any row is rewritten, and rows are not revisited after
                // that.
                if (slave + swordsman + warmonger + demigod > 0)
                {
                    _notesDone = true;
                    Probe.Append("guard skull: 介绍旁注已写入 奴隶 " + slave + " / 剑客 " + swordsman + " / 战争狂人 " + warmonger + " / 半神 " + demigod + " 行 ✓");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] guard skull notes failed: " + ex);
            }
        }

        /// <summary>
        /// Calls TryNotes on every invocation, then does the main pass at most once per
        /// TickInterval. The order is: resubscribe if the player changed, reidentify the weapon,
        /// apply the movement and gauge work, then expire the state. Expiry is only checked here,
        /// so a state can outlast 30 seconds by up to one interval.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                TryNotes();
                if (Time.time < _next) return;
                _next = Time.time + TickInterval;
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.stat == null) return;

                // Removing each handler before adding it keeps it from being registered twice when
                // the same player is seen again after ResetRun.
                if (!_subscribed || pl.GetInstanceID() != _playerId)
                {
                    _playerId = pl.GetInstanceID();
                    _subscribed = true;
                    pl.onStartAction -= OnStartAction;
                    pl.onStartAction += OnStartAction;
                    pl.health.onTookDamage -= OnTookDamage;
                    pl.health.onTookDamage += OnTookDamage;
                    Probe.Append("guard skull: 已订阅玩家 onStartAction / onTookDamage ✓");
                }

                string weaponName;
                int kind = IdentifyKind(pl, out weaponName);
                // _kind is refreshed every pass and read by the event handlers, so swapping skulls
                // changes within a quarter second whether guards and attacks count.
                _kind = kind;
                if (kind != KindNone)
                {
                    FixGuardMovement(pl);
                    if (kind == KindWarmonger || kind == KindDemiGod)
                    {
                        EnsureGauge(pl);
                        SyncGauge();
                    }
                }
                else if (_gauge != null)
                {
                    SyncGauge();
                }

                if (_stateUntil > 0f && Time.time >= _stateUntil)
                    EndState("30 秒结束", pl);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] guard skull tick failed: " + ex);
            }
        }

        /// <summary>
        /// Starts the state when a normal attack or skill begins with a full bar on a gauge skull.
        /// Any other action type, a partial bar or an already active state leaves everything
        /// unchanged. Energy drops to 0 and the expiry is set 30 seconds ahead before the stat
        /// bundle is built.
        /// </summary>
        private static void OnStartAction(Action action)
        {
            try
            {
                if (action == null) return;
                if (action.type != Action.Type.Normal && action.type != Action.Type.Skill) return;
                if (_kind != KindWarmonger && _kind != KindDemiGod) return;
                if (_stateUntil > 0f && Time.time < _stateUntil) return; // 状态内不重复触发
                if (_energy < MaxEnergy) return;

                var pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                _energy = 0f;
                _stateUntil = Time.time + StateDuration;

                // 先摘旧的倍率（理论上不会有，安全起见）
                if (_values != null)
                {
                    try { pl.stat.DetachValues(_values); } catch { }
                    _values = null;
                }
                double mult = _kind == KindWarmonger ? MultWarmonger : MultDemiGod;
                // One Percent AttackDamage value: 1.5 for the Warmonger, 2.0 for the DemiGod. The
                // Update call recomputes the player's stats so the attached bundle takes effect.
                _values = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.AttackDamage, mult));
                pl.stat.AttachValues(_values);
                pl.stat.Update();

                SyncGauge();
                if (_logState < 6)
                {
                    _logState++;
                    Probe.Append("guard skull: " + StateName() + " 开启 ⇒ 所有伤害 ×" + mult.ToString("0.##") + "，持续 " + StateDuration.ToString("0") + " 秒，受伤即结束（第 " + _logState + " 次）✓");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] guard skull state failed: " + ex);
            }
        }

        /// <summary>
        /// Ends an active state only for a hit that dealt more than zero damage. Any other hit, or
        /// a hit while no state is active, changes nothing.
        /// </summary>
        private static void OnTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
        {
            try
            {
                if (damageDealt <= 0d) return;
                if (_stateUntil <= 0f || Time.time >= _stateUntil) return;
                var pl = ItemCopies.CurrentPlayer();
                EndState("受到伤害", pl);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] guard skull took damage failed: " + ex);
            }
        }

        /// <summary>
        /// Clears the expiry first, then detaches the bundle and recomputes stats if one is
        /// attached, then shows energy on the gauge again. Energy is left alone: it was zeroed when
        /// the state began and guards add nothing during it, so the bar restarts from 0. Detach
        /// errors are swallowed and the reference is dropped either way.
        /// </summary>
        private static void EndState(string reason, Character pl)
        {
            _stateUntil = -1f;
            if (_values != null && pl != null && pl.stat != null)
            {
                try { pl.stat.DetachValues(_values); pl.stat.Update(); } catch { }
            }
            _values = null;
            SyncGauge();
            Probe.Append("guard skull: " + StateName() + " 结束（" + reason + "）⇒ 伤害倍率撤掉，能量归 " + _energy.ToString("0"));
        }

        private static string StateName()
        {
            // Picked from the current _kind, so a state that ends after a weapon swap is logged
            // under the name of whatever is equipped then.
            return _kind == KindDemiGod ? "神战状态" : "战争状态";
        }

        // 1) 防卫时允许移动
        private static void FixGuardMovement(Character pl)
        {
            // Runs once per weapon instance. The ID is cached only after at least one guard motion
            // is changed, so a weapon without GuardAction, GuardChainAction or ParryAction motions
            // is rescanned every pass. Inactive children are included so guard actions on disabled
            // objects are covered too.
            try
            {
                var w = pl.playerComponents.inventory.weapon.current;
                if (w == null || w.gameObject == null) return;
                int id = w.GetInstanceID();
                if (id == _weaponId) return;
                int fixedCount = 0;
                foreach (var act in w.GetComponentsInChildren<Action>(true))
                {
                    bool isGuard = act is GuardAction || act is GuardChainAction || act is ParryAction;
                    if (!isGuard) continue;
                    if (act.motions == null) continue;
                    foreach (var motion in act.motions)
                    {
                        if (motion == null) continue;
                        motion._blockMovement = false;
                        fixedCount++;
                    }
                }
                if (fixedCount > 0)
                {
                    _weaponId = id;
                    if (_logMove < 8)
                    {
                        _logMove++;
                        Probe.Append("guard skull: '" + w.displayName + "' 防卫动作已放开移动 ✓（motion " + fixedCount + " 个，第 " + _logMove + " 次）");
                    }
                }
            }
            catch (Exception ex)
            {
                Probe.Append("guard skull: 放开移动失败 ✗ " + ex.GetType().Name);
            }
        }

        // 2) 给武器挂一条 ValueGauge 能量条
        private static void EnsureGauge(Character pl)
        {
            // Reuses the tracked gauge if it sits on the current weapon, else adopts the weapon's
            // own ValueGauge unchanged. Otherwise it reuses or adds one on the weapon object, sets
            // its max to 100 and an orange default color, and starts it at 0. Writing it into the
            // weapon's _gauge makes w.gauge return it, which BindHud hands to the HUD bar.
            try
            {
                var w = pl.playerComponents.inventory.weapon.current;
                if (w == null || w.gameObject == null) return;
                if (_gauge != null && _gauge.gameObject == w.gameObject) { BindHud(w); return; }
                // 武器本来就有 ValueGauge 类型的 gauge：直接用（不用再造）
                var existing = w.gauge as ValueGauge;
                if (existing != null)
                {
                    _gauge = existing;
                    BindHud(w);
                    return;
                }
                var g = w.gameObject.GetComponent<ValueGauge>();
                if (g == null) g = w.gameObject.AddComponent<ValueGauge>();
                g._maxValue = MaxEnergy;
                try { g.defaultBarColor = new Color(1f, 0.65f, 0.15f, 1f); } catch { }
                w._gauge = g;
                g.Set(0f);
                _gauge = g;
                BindHud(w);
                if (_logGauge < 4)
                {
                    _logGauge++;
                    Probe.Append("guard skull: 已给 '" + w.displayName + "' 挂能量条（上限 100）✓（第 " + _logGauge + " 次）");
                }
            }
            catch (Exception ex)
            {
                Probe.Append("guard skull: 能量条创建失败 ✗ " + ex.GetType().Name + "：" + ex.Message);
            }
        }

        private static void BindHud(Weapon w)
        {
            // Finds the HUD gauge bar once and caches it, first from the HeadupDisplay in the
            // scene, else from any loaded GaugeBar (FindObjectsOfTypeAll also returns inactive
            // ones). The bar's gauge is reassigned only when it differs from the weapon's.
            try
            {
                if (w == null || w.gauge == null) return;
                if (_hudBar == null)
                {
                    var hd = UnityEngine.Object.FindObjectOfType<UI.Hud.HeadupDisplay>();
                    if (hd != null) _hudBar = hd._gaugeBar;
                }
                if (_hudBar == null)
                {
                    // 兜底：从 Resources 里找一个 GaugeBar
                    var all = Resources.FindObjectsOfTypeAll(typeof(GaugeBar));
                    if (all != null)
                        for (int i = 0; i < all.Length; i++) { var g = all[i] as GaugeBar; if (g != null) { _hudBar = g; break; } }
                }
                if (_hudBar == null)
                {
                    if (_logGauge < 6) { _logGauge++; Probe.Append("guard skull: 找不到 HUD 的 GaugeBar ✗（能量条无法显示）"); }
                    return;
                }
                if (_hudBar.gauge != w.gauge)
                {
                    _hudBar.gauge = w.gauge;
                }
            }
            catch (Exception ex)
            {
                Probe.Append("guard skull: 绑定 HUD 失败 ✗ " + ex.GetType().Name);
            }
        }

        private static void SyncGauge()
        {
            // While a state runs, the bar shows remaining time scaled to 100: with 12 seconds
            // left, 12 / 30 × 100 = 40. Otherwise it shows the stored energy.
            try
            {
                if (_gauge == null) return;
                float v = (_stateUntil > 0f && Time.time < _stateUntil)
                    ? Math.Max(0f, (_stateUntil - Time.time) / StateDuration * MaxEnergy)
                    : _energy;
                _gauge.Set(v);
            }
            catch { }
        }

        // 识别头骨种类：1 奴隶/剑客 / 2 战争狂人 / 3 半神（其余不管）
        private static int IdentifyKind(Character pl, out string name)
        {
            // Matches on the object name and display name joined by '|', searching Chinese names
            // by exact ordinal match and English ones ignoring case. Warmonger is tested before
            // DemiGod and the move-only names, so a name holding several counts as the first. No
            // weapon, no match or an exception gives KindNone.
            name = "?";
            try
            {
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                var wi = inv != null ? inv.weapon : null;
                if (wi == null || wi.current == null) return KindNone;
                var w = wi.current;
                name = w.displayName;
                string gameName = w.name;
                string text = gameName + "|" + name;
                if (text.IndexOf("战争狂人", StringComparison.Ordinal) >= 0 || text.IndexOf("Warmonger", StringComparison.OrdinalIgnoreCase) >= 0) return KindWarmonger;
                if (text.IndexOf("半神", StringComparison.Ordinal) >= 0 || text.IndexOf("DemiGod", StringComparison.OrdinalIgnoreCase) >= 0) return KindDemiGod;
                if (text.IndexOf("奴隶", StringComparison.Ordinal) >= 0 || text.IndexOf("剑客", StringComparison.Ordinal) >= 0 || text.IndexOf("Slave", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Swordsman", StringComparison.OrdinalIgnoreCase) >= 0) return KindMoveOnly;
            }
            catch { }
            return KindNone;
        }

        internal static void SelfCheck()
        {
            // Reports PASS only when all three guard and gauge types resolve by full name and the
            // three required fields were found in Install. Before Install runs, the fields are
            // null and it reports FAIL.
            try
            {
                bool fOk = _blockMovementField != null && _weaponGaugeField != null && _maxValueField != null;
                bool tOk = AccessTools.TypeByName("Characters.Actions.GuardAction") != null && AccessTools.TypeByName("Characters.Actions.GuardChainAction") != null && AccessTools.TypeByName("Characters.Gear.Weapons.Gauges.ValueGauge") != null;
                Probe.Append("self-check guard skull: 类型=" + (tOk ? "ok" : "MISSING") + " 字段=" + (fOk ? "ok" : "MISSING") + " -> " + ((tOk && fOk) ? "PASS" : "FAIL"));
            }
            catch (Exception ex)
            {
                Probe.Append("self-check guard skull failed: " + ex.Message);
            }
        }
    }
}
