/*
 * Builds a fixed list of system industrial receiver categories with default power and demand
 * factors, and looks them up by identifier. Each entry goes through Make, which appends a
 * resource-formatted note to the name when one is given. The list is created once and shared by
 * all callers.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Reference;

/// <summary>
/// Справочник категорий ЭО рыбоперерабатывающих предприятий (коды 2001..2011): системные
/// промышленные категории с cos φ и коэффициентом спроса по умолчанию.
/// </summary>
public static class FishProcessingCatalog
{
    /// <summary>
    /// Linear search. An identifier absent from the list makes First throw
    /// InvalidOperationException, so callers must pass a code present in Categories.
    /// </summary>
    public static ReceiverCategory ById(int id) => Categories.First(c => c.Id == id);

    /// <summary>
    /// The arguments after the name are cos φ, then the demand factor; for example, code 2007 gets
    /// 0.7 and 0.30.
    /// </summary>
    public static IReadOnlyList<ReceiverCategory> Categories { get; } =
    [
        Make(2001, Rr.FishProcessingCatalog_Name2001, 0.7, 0.4, Rr.FishProcessingCatalog_NoNote),
        Make(2002, Rr.FishProcessingCatalog_Name2002, 0.95, 0.7, Rr.FishProcessingCatalog_Note2002),
        Make(2003, Rr.FishProcessingCatalog_Name2003, 0.95, 0.6, Rr.FishProcessingCatalog_NoNote),
        Make(2004, Rr.FishProcessingCatalog_Name2004, 1, 0.5, Rr.FishProcessingCatalog_NoNote),
        Make(2005, Rr.FishProcessingCatalog_Name2005, 0.75, 0.7, Rr.FishProcessingCatalog_NoNote),
        Make(2006, Rr.FishProcessingCatalog_Name2006, 0.95, 0.8, Rr.FishProcessingCatalog_NoNote),
        Make(2007, Rr.FishProcessingCatalog_Name2007, 0.7, 0.30, Rr.FishProcessingCatalog_Note2007),
        Make(2008, Rr.FishProcessingCatalog_Name2008, 0.8, 0.6, Rr.FishProcessingCatalog_Note2008),
        Make(2009, Rr.FishProcessingCatalog_Name2009, 0.82, 0.7, Rr.FishProcessingCatalog_Note2009),
        Make(2010, Rr.FishProcessingCatalog_Name2010, 0.6, 0.8, Rr.FishProcessingCatalog_NoNote),
        Make(2011, Rr.FishProcessingCatalog_Name2011, 0.8, 0.6, Rr.FishProcessingCatalog_NoNote)
    ];

    /// <summary>
    /// Every category is marked as system and industrial, with the custom demand table type. A null
    /// or empty note leaves the name unchanged.
    /// </summary>
    private static ReceiverCategory Make(
        int id,
        string name,
        double kos,
        double kti,
        string note) =>
        new()
        {
            Id = id,
            Name = string.IsNullOrEmpty(note) ? name : name + Rr.FishProcessingCatalog_Make_Норматив + note + Rr.FishProcessingCatalog_Make_,
            IsSystem = true,
            IsIndustrial = true,
            DefaultPowerFactor = kos,
            DefaultDemandFactor = kti,
            DemandTableType = DemandTableType.Custom
        };
}
