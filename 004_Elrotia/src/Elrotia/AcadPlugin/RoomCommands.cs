namespace Elrotia.AcadPlugin;

public class RoomCommands { }
