namespace Elrotia.WPF.ViewModels;

/// <summary>Недавний чертёж с проектом: путь, имя для списка и когда открывался.</summary>
public sealed record RecentProjectEntry(string Path, DateTime LastUsed)
{
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public bool Exists => File.Exists(Path);
}
