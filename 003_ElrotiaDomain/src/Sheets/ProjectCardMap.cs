using Elrotia.Domain.Models;
using Obvovio.Core.Sheets;

namespace Elrotia.Domain.Sheets;

/// <summary>
/// «Карточка проекта» щита → поля штампа и конверта: данные штампа, к ним адрес, заказчик
/// и условия подключения.
/// </summary>
public static class ProjectCardMap
{
    /// <summary>Карточка + свойства щита (заказчик, адрес) + примечание к источнику питания.</summary>
    public static Dictionary<string, string> Fields(Project p) => Fields(new StampData
        {
            Object = p.Name ?? "", Building = p.Building ?? "", Code = p.Code ?? "", Stage = p.Stage ?? "",
            Organization = p.Organization ?? "", Date = p.StampDate ?? "", ChiefEngineer = p.ChiefEngineer ?? "",
            Designer = p.Designer ?? "", Checker = p.Checker ?? "",
            NormController = p.NormController ?? "", Approver = p.Approver ?? "",
        },
        p.Address, p.Customer, p.Supply?.SourceNote);

    /// <summary>Поля штампа плюс адрес, заказчик и условия подключения.</summary>
    public static Dictionary<string, string> Fields(StampData d, string address, string customer,
                                                    string techConditions)
    {
        var fields = StampFields.ToDict(d);
        fields[StampFields.Address] = address ?? "";
        fields[StampFields.Customer] = customer ?? "";
        fields[StampFields.TechConditions] = techConditions ?? "";
        return fields;
    }
}
