/*
 * Holds the computed layer thicknesses, diameter and mass of a cable, and renders a layer-by-layer
 * breakdown as one text line. Steps walks from the conductor outward, skipping absent layers, and
 * formats each thickness through F with a fixed culture.
 */
namespace Elrotia.Domain.Reference;

public sealed record GostCableResult(
    CableDesign Design,
    double VoltageKv,
    int Cores,
    double SectionMm2,
    double ConductorMm,
    bool Sector,
    double BarrierMm,
    double InsulationMm,
    double AssemblyMm,
    double InnerSheathMm,
    double ArmorMm,
    double SheathMm,
    double DiameterMm,
    double MassKgPerKm)
{
    /// <summary>
    /// Fixed culture, so numbers format the same whatever the current thread culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo(Rr.GostCableResult_GostCableResult_ru_RU_2);

    /// <summary>Расчёт по слоям: размер жилы и толщины слоёв конструкции.</summary>
    public string Steps
    {
        get
        {
            var s = new List<string>
            {
                Sector
                    ? Rr.GostCableResult_Steps_Размер + F(ConductorMm)
                    : Rr.GostCableResult_Steps_жилы + F(ConductorMm)
            };
            // A zero thickness means the layer is absent and gets no entry. The same rule applies
            // to the inner sheath and the armor.
            if (BarrierMm > 0)
            {
                s.Add(Rr.GostCableResult_Steps_Экранирование + F(BarrierMm));
            }

            s.Add(Rr.GostCableResult_Steps_Изоляция + F(InsulationMm));
            // Only multi-core cables have an assembly layer; single-core cables skip it.
            if (Cores > 1)
            {
                s.Add(Rr.GostCableResult_Steps_Обтяжка + F(AssemblyMm));
            }

            if (InnerSheathMm > 0)
            {
                s.Add(Rr.GostCableResult_Steps_Внутренняя + F(InnerSheathMm));
            }

            if (ArmorMm > 0)
            {
                s.Add((Design.Armor == CableArmor.Wires ? Rr.GostCableResult_Steps_Бронепокрытие : Rr.GostCableResult_Steps_Гофробронепокрытие) + F(ArmorMm));
            }

            // The sheath label depends only on whether the armor is None, and the sheath is always
            // the last entry.
            s.Add(((Design.Armor == CableArmor.None ? Rr.GostCableResult_Steps_Наружная_оболочка_из_С : Rr.GostCableResult_Steps_Наружная_оболочка_из_П)) + F(SheathMm));

            return string.Join(Rr.GostCableResult_Steps__, s);
        }
    }

    internal static string F(double v) => v.ToString(Rr.GostCableResult_F_0_0_0, Ru);
}
