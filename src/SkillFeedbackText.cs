/*
 * Builds bilingual skill tooltip text from the coefficient tables in SliceTuning, then appends
 * live damage figures that are computed elsewhere. The zh flag picks the Chinese strings, and an
 * unknown skill kind yields null.
 */
using RoR2;
namespace ADAPPrototype {
internal static class SkillFeedbackText {
    public static string Coefficients(SkillCoefficients c) => AttributeText.Base(c.Base) + " + " + AttributeText.AD(c.AD) + " + " + AttributeText.AP(c.AP);
    public static string Description(string kind, bool zh, int nativeBarrageCount) {
        var p = SliceTuning.Primary; string primary = AttributeText.Base(p.Base) + " + " + AttributeText.AD(p.AD);
        switch (kind) {
            case "Primary": return zh ? "快速射击，每发造成" + primary + "伤害。" : "Shoot rapidly for " + primary + " damage per bullet.";
            case "Phase": return zh ? "发射穿透弹，造成" + Coefficients(SliceTuning.PhaseRound) + "伤害。每穿过一个敌人，伤害提高40%。" : "Fire a piercing round for " + Coefficients(SliceTuning.PhaseRound) + " damage, gaining 40% damage after each enemy.";
            // Barrage coefficients are the fixed total split evenly over the native shot count;
            // with a count of 4, BarrageTotal (2,2,2) gives 0.5 of each per bullet, and a count of
            // zero or less throws from Divide.
            case "Barrage": return zh ? "连续射击，每发造成" + Coefficients(SliceTuning.BarrageTotal.Divide(nativeBarrageCount)) + "伤害并眩晕敌人。攻击速度会增加射击次数。" : "Fire repeatedly for " + Coefficients(SliceTuning.BarrageTotal.Divide(nativeBarrageCount)) + " damage per bullet, stunning enemies. Attack speed increases the number of shots.";
        }
        return null;
    }
    public static string AppendDamage(string text, string kind, bool zh, float damage, int shots, float speed) {
        // Total damage is per-bullet damage times shot count, e.g. 12 x 5 = 60.
        if (kind == "Barrage") return text + (zh ? "\n每发伤害：" : "\nDamage per bullet: ") + AttributeText.Number(damage) + (zh ? "\n当前攻速：" : "\nCurrent attack speed: ") + AttributeText.Number(speed) + (zh ? "；射击次数：" : "; shots: ") + shots + (zh ? "；总伤害：" : "; total damage: ") + AttributeText.Number(damage * shots);
        return text + (zh ? "\n当前伤害：" : "\nCurrent damage: ") + AttributeText.Number(damage) + (kind == "Phase" ? (zh ? "（首次命中）" : " (first hit)") : (zh ? "（每发）" : " (per bullet)"));
    }
}
}
