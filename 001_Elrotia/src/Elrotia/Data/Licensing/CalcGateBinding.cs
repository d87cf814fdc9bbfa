/*
 * Keeps the calculation gate equal to the licence manager's Allowed flag, wired once per process.
 */
using Obvovio.Core.Licensing;

namespace Elrotia.Data.Licensing
{
    /// <summary>
    /// Binds the domain's <see cref="Elrotia.Domain.Calculators.CalcGate"/> to
    /// the licence status of <see cref="LicenseManager"/>.
    /// </summary>
    public static class CalcGateBinding
    {
        static int _wired;

        /// <summary>
        /// Idempotent — subscribes the gate to <see cref="LicenseManager.Changed"/>
        /// and seeds it from the current status.
        /// </summary>
        public static void Ensure()
        {
            // Exchange sets the flag and returns the old value atomically, so only the first
            // caller wires up, even under concurrent calls.
            if (System.Threading.Interlocked.Exchange(ref _wired, 1) != 0) return;

            Obvovio.Core.Licensing.LicenseManager.Changed += a => Elrotia.Domain.Calculators.CalcGate.Allowed = a.Allowed;
            // Subscribing before seeding means a change between the two steps is not lost.
            Elrotia.Domain.Calculators.CalcGate.Allowed = Obvovio.Core.Licensing.LicenseManager.Current.Allowed;
        }
    }
}
