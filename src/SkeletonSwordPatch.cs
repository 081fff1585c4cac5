// 「骸骨·剑」头骨（Skeleton_SwordPassive）的史诗 / 传说加强：
//   史诗：创伤概率(_chance)提高到 15%，换头骨后 8 秒内(_chanceWithBonus)提高到 60%；
//   传说：创伤概率(_chance)提高到 20%，换头骨后 8 秒内(_chanceWithBonus)提高到 70%。
//   技能伤害也能触发创伤：Motion 过滤器把 Skill/Basic 置 true，Damage 过滤器把 Melee/Ranged/Projectile 置 true
//     （只往放宽的方向改，不把任何一项改成 false）。
//   流血奖励：我方玩家对活着的敌人施加流血（status.onApplyBleed）⇒ 物理增幅(Stat.Kind.PhysicalAttackDamage)
//     史诗 +5% / 传说 +10%，持续 10 秒，最多 3 层，层间加算；再次施加刷新持续时间并叠一层。
//     到期 / 头骨条件不满足 / 换人时清空。
//   头骨说明里补一段橙色旁注。
// 性能：只在 Ticker 的 0.5 秒节拍里动，每节拍只查一次手上的头骨和玩家。
// 安全：读不到某个字段 ⇒ 对应那一项不改；出错只记日志，不影响游戏。
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons.Skeleton_Sword;
using static Characters.Damage;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Strengthens the Skeleton_SwordPassive ability while the current weapon is Epic or Legendary,
    /// with all work driven from Tick, which acts at most once every 0.5 seconds of Time.time. On
    /// each beat, Tick finds the passive among the player's abilities. It then rewrites the
    /// passive's chance fields and widens its motion and damage filters through reflection, and
    /// subscribes OnBleed to that player's status.onApplyBleed. OnBleed raises a shared stack count
    /// and expiry time, and ApplyBuff turns them into one attached percent PhysicalAttackDamage
    /// value. Tick later clears that value through ClearBuff when the time runs out, the gate fails
    /// or the player instance changes. All buff, badge and subscription state is static, so
    /// ResetRun drops it between runs.
    /// </summary>
    internal static class SkeletonSwordPatch
    {
        // ---- 反射字段：读不到 ⇒ 对应那一项不改 ----
        private static readonly FieldInfo ChanceField = AccessTools.Field(typeof(Skeleton_SwordPassive), "_chance");
        private static readonly FieldInfo ChanceBonusField = AccessTools.Field(typeof(Skeleton_SwordPassive), "_chanceWithBonus");
        /// <summary>
        /// The two filter fields are read as plain objects and unwrapped by GetBoolArray; if the
        /// motion one cannot be unwrapped, EnsureSkillFilter changes neither filter.
        /// </summary>
        private static readonly FieldInfo MotionFilterField = AccessTools.Field(typeof(Skeleton_SwordPassive), "_motionTypeFilter");
        private static readonly FieldInfo AttackFilterField = AccessTools.Field(typeof(Skeleton_SwordPassive), "_damageTypeFilter");

        /// <summary>
        /// Tick returns early until Time.time reaches _nextTick, so frames between beats cost only
        /// one comparison.
        /// </summary>
        private const float TickInterval = 0.5f;

        // 流血奖励：
        private const int MaxStacks = 3;         // 最多 3 层
        private const float BuffDuration = 10f;  // 每次刷新 10 秒
        /// <summary>
        /// Starts at 0, so the first call to Tick does its work at once.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Compared with the player's GetInstanceID on every beat; a mismatch zeroes the stack
        /// fields and forgets _values and _badge.
        /// </summary>
        private static int _playerId;            // 换人时把上一个的层数清掉
        private static int _stacks;              // 当前层数（每次施加流血 +1 层）
        /// <summary>
        /// Only compared in Tick, so an expiry is noticed up to 0.5 seconds late.
        /// </summary>
        private static float _until;             // 层全部到期的时间（取「最后一次施加 + 10 秒」），到期清空
        /// <summary>
        /// Null means nothing is attached: ApplyBuff creates and attaches the entry on the first
        /// stack, and ClearBuff detaches it and sets it back to null.
        /// </summary>
        private static Stat.Values _values;      // 自己 new 的 +物理伤害 条目（只有一条，值随层数改，见 ApplyBuff）
        private static Badge _badge;             // 层数徽记
        /// <summary>
        /// The three log caps are 6 chance changes, 12 stack gains and 8 expiries; they are never
        /// reset, not even by ResetRun.
        /// </summary>
        private static int _logChance;           // 受理日志计数（只打前几次，免得每节拍都刷）
        private static int _logStack;            // 叠层日志计数
        private static int _logExpire;           // 到期日志计数
        /// <summary>
        /// Makes EnsureSkillFilter log the filter contents only once per session.
        /// </summary>
        private static bool _filterLogged;

        // 订阅：只有我方玩家施加流血时才加层数
        private static int _subscribedPlayerId;           // 当前订阅的玩家实例（换人要退订再订）
        private static Character _subPlayer;              // 订阅所在的玩家（换人时用来退订）
        // 头骨内容旁注（游戏自己的 GameResources.LocalizationStringResource）：
        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";
        private const string EpicNote = "创伤概率从 10% 提高到 15%，换头骨后 8 秒内从 50% 提高到 60%；技能伤害也能触发创伤；对敌人施加流血后获得 5% 物理增幅，持续 10 秒，最多叠 3 层，层间加算";
        private const string LegendaryNote = "创伤概率从 10% 提高到 20%，换头骨后 8 秒内从 50% 提高到 70%；技能伤害也能触发创伤；对敌人施加流血后获得 10% 物理增幅，持续 10 秒，最多叠 3 层，层间加算";
        private static bool _notesDone;          // 只补一次（字符串一直留在 GameResources，补一次就够）
        /// <summary>
        /// TryNotes runs once per beat while enabled; since the check is "&gt; 40" before the
        /// increment, it gets 41 tries, about 20 seconds of beats.
        /// </summary>
        private static int _noteTries;           // 补写尝试次数上限（游戏刚启动时数据可能还没读完）

        /// <summary>
        /// Registers Tick with Ticker; the status line gets a warning suffix when any of the four
        /// reflected fields failed to resolve.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            bool ok = ChanceField != null && ChanceBonusField != null && MotionFilterField != null && AttackFilterField != null;
            Probe.Append("skeleton sword: 已启动 ✓（史诗 15%/60%+5%、传说 20%/70%+10%；技能也能上创伤；流血叠物理增幅 10 秒 3 层）" + (ok ? "" : " ⚠ 字段解析不全"));
        }

        /// <summary>
        /// Clears the buff before Unsubscribe nulls _subPlayer, so the detach still has a character
        /// to act on; the later assignments also zero _playerId and _badge, so the next Tick treats
        /// the player as new.
        /// </summary>
        internal static void ResetRun()
        {
            ClearBuff(_subPlayer, "重置");
            _stacks = 0;
            _until = 0f;
            _values = null;
            _badge = null;
            _playerId = 0;
            Unsubscribe();
            _subscribedPlayerId = 0;
            _subPlayer = null;
            // _notesDone / _noteTries 不清：游戏里的旁注文本全局一次就够
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // The throttle check comes first, so even the Enabled check runs only twice a
                // second.
                if (Time.time < _nextTick) return;
                _nextTick = Time.time + TickInterval;

                // When the switch is off, the beat stops here, before notes, gating or any
                // reflection.
                if (!SkullEnhance.Enabled) return;
                TryNotes();

                Character player = ItemCopies.CurrentPlayer();
                if (player == null || player.stat == null || player.ability == null) return;

                // Unity instance IDs identify this character object, so a different player object
                // resets the stack state below.
                int id = player.GetInstanceID();
                if (id != _playerId)
                {
                    _playerId = id;
                    _stacks = 0;
                    _until = 0f;
                    _values = null;
                    _badge = null;
                }

                // Takes the first ability instance whose ability is a Skeleton_SwordPassive,
                // skipping null entries.
                Skeleton_SwordPassive passive = null;
                for (int i = 0; i < player.ability.Count; i++)
                {
                    IAbilityInstance inst = player.ability[i];
                    if (inst == null) continue;
                    Skeleton_SwordPassive sp = inst.ability as Skeleton_SwordPassive;
                    if (sp != null) { passive = sp; break; }
                }
                // Rarity defaults to Common, so a missing inventory or an exception while reading
                // it fails the gate below and clears the buff.
                Rarity rarity = Rarity.Common;
                try
                {
                    WeaponInventory inv = player.playerComponents != null && player.playerComponents.inventory != null ? player.playerComponents.inventory.weapon : null;
                    if (inv != null && inv.current != null) rarity = inv.current.rarity;
                }
                catch { }

                // ---- 门控：手上是史诗 / 传说头骨 ----
                if (passive == null || (rarity != Rarity.Epic && rarity != Rarity.Legendary))
                {
                    // Clears first, because ClearBuff acts on the player passed in; Unsubscribe
                    // also zeroes _subscribedPlayerId, so qualifying again later subscribes again.
                    ClearBuff(player, "不满足头骨条件");
                    Unsubscribe();
                    return;
                }
                // Example: Legendary gives chance 20, bonus 70 and perStack 0.1; the only other
                // rarity that reaches here is Epic, which gives 15, 60 and 0.05.
                bool legendary = rarity == Rarity.Legendary;
                int chance = legendary ? 20 : 15;          // 「创伤概率」
                int bonus = legendary ? 70 : 60;           // 「换上头骨后 8 秒内」的创伤概率
                double perStack = legendary ? 0.1 : 0.05;  // 流血层奖励（物理增幅）

                // ---- 1) 创伤概率 + 技能也能上创伤 ----
                ApplyChances(passive, chance, bonus);
                // Both run on every qualifying beat; ApplyChances skips the write when the values
                // already match, while EnsureSkillFilter sets the flags again each time.
                EnsureSkillFilter(passive);

                // ---- 2) 订阅流血 ----
                if (_subscribedPlayerId != id)
                {
                    // Removes the handler from any earlier player before adding it to this one, so
                    // at most one subscription is held.
                    Unsubscribe();
                    // 我方玩家施加流血；换人时退订旧的、再订新的
                    try
                    {
                        // If this throws, _subscribedPlayerId stays 0 and the next beat tries
                        // again.
                        player.status.onApplyBleed += OnBleed;
                        _subscribedPlayerId = id;
                        _subPlayer = player;
                        Probe.Append("skeleton sword: 已订阅流血事件 ✓（玩家实例 " + id + "）");
                    }
                    catch (Exception ex)
                    {
                        if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skeleton sword subscribe failed: " + ex);
                    }
                }
                // ---- 3) 到期自动清空 ----
                //    头骨条件不满足 / 换人 也会清掉
                if (_stacks > 0 && Time.time > _until)
                {
                    // Example: a bleed at Time.time 100 sets _until to 110, and the first beat
                    // after 110 logs and clears.
                    if (_logExpire < 8)
                    {
                        _logExpire++;
                        Probe.Append("skeleton sword: 物理增幅到期 ⇒ 清空（原本 " + _stacks + " 层）");
                    }
                    ClearBuff(player, "到期");
                }

                // Runs on every qualifying beat, including right after an expiry, so the badge is
                // hidden in the same beat that stacks drop to zero.
                UpdateBadge(player, perStack);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skeleton sword tick failed: " + e);
            }
        }

        // ---- 头骨介绍旁注 ----
        // 游戏自己的 GameResources.LocalizationStringResource 各行第 3 列（简体中文）里，
        // 带「破伤风」说明的那条后面补一小段橙色「（本模组：...）」。
        // 不建文本对象，不删原说明。只补一次。
        private static void TryNotes()
        {
            if (!SkullEnhance.Enabled) return;
            // _notesDone is set once any row has been changed; until then each beat retries, up to
            // the try cap.
            if (_notesDone || _noteTries > 40) return;
            _noteTries++;
            try
            {
                GameResources.LocalizationStringResource res = GameResources.LocalizationStringResource.instance;
                if (res == null) return;
                GameResources.LocalizationStringResource.StringsByLanguage[] langs = res.stringsByLanguage;
                // Column 3 of each language row; rows whose string array is too short are skipped.
                const int SkullDesc = 3;
                int epic = 0, legendary = 0;
                for (int i = 0; i < langs.Length; i++)
                {
                    string[] arr = langs[i].strings;
                    if (arr == null || SkullDesc < 0 || SkullDesc >= arr.Length) continue;
                    string cur = arr[SkullDesc];
                    // 已经写过就跳过
                    if (string.IsNullOrEmpty(cur) || cur.Length < 8) continue;
                    // The marker text stops a second append if the same string is visited again.
                    if (cur.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                    // 传说（概率 10% -> 20%、换人 8 秒内 50% -> 70%）
                    if (cur.IndexOf("对处于破伤风状态的敌人使用普通攻击或技能时可造成更大伤害", StringComparison.Ordinal) >= 0)
                    {
                        // The Legendary phrase is tested first, so a row containing both phrases
                        // gets only the Legendary note.
                        arr[SkullDesc] = cur + " " + NoteOpen + LegendaryNote + NoteClose;
                        legendary++;
                    }
                    else if (cur.IndexOf("处于破伤风状态的敌人将持续受到", StringComparison.Ordinal) >= 0)
                    {
                        arr[SkullDesc] = cur + " " + NoteOpen + EpicNote + NoteClose;
                        epic++;
                    }
                }
                // If no row matched, _notesDone stays false and later beats retry until the cap is
                // reached.
                if (epic + legendary > 0)
                {
                    _notesDone = true;
                    Probe.Append("skeleton sword: 头骨介绍旁注已写入 史诗 " + epic + " 行 / 传说 " + legendary + " 行 ✓");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skeleton sword notes failed: " + e);
            }
        }

        // ---- 「创伤概率」+ 技能也能上创伤 ----
        private static void ApplyChances(Skeleton_SwordPassive passive, int chance, int bonus)
        {
            try
            {
                // Defaults of 0 make a missing field look different from the target, so the field
                // that does exist still gets written.
                int curChance = 0, curBonus = 0;
                // The cast unboxes to int, so a field of any other type throws and ends in the
                // catch.
                if (ChanceField != null) curChance = (int)ChanceField.GetValue(passive);
                if (ChanceBonusField != null) curBonus = (int)ChanceBonusField.GetValue(passive);
                // Example: after the first Epic beat both fields read 15 and 60, so later beats
                // return here without logging; switching to Legendary no longer matches and writes
                // 20 and 70.
                if (curChance == chance && curBonus == bonus) return;   // 已经是目标值就不再写
                if (ChanceField != null) ChanceField.SetValue(passive, chance);
                if (ChanceBonusField != null) ChanceBonusField.SetValue(passive, bonus);
                if (_logChance < 6)
                {
                    _logChance++;
                    Probe.Append("skeleton sword: 创伤概率 " + curChance + "% -> " + chance + "%、换人 8 秒内 " + curBonus + "% -> " + bonus + "% ✓（第 " + _logChance + " 次）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skeleton sword chance failed: " + e);
            }
        }

        // 只往「放宽」方向改：Skill/Basic、Melee/Ranged/Projectile 都置 true，不把任何一项改成 false
        private static void EnsureSkillFilter(Skeleton_SwordPassive passive)
        {
            try
            {
                object motion = MotionFilterField != null ? MotionFilterField.GetValue(passive) : null;
                object attack = AttackFilterField != null ? AttackFilterField.GetValue(passive) : null;
                bool[] m = GetBoolArray(motion);
                bool[] d = GetBoolArray(attack);
                // Without the motion array nothing is changed, even if the damage array was found.
                if (m == null) return;
                // Flags are indexed by each enum member's integer value; an index beyond the array
                // length is skipped instead of throwing.
                int iSkill = Convert.ToInt32(MotionType.Skill), iBasic = Convert.ToInt32(MotionType.Basic);
                if (iSkill < m.Length) m[iSkill] = true;
                if (iBasic < m.Length) m[iBasic] = true;
                if (d != null)
                {
                    int iRanged = Convert.ToInt32(AttackType.Ranged), iProjectile = Convert.ToInt32(AttackType.Projectile), iMelee = Convert.ToInt32(AttackType.Melee);
                    if (iRanged < d.Length) d[iRanged] = true;
                    if (iProjectile < d.Length) d[iProjectile] = true;
                    if (iMelee < d.Length) d[iMelee] = true;
                }
                // The logged flags show the arrays after the writes above.
                if (!_filterLogged)
                {
                    _filterLogged = true;
                    Probe.Append("skeleton sword: 过滤器 motion=[" + DumpBools(m) + "] attack=[" + DumpBools(d) + "]（已把 Skill/Basic 置 true" + (d != null ? "、Melee/Ranged/Projectile 置 true" : "") + "）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skeleton sword filter failed: " + e);
            }
        }

        /// <summary>
        /// Tries a public instance property named Array first, then a non-public _array field;
        /// returns null when neither exists, the value is not a bool[], or reflection throws.
        /// </summary>
        private static bool[] GetBoolArray(object enumArray)
        {
            try
            {
                if (enumArray == null) return null;
                PropertyInfo prop = enumArray.GetType().GetProperty("Array", BindingFlags.Instance | BindingFlags.Public);
                if (prop != null) return prop.GetValue(enumArray) as bool[];
                FieldInfo fld = enumArray.GetType().GetField("_array", BindingFlags.Instance | BindingFlags.NonPublic);
                return fld != null ? fld.GetValue(enumArray) as bool[] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the flags as 1 and 0 in index order, or ? for a missing array; for example true,
        /// false, true gives 101.
        /// </summary>
        private static string DumpBools(bool[] arr)
        {
            try
            {
                if (arr == null) return "?";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < arr.Length; i++) sb.Append(arr[i] ? '1' : '0');
                return sb.ToString();
            }
            catch { return "?"; }
        }

        // 流血给了 => 固定 +5% / +10% 物理增幅 10 秒，最多 3 层（层间加算）；再次施加刷新 10 秒
        private static void OnBleed(Character attacker, Character target)
        {
            try
            {
                // The reference comparison with the subscribed player ignores bleeds from other
                // attackers, and a null _subPlayer after Unsubscribe turns late calls into no-ops.
                if (attacker == null || _subPlayer == null || !ReferenceEquals(attacker, _subPlayer)) return; // 不是我方玩家施加的
                if (target == null || target.health == null || target.health.dead) return;          // 目标活着
                // Example: three bleeds give 1, 2 and 3 stacks; a fourth keeps 3 but still moves
                // _until to now plus 10.
                _stacks = Math.Min(MaxStacks, _stacks + 1);
                _until = Time.time + BuffDuration;
                // Called on every bleed, including at the cap, so the attached multiplier is
                // recalculated each time.
                ApplyBuff(_subPlayer);
                if (_logStack < 12)
                {
                    _logStack++;
                    Probe.Append("skeleton sword: 施加流血 ⇒ 物理增幅 " + _stacks + "/" + MaxStacks + " 层（剩余 " + BuffDuration.ToString("0") + " 秒，目标 '" + (target.name ?? "?") + "'）✓");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skeleton sword bleed failed: " + e);
            }
        }

        // 把物理增幅挂成独立一条 Stat.Value（Category.Percent）：value = 1 + 每层比例 × 层数
        // _values 里只放 1 条，value 是几层算的总乘数
        private static void ApplyBuff(Character pl)
        {
            try
            {
                if (pl == null || pl.stat == null || _stacks <= 0) return;
                // The per-stack rate is looked up again from the current weapon rather than taken
                // from Tick's perStack, and falls back to 0.05 when the lookup fails.
                double per = 0.05;
                try { WeaponInventory inv = pl.playerComponents.inventory.weapon; if (inv != null && inv.current != null && inv.current.rarity == Rarity.Legendary) per = 0.1; } catch { }
                // Example: Legendary with 2 stacks gives 1 + 0.1 × 2 = 1.2; Epic with 3 stacks
                // gives 1.15.
                double mult = 1.0 + per * _stacks;   // 几层就乘几层的比例
                // The entry is attached only when _values is null; later calls change the value of
                // the same entry in place, and Update then recalculates the stats.
                if (_values == null)
                {
                    _values = new Stat.Values(new Stat.Value[] { new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, mult) });
                    pl.stat.AttachValues(_values);
                }
                else if (_values.values != null && _values.values.Length > 0) _values.values[0].value = mult;
                pl.stat.Update();
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] skeleton sword buff failed: " + e);
            }
        }

        // 立刻清掉物理增幅（档位不满足 / 计时到期）。幂等。
        private static void ClearBuff(Character pl, string reason)
        {
            try
            {
                // Returning when nothing is held keeps the repeated calls from every failing beat
                // cheap; the badge is detached only when this check passes.
                if (_stacks == 0 && _values == null) return;
                _stacks = 0;                         // 层清零
                _until = 0f;
                // With a null player the entry is dropped without a detach; _values is nulled
                // either way, so a later ApplyBuff attaches a fresh entry.
                if (_values != null && pl != null && pl.stat != null)
                {
                    pl.stat.DetachValues(_values);
                    pl.stat.Update();
                }
                _values = null;
                // Once the badge is detached, the next UpdateBadge attaches it to whichever player
                // Tick passes.
                if (_badge != null && _badge.attached) _badge.Detach();
            }
            catch { }
        }

        private static void UpdateBadge(Character pl, double perStack)
        {
            try
            {
                // Created lazily and kept across beats until Tick or ResetRun sets it to null.
                if (_badge == null)
                    _badge = new Badge("skeleton sword bleed", () => Badge.ItemIcon("Skeleton_Sword"), Badge.Glyph.Cross,
                        new Color(0.85f, 0.70f, 0.55f, 1f));   // 米棕
                if (!_badge.attached) _badge.Attach(pl);
                // Example: 2 stacks give a ratio of 2/3, about 0.67, and the label 2.
                _badge.Update(_stacks / (float)MaxStacks, _stacks);   // 进度环 = 几层（ratio 0..1），数字 = 层数
                // At zero stacks the badge is hidden but stays attached.
                _badge.SetActive(_stacks > 0);
            }
            catch { }
        }

        private static void Unsubscribe()
        {
            try
            {
                // Guarded on _subscribedPlayerId, so a subscribe that failed is not undone; the
                // fields are zeroed after the try, so the state resets even if the removal throws.
                if (_subPlayer != null && _subscribedPlayerId != 0) _subPlayer.status.onApplyBleed -= OnBleed;
            }
            catch { }
            _subscribedPlayerId = 0;
            _subPlayer = null;
        }

        // ---- 启动自检 ----
        internal static void SelfCheck()
        {
            try
            {
                // The type is checked by full name separately from the cached fields, so the line
                // tells a missing class apart from missing fields.
                bool scriptOk = AccessTools.TypeByName("Characters.Abilities.Weapons.Skeleton_Sword.Skeleton_SwordPassive") != null;
                bool fieldsOk = ChanceField != null && ChanceBonusField != null && MotionFilterField != null && AttackFilterField != null;
                Probe.Append(
                    "self-check skeleton sword: Passive=" + (scriptOk ? "ok" : "MISSING") +
                    " 字段 (_chance/_chanceWithBonus/_motionTypeFilter/_damageTypeFilter)=" + (fieldsOk ? "ok" : "MISSING") +
                    " -> " + (scriptOk && fieldsOk ? "PASS" : "FAIL") +
                    "（史诗 15/60 +5%；传说 20/70 +10%；技能可上创伤；流血叠 3 层 10 秒）");
            }
            catch (Exception e)
            {
                Probe.Append("self-check skeleton sword failed: " + e.Message);
            }
        }
    }
}
