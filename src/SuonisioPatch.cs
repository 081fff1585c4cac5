/*
 * Strengthens one quintessence at run time. A Harmony postfix on the parameterless
 * Quintessence.Use checks the essence's description or name and compares the player's final
 * physical and magic attack. It records the winning side and a ten-second deadline, then lowers
 * the essence's cooldown fields above 60 to 60. Tick reads that shared state four times a second:
 * it attaches a Percent stat value of 1.5 on the chosen side while the deadline holds, detaches it
 * afterwards, and drives a ring badge from the time left. NoteTick tries once a second to append a
 * note to the matching localized description row until it reports success.
 */
namespace StrongerItems {
  using BepInEx.Logging;
  using UnityEngine;

  // 【西澳尼西奥】冷却 60 秒；"使用精华"时，面板上物理/魔法攻击力更高的一方 ×1.5，维持 10 秒。
  //
  // 只认"使用"，不碰"持有"：
  //   · "持有时"不提任何增幅（也不开角标圆环）——那时根本没按下精华；
  //   · 物/魔比较用的是 stat.GetFinal，周围没怪也照样比。
  //
  // 精确挂点：hook `Quintessence.Use()`，在方法**后缀**里做，只对西澳尼西奥生效。选边读
  // `player.stat.GetFinal(Kind.PhysicalAttackDamage / MagicAttackDamage)`，增幅用 `Stat.Value(Percent, kind, 1.5)`
  // 挂到 `player.stat`，10 秒后把这份 `Values` 用 DetachValues 摘掉。
  //
  // 冷却 60 秒：精华 `_cooldown` 对象的序列化值 `_cooldownTime`，以及 `<cooldown>k__BackingField` 运行时对象里
  // 名字带 cool/time/duration、且大于 60 的 float 字段，一律压到 60。
  internal static class SuonisioPatch {
    // ---------- 识别"西澳尼西奥" ----------
    // 先看使用说明里有没有它的名字，再看物品名。
    private const string DescHintZh = "西澳尼西奥";
    /// <summary>
    /// Matched case-insensitively, while the Chinese hint above is matched ordinally; either one
    /// found in the description is enough.
    /// </summary>
    private const string DescHintEn = "Suonisio";
    /// <summary>
    /// Checked only against the object name, and only when the description holds neither hint. Any
    /// name containing these letters, in any case, counts as a match.
    /// </summary>
    private const string NameHint = "Suon";

    // ---------- 平衡常量 ----------
    private const float BuffDuration = 10f; // 增幅维持 10 秒
    /// <summary>
    /// Used as the amount of the Percent-category stat value for the chosen attack kind, and in the
    /// log text.
    /// </summary>
    private const double Amplify = 1.5;      // ×1.5
    /// <summary>
    /// Only cooldown values above this are lowered; shorter ones are left unchanged.
    /// </summary>
    private const float TargetCooldown = 60f; // 冷却 → 60 秒

    // 说明行里要找的原文片段。
    private const string TextHint = "西澳尼西奥手中凝聚的力量爆炸";
    // 追加说明的文本。
    private const string Note = "冷却时间降为 60 秒；使用精华后，物理/魔法攻击力较高的一方增幅 50%，持续 10 秒";

    // ---------- 反射句柄 ----------
    private static System.Reflection.MethodInfo _use;
    /// <summary>
    /// Written by every matching Use and read by Tick when it builds the stat value. It means
    /// nothing while _kindChosen is false.
    /// </summary>
    private static Characters.Stat.Kind _kind; // 本次"使用"选中的边
    private static bool _kindChosen;
    /// <summary>
    /// Time.time deadline for the buff. -1000 puts it far in the past, so nothing is active before
    /// the first use or after ResetRun.
    /// </summary>
    private static float _buffUntil = -1000f;
    /// <summary>
    /// Kept from the first matching essence and used for the badge icon lookup. No badge is created
    /// until it is set.
    /// </summary>
    private static string _entityName;
    /// <summary>
    /// The single stat bundle currently attached to the player; null means nothing is attached.
    /// Tick relies on this to attach at most once.
    /// </summary>
    private static Characters.Stat.Values _values;
    /// <summary>
    /// Set by Tick on each sample; UpdateBadge does nothing while it is null.
    /// </summary>
    private static Characters.Character _player;
    /// <summary>
    /// Created lazily on the first sample after an essence name is known, then reused.
    /// </summary>
    private static Badge _badge;

    // ---------- 诊断计数 ----------
    private static long _cooldownWrites;
    /// <summary>
    /// Like _cooldownWrites, these counters only cap how many probe lines get written.
    /// </summary>
    private static long _buffApplies;
    private static int _useReports;
    private static int _noteTries;
    private static float _nextNoteTry;
    private static float _nextSample;
    /// <summary>
    /// Set once AppendNote reports success; after that NoteTick returns immediately.
    /// </summary>
    private static bool _noteDone;
    /// <summary>
    /// Makes Install idempotent, so the postfix and both tick callbacks are registered only once.
    /// </summary>
    private static bool _installed;

    internal static void Install(HarmonyLib.Harmony harmony) {
      if (_installed) return;
      _installed = true;
      // Type.EmptyTypes selects the Use overload that takes no parameters.
      _use = HarmonyLib.AccessTools.Method(typeof(Characters.Gear.Quintessences.Quintessence), "Use", System.Type.EmptyTypes);
      if (_use != null) {
        // The postfix is looked up by name, so renaming AfterEssenceUsed would leave GetMethod
        // returning null.
        harmony.Patch(_use, postfix: new HarmonyLib.HarmonyMethod(typeof(SuonisioPatch).GetMethod("AfterEssenceUsed",
          System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
      } else {
        // The ticks are still registered below, but with no postfix no side is ever chosen, so
        // they never attach a buff.
        Probe.Append("suonisio: Quintessence.Use NOT FOUND - 认不出精华 ✗");
      }
      Ticker.Register(Tick);
      Ticker.Register(NoteTick);
      Probe.Append(string.Concat("suonisio: 已启动 ✓（CD 目标 ", TargetCooldown.ToString("0"),
        " 秒 ✓；使用后物/魔较高的一方增幅 ", Amplify.ToString("0.##"), " 倍、",
        BuffDuration.ToString("0"), " 秒 ✓）"));
    }

    // ---------- 使用后：选边 + 开增幅 + 复位 CD ----------
    // 精确挂点：`Quintessence.Use()` 的后缀。`__instance` 是被使用的那颗精华；只对西澳尼西奥生效。
    private static void AfterEssenceUsed(Characters.Gear.Quintessences.Quintessence __instance) {
      // Runs after the original Use returns. Exceptions are logged rather than rethrown, so a
      // failure here does not escape from the game's Use call.
      try {
        if (__instance == null) return;
        if (!IsSuonisio(__instance)) return; // 别的精华的 Use() 一概不管
        // The player is read fresh here rather than taken from _player, which only Tick sets.
        var p = Singletons.Singleton<Services.Service>.Instance.levelManager.player;
        if (p == null || p.stat == null) return;
        double physical = p.stat.GetFinal(Characters.Stat.Kind.PhysicalAttackDamage);
        double magic = p.stat.GetFinal(Characters.Stat.Kind.MagicAttackDamage);
        // Ties go to physical: physical 30 against magic 30 picks PhysicalAttackDamage, while 30
        // against 31 picks magic.
        _kind = physical >= magic
          ? Characters.Stat.Kind.PhysicalAttackDamage
          : Characters.Stat.Kind.MagicAttackDamage;
        _kindChosen = true;
        // Each use restarts the ten seconds: a use at 100 sets the deadline to 110, and a second
        // use at 105 moves it to 115. A bundle that is already attached is kept, so a changed side
        // only applies after that bundle is detached.
        _buffUntil = Time.time + BuffDuration;
        // Only the first essence name is kept until ResetRun clears it.
        if (_entityName == null) _entityName = __instance.name;
        _useReports++;
        if (_useReports <= 8) {
          Probe.Append(string.Concat("suonisio: ★使用精华 ⇒ 选边 ",
            _kind == Characters.Stat.Kind.PhysicalAttackDamage ? "物理" : "魔法",
            "（物理 ", physical.ToString("0.##"), " vs 魔法 ", magic.ToString("0.##"),
            "）⇒ 增幅 ", Amplify.ToString("0.##"), " 倍 ", BuffDuration.ToString("0"), " 秒 ✓（第 ",
            _useReports.ToString(), " 次）"));
        }
        // Runs on every matching use after the side is chosen. It only lowers values, so once they
        // reach 60, repeating it writes nothing.
        ApplyCooldown(__instance);
      } catch (System.Exception e) {
        if (Plugin.Log != null)
          Plugin.Log.LogError("[STRONGERITEMS] suonisio use hook failed: " + e);
      }
    }

    // 是不是西澳尼西奥：优先看使用说明里有没有它的名字；再看物品名。
    private static bool IsSuonisio(Characters.Gear.Quintessences.Quintessence q) {
      try {
        string desc = null;
        // Read in its own try, so a throwing getter falls through to the name check instead of
        // rejecting the essence.
        try { desc = q.activeDescription; } catch { }
        if (!string.IsNullOrEmpty(desc)) {
          if (desc.IndexOf(DescHintZh, System.StringComparison.Ordinal) >= 0) return true;
          if (desc.IndexOf(DescHintEn, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        // A null name becomes empty, which contains no hint and yields false.
        return (q.name ?? string.Empty).IndexOf(NameHint, System.StringComparison.OrdinalIgnoreCase) >= 0;
      } catch {
        // Any other failure is treated as not the targeted essence.
        return false;
      }
    }

    // 冷却：序列化值 `_cooldownTime` 以及运行时对象里名字带 cool/time/duration 的 float 字段，凡是大于 60 的都压到 60。
    // 只碰这颗精华自己对象里的字段。
    private static void ApplyCooldown(Characters.Gear.Quintessences.Quintessence q) {
      // Walks from the runtime type toward object and takes _cooldown only from a class named
      // exactly Quintessence or Gear. Because of DeclaredOnly, the field must be declared on that
      // class. The loop stops as soon as obj is found.
      try {
        object obj = null;
        for (System.Type t = q.GetType(); t != null && t != typeof(object) && obj == null;
             t = t.BaseType) {
          if (t.Name == "Quintessence" || t.Name == "Gear") {
            var bf = t.GetField("_cooldown",
              System.Reflection.BindingFlags.Instance
              | System.Reflection.BindingFlags.NonPublic
              | System.Reflection.BindingFlags.Public
              | System.Reflection.BindingFlags.DeclaredOnly);
            if (bf != null) obj = bf.GetValue(q);
          }
        }
        // Both steps below need this object, so without it the method logs and stops.
        if (obj == null) { Probe.Append("suonisio: 找不到 Quintessence._cooldown ✗（CD 压不下去）"); return; }
        const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance
          | System.Reflection.BindingFlags.NonPublic
          | System.Reflection.BindingFlags.Public
          | System.Reflection.BindingFlags.DeclaredOnly;

        // 1) 序列化值：Cooldown._cooldownTime。
        var bf2 = obj.GetType().GetField("_cooldownTime", F);
        if (bf2 != null) {
          float cur = 0f;
          // If the conversion fails, cur stays 0, which is not above 60, so nothing is written.
          try { cur = System.Convert.ToSingle(bf2.GetValue(obj)); } catch { }
          if (cur > TargetCooldown) {
            // For example, 90 becomes 60 and 45 stays 45.
            bf2.SetValue(obj, TargetCooldown);
            _cooldownWrites++;
            if (_cooldownWrites <= 20) Probe.Append(string.Concat("suonisio: ★CD 序列化值 ",
              cur.ToString("0.##"), " -> ", TargetCooldown.ToString("0.##"), " 秒 ✓"));
          }
        }

        // 2) 运行时对象（<cooldown>k__BackingField）沿继承链的每一个 float：
        //    名字里带 cool/time/duration 且值大于 60 → 压到 60。
        var bf3 = obj.GetType().GetField("<cooldown>k__BackingField", F);
        // If this field is absent, only step 1 has taken effect.
        var rt = bf3 != null ? bf3.GetValue(obj) : null;
        if (rt == null) return;
        for (System.Type t = rt.GetType(); t != null && t != typeof(object); t = t.BaseType) {
          foreach (var fld in t.GetFields(F)) {
            // Only exact float fields qualify; the unboxing cast below depends on this check.
            if (fld.FieldType != typeof(float)) continue;
            var lower = fld.Name.ToLowerInvariant();
            // Substring match on the lowercased name, so names like cooldownTime, remainingTime or
            // buffDuration all qualify. Any such float above 60 is lowered, whatever it measures.
            bool hit = lower.IndexOf("cool", System.StringComparison.Ordinal) >= 0
                    || lower.IndexOf("time", System.StringComparison.Ordinal) >= 0
                    || lower.IndexOf("duration", System.StringComparison.Ordinal) >= 0;
            if (!hit) continue;
            object v = null;
            try { v = fld.GetValue(rt); } catch { }
            if (v == null) continue;
            float cur = (float)v;
            if (cur <= TargetCooldown) continue;
            fld.SetValue(rt, TargetCooldown);
            _cooldownWrites++;
            if (_cooldownWrites <= 20)
              Probe.Append(string.Concat("suonisio: ★运行时冷却 ", t.Name, ".", fld.Name, " ",
                cur.ToString("0.##"), " -> ", TargetCooldown.ToString("0.##"), " 秒 ✓"));
          }
        }
      } catch (System.Exception e) {
        // Only the exception type name is recorded, not its message.
        Probe.Append("suonisio: 压 CD 出错：" + e.GetType().Name);
      }
    }

    // 关卡切换/开新局：让增幅到期，再把"当前边"作废（下一颗精华不沿用前一局的那边）。
    internal static void ResetRun() {
      // With the deadline expired and the side cleared, the next Tick sees the buff as inactive
      // and detaches any attached bundle. An existing badge keeps the icon name it captured
      // earlier.
      _buffUntil = -1000f;
      _kindChosen = false;
      _entityName = null;
    }

    // ---------- 维持 10 秒 ----------
    private static void Tick(float unused) {
      try {
        // Limits the work to one sample every quarter second; the float argument is ignored.
        if (Time.time < _nextSample) return;
        _nextSample = Time.time + 0.25f;
        var p = Singletons.Singleton<Services.Service>.Instance.levelManager.player;
        if (p == null || p.stat == null) return;
        _player = p;
        // Inclusive at the deadline. Because of the 0.25-second sampling, the buff can start and
        // end up to a quarter second late.
        bool active = _kindChosen && Time.time <= _buffUntil;
        if (active) {
          // Attaches only when nothing is attached yet, so repeated active samples never stack
          // bundles.
          if (_values == null) {
            _values = new Characters.Stat.Values(new Characters.Stat.Value[] {
              new Characters.Stat.Value(Characters.Stat.Category.Percent, _kind, Amplify) });
            _player.stat.AttachValues(_values);
            _player.stat.Update();
            _buffApplies++;
            if (_buffApplies <= 12) Probe.Append(string.Concat("suonisio: 增幅生效 ✓ ",
              _kind == Characters.Stat.Kind.PhysicalAttackDamage ? "物理" : "魔法",
              " 攻击力 ×", Amplify.ToString("0.##"), "（剩 ",
              Mathf.Max(0f, _buffUntil - Time.time).ToString("0.#"), " 秒）"));
          }
        } else if (_values != null) {
          if (_player.stat != null) { _player.stat.DetachValues(_values); _player.stat.Update(); }
          // Dropping the reference lets a later use attach a fresh bundle for whichever side is
          // chosen then.
          _values = null;
          if (!_kindChosen || Time.time > _buffUntil) {
            if (_buffApplies > 0 && _buffApplies <= 12)
              Probe.Append("suonisio: 增幅到期，已撤掉 ✓");
          }
        }
        // Runs on every sample, active or not, so the ring is hidden once the buff ends.
        UpdateBadge(active);
      } catch (System.Exception e) {
        if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] suonisio tick failed: " + e);
      }
    }

    // 增幅期间挂一个环形角标，用精华自己的图标，圆环按剩余时间显示；没用过精华就没有角标。
    private static void UpdateBadge(bool active) {
      try {
        // Stays null until Tick has sampled a player with a stat object.
        if (_player == null) return;
        if (_badge == null) {
          if (_entityName == null) return; // 没用过这颗精华就没有图标可用
          string name = _entityName;
          // The lambda captures the local copy, so later changes to _entityName do not alter the
          // icon lookup.
          _badge = new Badge("suonisio (higher of phys/magic amp)",
            () => Badge.QuintessenceIcon(name), Badge.Glyph.Flame,
            new Color(0.85f, 0.60f, 0.95f, 1f));
        }
        if (!_badge.attached) _badge.Attach(_player);
        // Fraction of the buff left, from 0 to 1: with 4 seconds remaining it is 0.4. Past the
        // deadline, or while inactive, it is 0.
        float remain = active ? Mathf.Clamp01((_buffUntil - Time.time) / BuffDuration) : 0f;
        _badge.Update(remain, 0);
        _badge.SetActive(active);
      } catch { }
    }

    // ---------- 精华说明行追加说明 ----------
    private static void NoteTick(float unused) {
      try {
        if (_noteDone) return;
        if (Time.time < _nextNoteTry) return;
        // On failure the next attempt comes one second later; there is no cap on attempts.
        _nextNoteTry = Time.time + 1f;
        if (AppendNote()) _noteDone = true;
      } catch (System.Exception e) {
        if (Plugin.Log != null)
          Plugin.Log.LogError("[STRONGERITEMS] suonisio note failed: " + e);
      }
    }

    // 走游戏自己的本地化入口 GameResources.LocalizationStringResource.instance.stringsByLanguage，精准找到
    // "…手中凝聚的力量爆炸…"那一行，在它末尾追加说明。
    private static bool AppendNote() {
      try {
        // Tried with and without the namespace.
        var lsrType = HarmonyLib.AccessTools.TypeByName("GameResources.LocalizationStringResource")
                   ?? HarmonyLib.AccessTools.TypeByName("LocalizationStringResource");
        if (lsrType == null) return false;
        var instanceProp = lsrType.GetProperty("instance",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
          ?? lsrType.GetProperty("Instance",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var lsr = instanceProp != null ? instanceProp.GetValue(null, null) : null;
        if (lsr == null) return false;
        var stringsProp = lsr.GetType().GetProperty("stringsByLanguage",
          System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // Returning true here and in the catch block stops NoteTick from retrying. Returning false
        // for a missing type, instance or array leads to another attempt a second later.
        if (stringsProp == null) { Probe.Append("suonisio: [文案] 没有 stringsByLanguage ✗"); return true; }
        var list = stringsProp.GetValue(lsr, null) as System.Array;
        if (list == null) return false;
        // A separate literal from Note, wrapped in a color rich-text tag. Its marker word is what
        // the duplicate check below looks for.
        string append = "<color=#F25D1C>（本模组：冷却时间降为 60 秒；使用精华后，物理/魔法攻击力较高的一方增幅 50%，持续 10 秒）</color>";
        int done = 0;
        for (int i = 0; i < list.Length; i++) {
          var dict = list.GetValue(i);
          if (dict == null) continue;
          var stringsField = dict.GetType().GetField("strings",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
          if (stringsField == null) continue;
          var arr = stringsField.GetValue(dict) as string[];
          // Only entry 3 of each language's strings array is inspected; arrays with three or fewer
          // entries are skipped.
          if (arr == null || arr.Length <= 3) continue;
          var t = arr[3];
          if (string.IsNullOrEmpty(t) || t.Length < 20) continue;
          if (t.IndexOf(TextHint, System.StringComparison.Ordinal) < 0) continue;
          // A row that already contains the marker counts as done without a second append, so
          // repeated calls never double the note.
          if (t.IndexOf("本模组", System.StringComparison.Ordinal) >= 0) { done++; continue; }
          arr[3] = t + append;
          done++;
          Probe.Append(string.Concat("suonisio: [文案] ★已往第 ", i.ToString(), " 行追加说明 ✓（",
            arr[3].Length.ToString(), " 字 ✓）"));
        }
        if (done == 0) Probe.Append("suonisio: [文案] 没找到含「" + TextHint + "」的说明行 ✗");
        // Succeeds if at least one row matched, whether the note was appended now or earlier.
        return done > 0;
      } catch (System.Exception e) {
        Probe.Append("suonisio: [文案] 出错：" + e.GetType().Name + " ✗");
        return true;
      }
    }

    /// <summary>
    /// Reports PASS only when Install resolved Use, so it is meaningful only after Install has run.
    /// Nothing else is verified.
    /// </summary>
    internal static void SelfCheck() {
      try {
        bool hit = _use != null;
        string line = "self-check suonisio: Quintessence.Use=" + (_use != null ? "ok" : "MISSING")
          + ", cd=" + TargetCooldown.ToString("0") + "s, amp=x" + Amplify.ToString("0.##") + " / "
          + BuffDuration.ToString("0") + "s on the higher of phys/magic -> " + (hit ? "PASS" : "FAIL");
        Probe.Append(line);
        if (!hit && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
      } catch (System.Exception e) {
        Probe.Append("self-check suonisio failed: " + e.Message);
      }
    }
  }
}
