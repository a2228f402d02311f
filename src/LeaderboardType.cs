/// <summary>
/// Leaderboard periods, byte-backed, from Daily at 0 to AllTime.
/// </summary>
public enum LeaderboardType : byte
{
    Daily, Weakly, Seasonly, AllTime
}
