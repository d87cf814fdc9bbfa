using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Calculators;

/// <summary>УЗО на группы розеток. Правило — п. 8.7.4 ТКП 339-2022 и ПУЭ 7.1.79: каждая групповая
/// розеточная линия оснащается УЗО.</summary>
public static partial class SocketProtection
{
    /// <summary>Ссылочная форма нормы.</summary>
    public const string Norm = "ТКП 339 п. 8.7.4; ПУЭ 7.1.79";

    /// <summary>Розетка — по ЕДИНОМУ определению PlanSymbol.Socket.</summary>
    public static bool IsSocket(ElectricalReceiver r) => PlanLinker.SymbolFor(r) == PlanSymbol.Socket;

    /// <summary>В группе есть хоть одна розеточная линия.</summary>
    public static bool HasSockets(PanelGroup g) => g.Receivers.Any(IsSocket);

    /// <summary>УЗО «требуется»: группа с розетками и без УЗО.</summary>
    public static bool Missing(PanelGroup g) => !HasRcd(g) && UsesRcd(g) && HasSockets(g);

    /// <summary>TN-C — защитный проводник объединён с нулевым рабочим; предложение УЗО там запрещено.</summary>
    private static bool UsesRcd(PanelGroup g) => g.Panel?.Earthing != EarthingSystem.TN_C;

    /// <summary>Добавили первую розетку в группу без УЗО — ставится дифавтомат.</summary>
    public static bool OnReceiverAdded(PanelGroup g, ElectricalReceiver added)
    {
        if (HasRcd(g) || !UsesRcd(g) || !IsSocket(added)) return false;
        if (g.Receivers.Any(r => !ReferenceEquals(r, added) && IsSocket(r))) return false;   // УЗО уже предложено до них
        g.BreakerType = BreakerType.RCBO;
        return true;
    }

    /// <summary>В: ближайший типовой к автомату (не меньше).</summary>
    public static int? RcdRatingA(int? breakerA)
    {
        if (breakerA is not > 0) return null;
        var b = breakerA.Value;
        return new[] { 16, 25, 40, 63, 80, 100, 125 }.FirstOrDefault(r => r >= b) is 0 ? null : new[] { 16, 25, 40, 63, 80, 100, 125 }.First(r => r >= b);
    }

    /// <summary>Группу заполнили розетками без УЗО — ставится дифавтомат.</summary>
    public static bool OnGroupFilled(PanelGroup g)
    {
        if (!Missing(g)) return false;
        g.BreakerType = BreakerType.RCBO;
        return true;
    }
}
