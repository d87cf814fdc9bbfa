/*
 * Wraps one GroupDelta as a before/after row, formatting each value pair as "before → after" with
 * ru-RU numbers. If the group will become empty, the breaker column shows a fixed phrase and the
 * section and voltage-drop columns are blank. Changes marks rows whose breaker or section differs.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.ViewModels;

/// <summary>Строка до/после для журнала «Обновить группы по плану»: что станет с автоматом и сечением.</summary>
public sealed class GroupDeltaRow
{
    private static readonly System.Globalization.CultureInfo Ru
        = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    public GroupDeltaRow(GroupDelta d) { D = d; }
    public GroupDelta D { get; }

    /// <summary>
    /// Example: panel "ЩР1", group 3, new → "ЩР1 гр.3 (новая)".
    /// </summary>
    public string Group => $"{D.Panel.Name} гр.{D.GroupNumber}" + (D.IsNew ? " (новая)" : "");
    /// <summary>
    /// "0.##" drops trailing zeros and uses a comma as the decimal separator: 2.50 → "2,5".
    /// </summary>
    public string Kw => D.KwBefore.ToString("0.##", Ru) + " → " + D.KwAfter.ToString("0.##", Ru);
    public string Current => D.IBefore.ToString("0.#", Ru) + " → " + D.IAfter.ToString("0.#", Ru);
    public string Breaker => D.BecomesEmpty ? "группа опустеет" : A(D.BreakerBefore) + " → " + A(D.BreakerAfter);
    public string Section => D.BecomesEmpty ? "" : S(D.SectionBefore) + " → " + S(D.SectionAfter);
    /// <summary>Падение напряжения группы до и после, %.</summary>
    public string Du => D.BecomesEmpty ? "" : P(D.DuBefore) + " → " + P(D.DuAfter);
    public bool Changes => D.BreakerChanges || D.SectionChanges;

    /// <summary>
    /// A missing value prints as a dash; 16 → "16 А".
    /// </summary>
    private static string A(int? a) => a is int n ? $"{n} А" : "—";
    private static string S(double? s) => s is double d ? d.ToString("0.##", Ru) : "—";
    private static string P(double? p) => p is double d ? d.ToString("0.0", Ru) : "—";
}
