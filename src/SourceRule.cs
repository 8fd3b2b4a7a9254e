/*
 * Enumerates source rules with fixed explicit values, Strict being the zero default.
 */
namespace ADAPPrototype
{
    internal enum SourceRule
    {
        Strict = 0,
        OnKill = 1,
        StunAndPierce = 2,
        Retaliation = 3,
        Shuriken = 4,
        LittleSun = 5,
        Sawmerang = 6,
        WarBonds = 7,
        Dot = 8,
        Ground = 9,
    }
}
