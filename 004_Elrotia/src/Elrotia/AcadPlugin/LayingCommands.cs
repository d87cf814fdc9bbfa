namespace Elrotia.AcadPlugin;

public class LayingCommands { }
