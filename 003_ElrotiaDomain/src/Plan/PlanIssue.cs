namespace Elrotia.Domain.Plan;

/// <summary>Замечание по плану на экземпляре.</summary>
public sealed record PlanIssue(PlanIssueKind Kind, int ReceiverId, string Text,
    IReadOnlyList<long> Handles);
