/*
 * Lets skills run without a near-enemy check and forces wound chance to 100. Install registers a
 * tick and puts one prefix on every self-declared Pass() of the types in Constraint.types. That
 * prefix makes Pass return true for any constraint whose type name contains Range or Near, or
 * whose instance id is in Bypass. Every quarter second, Tick scans the current player's skill
 * actions, adds their Range or Near constraints to Bypass, and uses reflection to set _chance to
 * 100 on status operations whose _status kind is Wound. Bypass and PatchedChance hold Unity
 * instance ids and are cleared when the player object changes or on ResetRun.
 */
namespace StrongerItems {
  // 【生存小刀】技能无需靠近敌人即可使用；创伤概率 100%。
  //
  // 所有约束类的 Pass 统一挂前缀：类型名带 Range/Near 的约束（或已进白名单的约束）一律放行。
  // 定时扫玩家的技能动作，把其中的近敌类约束加入白名单，并把施加创伤的操作的概率设为 100。
  internal static class SurvivalKnifePatch {
    /// <summary>
    /// Seconds between scans; Tick compares this against Time.time.
    /// </summary>
    private const float TickInterval = 0.25f;
    /// <summary>
    /// Appended by TryNote to the description rows that contain the near-enemy sentence.
    /// </summary>
    private const string Note = "无需靠近敌人即可使用；创伤概率 100%";

    private static bool _noteDone;
    /// <summary>
    /// Incremented before each attempt, so TryNote makes at most 41 attempts.
    /// </summary>
    private static int _noteTries;
    /// <summary>
    /// Compared with the current player's instance id on each scan, so a new player object resets
    /// the id sets.
    /// </summary>
    private static int _lastPlayerId;
    private static float _nextTick;

    // ---------- 诊断计数 ----------
    private static int _logBypass;
    private static int _logChance;
    private static int _logDiag;
    private static int _logScan;
    private static int _actionCount;
    private static int _skillCount;
    /// <summary>
    /// Keeps the per-skill diagnostic lines to the first scan that finds skills for each player.
    /// </summary>
    private static bool _diagDone;

    /// <summary>
    /// Instance ids of constraint components that pass unconditionally. Ids belong to specific
    /// objects, so a new player's components must be scanned again.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> Bypass = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// Ids of wound operations found, including those already at 100; used only for the count in
    /// the scan log.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> PatchedChance = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// Every non-null type from Constraint.types is added here, hooked or not.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.Type> ConstraintTypes = new System.Collections.Generic.List<System.Type>();

    /// <summary>
    /// The tick is registered before hooking, so scanning still runs if hooking fails.
    /// </summary>
    internal static void Install(HarmonyLib.Harmony harmony) {
      Ticker.Register(Tick);
      HookAllConstraints(harmony);
    }

    /// <summary>
    /// Log caps and note state are not reset, so diagnostics stay limited across runs.
    /// </summary>
    internal static void ResetRun() {
      Bypass.Clear();
      PatchedChance.Clear();
      _lastPlayerId = 0;
      _diagDone = false;
      _actionCount = 0;
      _skillCount = 0;
    }

    // 给 Constraint.types 里每个自己声明了 Pass() 的约束类挂前缀。
    private static void HookAllConstraints(HarmonyLib.Harmony harmony) {
      try {
        // types is a static field, so it is read with a null target.
        var typesField = HarmonyLib.AccessTools.Field(typeof(Characters.Actions.Constraints.Constraint), "types");
        var types = typesField != null ? typesField.GetValue(null) as System.Type[] : null;
        if (types == null) {
          Probe.Append("survival knife: Constraint.types 拿不到 ✗");
          return;
        }
        var prefix = new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(SurvivalKnifePatch), "BeforeAnyConstraintPass"));
        int hooked = 0;
        var names = new System.Text.StringBuilder();
        for (int i = 0; i < types.Length; i++) {
          var type = types[i];
          if (type == null) continue;
          ConstraintTypes.Add(type);
          var pass = HarmonyLib.AccessTools.Method(type, "Pass", System.Type.EmptyTypes);
          // Only types that declare Pass themselves are patched. A subclass that inherits Pass
          // goes through its base's patch only if that base is also in the list.
          if (pass == null || pass.DeclaringType != type) continue;
          try {
            // Each type gets its own try, so one failed patch does not stop the rest.
            harmony.Patch(pass, prefix: prefix);
            hooked++;
            names.Append(type.Name).Append(' ');
          } catch (System.Exception e) {
            Probe.Append("survival knife: 挂 " + type.Name + ".Pass 失败 -> " + e.GetType().Name);
          }
        }
        Probe.Append("survival knife: 已挂 " + hooked.ToString() + " 个约束类的 Pass 前缀 ✓ -> " + names);
      } catch (System.Exception e) {
        if (Plugin.Log != null)
          Plugin.Log.LogError("[STRONGERITEMS] survival knife hook constraints failed: " + e);
      }
    }

    /// <summary>
    /// Case-insensitive substring test: EnemyWithinRangeConstraint matches through Range.
    /// </summary>
    private static bool IsNearEnemyConstraintName(string typeName) {
      return typeName.IndexOf("Range", System.StringComparison.OrdinalIgnoreCase) >= 0
          || typeName.IndexOf("Near", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // 白名单里的约束、或类型名带 Range/Near 的约束：直接判通过，跳过原方法。
    private static bool BeforeAnyConstraintPass(Characters.Actions.Constraints.Constraint __instance, ref bool __result) {
      try {
        if (__instance == null) return true;
        int id = __instance.GetInstanceID();
        // The id lookup is checked first and the name test second; a constraint matching neither
        // runs its real Pass.
        if (!Bypass.Contains(id) && !IsNearEnemyConstraintName(__instance.GetType().Name)) return true;
        __result = true;
        _logBypass++;
        if (_logBypass <= 4) {
          Probe.Append("survival knife: 约束被跳过 ✓（" + __instance.GetType().Name + "，附近没敌人也能用，第 "
            + _logBypass.ToString() + " 次）");
        }
        return false;
      } catch {
        // On any error the original Pass decides.
        return true;
      }
    }

    // ---------- 定时扫玩家技能 ----------
    private static void Tick(float unused) {
      try {
        if (UnityEngine.Time.time < _nextTick) return;
        _nextTick = UnityEngine.Time.time + TickInterval;
        var player = ItemCopies.CurrentPlayer();
        if (player == null) return;
        int playerId = player.GetInstanceID();
        // Instance ids from the previous player object cannot match the new one's components, so
        // both sets and the diagnostics flag start over.
        if (playerId != _lastPlayerId) {
          _lastPlayerId = playerId;
          Bypass.Clear();
          PatchedChance.Clear();
          _diagDone = false;
        }
        Characters.Actions.Action[] actions;
        try {
          // Passing true includes inactive children, so skills on disabled objects are scanned as
          // well.
          actions = player.GetComponentsInChildren<Characters.Actions.Action>(true);
        } catch {
          return;
        }
        if (actions == null || actions.Length == 0) return;
        _actionCount = actions.Length;
        _skillCount = 0;
        for (int i = 0; i < actions.Length; i++) {
          var action = actions[i];
          // Only Skill-type actions are considered; other action types keep their constraints and
          // chances.
          if (action == null || action.type != Characters.Actions.Action.Type.Skill) continue;
          _skillCount++;
          // _constraints holds a container object; GetComponentsArray pulls the array out of it.
          object[] constraints = GetComponentsArray(ReflectField(action, "_constraints"));
          bool hasNearConstraint = false;
          if (constraints != null) {
            for (int j = 0; j < constraints.Length; j++) {
              var constraint = constraints[j] as Characters.Actions.Constraints.Constraint;
              if (constraint == null) continue;
              string typeName = constraint.GetType().Name;
              if (!IsNearEnemyConstraintName(typeName)) continue;
              hasNearConstraint = true;
              // HashSet.Add returns false for a known id, so each constraint is logged once per
              // player.
              if (Bypass.Add(constraint.GetInstanceID())) {
                _logBypass++;
                Probe.Append("survival knife: 找到近敌类约束 '" + typeName + "' → 加入白名单 ✓（技能 '"
                  + SafeName(action) + "'）");
              }
            }
          }
          // Runs for every skill on every scan, with or without a near-enemy constraint; chances
          // already at 100 are not rewritten.
          bool woundSet = ForceWoundChance(action);
          // Per-skill lines are written only during a player's first full scan and are capped at
          // 40 overall.
          if (!_diagDone && _logDiag < 40) {
            _logDiag++;
            Probe.Append("survival knife diag: 技能 '" + SafeName(action) + "' 约束=[" + DescribeConstraints(constraints)
              + "] 创伤ApplyStatus=" + (woundSet ? "有(已设100)" : "无") + " 近敌约束=" + (hasNearConstraint ? "是" : "否"));
          }
        }
        // Marked done after the first scan that finds at least one skill.
        if (_skillCount > 0 && !_diagDone) {
          _diagDone = true;
          Probe.Append("survival knife diag: 以上是玩家全部技能（共 " + _skillCount.ToString() + " 个）");
        }
        if (_logScan < 3) {
          _logScan++;
          Probe.Append("survival knife: 扫玩家动作 " + _actionCount.ToString() + " 个（技能 " + _skillCount.ToString()
            + " 个），白名单约束 " + Bypass.Count.ToString() + " 个、创伤概率已设 100 的 " + PatchedChance.Count.ToString() + " 个");
        }
        // Each tick that reaches this point spends one of TryNote's attempts until the note is
        // placed.
        TryNote();
      } catch (System.Exception e) {
        if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] survival knife tick failed: " + e);
      }
    }

    /// <summary>
    /// Lists the type names of entries that are Components; non-components are skipped. Returns the
    /// placeholder for an empty or all-skipped list and "?" on error.
    /// </summary>
    private static string DescribeConstraints(object[] constraints) {
      try {
        if (constraints == null || constraints.Length == 0) return "无";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < constraints.Length; i++) {
          var component = constraints[i] as UnityEngine.Component;
          if (component == null) continue;
          if (sb.Length > 0) sb.Append(", ");
          sb.Append(component.GetType().Name);
        }
        return sb.Length > 0 ? sb.ToString() : "无";
      } catch {
        return "?";
      }
    }

    // ---------- 创伤概率 → 100 ----------
    // 技能下挂着的 ApplyStatus / ApplyStatusFromEssenceOwner，以及 _operations 里每一项的 _operation。
    private static bool ForceWoundChance(Characters.Actions.Action action) {
      // Checks two sources: child MonoBehaviours whose exact type name is ApplyStatus or
      // ApplyStatusFromEssenceOwner, and the _operation field of each _operations entry. Returns
      // true if any wound operation was found, even one already at 100.
      bool found = false;
      try {
        UnityEngine.MonoBehaviour[] behaviours;
        try {
          behaviours = action.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
        } catch {
          behaviours = null;
        }
        if (behaviours != null) {
          for (int i = 0; i < behaviours.Length; i++) {
            var behaviour = behaviours[i];
            if (behaviour == null) continue;
            string typeName = behaviour.GetType().Name;
            if (typeName != "ApplyStatus" && typeName != "ApplyStatusFromEssenceOwner") continue;
            if (TrySetWoundChance(behaviour, action)) found = true;
          }
        }
        // An operation seen through both sources is handled twice; the second pass finds 100 and
        // writes nothing.
        object[] operations = GetComponentsArray(ReflectField(action, "_operations"));
        if (operations != null) {
          for (int i = 0; i < operations.Length; i++) {
            var info = operations[i];
            if (info == null) continue;
            var op = ReflectField(info, "_operation") as UnityEngine.MonoBehaviour;
            if (op != null && TrySetWoundChance(op, action)) found = true;
          }
        }
      } catch (System.Exception e) {
        if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] survival knife chance scan failed: " + e);
      }
      return found;
    }

    private static bool TrySetWoundChance(UnityEngine.MonoBehaviour op, Characters.Actions.Action action) {
      try {
        if (op == null) return false;
        // Only operations whose _status is an ApplyInfo with the Wound kind are changed.
        var status = ReflectField(op, "_status") as Characters.CharacterStatus.ApplyInfo;
        if (status == null || status.kind != Characters.CharacterStatus.Kind.Wound) return false;
        var chanceField = HarmonyLib.AccessTools.Field(op.GetType(), "_chance");
        if (chanceField == null) return false;
        // Assumes the field is an int; any other type throws, and the catch returns false.
        int chance = (int)chanceField.GetValue(op);
        // Recorded before the value check, so operations already at 100 count too.
        PatchedChance.Add(op.GetInstanceID());
        if (chance == 100) return true;
        chanceField.SetValue(op, 100);
        _logChance++;
        if (_logChance <= 6) {
          Probe.Append("survival knife: 创伤概率 " + chance.ToString() + " -> 100 ✓（技能 '" + SafeName(action)
            + "' 的 " + op.GetType().Name + "[Wound]）");
        }
        return true;
      } catch {
        return false;
      }
    }

    // ---------- 反射小工具 ----------
    // 取容器里的数组：先找 components 属性，再找 components/_components 字段，最后取任意非 char 数组字段。
    private static object[] GetComponentsArray(object holder) {
      try {
        if (holder == null) return null;
        var type = holder.GetType();
        const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance
          | System.Reflection.BindingFlags.NonPublic
          | System.Reflection.BindingFlags.Public;
        // Looked up without DeclaredOnly, so an inherited property is also found.
        var prop = type.GetProperty("components", F);
        if (prop != null) {
          var arr = prop.GetValue(holder) as System.Array;
          if (arr != null) return ToObjects(arr);
        }
        for (System.Type t = type; t != null && t != typeof(object); t = t.BaseType) {
          foreach (string name in new[] { "components", "_components" }) {
            var fld = t.GetField(name, F | System.Reflection.BindingFlags.DeclaredOnly);
            if (fld == null) continue;
            var arr = fld.GetValue(holder) as System.Array;
            if (arr != null) return ToObjects(arr);
          }
        }
        for (System.Type t = type; t != null && t != typeof(object); t = t.BaseType) {
          foreach (var fld in t.GetFields(F | System.Reflection.BindingFlags.DeclaredOnly)) {
            var arr = fld.GetValue(holder) as System.Array;
            if (arr != null && arr.GetType().GetElementType() != typeof(char)) return ToObjects(arr);
          }
        }
      } catch { }
      return null;
    }

    private static object[] ToObjects(System.Array array) {
      if (array == null) return null;
      // Array.Copy into object[] gives callers one element type; value-type elements end up boxed.
      var result = new object[array.Length];
      System.Array.Copy(array, result, array.Length);
      return result;
    }

    /// <summary>
    /// Takes the first field with this name found walking from the most derived type, so a derived
    /// field hides a base one with the same name. An absent field and a null value both return
    /// null.
    /// </summary>
    private static object ReflectField(object target, string name) {
      try {
        if (target == null) return null;
        for (System.Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType) {
          var fld = t.GetField(name,
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.DeclaredOnly);
          if (fld != null) return fld.GetValue(target);
        }
      } catch { }
      return null;
    }

    private static string SafeName(UnityEngine.Object obj) {
      try {
        // Unity's overloaded null test makes a destroyed object yield "?".
        return obj != null && obj.name != null ? obj.name : "?";
      } catch {
        return "?";
      }
    }

    // ---------- 说明行追加说明 ----------
    private static void TryNote() {
      // Once done, or after 41 attempts, further calls return at once.
      if (_noteDone || _noteTries > 40) return;
      _noteTries++;
      try {
        // A positive count marks the note as placed and stops further attempts.
        if (ItemTextPatch.AppendNoteToRowsContaining("此技能可在接近敌人后使用", Note) > 0) _noteDone = true;
      } catch { }
    }

    /// <summary>
    /// Only checks by reflection that the three members exist; it does not confirm any prefix was
    /// applied. All three must be present for PASS.
    /// </summary>
    internal static void SelfCheck() {
      try {
        bool pass = HarmonyLib.AccessTools.Method(typeof(Characters.Actions.Constraints.EnemyWithinRangeConstraint), "Pass", System.Type.EmptyTypes) != null;
        bool chance = HarmonyLib.AccessTools.Field(typeof(Characters.Operations.ApplyStatus), "_chance") != null;
        bool kind = HarmonyLib.AccessTools.Field(typeof(Characters.CharacterStatus.ApplyInfo), "kind") != null;
        Probe.Append("self-check survival knife: EnemyWithinRangeConstraint.Pass=" + (pass ? "ok" : "MISSING")
          + " ApplyStatus._chance=" + (chance ? "ok" : "MISSING")
          + " ApplyInfo.kind=" + (kind ? "ok" : "MISSING")
          + " -> " + (pass & chance & kind ? "PASS" : "FAIL")
          + "（v1.31.1：所有约束类 Pass 统一挂前缀 + 近敌约束白名单 + 创伤 100%）");
      } catch (System.Exception e) {
        Probe.Append("self-check survival knife failed: " + e.Message);
      }
    }
  }
}
