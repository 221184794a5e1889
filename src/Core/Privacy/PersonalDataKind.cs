namespace MelbeNor.Core.Privacy;

/// <summary>
/// Account was appended last, so its value is 6.
/// </summary>
internal enum PersonalDataKind
{
    Email,
    Iban,
    Card,
    NationalId,
    Phone,
    Ipv4,
    // New kinds go at the end so the existing values do not move.
    Account
}
