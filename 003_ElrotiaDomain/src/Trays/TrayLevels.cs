using System.Globalization;

namespace Elrotia.Domain.Trays;

/// <summary>
/// One edit of a tray's centre-line level. An unsigned value is the direct
/// "set to this level"; a signed value, such as "+0,3", is relative to the level
/// it is applied to, which is how the keyboard arrows work. <c>Note</c> is a line
/// for the undo entry. It is a small named type rather than a
/// <c>(double, bool, string?)</c> tuple.
/// </summary>
/// <param name="ElevationM">the new level, in metres.</param>
/// <param name="Relative"><see langword="true"/> if the text was typed as a change, not a level.</param>
/// <param name="Note">a line for the undo entry, or null.</param>
public sealed record TrayLevelInput(double ElevationM, bool Relative, string? Note);

/// <summary>
/// Validation and steps for the tray level dialogue. This is the part that is not
/// DWG: it reads a number from the text box and applies a ± step per click. The rules
/// (empty, unreadable, outside what a tray can be at) can be tested on their own,
/// without a session and without a dialogue.
/// </summary>
public static class TrayLevels
{
    /// <summary>The default step for each arrow-key click: half a metre.</summary>
    public const double DefaultStepM = 0.5;

    /// <summary>Lowest a tray's level can be: five metres below the datum.</summary>
    public const double MinM = -5;

    /// <summary>Highest: sixty metres.</summary>
    public const double MaxM = 60;

    /// <summary>
    /// Above this size (&gt; 20), a bare number in a level is read as millimetres, not
    /// metres. At metre scale nobody types 2000 to mean two metres. So "1950" is
    /// 1,95 m and "2000" is 2 m.
    /// </summary>
    public const double MillimetresFrom = 20;

    /// <summary>The smallest change that counts as an edit. Anything smaller <i>is</i> the same level.</summary>
    public const double MinStepM = 0.05;

    /// <summary>
    /// Reads one edit from the dialogue's text:
    /// <list type="bullet">
    ///   <item>a bare number, or one in metres ("2,8" / "2,0 m")        → a level</item>
    ///   <item>in millimetres ("50 mm")                                 → a level</item>
    ///   <item>with <c>+</c> or <c>−</c> in front ("+0,3" / "+0,3 m")   → a change</item>
    /// </list>
    /// With a sign, <paramref name="currentM"/> is added. Without one, the typed
    /// value is the level itself. A bare number above
    /// <see cref="MillimetresFrom"/> is read as millimetres. A result closer than
    /// <see cref="MinStepM"/> to <paramref name="currentM"/> is refused as the same
    /// level. A result outside <see cref="MinM"/>..<see cref="MaxM"/> is refused too.
    /// </summary>
    public static (TrayLevelInput? Input, string? Error) Parse(string? text, double currentM)
    {
        string s = (text ?? "").Trim()
            .Replace('−', '-').Replace('–', '-').Replace(',', '.')
            .Replace("âˆ’", "")
            .ToLowerInvariant();
        if (s.Length == 0) return (null, "Type a level or a ± step in metres, for example 2,8 or +0,3");

        // Unit first: "+0,5 m" and "20 mm" are read as written. A bare
        // number is metres when it is short, and millimetres above twenty.
        bool isMm = false;
        if (s.EndsWith("мм", StringComparison.Ordinal) || s.EndsWith("mm", StringComparison.Ordinal))
        { isMm = true; s = s[..^2]; }
        else if (s.EndsWith("м", StringComparison.Ordinal) || s.EndsWith("m", StringComparison.Ordinal))
        { s = s[..^1]; }

        // the sign is read from the start of the text, so the exponent's minus in "1e-2" does not count
        bool relative = s.StartsWith("+", StringComparison.Ordinal) || s.StartsWith("-", StringComparison.Ordinal);
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            || double.IsNaN(v) || double.IsInfinity(v))
            return (null, $"«{text?.Trim()}» is not a level or a step in metres — write it like 2,8 or +0,3");

        string? millimetres = null;   // "190", for the undo note; null if metres were typed
        if (isMm || Math.Abs(v) > MillimetresFrom)
        {
            double m = v / 1000;
            millimetres = Math.Abs(v).ToString(Ru) + " mm = " + Math.Abs(m).ToString("0.##", Ru) + " m";
            v = m;
        }
        double target = Math.Round(relative ? currentM + v : v, 3);
        if (Math.Abs(target - currentM) < MinStepM)
            return (null, $"from {TrayLine.LevelText(currentM)} m it is the same level — a change must be at least {50d.ToString("0", Ru)} mm");
        if (target is < MinM or > MaxM)
            return (null, $"{TrayLine.LevelText(target)} m is outside what a tray can be at (from {MinM.ToString("0", Ru)} to {MaxM.ToString("0", Ru)} m)");

        string? note = millimetres;
        if (relative)
            note = (millimetres is null ? "" : millimetres + ", ")
                + $"{(v > 0 ? "up" : "down")} {Math.Abs(v).ToString("0.##", Ru)} m to {TrayLine.LevelText(target)}";
        return (new TrayLevelInput(target, relative, note), null);
    }

    /// <summary>
    /// One keyboard step from a level: <paramref name="stepM"/> up or down. Returns
    /// <see langword="null"/> if that would take the tray outside the range a tray can
    /// be at. The rounding keeps a press from leaving the level at 1.3000000000000003.
    /// </summary>
    public static double? Step(double currentM, double stepM, bool up)
    {
        double target = Math.Round(currentM + (up ? stepM : -stepM), 3);
        return target is < MinM or > MaxM ? null : target;
    }

    /// <summary>The culture the dialogue's numbers are written in (a comma as the decimal separator).</summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
}
