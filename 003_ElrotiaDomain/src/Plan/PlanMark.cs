namespace Elrotia.Domain.Plan;

/// <summary>Метка с полки перенесена в план: прибор и его экземпляр на конкретном элементе модели.</summary>
/// <remarks>Привязка к экземпляру обязательна: две однотипные панели получают каждая свою метку.
///   Высоту, которую нельзя взять ни с элемента, ни с типа, вводит конструктор и хранит сам.</remarks>
public sealed record PlanMark(
    long Handle,
    int ReceiverId,
    int Instance,
    string Label,
    double? OwnHeightM = null)
{
    public const int ModeFull = 0;

    public const int ModeShort = 1;

    /// <summary>Первая точка группы из нескольких приемников: только полка.</summary>
    public const int ModeGroup = 2;

    public const string NoLabel = "(без выноски)";

    /// <summary>Позиция повторяется с предыдущей: в спецификации не добавляет ни формы, ни строки.</summary>
    public bool Repeat { get; init; }

    public int LabelMode { get; init; } = ModeFull;
    public IReadOnlyList<int> Covers { get; init; }
}
