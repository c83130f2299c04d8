using Microsoft.Xna.Framework;

namespace GClient.Particles;

/// <summary>A parsed modifier group.</summary>
internal sealed class Modifier
{
    public int Id;
    public ModScope Scope;
    public ModSchedule Schedule;
    public float RangeMin;          // interval or wiggle bounds
    public float RangeMax;
    public readonly List<ModEntry> Entries = new();
    public bool Fired;              // burst modifiers apply once
    /// <summary>
    /// -1 means no slot yet; otherwise an index into each particle's ModState.
    /// </summary>
    public int StateSlot = -1;      // wiggle random state slot per particle
    /// <summary>
    /// NaN until the first re-randomization time is set.
    /// </summary>
    public float NextFire = float.NaN; // wiggle: next re-randomization time
}

/// <summary>One modifier line inside a group.</summary>
internal sealed class ModEntry
{
    public ModVar Var;
    public ModOp Op;
    public float Min;
    public float Max;
}
