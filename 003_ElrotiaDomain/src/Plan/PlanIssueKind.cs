namespace Elrotia.Domain.Plan;

/// <summary>What is wrong between the plan marks and the model.</summary>
public enum PlanIssueKind { UnknownReceiver, OverQuantity, Duplicate }
