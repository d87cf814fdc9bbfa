namespace Elrotia.AcadPlugin;

public class CableCalcTableCommands { }
