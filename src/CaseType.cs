/// <summary>
/// Rarity tiers, byte-backed, ordered from Normal at 0 to Legendary.
/// </summary>
public enum CaseType : byte
{
    Normal, Unusual, Rare, Epic, Legendary
}
