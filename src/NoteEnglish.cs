/*
 * Keeps the loaded localization table's mod side notes bilingual and colored, rewriting its string
 * arrays in place. Install hooks Sweep into Ticker, and Sweep does real work at most once per 2 s
 * of game time. Each working sweep runs two passes over every entry. The first pass pulls each
 * full-width "（本模组：…）" body from slot 3, strips tags, translates it through Map or
 * TranslateDynamic, and appends "(Mod: …)" blocks to slot 1. The second pass wraps note blocks in
 * both slots with Ln/Ln2 via Wrap. The static fields _next, _reports and _missing persist between
 * sweeps, and both passes skip rows or blocks that an earlier sweep already handled, so repeated
 * runs do not stack notes or tags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StrongerItems;

/// <summary>
/// 给本地化文本里的模组旁注补英文并染色：
/// 中文行里形如 <c>（本模组：原文）</c> 的旁注按表翻成英文，以 <c>(Mod: …)</c> 追加到英文行；
/// 两种语言的旁注块都套上颜色标签。
/// </summary>
internal static class NoteEnglish
{
    // 染色用的 rich text 标签
    private const string Ln = "<color=#F25D1C>";
    /// <summary>
    /// Wrap recognizes an already colored block only by the exact text of Ln immediately before the
    /// opener, so any block whose preceding tag differs from Ln by even one character gets wrapped
    /// again.
    /// </summary>
    private const string Ln2 = "</color>";
    /// <summary>
    /// Notes already reported as untranslated. HashSet.Add returns false for a repeat, so each
    /// missing note is logged at most once per run even though Sweep retries its row every two
    /// seconds.
    /// </summary>
    private static readonly HashSet<string> _missing = new HashSet<string>();
    /// <summary>
    /// Maps a stripped Chinese note body to its English text. Ordinal comparison means a key
    /// matches only if every character is identical, including full-width punctuation, 「」 brackets
    /// and the spaces around numbers; a note that differs by one space falls through to
    /// TranslateDynamic. The initializer uses indexer assignment, so a repeated key would silently
    /// replace the earlier value instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // ---- 刻印 ----
        ["取消原版「普攻时每 15 秒结冰」；改为每次造成本体魔法伤害（不含道具伤害）有 8% 概率结冰；每次结冰使魔法攻击力 +5%（每个绝对零度刻印每层再 +3%，这部分最多 +30%），持续 7 秒，最多 5 层，叠层刷新全部层数"] =
            "Removes the vanilla 15s basic-attack freeze; body magic damage (excluding item damage) has an 8% chance to freeze; each freeze grants +5% magic attack (+3% per Absolute Zero inscription, up to +30%), lasts 7s, stacks up to 5 and refreshes all stacks",
        ["被恶灵命中的敌人在 1 秒内被击杀时，还会刷新技能冷却"] =
            "Enemies hit by the Specter that die within 1 second also refresh your skill cooldowns",
        ["标记数量随攻击速度和技能冷却速度之和提高"] =
            "Marks applied scale with the sum of attack speed and skill cooldown speed",
        ["超出9层的印记每层使此技能伤害倍率提高0.05；满月一闪不再回复能量"] =
            "Each mark beyond 9 increases this skill's damage multiplier by 0.05; Full Moon Slash no longer restores energy",
        ["技能冷却速度达到200%且不低于攻击速度时，集中精神速度+300%；攻击速度达到160%且不低于技能冷却速度时，普通攻击有30%概率额外造成一次普通攻击伤害"] =
            "When Skill Cooldown Speed is 200%+ and at least Attack Speed, Concentration Speed +300%; when Attack Speed is 160%+ and at least Skill Cooldown Speed, basic attacks have a 30% chance to deal one extra basic attack damage instance",
        ["技能冷却速度达到200%且不低于攻击速度时，集中精神速度+500%、技能伤害+30%；攻击速度达到160%且不低于技能冷却速度时，普通攻击有60%概率额外造成一次普通攻击伤害；普通攻击使敌人陷入深渊，深渊不再持续造成伤害，改为使敌人受到的技能伤害+30%；四个技能的蓄力期间效果已取消"] =
            "When Skill Cooldown Speed is 200%+ and at least Attack Speed, Concentration Speed +500% and Skill Damage +30%; when Attack Speed is 160%+ and at least Skill Cooldown Speed, basic attacks have a 60% chance to deal one extra basic attack damage instance; basic attacks inflict Abyss, which no longer deals damage over time but increases Skill damage taken by 30%; the charging-period effects of the four skills are removed",
        ["持续期间额外 +30% 暴击伤害"] =
            "Additional +30% critical damage during the buff",
        ["持续期间额外 +70% 物理/魔法攻击力（每持有一件单独叠加）；同一敌人 15 秒后可再次触发（不再要求满血）；记录伤害比例 40% 且取消上限"] =
            "Additional +70% physical/magic attack per copy during the buff; can retrigger on the same enemy after 15s (no longer requires full HP); recorded damage ratio is 40% with no cap",
        ["持有时，每有一个武具、魔导工具、暗器刻印，物理/魔法攻击力 +10%"] =
            "While held, +10% physical/magic attack for each Arms, Artifact or Hidden Blade inscription",
        ["出现3个相同图案的概率也随暴击率提高：每2%暴击率提高1%，挤占普通图案的概率"] =
            "Chance of 3 matching symbols also scales with crit chance: +1% per 2% crit chance, taken from the normal outcome",
        ["创伤概率从 10% 提高到 15%，换头骨后 8 秒内从 50% 提高到 60%；技能伤害也能触发创伤；对敌人施加流血后获得 5% 物理增幅，持续 10 秒，最多叠 3 层，层间加算"] =
            "Wound chance 10% -> 15% (50% -> 60% within 8s after swapping skulls); skill damage can also inflict Wound; applying Bleed grants +5% physical amplification for 10s, up to 3 additive stacks",
        ["创伤概率从 10% 提高到 20%，换头骨后 8 秒内从 50% 提高到 70%；技能伤害也能触发创伤；对敌人施加流血后获得 10% 物理增幅，持续 10 秒，最多叠 3 层，层间加算"] =
            "Wound chance 10% -> 20% (50% -> 70% within 8s after swapping skulls); skill damage can also inflict Wound; applying Bleed grants +10% physical amplification for 10s, up to 3 additive stacks",
        ["对敌人普通攻击额外回复的魔力从 2 提高到 4"] =
            "Mana restored by basic attacks increased from 2 to 4",
        ["对敌人普通攻击额外回复的魔力从 2 提高到 6；魔力上限从 150 提高到 200；对敌人施加火伤时获得 2% 魔法攻击增幅，持续 10 秒，最多叠 3 层，每多一个放火刻印上限加一层，层间加算"] =
            "Mana restored by basic attacks 2 -> 6; max mana 150 -> 200; applying Burn grants +2% magic attack amplification for 10s, up to 3 stacks (+1 per Arson inscription), additive",
        ["对敌人普通攻击额外回复的魔力从 2 提高到 8；魔力上限从 150 提高到 250；对敌人施加火伤时获得 4% 魔法攻击增幅，持续 10 秒，最多叠 3 层，每多一个放火刻印上限加一层，层间加算"] =
            "Mana restored by basic attacks 2 -> 8; max mana 150 -> 250; applying Burn grants +4% magic attack amplification for 10s, up to 3 stacks (+1 per Arson inscription), additive",
        ["该精华造成的伤害改为取物理/魔法攻击力较高的一方；造成伤害时对敌人施加火伤（同一敌人 1 秒内只施加一次）"] =
            "Essence damage now uses the higher of physical/magic attack; damaging an enemy applies Burn (once per enemy per second)",
        ["攻击施加的标记数量随攻击速度和技能冷却速度之和提高"] =
            "Marks applied scale with the sum of attack speed and skill cooldown speed",
        ["攻击施加的标记数量随攻击速度和技能冷却速度之和提高；标记上限随物理攻击力提高，最多99层"] =
            "Marks applied scale with the sum of attack speed and skill cooldown speed; the mark cap scales with physical attack, up to 99 stacks",
        ["火球命中时必定施加火伤；使用精华时，对周围敌人施加火伤"] =
            "Fireballs always apply Burn; using the essence applies Burn to nearby enemies",
        ["进入地图获得最大生命值 10% 护盾，首领地图 40%（上限 100%）；每点总护盾 +1% 物理/魔法攻击力；无条件获得 50% 正面减伤"] =
            "On entering a map, gain a shield equal to 10% max HP (40% on boss maps, up to 100%); +1% physical/magic attack per point of total shield; unconditionally take 50% less damage from the front",
        ["生命值不能超过最大生命值的 50%；受到的伤害 -50%；受到的治疗量 -50%"] =
            "Current health cannot exceed 50% of max HP; take 50% less damage; receive 50% less healing",
        ["冷却时间降为 60 秒；使用精华后，物理/魔法攻击力较高的一方增幅 50%，持续 10 秒"] =
            "Cooldown reduced to 60s; after use, the higher of physical/magic attack is amplified by 50% for 10s",
        ["每持有1枚筹码：魔法攻击增幅10%、技能伤害10%、暴击率增加5%；技能施放速度固定提高200%；每2%暴击率使大成功概率提高1%，优先挤占失败概率"] =
            "Per chip: +10% magic attack amplification, +10% skill damage, +5% crit chance; skill cast speed +200% (fixed); every 2% crit chance adds 1% to the jackpot chance, taking from the failure chance first",
        ["内圈额外 +12.5% 暴击伤害、外圈额外 +12.5% 暴击率（与原版叠加）；技能可多蓄 1 段，每段技能伤害 +50%，松开技能键释放"] =
            "Inner ring: additional +12.5% crit damage; outer ring: additional +12.5% crit chance (stacks with vanilla); skill can charge 1 extra stage, +50% skill damage per stage, release on key-up",
        ["内圈额外 +25% 暴击伤害、外圈额外 +25% 暴击率（与原版叠加）；技能可多蓄 2 段，每段技能伤害 +75%，松开技能键释放"] =
            "Inner ring: additional +25% crit damage; outer ring: additional +25% crit chance (stacks with vanilla); skill can charge 2 extra stages, +75% skill damage per stage, release on key-up",
        ["普通攻击不再向后退，掉落硬币概率15%、每次4金币；每持有100金币，物理和魔法攻击力+1%；硬币爆炸可以触发暴击特效"] =
            "Basic attacks no longer knock you back; 15% chance to drop 4 coins; +1% physical/magic attack per 100 gold held; coin explosions can trigger critical effects",
        ["普通攻击不再向后退，掉落硬币概率20%、每次6金币；每持有80金币，物理和魔法攻击力+1%；硬币爆炸可以触发暴击特效"] =
            "Basic attacks no longer knock you back; 20% chance to drop 6 coins; +1% physical/magic attack per 80 gold held; coin explosions can trigger critical effects",
        ["普通攻击不再向后退，掉落硬币概率25%、每次8金币；每持有60金币，物理和魔法攻击力+1%；硬币爆炸可以触发暴击特效"] =
            "Basic attacks no longer knock you back; 25% chance to drop 8 coins; +1% physical/magic attack per 60 gold held; coin explosions can trigger critical effects",
        ["普通攻击不再向后退；硬币爆炸可以触发暴击特效"] =
            "Basic attacks no longer knock you back; coin explosions can trigger critical effects",
        ["敲出的金矿脉一击即可破坏"] = "Gold lodes are destroyed in one hit",
        ["取消技能位移，释放时可以移动，伤害范围扩大为2倍"] =
            "Removes the skill's movement, allows moving while casting, and doubles the damage range",
        ["取消技能位移，释放时可以移动，伤害范围扩大为3倍"] =
            "Removes the skill's movement, allows moving while casting, and triples the damage range",
        ["取消原效果；固定 +70% 暴击伤害，每次暴击命中 -4%（最多 -40%），1 秒未造成伤害后每秒回复 10%"] =
            "Removes the original effect; fixed +70% crit damage, -4% per critical hit (max -40%), recovers 10% per second after 1s without dealing damage",
        ["取消原效果；刻印改为宝物/神秘；每个房间额外让一个敌人携带宝藏（需宝物刻印满 2 件）"] =
            "Removes the original effect; inscriptions changed to Treasure/Mystery; one extra enemy per room carries treasure (requires 2 Treasure inscriptions)",
        ["生命值降到 30% 或以下触发「战无不胜」；结束后按期间造成的物理伤害回血，回血量上限为最大生命值的 60%"] =
            "Triggers Invincible at 30% HP or below; after it ends, heals based on physical damage dealt during it, capped at 60% max HP",
        ["使用技能后立刻造成 4 次地震，范围与伤害不变"] =
            "Using a skill immediately causes 4 earthquakes with unchanged range and damage",
        ["使用技能后立刻造成 4 次地震；每次地震的眩晕概率 20%；使用大地粉碎后 10 秒内改为 6 次地震、眩晕 40%"] =
            "Using a skill immediately causes 4 earthquakes; each has a 20% stun chance; within 10s after Earthshatter, 6 earthquakes with 40% stun",
        ["使用精华时立刻让周围敌人陷入倾听；倾听状态改为受到 3 次伤害才解除；倾听状态下的敌人受到的魔法伤害 2 倍"] =
            "Using the essence immediately puts nearby enemies into Attentiveness; it now requires 3 hits to break; enemies in Attentiveness take 2x magic damage",
        ["受攻击后向攻击者发射冲击波；基础伤害 = 当前护盾点数 × 10（不再按护盾量加成倍率），并取物理/魔法攻击力较高一方缩放"] =
            "After being hit, fires a shockwave at the attacker; base damage = current shield x 10 (no longer scaled by shield amount), scaled by the higher of physical/magic attack",
        ["无需靠近敌人即可使用；创伤概率 100%"] =
            "Can be used without being near enemies; 100% Wound chance",
        ["物理/魔法谁高就按谁走：魔法更高时勇气刻印变智慧；第二试炼的地震伤害与第三试炼的攻击力加成也取较高一方"] =
            "Uses whichever of physical/magic attack is higher: Brave becomes Wisdom when magic is higher; trial 2's earthquake damage and trial 3's attack bonus also use the higher stat",
        ["新生恶魔之眼的持续伤害数值 2.5 倍；该伤害属性改为取物理/魔法攻击力较高的一方"] =
            "Evil Eye's damage over time is 2.5x; its damage attribute now uses the higher of physical/magic attack",
        ["印记上限随物理攻击力提高（最多99层），消耗9层以上印记时重置冷却；每消耗1层印记回复5能量；超出9层的印记每层使伤害倍率提高0.1"] =
            "Mark cap scales with physical attack (up to 99); consuming 9+ marks resets cooldown; each consumed mark restores 5 energy; each mark beyond 9 increases the damage multiplier by 0.1",
        ["造成伤害改为技能伤害；精华每造成一次伤害，物理攻击增幅 2%（持续 10 秒）；冷却时间降为 40 秒"] =
            "Damage type becomes Skill; each essence hit grants +2% physical attack amplification for 10s; cooldown reduced to 40s",
        ["站在石像周围（冷却速度增加期间）时，物理/魔法攻击力 +70%"] =
            "While near the statue (during the cooldown-speed buff), +70% physical/magic attack",
        ["[ ] 切换枪械；每把枪弹药独立；拾取补给不再强制换枪，对应枪补满、其他枪各补上限的十分之一"] =
            "[ ] switches guns; each gun has independent ammo; picking up a supply no longer forces a gun switch - the matching gun is refilled and others gain 10% of their max ammo",
        ["取消内置冷却"] = "removes the internal cooldown",
        ["效果持续时间从 2 秒提高到 6 秒"] = "effect duration increased from 2s to 6s",
        ["效果持续时间从 4 秒提高到 10 秒"] = "effect duration increased from 4s to 10s",
        ["冷却时间从 60 秒降低到 20 秒"] = "cooldown reduced from 60s to 20s",
        ["转化为恶魔集所需层数从 500 降低到 300"] = "stacks required to transform into the Demon Set reduced from 500 to 300",
        ["额外伤害从 8~12 提高到 16~24"] = "extra damage increased from 8-12 to 16-24",
        ["效果持续时间从 4 秒提高到 9 秒"] = "effect duration increased from 4s to 9s",
        ["效果持续时间从 5 秒提高到 10 秒"] = "effect duration increased from 5s to 10s",
        ["疾驰就叠层（不再需要命中）；追踪刻印满 5 层时变为绝对秘银护具"] =
            "stacks on dashing (no longer needs a hit); becomes Absolute Mithril Armor with 5 Chase inscriptions",
        ["疾驰就叠层（不再需要命中）；满层时额外获得 10% 物理攻击力增幅"] =
            "stacks on dashing (no longer needs a hit); at max stacks, additionally gains +10% physical attack amplification",
        ["疾驰攻击伤害增加改为增幅；要塞刻印改为追踪刻印"] =
            "dash attack damage bonus is now an amplification; Fortress inscription changed to Chase",
        ["伤害 1.5 倍"] = "damage x1.5",
        ["拾取时刻印改为 武具+不幸；火焰爆炸伤害 1.3 倍（固定，不随持有数叠加）；每持有一把 +10% 暴击率"] =
            "on pickup, inscriptions become Arms + Misfortune; flame explosion damage x1.3 (fixed, does not stack with copies); +10% crit chance per copy",
        ["已取消伤害效果的 1 秒冷却"] = "removes the 1s cooldown of the damage effect",
        ["内置冷却改为 0.5 秒；持有期间处于火伤状态的敌人受到的魔法伤害 (1.1 倍 + 0.1持有份数)"] =
            "internal cooldown 0.5s; while held, enemies suffering Burn take magic damage x(1.1 + 0.1 per copy)",
        ["取消内置冷却；伤害数值 2 倍"] = "removes the internal cooldown; damage x2",
        ["效果改为 生命低于 30% 时瞬间回复最大生命的 40%（每持有一件 +40%，最多 100%），冷却 120 秒"] =
            "effect now instantly heals 40% max HP when HP drops below 30% (+40% per copy, up to 100%); 120s cooldown",
        ["附近没有敌人时，投掷物/远程伤害 (1.0 倍 + 0.4持有把数)，并保证真正生效"] =
            "when no enemy is nearby, projectile/ranged damage x(1.0 + 0.4 per copy)",
        ["已取消「生命低于 30 才获得护盾」的限制，护盾与 30 秒冷却不变"] =
            "removes the 'shield only below 30% HP' restriction; shield and 30s cooldown unchanged",
        ["叠满 20 层后，普通攻击额外造成 15~20 点独立伤害（取物理/魔法攻击力较高者，独立成一次伤害）"] =
            "at 20 stacks, basic attacks deal an extra independent 15-20 damage (using the higher of physical/magic attack)",
        ["持有期间物理/魔法攻击力 +50%；对敌人造成伤害后触发天启，触发后立即进入 22 秒冷却；天启期间预计爆炸伤害（累计池 × 50%）超过场上当前生命值最高的敌人时立刻爆炸，否则 11 秒结束时爆炸；物理/魔法/固定伤害都计入，爆炸为累计伤害的 50%，无上限"] =
            "while held: +50% physical/magic attack; damaging an enemy triggers Apocalypse, which starts a 22s cooldown immediately; during Apocalypse, it explodes instantly once the expected explosion damage (pool x 50%) exceeds the highest current HP enemy on the field, otherwise at the end of 11s; physical/magic/fixed damage all count, explosion deals 50% of accumulated damage with no cap",
        ["技能伤害击杀敌人时必定生成灵魂；技能释放速度 +300%；500/1000 魂时强化：断头台单体 ×2/×4、冥界裂缝范围 ×2/×4（1000 魂时裂缝原 20% 全伤害增幅提高到 44%）、收割每层额外 +1%/+2% 魔法增幅且每次命中 +20/+40 层、宣告印记爆炸后 5 秒内受到技能伤害 +20%/+44%"] =
            "skill kills always create a soul; +300% skill cast speed; at 500/1000 souls: Guillotine single-target x2/x4, Nether Fissure range x2/x4 (at 1000 souls its original 20% all-damage amplification becomes 44%), Harvest gains +1%/+2% magic amplification per stack and +20/+40 stacks per hit, Sentence marks cause +20%/+44% skill damage taken for 5s",
        ["冰霜巨人保护时间 到 20 秒、冷却 到 10 秒；持有保护期间每次造成冻结使魔法攻击力增幅 +4%（乘算，最多 1.12 倍），保护消失时一并失效"] =
            "Frost Giant protection lasts 20s with 10s cooldown; each freeze during it grants +4% magic attack amplification (multiplicative, up to 1.12x), lost when protection ends",
        ["取消内置冷却（原 0.3 秒）"] = "removes the internal cooldown (0.3s)",
        ["替换后立刻回满能量，第 1 个技能结束再次回满；能量获取随技能冷却速度提高"] = "immediately refills energy after a swap and again at the end of the first skill; energy gain scales with skill cooldown speed",
        ["替换后立刻回满能量，第 1 个技能结束回满，第 2、3 个技能结束各回复 100 能量；能量获取随技能冷却速度提高"] = "immediately refills energy after a swap; the first skill's end refills it, and the 2nd and 3rd skills' ends each restore 100 energy; energy gain scales with skill cooldown speed",
        ["物理攻击力增加 40%；持有 6 件武具刻印时自动转变为深红太阳的黎明"] = "physical attack +40%; with 6 Arms inscriptions, automatically transforms into Dawn of the Crimson Sun",
        ["魔法攻击力增加 40%；持有 6 件魔导工具刻印时自动转变为严寒月光的黎明"] = "magic attack +40%; with 6 Artifact inscriptions, automatically transforms into Dawn of the Argent Moon",
        ["物理/魔法攻击力增加 80%；持有 3 件预兆刻印时自动转变为预兆：未知黑暗"] = "physical/magic attack +80%; with 3 Omen inscriptions, automatically transforms into Omen: Unknown Darkness",
        ["效果持续时间 到 6 秒"] = "effect duration increased to 6s",
        ["持续时间 到 10 秒"] = "duration increased to 10s",
        ["持续时间 到 10 秒；施加创伤概率 10% 到 20%"] = "duration increased to 10s; Wound chance 10% -> 20%",
        ["冷却 到 20 秒"] = "cooldown reduced to 20s",
        ["效果持续时间 +5 秒"] = "effect duration +5s",
        ["额外 +40% 魔法攻击力（加算）"] = "additional +40% magic attack (additive)",
        ["印记改为受到 3 次攻击后才会消失（原版第 1 次就消失）"] = "the mark now disappears after 3 hits instead of 1",
        ["落地后效果再持续 1 秒才消失"] = "effect persists 1s after landing",
        ["附加伤害数值 2 倍（8~12 到 16~24）"] = "extra damage x2 (8-12 -> 16-24)",
        ["新增：血量越低受到的伤害越少，30% 血量时达到最大 30% 减伤"] = "new: the lower your HP, the less damage you take, up to 30% reduction at 30% HP",
        ["冷却时间降为 7 秒；红星区域会随玩家移动"] = "cooldown reduced to 7s; the Red Star zone follows the player",
        ["伏击命中敌人时，额外对敌人施加一次暗器印记"] = "ambush hits also apply a Hidden Blade mark",
        ["每3秒召唤一只乌鸦士兵，士兵持续30秒；士兵造成的伤害为技能伤害；场上每有一名士兵，你的魔法攻击增幅 2%；使用精华时士兵不会回到黄泉，且20秒内该增幅翻倍"] = "summons a raven every 3s; ravens last 30s and deal skill damage; each raven on the field grants +2% magic attack amplification; using the essence keeps them alive and doubles that bonus for 20s",
        ["腐化区域扩大 50%；冷却时间降为 15 秒；站在腐化区域内每秒 +4% 暴击伤害（至多 +40%），离开后每秒 -4%"] = "corruption zone +50%; cooldown 15s; standing inside grants +4% crit damage per second (up to +40%), decaying 4% per second after leaving",
        ["暴击率 +10%；取消内置触发冷却"] = "+10% crit chance; removes the internal trigger cooldown",
        ["自带精灵的攻击间隔减半；持有期间所有精灵伤害 2 倍"] = "its spirit's attack interval halved; while held, all spirit damage x2",
        ["「不祥」状态下技能伤害 1.4 倍；「灾难征兆」状态下魔法攻击力 +65%"] = "skill damage x1.4 while Ominous; +65% magic attack while Omen of Disaster",
        ["每持有一个预兆或武具刻印，荆棘伤害 +20%"] = "+20% thorn damage per Omen or Arms inscription",
        ["冷却时间降为 3 秒；每持有一个预兆或魔导工具刻印，荆棘伤害 +20%"] = "cooldown 3s; +20% thorn damage per Omen or Artifact inscription",
        ["魔法攻击力 +50%；神秘刻印改为神速刻印"] = "+50% magic attack; Mystery inscription changed to Rapidity",
        ["神秘刻印改为魔力循环刻印；技能护盾持续时间延长为 5 秒；取消原护盾加魔法攻击力，改为每 5 点护盾 +4% 物理/魔法攻击力（增幅，至多 20%）"] = "Mystery changed to Mana Cycle; skill shield lasts 5s; original shield magic-attack bonus replaced by +4% physical/magic attack amplification per 5 shield (up to 20%)",
        ["神秘刻印改为处刑刻印；释放技能后附带的劈斩不需要普攻命中即可触发"] = "Mystery changed to Execution; the slash after casting no longer requires a basic attack hit",
        ["进入终极充能状态的冷却降为 10 秒；冷却期间每释放一个技能使冷却减少 1 秒；神秘刻印改为魔力循环刻印"] = "ultimate charge cooldown 10s; each skill cast during cooldown reduces it by 1s; Mystery changed to Mana Cycle",
        ["效果生效期间额外 +60% 魔法攻击力"] = "additional +60% magic attack while the effect is active",
        ["在空中时物理/魔法攻击力 +100%；发射风刃所需疾驰次数降为 8 次；风刃按技能判定，可以暴击"] = "+100% physical/magic attack while airborne; wind blade requires 8 dashes; wind blade counts as skill damage and can crit",
        ["攻击速度 +20%；金色刀痕伤害 1.5 倍，且每次触发都会发动三次斩击"] = "+20% attack speed; golden slash damage x1.5 and triggers three slashes each time",
        ["一次替换即叠满 5 层；每层额外 +10% 物理/魔法攻击力"] = "one swap fills all 5 stacks; each stack grants +10% physical/magic attack",
        ["圣物刻印改为智慧刻印"] = "Relic inscription changed to Wisdom",
        ["持有期间中毒伤害 2 倍；每有一个毒杀刻印，斩杀线 +2.5 个百分点（最高 +10）"] = "while held, poison damage x2; +2.5% execution threshold per Poisoning inscription (up to +10)",
        ["取消原版效果；中毒持续时间减半，且中毒结束后会再施加一次中毒"] = "removes the original effect; poison duration halved and poison is applied again when it ends",
        ["转化为恶魔集所需层数 500 到 300"] = "stacks needed to become the Demon Set: 500 -> 300",
        ["爆炸时额外再掉落 2 个魔工学配件（原版 3 个，共 5 个）"] = "explosion drops 2 extra Manatech parts (3 -> 5)",
        ["3 秒未造成伤害后，自己的所有伤害 1.2 倍（造成伤害后再持续 3 秒）"] = "after 3s without dealing damage, all your damage x1.2 (persists 3s after hitting)",
        ["施加创伤时每持有一件就额外再施加一次"] = "each copy makes Wound apply one extra time",
        ["持有时魔法攻击增幅 20%；使用后 10 秒内增幅提高到 40%；冷却 40 秒"] = "while held: +20% magic attack amplification; for 10s after use it becomes +40%; cooldown 40s",
        ["技能释放速度 +300%；巨力持续时间 3 秒"] = "skill cast speed +300%; Might lasts 3s",
        ["技能释放速度 +300%；巨力持续时间 5 秒、上限 5 层；取消巨力对抓投攻击的层数增幅，改为每层巨力 +10% 物理攻击增幅；巨力 2 层及以上时使用强化版抓投攻击"] = "skill cast speed +300%; Might lasts 5s and caps at 5 stacks; the per-stack grab damage bonus is replaced by +10% physical attack amplification per Might stack; with 2+ Might stacks, grabs use the enhanced version",
        ["防卫时可以移动"] = "can move while guarding",
        ["防卫时可以移动；格挡反击获得 20 能量（上限 100），能量满时按普通攻击或技能进入战争状态：30 秒内所有伤害 1.5 倍，受到伤害时结束"] = "can move while guarding; block counters grant 20 energy (max 100); at full energy, a basic attack or skill enters War state: all damage x1.5 for 30s, ending when hit",
        ["防卫时可以移动；格挡反击获得 25 能量（上限 100），能量满时按普通攻击或技能进入神战状态：30 秒内所有伤害 2 倍，受到伤害时结束"] = "can move while guarding; block counters grant 25 energy (max 100); at full energy, a basic attack or skill enters Divine War state: all damage x2 for 30s, ending when hit",
        ["疾驰攻击伤害增幅由 30% 提高到 60%"] = "dash attack damage amplification increased from 30% to 60%",
        ["疾驰攻击伤害增幅由 30% 提高到 90%；获得的能量随物理攻击力提升"] = "dash attack damage amplification increased from 30% to 90%; energy gained scales with physical attack",
        ["疾驰攻击伤害由「增加」改为「增幅」"] = "dash attack damage bonus changed from additive to amplification",
        ["疾驰攻击伤害的「增加」改为「增幅」；刻印由要塞改为追踪"] = "dash attack damage bonus changed from additive to amplification; Fortress inscription changed to Chase",
        ["替换时回满气力；攻击挑战者时气力获取翻倍；气力获取随技能冷却速度提高；暴走状态下使用技能气力消耗减半且没有冷却"] = "swap refills all stamina; attacking Challengers doubles stamina gain; stamina gain scales with skill cooldown speed; in Rage, skills cost half stamina and have no cooldown",
        ["骨分身会跟随本体移动、造成的伤害算本体伤害；按住「上」+普通攻击可吸收全部骨分身，每吸收一个使技能伤害 +75%，持续 8 秒（buff 图标上显示层数）；蓄力时可以移动"] = "bone clones follow you and their damage counts as yours; hold Up + basic attack to absorb all clones, each granting +75% skill damage for 8s (stacks shown on the buff icon); can move while charging",
        ["骨分身会跟随本体移动，造成的伤害算本体伤害"] = "bone clones follow you and their damage counts as yours",
        ["护盾在集中精神结束后再持续 5 秒；持盾期间 +30% 暴击率（原版「受击加暴击率」已取消）"] = "the shield persists 5s after Focus ends; +30% crit chance while shielded (the original 'gain crit chance when hit' is removed)",
        ["造成结冰（含刷新结冰）时：该敌人受到的魔法伤害 1.3 倍 持续 3 秒；并对它造成 20~40 点魔法伤害（其血量低于 50% 时 +50%，0.1 秒冷却）"] = "on applying or refreshing Freeze: that enemy takes 1.3x magic damage for 3s; also deals 20-40 magic damage to it (+50% below 50% HP, 0.1s cooldown)",
        ["持续期间额外 +70% 物理/魔法攻击力（每持有一件单独叠加）；同一敌人 15 秒后可再次触发（不再要求满血）；取消记录伤害上限"] = "additional +70% physical/magic attack per copy during the buff; can retrigger on the same enemy after 15s (no longer requires full HP); removes the recorded damage cap",
        ["精灵出手间隔减半（更快出手）"] = "spirit attack interval halved (attacks faster)",
        ["内置冷却 到 0.2 秒；叠满 10 层后额外获得 10% 魔法攻击力增幅（乘算 1.1 倍）"] = "internal cooldown reduced to 0.2s; at 10 stacks, additionally gains +10% magic attack amplification (1.1x multiplicative)",
        ["本体造成伤害的属性随物理或魔法攻击较高者变化"] = "the damage type of your attacks follows the higher of physical/magic attack",
        ["本体造成伤害的属性随物理或魔法攻击较高者变化；获得的魔力随技能冷却速度与攻击速度之和提高"] = "the damage type of your attacks follows the higher of physical/magic attack; mana gained scales with the sum of skill cooldown speed and attack speed",
        ["普通攻击或技能有 3% 几率赋予结冰；每 5 秒的范围攻击赋予结冰几率提高到 50%"] = "basic attacks or skills have a 3% chance to Freeze; the 5-second area attack's Freeze chance is raised to 50%",
        ["普通攻击或技能有 5% 几率赋予结冰；每 5 秒的范围攻击赋予结冰几率提高到 100%；对敌人施加结冰后自动在其位置释放一次划破冰河"] = "basic attacks or skills have a 5% chance to Freeze; the 5-second area attack's Freeze chance is raised to 100%; applying Freeze automatically casts Glacial Cut at the enemy's position",
        ["疾驰即叠层（不用命中）；追踪刻印 5 层时变为绝对秘银护具"] = "stacks on dashing (no hit needed); becomes Absolute Mithril Armor with 5 Chase inscriptions",
        ["疾驰即叠层（不用命中）；满层时额外 +10% 物理攻击力增幅"] = "stacks on dashing (no hit needed); at max stacks, additionally +10% physical attack amplification",
        ["标记爆炸造成伤害时有 20% 概率附加随机负面状态"] = "mark explosions have a 20% chance to inflict a random debuff",
        ["标记爆炸造成伤害时有 60% 概率附加随机负面状态；普通攻击丢出额外小刀的概率提高到 60%"] = "mark explosions have a 60% chance to inflict a random debuff; extra knife throw chance increased to 60%",
        ["标记爆炸造成伤害时有 60% 概率附加随机负面状态"] = "mark explosions have a 60% chance to inflict a random debuff",
        ["标记爆炸造成伤害时有 60% 概率附加随机负面状态；每次施加负面获得 7 能量（上限 100），能量满时自动消耗全部能量，召唤四个子实体分别释放四个技能"] = "mark explosions have a 60% chance to inflict a random debuff; each debuff grants 7 energy (max 100); at full energy it is spent to stage a grand magic show",
        ["标记爆炸造成伤害时有 20% 概率附加随机负面状态；普通攻击不再后退"] = "mark explosions have a 20% chance to inflict a random debuff; basic attacks no longer step back",
        ["标记爆炸造成伤害时有 60% 概率附加随机负面状态；每次施加负面获得 7 能量（上限 100），能量满时自动消耗全部能量，进行一场盛大的魔术演出；普通攻击不再后退"] = "mark explosions have a 60% chance to inflict a random debuff; each debuff grants 7 energy (max 100); at full energy it is spent to stage a grand magic show; basic attacks no longer step back",
        ["普通攻击不再后退"] = "basic attacks no longer step back",
    };


    /// <summary>
    /// Only hooks Sweep into Ticker and writes one startup line through Probe; no table is touched
    /// here, and all scanning happens inside Sweep.
    /// </summary>
    internal static void Install()
    {
        Ticker.Register(Sweep);
        Probe.Append("[BILING] 英文旁注同步已启动（中文 → 英文，每 2 秒扫一次）");
    }

    /// <summary>
    /// Game time (Time.time) before which Sweep returns at once. It starts at 0, so the first call
    /// does work; after that each working call pushes it 2 s ahead. For example, a scan at 5.3 s
    /// sets it to 7.3 s, and every call before then is a no-op.
    /// </summary>
    private static float _next;
    /// <summary>
    /// One counter shared by all three kinds of log line, each checked against its own ceiling: 8
    /// for missing notes, 25 for coloring, 20 for backfill. Because the count is shared, coloring
    /// and backfill lines use up budget too. Once it reaches 8, no further missing notes are
    /// logged, even ones never seen before.
    /// </summary>
    private static int _reports;

    /// <summary>
    /// The deltaTime argument is not read. Throttling uses the absolute, scaled Time.time, so while
    /// Time.timeScale is 0 the clock does not advance and no further scans run.
    /// </summary>
    private static void Sweep(float deltaTime)
    {
        // The whole sweep runs inside one try. An exception ends it with a single error line, and
        // rows already rewritten before the failure stay rewritten.
        try
        {
            if (Time.time < _next) return;
            // Set before any work, so a sweep that throws or finds no table still waits the full
            // interval instead of retrying on the next tick.
            _next = Time.time + 2f;
            GameResources.LocalizationStringResource res = GameResources.LocalizationStringResource.instance;
            // Returning here keeps _next advanced, so the check simply repeats every 2 s until the
            // resource and its array exist.
            if (res == null) return;
            GameResources.LocalizationStringResource.StringsByLanguage[] by = res.stringsByLanguage;
            if (by == null) return;
            // dd is the slot holding the Chinese text with notes, and d is the slot that receives
            // the English notes. Both are fixed indices into each entry's strings array, and the
            // bounds checks below skip any entry whose array is too short to hold slot 3.
            int dd = 3; int d = 1;
            // 1）给英文行里还没有「(Mod:」的 key 补上英文旁注
            int backfilled = 0;
            // Pass 1 runs before pass 2 so that blocks appended here are colored in the same
            // sweep.
            for (int si = 0; si < by.Length; si++)
            {
                string[] t = by[si].strings;
                if (t == null || dd < 0 || dd >= t.Length || d < 0 || d >= t.Length) continue;
                string cur = t[dd];
                // This test uses the marker without the full-width colon, while ExtractNotes
                // searches for "（本模组：" with it. A row that has only the colonless form passes
                // here, yields no notes, and is left unchanged.
                if (string.IsNullOrEmpty(cur) || cur.IndexOf("（本模组", StringComparison.Ordinal) < 0) continue;
                string en = t[d] ?? string.Empty;
                // The test covers the whole English row. A row that received at least one block is
                // therefore never revisited, even if some of its other notes had no translation at
                // the time.
                if (en.IndexOf("(Mod:", StringComparison.Ordinal) >= 0) continue; // 该 key 已有英文旁注，不重复
                string mod = string.Empty;
                // ExtractNotes returns bodies in source order, so the English blocks follow the
                // same order as the Chinese notes.
                foreach (string note in ExtractNotes(cur))
                {
                    // Strip drops rich-text tags and outer whitespace so the key can match Map
                    // even if a tag ended up inside the note body. An empty result is skipped.
                    string key = Strip(note);
                    if (key.Length == 0) continue;
                    string english;
                    // Map is tried first. TranslateDynamic recognizes only the placeholder
                    // template and returns null for everything else.
                    if (!Map.TryGetValue(key, out english))
                        english = TranslateDynamic(key);
                    // Each translated note becomes " (Mod: text)" with a leading space in both
                    // branches, so two notes give " (Mod: A) (Mod: B)".
                    if (english != null)
                        mod = mod + (mod.Length > 0 ? " " : " ") + "(Mod: " + english + ")";
                    else if (_missing.Add(key) && _reports < 8)
                    {
                        // Reached only when the note is new to _missing and fewer than 8 log lines
                        // have been written in total. Untranslated notes are logged, never written
                        // into the English row.
                        _reports++;
                        // Keys longer than 40 characters are cut to their first 40 plus an
                        // ellipsis for the log line only.
                        Probe.Append("[BILING] 没有英文翻译的旁注（跳过）："
                            + (key.Length > 40 ? key.Substring(0, 40) + "…" : key));
                    }
                }
                // The row is written only when at least one note was translated. en is the old
                // English text, or empty when the slot was null, so a null slot becomes just the
                // blocks, starting with a space. backfilled counts rows, not notes.
                if (mod.Length > 0) { t[d] = en + mod; backfilled++; }
            }
            // 2）给中文行和英文行的旁注块染色（已染色的跳过）
            int colored = 0;
            // Pass 2 visits every entry again, including those pass 1 skipped, so existing notes
            // in any row get colored.
            for (int si = 0; si < by.Length; si++)
            {
                string[] t = by[si].strings;
                if (t == null) continue;
                // Wrap returns the identical instance when the text has no "（本模组：", so the
                // reference check neither writes nor counts such rows. Text containing the opener
                // always comes back as a newly built string and is stored and counted, even when
                // every block in it was already colored.
                if (dd >= 0 && dd < t.Length && !string.IsNullOrEmpty(t[dd])) { string old = t[dd]; { string wrapped = Wrap(old, "（本模组：", "）"); if (!object.ReferenceEquals(old, wrapped)) { t[dd] = wrapped; colored++; } } }
                if (d >= 0 && d < t.Length && !string.IsNullOrEmpty(t[d]))
                {
                    // The English slot is wrapped the same way, using "(Mod: " and ")", but is not
                    // added to colored, so the coloring log line counts Chinese rows only.
                    string old = t[d]; { string wrapped = Wrap(old, "(Mod: ", ")"); if (!object.ReferenceEquals(old, wrapped)) { t[d] = wrapped; } }
                }
            }
            // Coloring lines stop once the shared count reaches 25, and backfill lines stop at 20.
            if (colored > 0 && _reports < 25)
            {
                _reports++;
                Probe.Append("[BILING] 已给 " + colored + " 行旁注补上颜色 ✓");
            }
            if (backfilled > 0 && _reports < 20)
            {
                _reports++;
                Probe.Append("[BILING] 已为 " + backfilled + " 行补上英文旁注 ✓");
            }
        }
        catch (Exception e)
        {
            // The failure is reported only when Plugin.Log is non-null; otherwise the exception is
            // dropped without a trace.
            if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] bilingual notes failed: " + e);
        }
    }

    // 把「open…close」括号块套上颜色标签；紧跟在颜色标签后面的跳过
    private static string Wrap(string s, string open, string close)
    {
        // Any exception returns the input unchanged, so a failed wrap leaves the row as it was.
        try
        {
            // Text without the opener comes back as the same instance, which is how Sweep tells
            // that there was nothing to wrap.
            if (string.IsNullOrEmpty(s) || s.IndexOf(open, StringComparison.Ordinal) < 0) return s;
            string tag = Ln;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length + 16);
            // i marks the start of the part of s not yet copied into sb.
            int i = 0;
            while (i < s.Length)
            {
                // Each iteration copies the text up to the next opener, then decides whether that
                // block is already colored.
                int o = s.IndexOf(open, i, StringComparison.Ordinal);
                if (o < 0) { sb.Append(s, i, s.Length - i); break; }
                sb.Append(s, i, o - i);
                // A block counts as already colored when the exact Ln text sits right before the
                // opener. The opener is then copied as is and scanning resumes after it, so that
                // block's close and Ln2 pass through as ordinary text. A second pass over "a" + Ln
                // + "（本模组：x）" + Ln2 therefore reproduces the same text.
                if (o >= tag.Length && string.CompareOrdinal(s, o - tag.Length, tag, 0, tag.Length) == 0)
                { sb.Append(open); i = o + open.Length; continue; }
                // The close is simply the first occurrence after the opener, without nesting,
                // unlike ExtractNotes. For "（本模组：a（b）c）" the colored span ends after "b）", and
                // "c）" stays outside it.
                int c = s.IndexOf(close, o + open.Length, StringComparison.Ordinal);
                // With no close, the rest of the text, opener included, is copied uncolored and
                // the scan ends.
                if (c < 0) { sb.Append(s, o, s.Length - o); break; }
                // Example: "x（本模组：y）z" becomes "x" + Ln + "（本模组：y）" + Ln2 + "z". The brackets
                // themselves stay inside the tags.
                sb.Append(tag).Append(s, o, c + close.Length - o).Append(Ln2);
                i = c + close.Length;
            }
            return sb.ToString();
        }
        catch { return s; }
    }

    // 切出所有「（本模组：…）」正文；按全角括号配对
    private static List<string> ExtractNotes(string cur)
    {
        // The list stays empty when there is no marker. If an exception occurs, the notes found
        // before it are still returned.
        List<string> list = new List<string>();
        try
        {
            int i = 0;
            while (i < cur.Length)
            {
                // Only the marker with the full-width colon counts, and the colon is not part of
                // the extracted body.
                int o = cur.IndexOf("（本模组：", i, StringComparison.Ordinal);
                if (o < 0) break;
                int s = o + "（本模组：".Length;
                // depth counts full-width brackets only, with the marker's own opening bracket as
                // 1. ASCII parentheses never change it.
                int depth = 1;
                int e = s;
                // The loop stops with e on the bracket that brings depth back to 0, or at
                // cur.Length when that never happens. An unclosed note therefore runs to the end
                // of the text.
                while (e < cur.Length && depth > 0)
                {
                    char ch = cur[e];
                    if (ch == '（') depth++;
                    else if (ch == '）') depth--;
                    if (depth > 0) e++;
                }
                // Example: "（本模组：a（b）c）tail" gives the body "a（b）c". An empty body, as in
                // "（本模组：）", is not added.
                if (e > s) list.Add(cur.Substring(s, e - s));
                // Scanning resumes after the closing bracket. A marker nested inside another
                // note's body is therefore included in that body and never extracted on its own.
                i = e + 1;
            }
        }
        catch { }
        return list;
    }

    // 带数值占位符的动态旁注，按固定骨架识别
    private static string TranslateDynamic(string note)
    {
        try
        {
            // All four fragments must be present. The placeholders are matched only by their
            // opening "{Name:", so any format after the colon is accepted, while the returned
            // English always uses the fixed formats 0.## and 0.#. The placeholder tokens are
            // carried into the English row as literal text.
            if (note.IndexOf("{DamageMultiplier:", StringComparison.Ordinal) >= 0
                && note.IndexOf("{PersistAfterHit:", StringComparison.Ordinal) >= 0
                && note.IndexOf("3 秒未造成伤害后", StringComparison.Ordinal) >= 0
                && note.IndexOf("自己的所有伤害", StringComparison.Ordinal) >= 0)
                return "after 3s without dealing damage, all your damage x{DamageMultiplier:0.##} (persists {PersistAfterHit:0.#}s after dealing damage)";
        }
        catch { }
        // null tells Sweep the note has no translation, which sends it to the missing-note log.
        return null;
    }

    // 去掉 rich text 标签和首尾空白
    private static string Strip(string s)
    {
        // Null or empty input comes back unchanged. ExtractNotes never yields an empty body, so
        // Sweep does not reach this case from there.
        if (string.IsNullOrEmpty(s)) return s;
        // "<[^>]+>" removes any angle-bracket span, not only color tags. A note containing a
        // literal "<…>" loses that text before the Map lookup.
        s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", string.Empty);
        return s.Trim();
    }
}
