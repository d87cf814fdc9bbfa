namespace Elrotia.WPF.ViewModels;

/// <summary>Этаж в списке этажей: имя, отметка, высота, роль и подсказка.</summary>
public sealed record FloorRow(string Name, string Elevation, string Height,
                              string Role = "", string? Hint = null);
