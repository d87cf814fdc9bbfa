/*
 * A command bar for drawing a tray, with six buttons that each carry one of the string keys
 * declared below; SetState relabels the bar and the up/down buttons with the current level and
 * step while the user draws.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elrotia.WPF.Views;

/// <summary>
/// Всплывающая панель для рисования лотка: Выше / Ниже / Отметка / Опуск до пола / Назад / Готово.
/// </summary>
public sealed class TrayDrawBar : CommandBar
{
    public const string Up    = "Up";
    public const string Down  = "Down";
    public const string Level = "Level";
    public const string Drop  = "Drop";
    public const string Back  = "Back";
    public const string Done  = "Done";

    /// <summary>
    /// Only the up and down buttons are kept, because SetState rewrites their captions with the
    /// step size; the other four keep the labels given in the constructor.
    /// </summary>
    private readonly Button _up, _down;

    public TrayDrawBar() : base("Лоток — высота")
    {
        _up   = Add("▲ Выше",  Up,   "Следующие точки лотка — выше на шаг. В этой точке появится вертикальный участок", false);
        _down = Add("▼ Ниже",  Down, "Следующие точки лотка — ниже на шаг. В этой точке появится вертикальный участок", false);
        Add("Отметка…", Level, "Задать отметку низа числом: «2,5» — от пола; «+0,5» или «-0,3» — относительно текущей; «2500» — миллиметры. Ввод — в командной строке", false);
        Add("Опуск до пола", Drop, "В последней точке лоток уходит вертикально вниз до пола — и на этом заканчивается", false);
        Add("Назад", Back, "Убрать последнюю поставленную точку", false);
        Add("Готово", Done, "Закончить лоток (то же — Enter)", true);
    }

    /// <summary>Подпись и шаг — чтобы было видно на сколько поднимем, пока рисуем.</summary>
    public void SetState(string title, string level, double stepM)
    {
        SetText(title + " · низ", level);
        // The step is formatted with at most two decimals in Russian culture, so 0.5 shows as
        // "0,5", 1.0 as "1" and 0.125 as "0,13".
        var s = stepM.ToString("0.##", Ru);
        _up.Content = "▲ Выше на " + s;
        _down.Content = "▼ Ниже на " + s;
    }

    /// <summary>
    /// Static and initialised with the class, so it is ready before SetState is first called even
    /// though it is declared after it.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
}
