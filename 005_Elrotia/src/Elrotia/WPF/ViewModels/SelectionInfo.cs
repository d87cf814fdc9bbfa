/*
 * Holds the card data for the current selection: kind, title, fields and actions, plus the drawing
 * handle, an untyped tag and an optional luminaire entry. Every property is init-only, so a new
 * selection means a new instance assigned to the shell's Selection.
 */
namespace Elrotia.WPF.ViewModels;

/// <summary>Единый контекст выделения: что выбрано в чертеже — тип, заголовок, поля
/// карточки и доступные действия.</summary>
public sealed class SelectionInfo
{
  /// <summary>Тип выделенной сущности.</summary>
  public string Kind { get; init; } = "";
  public string Title { get; init; } = "";
  public string Subtitle { get; init; } = "";
  /// <summary>
  /// Fields and Actions default to empty arrays, so a card built without them binds to empty lists
  /// rather than null.
  /// </summary>
  public IReadOnlyList<SelectionField> Fields { get; init; } = Array.Empty<SelectionField>();
  public IReadOnlyList<SelectionAction> Actions { get; init; } = Array.Empty<SelectionAction>();
  /// <summary>Хэндл выделенного объекта в чертеже.</summary>
  public long Handle { get; init; }
  public object? Tag { get; init; }
  /// <summary>Паспорт светильника, если выделен светильник.</summary>
  public Obvovio.Core.Lighting.LuminaireEntry? Luminaire { get; init; }   // null — не светильник
}

/// <summary>Строка карточки выделения: имя и значение.</summary>
public sealed record SelectionField(string Name, string Value);

/// <summary>Действие карточки выделения: Key — служебный код, Text — подпись, Icon — значок.</summary>
public sealed record SelectionAction(string Key, string Text, string Icon);
