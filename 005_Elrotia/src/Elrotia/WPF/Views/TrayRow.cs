namespace Elrotia.WPF.Views;

/// <summary>
/// Строка таблицы лотков: подписи столбцов, состояние <see cref="State"/>,
/// подсказка <see cref="Suggest"/> и подробности <see cref="Details"/>.
/// <paramref name="Mount"/> — как лоток стоит на опоре.
/// </summary>
public sealed record TrayRow(string Title, string Level, string Length, string Cables,
    string Fill, string Mass, string Note, int State, string Suggest, string Details,
    string Mount = "");
