/*
 * Lists license states, numbered implicitly from zero in declaration order.
 */
namespace Obvovio.Core.Licensing
{
    public enum LicenseState
    {
        NotRequired,
        Valid,
        NoKey,
        Revoked,
        Expired,
        Unknown,
        MachineLimit,
        Offline,
        Invalid,
        NoModule,
        /// <summary>
        /// Aliases share values, so Active equals Valid and Unlicensed equals NoKey.
        /// </summary>
        Active = Valid,
        Unlicensed = NoKey
    }
}
