/*
 * Adds clone-follow, damage credit, a clone-absorb skill buff and charge-time movement to a
 * weapon's summoned clones, using Harmony patches plus a few Unity components. Clones are found
 * three ways (a minion-initialize postfix, the minion's summon event and a periodic scan) and kept
 * in the shared Clones list, each given a CloneFollower that tracks the player. A persistent
 * Bootstrap object keeps a PlayerWatcher on the current player and appends notes to localization
 * text. The watcher opens a short window while up is held; a basic attack inside it despawns the
 * clones and raises _stacks, which the GetDamage postfix turns into extra skill damage until
 * _buffUntil passes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Controllers;
using Characters.Gear.Weapons;
using Characters.Operations;
using GameResources;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;
using Action = Characters.Actions.Action;
using Motion = Characters.Actions.Motion;

namespace StrongerItems
{
    internal static class MonkeyExtrasPatch
    {
        /// <summary>
        /// Each absorbed clone adds this fraction to skill damage, so stacks combine additively: 3
        /// stacks give 1 + 0.75 × 3 = 3.25 times the base.
        /// </summary>
        internal const float SkillBonusPerClone = 0.75f;
        /// <summary>
        /// Seconds the absorb bonus lasts; every new absorb restarts the full period instead of
        /// extending what is left.
        /// </summary>
        internal const float BuffDuration = 8f;

        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";

        /// <summary>
        /// Resolved once in Install; when it is null, the charge-move unlock finds no motions to
        /// change and is retried on every scan.
        /// </summary>
        private static FieldInfo _blockMovementField;
        private static FieldInfo _statOwnerField;
        /// <summary>
        /// Together with _watcherPlayerId, detects a new player instance so that per-player state
        /// (stacks, buff, unlocked weapon) can be reset.
        /// </summary>
        private static Character _watcherPlayer;
        private static int _watcherPlayerId;
        private static bool _watcherLogged;
        /// <summary>
        /// Caps the log lines for minions that are not clones at six.
        /// </summary>
        private static int _unknownMinions;
        /// <summary>
        /// Instance ID of the weapon whose skill motions were already unlocked; zero means none
        /// yet.
        /// </summary>
        private static int _chargeWeaponId;
        /// <summary>
        /// Absorbed-clone count; the bonus applies only while it is above zero and Time.time is
        /// before _buffUntil.
        /// </summary>
        private static int _stacks;
        /// <summary>
        /// The single buff object shown on the player; null when no buff is active, and rebuilt on
        /// the next absorb.
        /// </summary>
        private static AbsorbBuff _buffAbility;
        private static int _logUp;
        private static int _logBasic;
        private static bool _notesDone;
        private static int _noteTries;

        /// <summary>
        /// Registry of clones that can be absorbed; Contains checks in AttachFollower keep it free
        /// of duplicates, and entries leave through Forget or AbsorbClones.
        /// </summary>
        private static readonly List<Character> Clones = new List<Character>(8);
        private static float _buffUntil = -1f;
        /// <summary>
        /// End of the window in which a basic attack triggers an absorb; -1 keeps it closed.
        /// </summary>
        private static float _absorbUntil = -1f;

        /// <summary>
        /// Each patch is applied only when its target method resolves, so a missing method disables
        /// just that feature; an exception anywhere here is logged, which stops the rest of the
        /// installation.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                _blockMovementField = typeof(Motion).GetField("_blockMovement", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                MethodInfo minionInit = AccessTools.Method(typeof(Minion), "InitializeState");
                if (minionInit != null)
                {
                    harmony.Patch(minionInit, postfix: new HarmonyMethod(typeof(MonkeyExtrasPatch), nameof(AfterMinionInitialize)));
                }

                // The prefix parameter is matched by name to the by-ref Damage argument, so
                // assigning it replaces the damage the original method then processes.
                MethodInfo takeDamage = AccessTools.Method(typeof(Health), "TakeDamage", new[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                if (takeDamage != null)
                {
                    harmony.Patch(takeDamage, prefix: new HarmonyMethod(typeof(MonkeyExtrasPatch), nameof(BeforeTakeDamage)));
                }

                MethodInfo getDamage = AccessTools.Method(typeof(Stat), "GetDamage", new[] { typeof(double), typeof(Vector2), typeof(HitInfo) });
                if (getDamage != null)
                {
                    harmony.Patch(getDamage, postfix: new HarmonyMethod(typeof(MonkeyExtrasPatch), nameof(AfterGetDamage)));
                }

                try
                {
                    // DontDestroyOnLoad keeps the bootstrap alive across scene loads, so the
                    // watcher and note checks keep running after level changes.
                    var bootstrap = new GameObject("MonkeyCloneBootstrap");
                    UnityEngine.Object.DontDestroyOnLoad(bootstrap);
                    bootstrap.AddComponent<Bootstrap>();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError("[MONKEYCLONE] bootstrap failed: " + ex.GetType().Name);
                }

                Plugin.Log?.LogInfo("[MONKEYCLONE] extras installed (follow/facing / absorb-buff / charge-move / body-damage)");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[MONKEYCLONE] extras install failed: " + ex);
            }
        }

        /// <summary>
        /// Called from the bootstrap every half second and on each minion initialize, so it has to
        /// stay cheap and idempotent.
        /// </summary>
        private static void EnsureWatcher()
        {
            try
            {
                Character player = Player();
                if (player == null) { return; }

                int id = player.GetInstanceID();
                // A new player instance resets stacks, the buff and the unlocked weapon, so a
                // previous run's bonus cannot carry over.
                if (id != _watcherPlayerId || _watcherPlayer != player)
                {
                    _watcherPlayerId = id;
                    _watcherPlayer = player;
                    _chargeWeaponId = 0;
                    _buffUntil = -1f;
                    _stacks = 0;
                    _buffAbility = null;
                }

                PlayerWatcher watcher = player.gameObject.GetComponent<PlayerWatcher>();
                if (watcher == null)
                {
                    watcher = player.gameObject.AddComponent<PlayerWatcher>();
                }
                // Init returns at once for the player it already holds, so calling it on every
                // pass does not add event handlers.
                watcher.Init(player);

                if (!_watcherLogged)
                {
                    _watcherLogged = true;
                    Plugin.Log?.LogInfo("[MONKEYCLONE] PlayerWatcher ready");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[MONKEYCLONE] watcher failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Appends a note to matching localization entries, at most once, giving up after 41
        /// attempts (about 20 seconds at the bootstrap's half-second rate).
        /// </summary>
        private static void TryNotes()
        {
            if (_notesDone || _noteTries > 40) { return; }
            _noteTries++;

            LocalizationStringResource resource = LocalizationStringResource.instance;
            if (resource == null) { return; }

            LocalizationStringResource.StringsByLanguage[] languages = resource.stringsByLanguage;
            // Only the entry at this fixed index in each language is checked and changed.
            int line = 3;
            int monkeyNotes = 0;
            int buddhaNotes = 0;
            for (int i = 0; i < languages.Length; i++)
            {
                string[] strings = languages[i].strings;
                if (strings == null || line < 0 || line >= strings.Length) { continue; }

                string text = strings[line];
                // Entries that are empty, shorter than 8 characters or already carry the note are
                // skipped, which stops the note from being added twice.
                if (string.IsNullOrEmpty(text) || text.Length < 8 || text.IndexOf("（本模组", StringComparison.Ordinal) >= 0) { continue; }

                if (text.IndexOf("长按按钮蓄力", StringComparison.Ordinal) >= 0)
                {
                    strings[line] = text + " <color=#F25D1C>（本模组：骨分身会跟随本体移动、造成的伤害算本体伤害；按住「上」+普通攻击可吸收全部骨分身，每吸收一个使技能伤害 +75%，持续 8 秒（buff 图标上显示层数）；蓄力时可以移动）</color>";
                    buddhaNotes++;
                }
                else if (text.IndexOf("骨分身将模仿玩家的普通攻击", StringComparison.Ordinal) >= 0)
                {
                    strings[line] = text + " <color=#F25D1C>（本模组：骨分身会跟随本体移动，造成的伤害算本体伤害）</color>";
                    monkeyNotes++;
                }
            }

            // With no match, _notesDone stays false and the next call tries again, for example
            // while localization is still loading.
            if (monkeyNotes + buddhaNotes > 0)
            {
                _notesDone = true;
                Plugin.Log?.LogInfo("[MONKEYCLONE] 介绍旁注已写入 齐天大圣 " + monkeyNotes + " 行 / 斗战胜佛 " + buddhaNotes + " 行");
            }
        }

        /// <summary>
        /// Harmony postfix on Minion.InitializeState; __instance is injected by name.
        /// </summary>
        private static void AfterMinionInitialize(Minion __instance)
        {
            try
            {
                EnsureWatcher();
                try
                {
                    // Removing before adding keeps exactly one handler when the same minion is
                    // initialized more than once.
                    __instance.onSummon -= OnMinionSummoned;
                    __instance.onSummon += OnMinionSummoned;
                }
                catch { }

                Character character = __instance != null ? __instance.character : null;
                if (character == null) { return; }

                // Non-clone minions get no follower and are never absorbed.
                if (!CloneSkillPatch.IsClone(character))
                {
                    if (_unknownMinions < 6)
                    {
                        _unknownMinions++;
                        Plugin.Log?.LogInfo("[MONKEYCLONE] 见到非分身 minion '" + character.name + "'");
                    }
                    return;
                }

                AttachFollower(character, "minion init");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[MONKEYCLONE] minion init failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Handles clones summoned after initialization; the owner argument is not used.
        /// </summary>
        private static void OnMinionSummoned(Character owner, Character summoned)
        {
            try
            {
                if (summoned == null || !CloneSkillPatch.IsClone(summoned)) { return; }
                AttachFollower(summoned, "onSummon");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[MONKEYCLONE] onSummon failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Registers the clone even when it already has a follower, so a clone dropped from the
        /// list after its follower exists is added back.
        /// </summary>
        private static void AttachFollower(Character clone, string why)
        {
            if (clone == null || clone.gameObject == null) { return; }

            if (!Clones.Contains(clone))
            {
                Clones.Add(clone);
            }

            // One follower per clone; later calls from the scan or the summon event stop here.
            if (clone.gameObject.GetComponent<CloneFollower>() != null) { return; }

            clone.gameObject.AddComponent<CloneFollower>().Init(clone);
            Plugin.Log?.LogInfo("[MONKEYCLONE] 挂上 CloneFollower（" + why + "，'" + clone.name + "'）");
        }

        /// <summary>
        /// Called from CloneFollower.OnDestroy so destroyed clones leave the registry.
        /// </summary>
        private static void Forget(Character clone)
        {
            try
            {
                if (clone != null)
                {
                    Clones.Remove(clone);
                }
            }
            catch { }
        }

        /// <summary>
        /// Despawns every registered clone that still has a Minion, then adds the count to _stacks
        /// and restarts the timer: with 1 stack active, absorbing 2 more gives 3 stacks, +225%, for
        /// a fresh 8 seconds.
        /// </summary>
        private static void AbsorbClones()
        {
            try
            {
                int registered = Clones.Count;
                int absorbed = 0;
                // Walking backwards lets RemoveAt drop entries without moving those not yet
                // visited.
                for (int i = Clones.Count - 1; i >= 0; i--)
                {
                    Character clone = Clones[i];
                    if (clone == null)
                    {
                        Clones.RemoveAt(i);
                        continue;
                    }

                    // Entries without a Minion are removed without being counted, so they add no
                    // stack.
                    Minion minion = clone.GetComponent<Minion>();
                    if (minion == null)
                    {
                        Clones.RemoveAt(i);
                        continue;
                    }

                    minion.DespawnImmediately();
                    Clones.RemoveAt(i);
                    absorbed++;
                }

                Plugin.Log?.LogInfo("[MONKEYCLONE] 吸收尝试：登记分身 " + registered + " 个，收掉 " + absorbed + " 个");

                if (absorbed > 0)
                {
                    _stacks += absorbed;
                    _buffUntil = Time.time + BuffDuration;
                    ApplyBuffIcon();
                    Plugin.Log?.LogInfo("[MONKEYCLONE] 吸收 " + absorbed + " 个骨分身 ⇒ 当前 " + _stacks + " 层，技能伤害 +" + (_stacks * 75) + "%，持续 " + BuffDuration + " 秒");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[MONKEYCLONE] absorb failed: " + ex);
            }
        }

        /// <summary>
        /// Reuses one AbsorbBuff per player, taking the current weapon's main icon when it is first
        /// built, and sets its stack count before adding it to the player's abilities.
        /// </summary>
        private static void ApplyBuffIcon()
        {
            try
            {
                Character player = Player();
                if (player == null) { return; }

                if (_buffAbility == null)
                {
                    Weapon weapon = player.playerComponents.inventory.weapon.current;
                    _buffAbility = new AbsorbBuff
                    {
                        duration = BuffDuration,
                        defaultIcon = weapon != null ? weapon.mainIcon : null
                    };
                }

                _buffAbility.duration = BuffDuration;
                _buffAbility.stacks = _stacks;
                player.ability.Add(_buffAbility);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[MONKEYCLONE] buff icon failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Runs every 0.25 seconds from the watcher; once stacks are zero or time has run out it
        /// clears the state and removes the buff from the player.
        /// </summary>
        private static void TickBuff()
        {
            try
            {
                if (_buffAbility == null) { return; }

                Character player = Player();
                // AfterGetDamage checks the same expiry on its own, so the bonus stops on time
                // even between ticks.
                if (_stacks <= 0 || Time.time >= _buffUntil)
                {
                    if (_stacks > 0)
                    {
                        Plugin.Log?.LogInfo("[MONKEYCLONE] 吸收增幅结束（8 秒到）");
                    }
                    _stacks = 0;
                    _buffUntil = -1f;
                    if (player != null)
                    {
                        player.ability.Remove(_buffAbility);
                    }
                    _buffAbility = null;
                    return;
                }

                // Copies the current stack count to the buff so the icon shows it.
                _buffAbility.stacks = _stacks;
                if (player != null && _buffAbility.duration != BuffDuration)
                {
                    _buffAbility.duration = BuffDuration;
                }
            }
            catch { }
        }

        /// <summary>
        /// Harmony prefix on Health.TakeDamage: a hit from a clone is rebuilt with the player as
        /// attacker, so it counts as the player's damage; every other field is copied over.
        /// </summary>
        private static void BeforeTakeDamage(ref Damage damage)
        {
            try
            {
                Character attacker = damage.attacker.character;
                if (attacker == null || !CloneSkillPatch.IsClone(attacker)) { return; }

                Character player = Player();
                if (player == null) { return; }

                // Additional hits are turned into Melee; all other attack types keep their value.
                bool additional = damage.attackType == Damage.AttackType.Additional;
                damage = new Damage(new Attacker(player), damage.@base, damage.hitPoint, damage.attribute, additional ? Damage.AttackType.Melee : damage.attackType, damage.motionType, damage.key, damage.multiplier, damage.stoppingPower, damage.criticalChance, damage.criticalDamageMultiplier, damage.criticalDamagePercentMultiplier, damage.canCritical, damage.@null, damage.extraFixedDamage, damage.ignoreDamageReduction, damage.priority, damage.guaranteedCritical, damage.percentMultiplier);
            }
            catch { }
        }

        /// <summary>
        /// Harmony postfix on Stat.GetDamage: while the absorb buff is active, skill-motion damage
        /// computed from the player's own stats gets its base multiplied by 1 + 0.75 × stacks.
        /// </summary>
        private static void AfterGetDamage(Stat __instance, ref Damage __result)
        {
            try
            {
                if (_stacks <= 0 || Time.time >= _buffUntil) { return; }

                Character owner = OwnerOf(__instance);
                // Stats with no resolvable owner, or owned by anyone other than the current
                // player, are left unchanged.
                if (owner == null || owner != Player()) { return; }

                if (__result.motionType != Damage.MotionType.Skill) { return; }

                // Example: 2 stacks give a factor of 2.5, so a base of 40 becomes 100; the
                // multipliers copied below still apply afterwards.
                double factor = 1d + SkillBonusPerClone * _stacks;
                __result = new Damage(__result.attacker, __result.@base * factor, __result.hitPoint, __result.attribute, __result.attackType, __result.motionType, __result.key, __result.multiplier, __result.stoppingPower, __result.criticalChance, __result.criticalDamageMultiplier, __result.criticalDamagePercentMultiplier, __result.canCritical, __result.@null, __result.extraFixedDamage, __result.ignoreDamageReduction, __result.priority, __result.guaranteedCritical, __result.percentMultiplier);
            }
            catch { }
        }

        /// <summary>
        /// Reads Stat's private owner field through a FieldInfo cached on first use, returning null
        /// if it is missing or reading fails.
        /// </summary>
        private static Character OwnerOf(Stat stat)
        {
            try
            {
                if (stat == null) { return null; }

                if (_statOwnerField == null)
                {
                    _statOwnerField = typeof(Stat).GetField("_owner", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                return _statOwnerField != null ? _statOwnerField.GetValue(stat) as Character : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null whenever the service or level manager is not yet available, and callers
        /// treat that as "no player".
        /// </summary>
        private static Character Player()
        {
            try
            {
                return Singleton<Service>.Instance.levelManager.player;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when the current weapon's name or display name contains one of two markers;
        /// any missing link in the inventory chain gives false.
        /// </summary>
        private static bool IsFightingBuddha(Character player)
        {
            try
            {
                if (player == null || player.playerComponents == null || player.playerComponents.inventory == null || player.playerComponents.inventory.weapon == null || player.playerComponents.inventory.weapon.current == null)
                {
                    return false;
                }

                Weapon weapon = player.playerComponents.inventory.weapon.current;
                // Name and display name are joined so one search covers both; the second marker is
                // matched without regard to case.
                string label = weapon.name + "|" + weapon.displayName;
                return label.IndexOf("斗战胜佛", StringComparison.Ordinal) >= 0 || label.IndexOf("StoneMonkey_4", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Purely visual: the instance only supplies an icon and a stack count, and the damage
        /// bonus itself comes from AfterGetDamage.
        /// </summary>
        internal sealed class AbsorbBuff : Ability
        {
            /// <summary>
            /// Read live by the instance, so updating it changes the number on the icon without
            /// adding the ability again.
            /// </summary>
            internal int stacks;

            public override IAbilityInstance CreateInstance(Character owner)
            {
                return new Instance(owner, this);
            }

            internal sealed class Instance : AbilityInstance<AbsorbBuff>
            {
                internal Instance(Character owner, AbsorbBuff ability) : base(owner, ability)
                {
                }

                public override Sprite icon
                {
                    get { return ability.defaultIcon; }
                }

                public override int iconStacks
                {
                    get { return ability.stacks; }
                }

                /// <summary>
                /// Attach and detach change nothing on the owner.
                /// </summary>
                public override void OnAttach()
                {
                }

                public override void OnDetach()
                {
                }
            }
        }

        /// <summary>
        /// Lives on the persistent bootstrap object and runs the watcher and note checks at most
        /// every 0.5 seconds.
        /// </summary>
        internal sealed class Bootstrap : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                if (Time.time < _next) { return; }
                _next = Time.time + 0.5f;

                try { EnsureWatcher(); } catch { }
                try { TryNotes(); } catch { }
            }
        }

        /// <summary>
        /// Keeps one clone near the player and facing the same way; removes itself once its clone
        /// is destroyed.
        /// </summary>
        internal sealed class CloneFollower : MonoBehaviour
        {
            private Character _clone;
            private Vector3 _offset;
            private bool _loggedMove;
            private bool _updateLogged;

            internal void Init(Character clone)
            {
                _clone = clone;
                // Each clone stays 1.3 units to a random side of the player for its whole life.
                float side = UnityEngine.Random.value < 0.5f ? -1.3f : 1.3f;
                _offset = new Vector3(side, 0f, 0f);
            }

            private void Update()
            {
                try
                {
                    // Unity's equality reports destroyed objects as null, so this also catches a
                    // clone despawned by absorb.
                    if (_clone == null)
                    {
                        Destroy(this);
                        return;
                    }

                    if (!_clone.gameObject.activeInHierarchy) { return; }

                    if (!_updateLogged)
                    {
                        _updateLogged = true;
                        Plugin.Log?.LogInfo("[MONKEYCLONE] follower update 运行中 '" + _clone.name + "'");
                    }

                    Character player = Player();
                    if (player == null) { return; }

                    try
                    {
                        if (_clone.lookingDirection != player.lookingDirection)
                        {
                            _clone.lookingDirection = player.lookingDirection;
                        }
                    }
                    catch { }

                    Vector3 target = player.transform.position + _offset;
                    Vector3 current = _clone.transform.position;
                    float distance = Vector3.Distance(current, target);
                    // More than 8 units away the clone snaps to its spot; between 1.2 and 8 it
                    // moves at 9 units per second (about 0.15 units in a 60 fps frame); within 1.2
                    // it stays put, which keeps it from jittering.
                    if (distance > 8f)
                    {
                        _clone.transform.position = target;
                    }
                    else if (distance > 1.2f)
                    {
                        _clone.transform.position = Vector3.MoveTowards(current, target, 9f * Time.deltaTime);
                    }

                    if (!_loggedMove && distance > 1.2f)
                    {
                        _loggedMove = true;
                        Plugin.Log?.LogInfo("[MONKEYCLONE] 骨分身开始跟随（'" + _clone.name + "'）");
                    }
                }
                catch { }
            }

            /// <summary>
            /// Keeps the registry in step with clones that are gone.
            /// </summary>
            private void OnDestroy()
            {
                Forget(_clone);
            }
        }

        /// <summary>
        /// Attached to the player object; reads input every frame, while buff ticking, clone
        /// scanning and the weapon unlock run every 0.25 seconds.
        /// </summary>
        internal sealed class PlayerWatcher : MonoBehaviour
        {
            private Character _player;
            private float _next;
            private PlayerInput _input;

            internal void Init(Character player)
            {
                // Same player: nothing to do. A different player: its handler moves from the old
                // character to the new one.
                if (_player == player) { return; }

                try
                {
                    if (_player != null)
                    {
                        _player.onStartAction -= OnStartAction;
                    }
                }
                catch { }

                _player = player;

                try
                {
                    player.onStartAction -= OnStartAction;
                    player.onStartAction += OnStartAction;
                }
                catch { }

                try
                {
                    _input = player.GetComponent<PlayerInput>();
                }
                catch
                {
                    _input = null;
                }
            }

            private void Update()
            {
                try
                {
                    if (UpHeld())
                    {
                        // Each frame with up held pushes the window 0.3 seconds ahead, so it stays
                        // open while held and for 0.3 seconds after release.
                        _absorbUntil = Time.time + 0.3f;
                        if (_logUp < 10)
                        {
                            _logUp++;
                            Plugin.Log?.LogInfo("[MONKEYCLONE] 检测到「上」键（第 " + _logUp + " 次）");
                        }
                    }
                }
                catch { }

                try
                {
                    // Everything below is throttled to four passes a second.
                    if (Time.time < _next) { return; }
                    _next = Time.time + 0.25f;

                    TickBuff();

                    // FindObjectsOfTypeAll also returns inactive objects, so only summoned minions
                    // with an active character are attached.
                    UnityEngine.Object[] minions = Resources.FindObjectsOfTypeAll(typeof(Minion));
                    for (int i = 0; minions != null && i < minions.Length; i++)
                    {
                        Minion minion = minions[i] as Minion;
                        if (minion == null || minion.state != Minion.State.Summoned || minion.character == null || !minion.character.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        Character character = minion.character;
                        if (CloneSkillPatch.IsClone(character))
                        {
                            AttachFollower(character, "scan");
                        }
                    }

                    // The charge-move unlock applies only to the matching weapon and only once per
                    // weapon instance.
                    if (!IsFightingBuddha(_player)) { return; }

                    Weapon weapon = _player.playerComponents.inventory.weapon.current;
                    if (weapon == null) { return; }

                    int weaponId = weapon.GetInstanceID();
                    if (weaponId == _chargeWeaponId) { return; }

                    int unlocked = 0;
                    foreach (Action action in weapon.GetComponentsInChildren<Action>(true))
                    {
                        if (action == null || action.type != Action.Type.Skill) { continue; }

                        Motion[] motions = action.motions;
                        if (motions == null) { continue; }

                        for (int m = 0; m < motions.Length; m++)
                        {
                            if (motions[m] != null && _blockMovementField != null)
                            {
                                // Clearing the motion's private flag lets the player move while
                                // that skill motion plays, such as during a charge.
                                _blockMovementField.SetValue(motions[m], false);
                                unlocked++;
                            }
                        }
                    }

                    // The weapon is marked done only when a motion was changed; otherwise the next
                    // pass tries again.
                    if (unlocked > 0)
                    {
                        _chargeWeaponId = weaponId;
                        Plugin.Log?.LogInfo("[MONKEYCLONE] 斗战胜佛 技能蓄力放开移动，motion " + unlocked + " 个");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError("[MONKEYCLONE] watcher update failed: " + ex.GetType().Name);
                }
            }

            private bool UpHeld()
            {
                try
                {
                    // Up counts as held only when the vertical input is above 0.66, so a mostly
                    // sideways diagonal does not open the window.
                    return _input != null && _input.direction.y > 0.66f;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Handles the player's action-start event; only a basic attack inside the absorb
            /// window with the matching weapon triggers an absorb.
            /// </summary>
            private void OnStartAction(Action action)
            {
                try
                {
                    if (action == null || _player == null) { return; }
                    if (action.type != Action.Type.BasicAttack) { return; }

                    bool buddha = IsFightingBuddha(_player);
                    bool absorbWindow = Time.time < _absorbUntil;
                    if (_logBasic < 15)
                    {
                        _logBasic++;
                        Plugin.Log?.LogInfo("[MONKEYCLONE] 普攻开始，斗战胜佛=" + buddha + " 吸收窗口=" + absorbWindow + " 层数=" + _stacks);
                    }

                    if (buddha && absorbWindow)
                    {
                        // Closing the window first means one up-press gives at most one absorb,
                        // even if basic attacks follow quickly.
                        _absorbUntil = -1f;
                        AbsorbClones();
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError("[MONKEYCLONE] start action failed: " + ex.GetType().Name);
                }
            }

            /// <summary>
            /// Detaches the handler so a destroyed watcher is not called by the player's event.
            /// </summary>
            private void OnDestroy()
            {
                try
                {
                    if (_player != null)
                    {
                        _player.onStartAction -= OnStartAction;
                    }
                }
                catch { }
            }
        }
    }
}
