namespace DraneRia.Core.Services;

/// <summary>
/// Maps the 0..100 progress of one phase of a run onto its share of the run's overall 0..100.
/// A raw value of -1 (indeterminate) passes through unchanged.
/// </summary>
public static class PhaseWeightedProgress
{
    /// <summary>The first phase fills 0..phase1Weight.</summary>
    public static int ScalePhase1(int rawPercent, int phase1Weight) =>
        Scale(rawPercent, 0, phase1Weight);

    /// <summary>The second (last) phase fills phase1Weight..100.</summary>
    public static int ScalePhase2(int rawPercent, int phase1Weight) =>
        Scale(rawPercent, phase1Weight, 100 - phase1Weight);

    /// <summary>The middle of three phases fills phase1Weight..phase1Weight+phase2Weight.</summary>
    public static int ScaleThreePhase2(int rawPercent, int phase1Weight, int phase2Weight) =>
        Scale(rawPercent, phase1Weight, phase2Weight);

    /// <summary>The last of three phases fills phase1Weight+phase2Weight..100.</summary>
    public static int ScaleThreePhase3(int rawPercent, int phase1Weight, int phase2Weight) =>
        Scale(rawPercent, phase1Weight + phase2Weight, 100 - phase1Weight - phase2Weight);

    private static int Scale(int rawPercent, int start, int width)
    {
        if (rawPercent < 0)
            return rawPercent;
        int clamped = Math.Min(100, rawPercent);
        return start + clamped * width / 100;
    }
}
