/*
 * Strengthens the gambler passive on a half-second timer. Each pass finds the current player's
 * GamblerPassive, reads its chip gauge, and rewrites the passive's private per-stack fields
 * through reflection. One stat Values set, holding magic damage, flat casting speed and per-chip
 * crit, is attached once and then edited in place. The player's final crit becomes a bonus that
 * rewrites the weights of WeightedRandom operations under the player; these are recognised by
 * their starting weights and remembered by instance id. All state is static and is cleared by
 * ResetRun or when the player instance changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons.Gambler;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations.Decorator;
using static Characters.Stat;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
	internal static class GamblerPatch
	{
		/// <summary>
		/// Seconds between passes; Tick ignores its deltaTime argument and compares against
		/// Time.time instead.
		/// </summary>
		private const float TickInterval = 0.5f;

		/// <summary>
		/// Per-chip rates: with 4 chips, magic becomes 1.0 + 0.1 × 4 = 1.4 and crit gains 0.05 × 4
		/// = 0.2, while the casting speed value does not scale with chips.
		/// </summary>
		private const double MagicAmpPerChip = 0.1;
		private const float SkillDamagePerChip = 0.1f;
		private const double SkillCastSpeedFlat = 2.0;
		private const double CritPerChip = 0.05;

		private static float _nextTick;
		/// <summary>
		/// Instance id of the player last seen; a different id means a new character and wipes the
		/// cached state.
		/// </summary>
		private static int _playerId;
		/// <summary>
		/// Character the Values were attached to, so ClearBuff detaches them from that same
		/// character.
		/// </summary>
		private static Character _owner;
		/// <summary>
		/// The one attached Values set; indices 0, 1 and 2 are magic, casting speed and crit in
		/// construction order, which ApplyValues relies on when editing in place.
		/// </summary>
		private static Values _values;
		private static Badge _badge;
		private static int _chips;
		private static int _logChips;
		private static int _logWeights;
		private static int _logCrit;
		/// <summary>
		/// Bonus from the previous pass, compared in CritBonus only to decide whether to log.
		/// </summary>
		private static int _lastBonus;
		private static int _forced;
		private static int _logForce;

		/// <summary>
		/// Reflected private fields may be null if not found, and each use checks them before
		/// touching them.
		/// </summary>
		private static readonly FieldInfo StackGaugeField =
			AccessTools.Field(typeof(GamblerPassive), "_stackGauge");

		private static readonly FieldInfo StatPerStackField =
			AccessTools.Field(typeof(GamblerPassive), "_statPerStack");

		private static readonly FieldInfo DamagePerStackField =
			AccessTools.Field(typeof(GamblerPassive), "_additionalDamagePercentPerStack");

		private static readonly FieldInfo ToRandomField =
			AccessTools.Field(typeof(WeightedRandom), "_toRandom");

		private static readonly FieldInfo WeightField =
			AccessTools.Field(typeof(OperationWithWeight), "_weight");

		/// <summary>
		/// Maps a WeightedRandom instance id to its kind and outcome indices. Caching is needed
		/// because after the first rewrite the weights no longer match the patterns DetectKind
		/// looks for.
		/// </summary>
		private static readonly Dictionary<int, WrInfo> Rewritten = new Dictionary<int, WrInfo>();
		private static readonly Dictionary<int, int> SlotJackpot = new Dictionary<int, int>();

		private sealed class WrInfo
		{
			/// <summary>
			/// Kind 1 is the three-way skill pick (big, normal, fail) and kind 2 is the slot
			/// (jackpot, normal); an index of -1 means no component had that starting weight.
			/// </summary>
			public int Kind;
			public int Big = -1;
			public int Normal = -1;
			public int Fail = -1;
			public int Jackpot = -1;
		}

		private const string NoteOpen = "<color=#F25D1C>（本模组：";
		private const string NoteClose = "）</color>";
		private const string PassiveNote = "每持有1枚筹码：魔法攻击增幅10%、技能伤害10%、暴击率增加5%；技能施放速度固定提高200%；每2%暴击率使大成功概率提高1%，优先挤占失败概率";
		private const string SwapNote = "出现3个相同图案的概率也随暴击率提高：每2%暴击率提高1%，挤占普通图案的概率";
		/// <summary>
		/// _notesDone stops further attempts once any string was changed, and _noteTries caps the
		/// attempts at 41 passes.
		/// </summary>
		private static bool _notesDone;
		private static int _noteTries;

		/// <summary>
		/// Hooks Tick into Ticker so that all work runs from the timer, and reports whether every
		/// reflected field resolved.
		/// </summary>
		internal static void Install(Harmony harmony)
		{
			Ticker.Register(Tick);
			bool ok = StackGaugeField != null && StatPerStackField != null
				&& DamagePerStackField != null && ToRandomField != null && WeightField != null;
			Probe.Append(
				"gambler: 已启动 ✓（每筹码 魔法增幅 +10%、技能伤害 +10%、暴击率 +5%；"
				+ "技能施放速度固定 +200%；每 2% 暴击率大成功/三同图案 +1%，"
				+ "**加成优先挤占失败概率**）" + (ok ? "" : " ⚠ 字段解析不全"));
		}

		/// <summary>
		/// Clears per-run state; the note flags and log counters are kept, so notes are never
		/// appended twice.
		/// </summary>
		internal static void ResetRun()
		{
			ClearBuff(_owner);
			if (_badge != null) _badge.Detach();
			_chips = 0;
			_owner = null;
			_values = null;
			_badge = null;
			_playerId = 0;
			_lastBonus = 0;
			Rewritten.Clear();
			SlotJackpot.Clear();
		}

		private static void Tick(float deltaTime)
		{
			try
			{
				if (Time.time < _nextTick) return;
				_nextTick = Time.time + TickInterval;
				if (!SkullEnhance.Enabled) return;
				TryNotes();
				Character pl = ItemCopies.CurrentPlayer();
				if (pl == null || pl.stat == null || pl.ability == null) return;
				int id = pl.GetInstanceID();
				// New player instance: drop the cached Values, badge and weight indexes so that
				// the next steps rebuild them for this character.
				if (id != _playerId)
				{
					_playerId = id;
					_chips = 0;
					_values = null;
					_badge = null;
					Rewritten.Clear();
					SlotJackpot.Clear();
				}
				GamblerPassive passive = FindPassive(pl);
				// Without a gambler passive the buff is removed rather than left on the stat.
				if (passive == null) { ClearBuff(pl); return; }

				try
				{
					// Written only when it differs, so a stored 0.05 becomes 0.1; the 0.0005
					// tolerance avoids rewriting on float noise.
					if (DamagePerStackField != null
						&& Math.Abs((float)DamagePerStackField.GetValue(passive) - SkillDamagePerChip) > 0.0005f)
						DamagePerStackField.SetValue(passive, SkillDamagePerChip);
					if (StatPerStackField != null)
					{
						Values perStack = StatPerStackField.GetValue(passive) as Values;
						Value[] vals = perStack != null ? perStack.values : null;
						if (vals != null)
							for (int i = 0; i < vals.Length; i++)
							{
								Value v = vals[i];
								if (v == null) continue;
								// The passive's own per-chip casting speed entry is zeroed,
								// leaving only the value attached in ApplyValues.
								if (v.kindIndex == Kind.SkillAttackSpeed.index
									&& Math.Abs(v.value) >= 1e-6)
									v.value = 0;  /* 施放速度固定 +200%，不随筹码变化 */
							}
					}
				}
				catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] gambler per-stack tweak failed: " + ex); }

				// Chips feed ApplyValues, whose stat.Update must run before CritBonus reads the
				// final crit. The new bonus is stored only after CritBonus has compared it with
				// the old one.
				_chips = Chips(passive);
				ApplyValues(pl);
				int crit = CritBonus(pl);
				_lastBonus = crit;
				RewriteWeights(pl, crit);
				UpdateBadge(pl);
			}
			catch (Exception ex)
			{
				if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] gambler tick failed: " + ex);
			}
		}

		private static void TryNotes()
		{
			if (!SkullEnhance.Enabled) return;
			// One attempt per pass until a note lands, since the localization resource may not
			// exist yet on early passes.
			if (_notesDone || _noteTries > 40) return;
			_noteTries++;
			try
			{
				GameResources.LocalizationStringResource res = GameResources.LocalizationStringResource.instance;
				if (res == null) return;
				GameResources.LocalizationStringResource.StringsByLanguage[] langs = res.stringsByLanguage;
				// Every language's array is checked at index 3, and matching uses the Chinese
				// phrases, so only texts containing them gain a note.
				int passIdx = 3;
				int hitP = 0, hitS = 0;
				for (int l = 0; l < langs.Length; l++)
				{
					string[] strs = langs[l].strings;
					if (strs == null || passIdx >= strs.Length) continue;
					string v = strs[passIdx];
					// Strings already carrying the note marker are skipped, so a repeated pass
					// never appends twice.
					if (string.IsNullOrEmpty(v) || v.Length < 8 || v.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
					if (v.IndexOf("每持有一枚筹码，对敌人造成的技能伤害增幅5%", StringComparison.Ordinal) >= 0)
					{
						strs[passIdx] = v + " " + NoteOpen + PassiveNote + NoteClose;
						hitP++;
					}
					else if (v.IndexOf("若出现3个相同的图案", StringComparison.Ordinal) >= 0)
					{
						strs[passIdx] = v + " " + NoteOpen + SwapNote + NoteClose;
						hitS++;
					}
				}
				if (hitP + hitS > 0)
				{
					_notesDone = true;
					Probe.Append("gambler: 介绍旁注已写入 头骨 " + hitP + " 行 / 替换技能 " + hitS + " 行 ✓");
				}
			}
			catch (Exception ex)
			{
				if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] gambler notes failed: " + ex);
			}
		}

		private static GamblerPassive FindPassive(Character pl)
		{
			try
			{
				// Returns the first ability instance whose ability is a GamblerPassive; any error
				// is swallowed and treated as not found.
				for (int i = 0; i < pl.ability.Count; i++)
				{
					IAbilityInstance a = pl.ability[i];
					if (a == null) continue;
					GamblerPassive g = a.ability as GamblerPassive;
					if (g != null) return g;
				}
			}
			catch { }
			return null;
		}

		private static int Chips(GamblerPassive passive)
		{
			try
			{
				ValueGauge gauge = StackGaugeField != null
					? StackGaugeField.GetValue(passive) as ValueGauge : null;
				if (gauge == null) return 0;
				// Rounded, then clamped: a gauge value of 3.6 gives 4 and 9 gives 7, while a
				// missing gauge or any error gives 0.
				return Mathf.Clamp((int)Math.Round(gauge.currentValue), 0, 7);
			}
			catch { return 0; }
		}

		private static void ApplyValues(Character pl)
		{
			try
			{
				_owner = pl;
				double magic = 1.0 + MagicAmpPerChip * _chips;
				double crit = CritPerChip * _chips;
				// Attached only once; later passes edit the same Value objects and call Update, so
				// the stats never stack twice.
				if (_values == null)
				{
					_values = new Values(
						new Value(Category.Percent, Kind.MagicAttackDamage, magic),
						new Value(Category.PercentPoint, Kind.SkillAttackSpeed, SkillCastSpeedFlat),
						new Value(Category.PercentPoint, Kind.CriticalChance, crit));
					pl.stat.AttachValues(_values);
					Probe.Append("gambler: 已挂 魔法增幅 ×" + magic.ToString("0.###")
						+ " + 技能施放速度 +200%（固定）+ 每筹码暴击率 +5%");
				}
				else if (_values.values != null && _values.values.Length >= 3)
				{
					_values.values[0].value = magic;
					_values.values[1].value = SkillCastSpeedFlat;
					_values.values[2].value = crit;
				}
				pl.stat.Update();

				// Logs the first 8 passes, then only when the counter is a multiple of 20; the
				// counter advances in both branches.
				if (_logChips < 8 || _logChips % 20 == 0)
				{
					_logChips++;
					Probe.Append("gambler: 筹码 " + _chips + "/7 ⇒ 魔法增幅 ×"
						+ magic.ToString("0.###") + "、技能伤害 +"
						+ (SkillDamagePerChip * _chips * 100f).ToString("0") + "%、暴击率 +"
						+ (crit * 100.0).ToString("0") + "%（第 " + _logChips + " 次）");
				}
				else _logChips++;
			}
			catch (Exception ex)
			{
				if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] gambler values failed: " + ex);
			}
		}

		private static int CritBonus(Character pl)
		{
			try
			{
				// Final crit is read relative to 1.0: a final value of 1.3 gives 30% and a bonus
				// of floor(30 / 2) = 15, and anything below 1.0 gives 0.
				double critPct = (pl.stat.GetFinal(Kind.CriticalChance) - 1.0) * 100.0;
				if (critPct < 0) critPct = 0;
				int bonus = (int)Math.Floor(critPct / 2.0);
				if (bonus != _lastBonus && _logCrit < 60)
				{
					_logCrit++;
					Probe.Append("gambler: 暴击率 " + critPct.ToString("0.#") + "% ⇒ 大成功/三同概率 +" + bonus
						+ "%（较上次 " + _lastBonus + "% ⇒ 实时重算，临时暴击率也计入）");
				}
				return bonus;
			}
			catch { return 0; }
		}

		private static void RewriteWeights(Character pl, int bonus)
		{
			try
			{
				if (ToRandomField == null || WeightField == null) return;
				// Includes inactive children, so operations that are not yet enabled are rewritten
				// too.
				WeightedRandom[] wrs = pl.GetComponentsInChildren<WeightedRandom>(true);
				if (wrs == null) return;
				int skillRewritten = 0, slotRewritten = 0;
				for (int i = 0; i < wrs.Length; i++)
				{
					WeightedRandom wr = wrs[i];
					if (wr == null) continue;
					List<OperationWithWeight> comps = Components(wr);
					if (comps == null || comps.Count < 2) continue;
					float[] vals = new float[comps.Count];
					for (int k = 0; k < comps.Count; k++)
					{
						OperationWithWeight op = comps[k];
						// Null entries read as weight 0, which keeps the indices aligned with
						// comps.
						vals[k] = op != null ? (float)WeightField.GetValue(op) : 0f;
					}
					int id = wr.GetInstanceID();
					WrInfo info;
					if (!Rewritten.TryGetValue(id, out info))
					{
						// Unrecognised sets (kind 0) are not cached, so they are checked again on
						// every pass.
						int kind = DetectKind(vals);
						if (kind == 0) continue;
						info = new WrInfo { Kind = kind };
						// Maps each outcome to its index by starting weight; if two components
						// share a weight, the later one wins.
						for (int k = 0; k < comps.Count; k++)
						{
							float v = vals[k];
							if (kind == 1)
							{
								if (Math.Abs(v - 2f) < 0.01f) info.Big = k;
								else if (Math.Abs(v - 7f) < 0.01f) info.Normal = k;
								else if (Math.Abs(v - 1f) < 0.01f) info.Fail = k;
							}
							else
							{
								if (Math.Abs(v - 1f) < 0.01f) info.Jackpot = k;
								else if (Math.Abs(v - 6f) < 0.01f) info.Normal = k;
							}
						}
						Rewritten[id] = info;
					}
					if (info.Kind == 1)
					{
						// Weights move to a 100 scale, giving 20/70/10 at bonus 0, the same
						// proportions as 2/7/1. The bonus comes out of fail first and, past 10,
						// out of normal. Bonus 4 gives fail 6, normal 70, big 24; bonus 15 gives
						// fail 0, overflow 5, normal 65, big 35.
						float fail = 10f - bonus;
						float overflow = 0f;
						if (fail < 0f) { overflow = -fail; fail = 0f; }
						float normal = 70f - overflow;
						if (normal < 0f) normal = 0f;
						float big = 100f - fail - normal;
						if (info.Big >= 0) SetWeight(comps[info.Big], big);
						if (info.Fail >= 0) SetWeight(comps[info.Fail], fail);
						if (info.Normal >= 0) SetWeight(comps[info.Normal], normal);
						skillRewritten++;
					}
					else
					{
						// The two weights keep a total of 7, so each bonus point moves 0.07 from
						// normal to jackpot. Bonus 10 gives jackpot 1.7 and normal 5.3; from bonus
						// 86 on, jackpot is capped at 7 and normal is 0.
						float jp = 1f + 7f * bonus / 100f;
						if (jp > 7f) jp = 7f;
						float nw = 7f - jp;
						if (info.Jackpot >= 0)
						{
							SlotJackpot[id] = info.Jackpot;
							SetWeight(comps[info.Jackpot], jp);
						}
						if (info.Normal >= 0) SetWeight(comps[info.Normal], nw);
						slotRewritten++;
					}
				}
				if (skillRewritten + slotRewritten > 0 && _logWeights < 10)
				{
					_logWeights++;
					// Recomputes the skill split from the current bonus for the log only, which is
					// limited to 10 entries.
					float fail = 10f - bonus; if (fail < 0f) fail = 0f;
					float normal = 100f - fail - (20f + bonus); if (normal < 0f) normal = 0f;
					Probe.Append("gambler: 权重已改写 技能三选一 " + skillRewritten
						+ " 处 / 抽奖机 " + slotRewritten
						+ " 处（大成功 " + (20 + bonus) + "%，失败挤到 " + fail.ToString("0")
						+ "%、普通 " + normal.ToString("0") + "%；三同挤占普通）（第 " + _logWeights + " 次）");
				}
			}
			catch (Exception ex)
			{
				if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] gambler weights failed: " + ex);
			}
		}

		private static void SetWeight(OperationWithWeight op, float value)
		{
			// Writes only on a real change of more than 0.001 and ignores reflection errors.
			if (op == null || WeightField == null) return;
			try
			{
				if (Math.Abs((float)WeightField.GetValue(op) - value) > 0.001f)
					WeightField.SetValue(op, value);
			}
			catch { }
		}

		private static int DetectKind(float[] weights)
		{
			if (weights == null || weights.Length == 0) return 0;
			// The else-if chain counts each weight toward one flag only. Kind 1 needs 1, 2 and 7,
			// and kind 2 needs 1 and 6; kind 1 is tested first, so a set holding 1, 2, 6 and 7 is
			// kind 1.
			bool has1 = false, has2 = false, has7 = false, has6 = false;
			for (int i = 0; i < weights.Length; i++)
			{
				float w = weights[i];
				if (Math.Abs(w - 1f) < 0.01f) has1 = true;
				else if (Math.Abs(w - 2f) < 0.01f) has2 = true;
				else if (Math.Abs(w - 7f) < 0.01f) has7 = true;
				else if (Math.Abs(w - 6f) < 0.01f) has6 = true;
			}
			if (has1 && has2 && has7) return 1;
			if (has1 && has6) return 2;
			return 0;
		}

		private static List<OperationWithWeight> Components(WeightedRandom wr)
		{
			try
			{
				object toRandom = ToRandomField.GetValue(wr);
				if (toRandom == null) return null;
				Type t = toRandom.GetType();
				FieldInfo compsField = null;
				// Walks up the hierarchy with DeclaredOnly because a base class's private field is
				// not returned from a derived type.
				while (t != null && compsField == null)
				{
					compsField = t.GetField("_components",
						BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
					t = t.BaseType;
				}
				Array comps = compsField != null ? compsField.GetValue(toRandom) as Array : null;
				if (comps == null) return null;
				List<OperationWithWeight> list = new List<OperationWithWeight>(comps.Length);
				// Items that are not OperationWithWeight become null rather than being dropped, so
				// list indices match the array.
				foreach (object o in comps) list.Add(o as OperationWithWeight);
				return list;
			}
			catch { return null; }
		}

		private static void ClearBuff(Character pl)
		{
			try
			{
				// With nothing attached, only the badge needs detaching.
				if (_values == null)
				{
					if (_badge != null && _badge.attached) _badge.Detach();
					return;
				}
				// Detaches from the character the values were attached to, falling back to the
				// current player.
				Character owner = _owner ?? pl;
				if (owner != null && owner.stat != null)
				{
					owner.stat.DetachValues(_values);
					owner.stat.Update();
				}
				_values = null;
				_owner = null;
				Probe.Append("gambler: 已不是赌徒头骨 ⇒ 加成已摘除 ✓");
			}
			catch { }
		}

		private static void UpdateBadge(Character pl)
		{
			try
			{
				// Created lazily once, and attached again whenever it has come off.
				if (_badge == null)
					_badge = new Badge("gambler chips", () => Badge.ItemIcon("Gambler"),
						Badge.Glyph.Cross, new Color(0.85f, 0.75f, 0.30f, 1f));
				if (!_badge.attached) _badge.Attach(pl);
				// Fill is chips out of 7, so 3 chips gives about 0.43; the badge is hidden at zero
				// chips.
				_badge.Update(_chips / 7f, _chips);
				_badge.SetActive(_chips > 0);
			}
			catch { }
		}

		/// <summary>
		/// Reports whether the needed game types resolve by name and whether all reflected fields
		/// were found; PASS only when all four checks hold.
		/// </summary>
		internal static void SelfCheck()
		{
			try
			{
				bool cls = AccessTools.TypeByName("Characters.Abilities.Weapons.Gambler.GamblerPassive") != null;
				bool wr = AccessTools.TypeByName("Characters.Operations.Decorator.WeightedRandom") != null;
				bool owc = AccessTools.TypeByName("Characters.Operations.Decorator.OperationWithWeight") != null;
				bool fld = StackGaugeField != null && StatPerStackField != null
					&& DamagePerStackField != null && ToRandomField != null && WeightField != null;
				Probe.Append("self-check gambler: GamblerPassive=" + (cls ? "ok" : "MISSING")
					+ " WeightedRandom=" + (wr ? "ok" : "MISSING")
					+ " OperationWithWeight=" + (owc ? "ok" : "MISSING")
					+ " 字段=" + (fld ? "ok" : "MISSING") + " -> "
					+ (cls && wr && owc && fld ? "PASS" : "FAIL"));
			}
			catch (Exception ex) { Probe.Append("self-check gambler failed: " + ex.Message); }
		}
	}
}
