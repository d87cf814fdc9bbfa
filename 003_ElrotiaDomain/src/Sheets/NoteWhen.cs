namespace Elrotia.Domain.Sheets;

/// <summary>When a general-notes phrase is suggested.</summary>
public enum NoteWhen { Always, Manual, Sockets, Rcd, Lighting, EmergencyLighting, TnCS, TnS, ThreePhase, Production, TxTask, BuildingLoads }

/// <summary>Flags of the notes block: the conditions of the project that hold.</summary>
public static class ActivePhrases
{
    public const string Sockets = nameof(NoteWhen.Sockets);
    public const string Rcd = nameof(NoteWhen.Rcd);
    public const string Lighting = nameof(NoteWhen.Lighting);
    public const string Emergency = nameof(NoteWhen.EmergencyLighting);
    public const string TnCOnly = nameof(NoteWhen.TnCS);
    public const string TnS = nameof(NoteWhen.TnS);
    public const string ThreePhase = nameof(NoteWhen.ThreePhase);
    public const string Production = nameof(NoteWhen.Production);
    public const string TxTask = nameof(NoteWhen.TxTask);
    public const string BldLoads = nameof(NoteWhen.BuildingLoads);
}
