namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// Which renderer draws the numbers.
    /// </summary>
    internal enum RenderMode
    {
        ScreenSpace,
        WorldTextMeshPro,
        Both,
        /// <summary>The game's own damage text; ScreenSpace while it is unavailable.</summary>
        Vanilla
    }

    /// <summary>
    /// One number per hit, or one number for each target, frame, source, damage type and melee flag.
    /// </summary>
    internal enum DisplayMode
    {
        Merged,
        PerHit
    }

    /// <summary>
    /// Which multiplier colours a merged number.
    /// </summary>
    internal enum MergedColorMode
    {
        HighestMultiplier,
        LastHit,
        DamageWeightedAverage
    }
}
