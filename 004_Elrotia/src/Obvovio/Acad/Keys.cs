namespace Obvovio.Acad;

/// <summary>Keys of the entries a section plug-in registers in the shared OBVOVIO panel (see <see cref="ObvovioPanel"/>).</summary>
internal static class Keys
{
    public const string Parameters = "parameters";
    public const string Library = "library";
    public const string Reference = "reference";
    public const string Key = "key";
    public const string Feedback = "feedback";
    public const string Update = "update";
    public const string Label = "label";
    public const string Chat = "chat";
    public const string DrawingTexts = "drawing.texts";
    public const string DrawingStandard = "drawing.standard";
}
