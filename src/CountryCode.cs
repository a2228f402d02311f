/// <summary>
/// Country tags on users, with Unknown at 0 as the enum default.
/// </summary>
public enum CountryCode : byte
{
    Unknown, US, RU, AM
}
