namespace Elrotia.Domain.Calculators;

using System.Runtime.CompilerServices;

public sealed record CheckRow(
    int Order,       // сквозная нумерация для аудита
    string Level,       // Сечение / Защита от перегрузки / Пуск / …
    string Object,      // какой элемент
    string Check,       // что проверяется
    string Value,       // факт
    string Requirement, // требование / норма
    CheckStatus Status,
    string Norm,        // ссылка ПУЭ (пункт)
    string Note = "")
{
    public static string StatusText(CheckStatus s) => s switch
    {
        CheckStatus.Pass => "",
        CheckStatus.Fail => "",
        CheckStatus.NoData => "",
        CheckStatus.Assumption => "",
        _ => ""
    };
}
