/*
 * Holds one row of a demand-factor table: a Factor chosen by receiver category, a receiver
 * quantity range and an HVAC share percentage range.
 */
namespace Elrotia.Domain.Models;

/// <summary>Коэффициент спроса по категории приёмников и их количеству.</summary>
public class DemandFactor
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public ReceiverCategory Category { get; set; }
    public int QuantityFrom { get; set; }
    public int QuantityTo { get; set; }
    public double Factor { get; set; }
    public int HvacSharePercentFrom { get; set; }
    public int HvacSharePercentTo { get; set; }
}
