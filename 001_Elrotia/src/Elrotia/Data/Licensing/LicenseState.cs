namespace Elrotia.Data.Licensing;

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
    Invalid
}
