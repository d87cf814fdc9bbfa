using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

public static partial class SocketProtection
{
    /// <summary>Группа защищена УЗО: дифавтомат, автомат + УЗО или общее УЗО щита.</summary>
    public static bool HasRcd(PanelGroup g) => g.BreakerType is BreakerType.RCBO or BreakerType.RCDWithBreaker || g.RcdId != null;
}
