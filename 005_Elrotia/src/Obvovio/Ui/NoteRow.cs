using CommunityToolkit.Mvvm.ComponentModel;
using Obvovio.Core.Sheets;

namespace Obvovio.Ui;

/// <summary>Строка окна примечаний: фраза каталога или своя, отмечена ли, пометка («по проекту», «своя»).</summary>
public sealed partial class NoteRow : ObservableObject
{
    public string Id { get; init; } = "";
    public string Topic { get; init; } = "";
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private bool _on;
    public string Note { get; init; } = "";
    public bool Custom { get; init; }
    /// <summary>Факты раздела — для подстановок в тексте фразы.</summary>
    public NoteFacts? Facts { get; init; }
}
