/*
 * Short-circuit check outcome: current, requirement, maximum length, verdict, text.
 */
namespace Elrotia.Domain.Calculators
{
    public sealed record ShortCircuitCheck(double IkA, double RequiredA,
        double MaxLengthM, bool Ok, string Text)
    {
        public bool ByGost { get; init; }
    }
}
