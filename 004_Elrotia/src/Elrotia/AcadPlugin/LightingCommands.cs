namespace Elrotia.AcadPlugin;

public class LightingCommands { public sealed class LightFixture { } public sealed class RoomContext { } }
