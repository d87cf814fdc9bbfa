namespace Elrotia.AcadPlugin;

public class PlanCommands { }
