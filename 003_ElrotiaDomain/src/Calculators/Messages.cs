/*
 * Holds a shared exception message for calculations as a constant.
 */
namespace Elrotia.Domain.Calculators;

/// <summary>Тексты исключений расчётов.</summary>
public static class Messages
{
    public const string NominalCurrentMustBePositive = "Расчётный ток должен быть больше нуля.";
}
