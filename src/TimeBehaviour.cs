/*
 * Once a second, compares the TimeToUnix value divided by 86400 and by 604800, and the calendar
 * month, with the last values handled, and runs a rollover for each one that changed. A new day
 * advances every user's daily bonus and quests, then rewards the daily top 50. A new week or month
 * rewards the weekly or seasonal top 50. After each rollover that leaderboard is cleared and saved
 * and the new value goes to PlayerPrefs, so a restart does not repeat it. Guest accounts found
 * idle during the daily pass are removed only at the end of the tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TimeBehaviour : MonoBehaviour
{
    /// <summary>
    /// Last period values handled; each tick compares them with freshly computed ones.
    /// </summary>
    private int Day;
    private int Week;
    private int Season;

    private void Awake()
    {
        // Defaults are the current period, so a first run records it without triggering a
        // rollover.
        Day = PlayerPrefs.GetInt("Time_Day", DateTime.Now.TimeToUnix() / 86400);
        Week = PlayerPrefs.GetInt("Time_Week", DateTime.Now.TimeToUnix() / 604800);
        Season = PlayerPrefs.GetInt("Time_Season", DateTime.Now.Month);

        StartCoroutine(TimeCoroutine());
    }

    private IEnumerator TimeCoroutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(1f);

            int day = DateTime.Now.TimeToUnix() / 86400;
            int week = DateTime.Now.TimeToUnix() / 604800;
            int season = DateTime.Now.Month;

            // Collected rather than removed at once, since UsersDatabase.Foreach walks records by
            // position and RemoveUser shifts later records down.
            List<long> usersToRemove = new List<long>();

            if (Day != day)
            {
                UsersDatabase.Foreach((UserData user) =>
                {
                    sbyte preDailyBonus = user.DailyBonus;
                    // A negative value -n becomes (n+1) % 6, e.g. -2 becomes 3 and -5 becomes 0;
                    // any other value becomes 1. The result differs from the old value in every
                    // case except an old value of 1.
                    user.DailyBonus = (sbyte)(user.DailyBonus < 0 ? (-user.DailyBonus + 1) % 6 : 1);

                    if (preDailyBonus != user.DailyBonus)
                    {
                        user.ResetQuests();
                        Network.SendUpdateUser(user);
                    }
                    else
                    {
                        // Only users whose bonus stayed at 1 reach here; guests idle for over
                        // 40320 minutes (28 days) are queued for removal.
                        if (user.Provider == ProviderType.Guest && (DateTime.Now - user.LastActionTime).TotalMinutes > 40320)
                            usersToRemove.Add(user.ID);
                    }
                });

                // Ranks count from 1 in leaderboard order: rank 1 gets the first tier, ranks 2 to
                // 10 the second, 11 to 50 the third, and later entries nothing.
                int top = 0;
                foreach (var node in LeaderboardsDatabase.DailyLeaderboard)
                {
                    top++;
                    if (top > 50) break;
                    UserData user = UsersDatabase.FindUser(node.UserID);
                    // The cap of 8 matches the fixed 8-byte rewards block in UserData.Serialize.
                    if (user.Rewards.Count < 8)
                        user.Rewards.Add(top > 10 ? RewardType.Leaderboard_Daily_3 : top > 1 ? RewardType.Leaderboard_Daily_2 : RewardType.Leaderboard_Daily_1);
                    Network.SendUpdateUser(user);
                    UsersDatabase.UpdateUser(user);
                }

                LeaderboardsDatabase.DailyLeaderboard.Clear();
                Day = day;
                PlayerPrefs.SetInt("Time_Day", Day);
                LeaderboardsDatabase.SaveLeaderboards();
            }

            if (Week != week)
            {
                int top = 0;
                foreach (var node in LeaderboardsDatabase.WeeklyLeaderboard)
                {
                    top++;
                    if (top > 50) break;
                    UserData user = UsersDatabase.FindUser(node.UserID);
                    if (user.Rewards.Count < 8)
                        user.Rewards.Add(top > 10 ? RewardType.Leaderboard_Weekly_3 : top > 1 ? RewardType.Leaderboard_Weekly_2 : RewardType.Leaderboard_Weekly_1);
                    Network.SendUpdateUser(user);
                    UsersDatabase.UpdateUser(user);
                }

                LeaderboardsDatabase.WeeklyLeaderboard.Clear();
                Week = week;
                PlayerPrefs.SetInt("Time_Week", Week);
                LeaderboardsDatabase.SaveLeaderboards();
            }

            if (Season != season)
            {
                int top = 0;
                foreach (var node in LeaderboardsDatabase.SeasonlyLeaderboard)
                {
                    top++;
                    if (top > 50) break;
                    UserData user = UsersDatabase.FindUser(node.UserID);
                    if (user.Rewards.Count < 8)
                        user.Rewards.Add(top > 10 ? RewardType.Leaderboard_Seasonly_3 : top > 1 ? RewardType.Leaderboard_Seasonly_2 : RewardType.Leaderboard_Seasonly_1);
                    Network.SendUpdateUser(user);
                    UsersDatabase.UpdateUser(user);
                }

                LeaderboardsDatabase.SeasonlyLeaderboard.Clear();
                Season = season;
                PlayerPrefs.SetInt("Time_Season", Season);
                LeaderboardsDatabase.SaveLeaderboards();
            }

            // Runs only after every rollover has finished iterating users and leaderboards.
            for (int i = usersToRemove.Count - 1; i >= 0; i--)
                UsersDatabase.RemoveUser(usersToRemove[i]);
        }
    }
}
