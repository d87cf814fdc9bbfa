namespace Elrotia.Domain.Plan;

/// <summary>How a receiver of the technology task is connected.</summary>
public enum TxConnect { Unknown, Outlet, Cable, Box, Ceiling, Series, Parallel, Mixed, Other }

/// <summary>State of a task item against the plan: new, already placed, placed but changed.</summary>
public enum TxState { New, Done, Changed }
