/*
 * Keeps a per-role list of recently entered stamp signatories, loaded once from module data into a
 * shared instance and written back after each change.
 */
using System.Text.Json;

namespace Elrotia.WPF;

/// <summary>
/// Фамилии подписей штампа по ролям (разработал, проверил, ГИП…), запомненные между проектами:
/// последние введённые — первыми. Файл people.json в папке данных модуля.
/// </summary>
public sealed class PeopleStore
{
    private const string FileName = "people.json";
    private const int PerRole = 12;
    private readonly Dictionary<string, List<string>> _byRole;

    public static PeopleStore Shared { get; } = new();

    private PeopleStore()
    {
        // Malformed JSON starts an empty store rather than failing.
        try { _byRole = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(Obvovio.Core.Support.ModuleData.Read(FileName)) ?? new(); }
        catch (JsonException) { _byRole = new(); }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the stored list.
    /// </summary>
    public IReadOnlyList<string> For(string role) => _byRole.TryGetValue(role, out var l) ? l.ToList() : new List<string>();

    public void Remember(IEnumerable<(string Role, string Name)> signs)
    {
        foreach (var (role, name) in signs)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) continue;
            if (!_byRole.TryGetValue(role, out var l)) _byRole[role] = l = new();
            // A name already listed under the role, in any letter case, is removed before it goes
            // to the front; the list is then cut to 12, so a thirteenth name drops the oldest.
            l.RemoveAll(x => string.Equals(x, n, StringComparison.CurrentCultureIgnoreCase));
            l.Insert(0, n);
            if (l.Count > PerRole) l.RemoveRange(PerRole, l.Count - PerRole);
        }
        // Saved once for the whole batch, even if every name was blank.
        Save();
    }

    public void Forget(string role, string name)
    {
        // Forgetting matches the name exactly, case included, and saves only when something was
        // removed.
        if (_byRole.TryGetValue(role, out var l) && l.RemoveAll(x => x == name) > 0) Save();
    }

    private void Save() => Obvovio.Core.Support.ModuleData.Write(FileName, JsonSerializer.Serialize(_byRole));
}
