using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Падение напряжения по пути к конкретному приёмнику в субцепочке.
/// </summary>
public sealed record ReceiverDrop(ElectricalReceiver Receiver, double DuPercent, double PathLengthM);
