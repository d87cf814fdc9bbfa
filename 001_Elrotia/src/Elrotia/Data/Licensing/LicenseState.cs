/*
 * Outcomes of a license check; only Valid and NotRequired allow calculations.
 */
namespace Elrotia.Data.Licensing;

internal enum LicenseState
{
    NotRequired,
    Valid,
    NoKey,
    Revoked,
    Expired,
    Unknown,
    MachineLimit,
    Offline,
    Invalid
}
