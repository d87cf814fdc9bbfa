using System.Globalization;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <param name="Position">Позиция устройства по схеме.</param>
/// <param name="Name">Заказное наименование.</param>
/// <param name="TypeMark">Тип, серия, обозначение модификации.</param>
/// <param name="Note">Примечание.</param>
/// <param name="Code">Код изделия по каталогу производителя.</param>
public sealed record SpecItem(string Position, string Name, string TypeMark, string Unit, double Quantity, string Note = "", string Code = "", string Supplier = "")
{
    public string QuantityText => Quantity.ToString(
        Math.Abs(Quantity - Math.Round(Quantity)) < 1e-9 ? "0" : "0.########", CultureInfo.GetCultureInfo("ru-RU"));
}
