using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using Elrotia.Domain.Models;

namespace Elrotia.WPF.ViewModels;

/// <summary>
/// Один узел дерева плана: заголовок раздела (щит, группа, пул без группы,
/// нераспределённые потребители) либо строка потребителя.
/// </summary>
public partial class PlanNode : ObservableObject
{
    /// <summary>Род строки: заголовок или потребитель.</summary>
    public PlanNodeKind Kind { get; init; }

    /// <summary>Щит заголовка ⚡ или принадлежность пула ⚡.</summary>
    public Panel? Panel { get; init; }

    /// <summary>Группа заголовка ≡.</summary>
    public PanelGroup? Group { get; init; }

    /// <summary>Потребитель строки.</summary>
    public ElectricalReceiver? Receiver { get; init; }

    /// <summary>Дети: для щита — его группы и пул без группы.</summary>
    public ObservableCollection<PlanNode> Children { get; } = new();

    /// <summary>Узел является ли заголовком.</summary>
    public bool IsHeader => Kind is PlanNodeKind.Header or PlanNodeKind.Panel or PlanNodeKind.Group
        or PlanNodeKind.Pool or PlanNodeKind.Unassigned or PlanNodeKind.Category;

    /// <summary>
    /// Стабильный ключ для сохранения раскрытия при перестроении из
    /// домена: у вновь построенного узла тот же ключ.
    /// </summary>
    public string Key => Kind switch
    {
        PlanNodeKind.Panel => $"P{Panel!.Id}",
        PlanNodeKind.Group => $"G{Group!.Id}",
        PlanNodeKind.Pool => $"O{Panel!.Id}",
        PlanNodeKind.Unassigned => "U",
        PlanNodeKind.Category => "C" + Title,
        _ => $"R{Receiver!.Id}",
    };

    /// <summary>
    /// Потребители узла целиком — сам потребитель для строки, все в
    /// нижележащем поддереве для заголовка.
    /// </summary>
    public IReadOnlyList<ElectricalReceiver> Receivers =>
        Receiver != null
            ? [Receiver]
            : Children.SelectMany(c => c.Receivers).ToList();

    /// <summary>Заголовок раскрыт ли.</summary>
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>Строка отмечена в списке.</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Строка помечена, независимо от выделения.</summary>
    [ObservableProperty]
    private bool _isMarked;

    /// <summary>Текст заголовка: щит, группа или пул без группы.</summary>
    public string Title { get; init; } = "";

    /// <summary>Подзаголовок узла.</summary>
    public string Subtitle { get; init; } = "";

    /// <summary>Надпись статуса потребителя.</summary>
    public string Status { get; init; } = "";

    /// <summary>Состояние строки потребителя.</summary>
    public string State { get; init; } = "";

    /// <summary>Всплывающая подсказка строки.</summary>
    public string StatusTip { get; init; } = "";
}
