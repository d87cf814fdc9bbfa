namespace Elrotia.AcadPlugin;

public class PlanUnderlayCommands { }
