/*
 * Holds the rows of the rooms tab and the selected row, and SetRows rebuilds both, plus a one-line
 * summary, whenever fresh data arrives. RoomRow is a record of display strings set at creation,
 * and its two kind fields drive the derived flags. Changing Selected also raises a notification
 * for HasSelected, so bindings to either property stay in step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elrotia.WPF.ViewModels;

/// <summary>Строка вкладки «Помещения»: свет и управление.</summary>
public sealed class RoomRow
{
    public long Handle { get; init; }
    public string Number { get; init; } = "";
    public string Name { get; init; } = "";
    public string Area { get; init; } = "";
    public string Floor { get; init; } = "";
    public string LightText { get; init; } = "";
    /// <summary>err — освещённость ниже нормы; na — не считалось.</summary>
    public string LightKind { get; init; } = "na";
    public string Tip { get; init; } = "";
    public string Luminaires { get; init; } = "";
    public string ControlText { get; init; } = "";
    /// <summary>err — замечание по управлению.</summary>
    public string ControlKind { get; init; } = "";
    /// <summary>
    /// A row counts as controlled whenever it has any control text, whatever ControlKind says.
    /// </summary>
    public bool HasControl => ControlText.Length > 0;
    public bool ControlIssue => ControlKind == "err";
}

/// <summary>Данные вкладки «Помещения»: строки, выбранное помещение и итог под таблицей.</summary>
public partial class RoomsViewModel : ObservableObject
{
    public ObservableCollection<RoomRow> Rows { get; } = new();

    public bool HasSelected => Selected is not null;

    [ObservableProperty]
    private RoomRow? _selected;

    /// <summary>
    /// HasSelected is computed, so the setter hook has to announce it itself.
    /// </summary>
    partial void OnSelectedChanged(RoomRow? value) => OnPropertyChanged(nameof(HasSelected));

    /// <summary>Однострочный итог под таблицей.</summary>
    [ObservableProperty]
    private string _summary = "Помещений нет — «Помещение (щелчок)» внутри помещения на плане";

    public void SetRows(IEnumerable<RoomRow> rows)
    {
        // The selection survives the rebuild; it resets only for vanished rooms
        long? id = Selected?.Handle;
        Rows.Clear();
        foreach (RoomRow r in rows) Rows.Add(r);
        // Matching is by Handle rather than by reference, because the rebuilt rows are new
        // objects. If the selected room had Handle 42 and a row with 42 comes back, that row is
        // selected again; otherwise the selection becomes null.
        Selected = id is null ? null : Rows.FirstOrDefault(r => r.Handle == id);

        // Only LightKind "err" is counted, not "na". Twelve rows with three "err" give "Помещений
        // 12 · освещённость ниже нормы: 3"; with none, the tail is dropped.
        int under = Rows.Count(r => r.LightKind == "err");
        Summary = Rows.Count == 0
            ? "Помещений нет — «Помещение (щелчок)» внутри помещения на плане"
            : $"Помещений {Rows.Count}" + (under > 0 ? $" · освещённость ниже нормы: {under}" : "");
    }
}
