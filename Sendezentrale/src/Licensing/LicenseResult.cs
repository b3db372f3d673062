namespace Licensing;

public enum LicenseResult
{
    /// <summary>
    /// Valid is 0; the other values are reasons for rejection.
    /// </summary>
    Valid = 0,
    Missing = 1,
    Unreadable = 2,
    WrongProduct = 3,
    Forged = 4,
}
