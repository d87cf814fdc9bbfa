namespace Elrotia.Tests.Data;

/// <summary>Tests that change process-wide state of the data layer (module folder, licence manager,
/// calculation gate, cable catalogue) run in this collection, one at a time and apart from the rest.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataSerial
{
    public const string Name = "Data: process-wide state";
}
