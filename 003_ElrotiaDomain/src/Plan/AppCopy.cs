namespace Elrotia.Domain.Plan;

internal static class AppCopy
{
    /// <summary>Hidden texts of the room finder. The encoded data is not in the source: each entry is its token "c_&lt;id&gt;".</summary>
    internal static class Room
    {
        private static readonly string?[] C = new string?[2];
        private static string T(int id) => C[id] ??= "c_" + id;
        internal static string NotClosed() => T(0);
        internal static string LargerThanRadius() => T(1);
    }
}
