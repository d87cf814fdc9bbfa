using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.ViewModels;

/// <summary>
/// Строка журнала «Трасса групп»: длина группы по плану против проекта, падение напряжения и замечания.
/// </summary>
public partial class RouteRow : ObservableObject
{
    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    public RouteRow(PanelGroup g, GroupRouteResult r)
    {
        Group = g;
        Result = r;
        var end = r.FarthestReceiverId == null ? null
            : g.Receivers.FirstOrDefault(x => x.Id == r.FarthestReceiverId);
        EndText = end == null ? "—" : "поз." + PlanLinker.PositionOf(end);
        ProjectText = g.CableLengthM is double lp ? lp.ToString("0.0", Ru) : "—";
        PlanText = r.HasLength ? r.LmaxM.ToString("0.0", Ru) : "—";
        if (r.HasLength && g.CableLengthM is double lp2)
        {
            // Изменение = новая длина − старая: «+» значит ВЫРОСЛО. Вычесть новое из старого
            // нельзя — меняются местами знак и смысл.
            double d = r.LmaxM - lp2;
            DeltaText = (d >= 0 ? "+" : "−") + Math.Abs(d).ToString("0.0", Ru);
            DeltaState = Math.Abs(d) < 0.05 ? "" : d > 0 ? "up" : "down";
        }
        else if (r.HasLength)
        {
            DeltaText = "новая"; DeltaState = "up"; // длины в проекте не было
        }

        // Падение напряжения — по нарисованной трассе группы.
        if (r.HasLength && g.CableSectionMm2 is double sec && sec > 0)
        {
            var buf = GroupLineCalculator.Calculate(g, r.Tree).MaxDu;
            if (buf != null)
            {
                DuText = buf.DuPercent.ToString("0.0", Ru);
                DuState = buf.DuPercent > 4 ? "bad" : buf.DuPercent > 2.5 ? "up" : "";
            }
        }

        var w = new List<string>();
        if (!r.PanelReached) w.Add(r.Formula);
        else if (!r.HasLength) w.Add(r.Formula);
        if (r.Unreached.Count > 0)
            w.Add("не на трассе: " + string.Join(", ", r.Unreached.Select(u =>
            {
                var rr = g.Receivers.FirstOrDefault(x => x.Id == u.Item1);
                return (rr == null ? "?" : "поз." + PlanLinker.PositionOf(rr))
                       + (r.UnreachedGapM.TryGetValue(u, out double gap)
                           ? " (линия группы в " + gap.ToString("0.0", Ru) + " м от значка)" : "");
            }).Distinct()) + " — доведите линию до значка: прилипает весь контур значка, кабель считается до его базовой точки");
        if (r.DanglingEnds > 0) w.Add($"висящих концов: {r.DanglingEnds}");
        if (r.Foreign.Count > 0)
            w.Add("на трассе чужие ЭП: " + string.Join(", ",
                r.Foreign.Select(f => f.Item1).Distinct().Select(id =>
                    ForeignName?.Invoke(id) ?? $"id {id}")) + " («Распределение…»)");
        Warning = string.Join(" · ", w);
        Accept = r.HasLength && DeltaState != ""; // менять проект, если длина та же — бессмысленно
    }

    /// <summary>Имя чужого ЭП по его id для замечания. null — пишется «id N».</summary>
    [ThreadStatic]
    public static Func<int, string>? ForeignName;

    public PanelGroup Group { get; }
    public GroupRouteResult Result { get; }

    public string GroupText => $"гр.{Group.GroupNumber}";
    public string ConnectedText =>
        Result.OnPlan <= 0 ? "—" : $"{Result.ConnectedCount}/{Result.OnPlan}";
    /// <summary>part — подключены не все ЭП группы на плане; ok — подключены все; ""
    ///  = в группе ничего на плане.</summary>
    public string ConnectedState =>
        Result.OnPlan == 0 ? "" : Result.ConnectedCount < Result.OnPlan ? "part" : "ok";

    public System.Windows.Media.Brush ColorBrush => GroupBrush(Group.GroupNumber);
    /// <summary>Цвет группы на плане и в журнале — один на обоих: берётся по номеру группы.</summary>
    public static System.Windows.Media.Brush GroupBrush(int groupNumber)
    {
        var (_, _, rb, gb, bb) = RouteColors.ForGroup(groupNumber);
        var b = new SolidColorBrush(Color.FromRgb(rb, gb, bb)); b.Freeze(); return b;
    }
    public string EndText { get; }
    /// <summary>Всплывающая подсказка ячейки «Дальний».</summary>
    public string EndTip => "Дальний ЭП: " + EndText;
    public string ProjectText { get; }
    public string PlanText { get; }
    public string DeltaText { get; } = "";
    public string DeltaState { get; } = "";  // up — длина выросла, down — уменьшилась
    public string DuText { get; } = "";      // расчётное падение напряжения дальнего ЭП группы, %
    public string DuState { get; } = "";     // bad — сверх 4 %, up — сверх 2.5 %
    public string Warning { get; }
    /// <summary>Жёлтая подсветка: нужна глазная проверка — ЭП не на трассе, обрыв, чужой ЭП
    /// на трассе или трасса не дошла до щита.</summary>
    public bool HasWarning => Warning.Length > 0;
    public bool CanAccept => Result.HasLength;     // без длины подтверждать нечего
    /// <summary>Длина из НАРИСОВАННОГО кабеля — показывать и подтверждать; из ручной строки не трогаем.</summary>
    public bool FromPlan => (Group.RouteTree?.Count ?? 0) > 0;
    [ObservableProperty] private bool _accept;
    public string Details => Result.HasLength
        ? $"{Result.Formula}\nкабель группы: {Result.TotalCableM.ToString("0.0", Ru)} м (по плану {Result.PlanLengthM.ToString("0.0", Ru)} м); "
          + $"участки трассы: {string.Join(" · ", Result.Tree.Where(t => t.ReceiverId == null).Select(t => t.LengthM.ToString("0.0", Ru)))} м; "
          + $"коробок: {Result.Boxes}" + (Result.MissingBoxes.Count > 0 ? $", нужно ещё: {Result.MissingBoxes.Count} («Коробки в узлах»)" : "")
          + (Result.Laying.Count > 0 ? "\nпо способам прокладки (трасса без запаса и разделки): "
             + LayingMethods.Text(Result.Laying) : "")
          + (Warning.Length > 0 ? "\n⚠ " + Warning : "")
        : Warning;
}
