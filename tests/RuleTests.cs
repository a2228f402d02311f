/*
 * Checks rules the server's parts must keep: prefix search in SortedList after adds, renames and
 * removals, a fixed-size UserData round trip, UsersDatabase lookups after a removal, leaderboard
 * order across a new LeaderboardsDatabase component, and a connection that drops malformed
 * messages. The tests share static databases, so each names its users with its own prefix and
 * filters shared results to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The rules that the jobs rest on.
[Collection("Server")]
public class RuleTests
{
    [Fact]
    public void SortedList_FindsByPrefixWhateverTheOrderOfAddingRenamingAndRemoving()
    {
        SortedList list = new SortedList();
        string[] names = { "mike", "Alice", "bob", "alina", "Al", "zoe", "albert", "bo" };
        for (int i = 0; i < names.Length; i++)
            list.Add(new SortedList.Data(i, names[i]));
        // Renaming zoe (5) to Alfred and removing alina (3) leaves Alice 1, Al 4, Alfred 5 and
        // albert 6 under "AL", so search ignores case and follows renames.
        list.Update(5, "Alfred");
        list.Remove(3);

        Assert.Equal(new long[] { 1, 4, 5, 6 }, list.FindUsers("AL", 10).OrderBy(id => id));
        Assert.Equal(new long[] { 2, 7 }, list.FindUsers("b", 10).OrderBy(id => id));
        // bo (7) is shorter than the prefix bob, so only bob (2) matches.
        Assert.Equal(new long[] { 2 }, list.FindUsers("bob", 10));
        Assert.Empty(list.FindUsers("zoe", 10));
        Assert.Empty(list.FindUsers("c", 10));
        // The test expects a third argument of 1 to leave ID 1 out, so three of the four "al"
        // matches remain, within the limit of 3.
        Assert.Equal(3, list.FindUsers("al", 3, 1).Count);
        Assert.DoesNotContain(1L, list.FindUsers("al", 10, 1));
    }

    [Fact]
    public void UserData_ComesBackFromSerializeFieldForField()
    {
        UserData user = new UserData().Init(42, ProviderType.Login, "login", "password", "Nick", CountryCode.AM);
        user.Friends.AddRange(new long[] { 7, -8 });
        user.Skins[3] = DateTime.Now.AddDays(3);
        user.AddWeapon(200);
        (user.Stats.KillCount, user.Stats.GameTime, user.Achievements, user.DailyBonus) = (5, 600, 9, -3);
        user.Rewards.Add(RewardType.DailyQuest_2);
        user.Cases[4] = 2;
        user.SupportUsAppStore = true;

        byte[] bytes = user.Serialize();
        UserData copy = UserData.Deserialize(bytes);

        // The length must equal DataSize whatever the lists hold, and re-serializing the copy must
        // give identical bytes.
        Assert.Equal(UserData.DataSize, bytes.Length);
        Assert.Equal(bytes, copy.Serialize());
        // Coin 100, weapon 1 and RequireFeedback true are not set here; they are what Init is
        // expected to leave.
        Assert.Equal((42L, ProviderType.Login, "login", "password", "Nick", 100, CountryCode.AM),
            (copy.ID, copy.Provider, copy.Login, copy.Password, copy.Nickname, copy.Coin, copy.CountryCode));
        Assert.Equal(user.Friends, copy.Friends);
        // Skins compare in Unix time because DateTime.Now carries finer detail; an unset slot must
        // return as UnixToTime(int.MaxValue).
        Assert.Equal(user.Skins[3].TimeToUnix(), copy.Skins[3].TimeToUnix());
        Assert.Equal(CustomExpandedMethods.UnixToTime(int.MaxValue), copy.Skins[0]);
        Assert.True(copy.HasWeapon(200) && copy.HasWeapon(1) && !copy.HasWeapon(2));
        Assert.Equal((5, 600, 9, (sbyte)-3), (copy.Stats.KillCount, copy.Stats.GameTime, copy.Achievements, copy.DailyBonus));
        Assert.Equal(user.Rewards, copy.Rewards);
        Assert.Equal(user.Quests, copy.Quests);
        Assert.Equal(user.Cases, copy.Cases);
        Assert.Equal((true, false, true), (copy.RequireFeedback, copy.SupportUsGooglePlay, copy.SupportUsAppStore));
    }

    [Fact]
    public void UsersDatabase_FindsEveryOtherUserAfterOneIsRemoved()
    {
        List<UserData> users = Enumerable.Range(0, 5).Select(i => new UserData().Init(UsersDatabase.GenerateID, ProviderType.Guest, "guest", "p", "Removal_" + i, CountryCode.Unknown)).ToList();
        users.ForEach(UsersDatabase.AddUser);

        UsersDatabase.RemoveUser(users[2].ID);
        // A second removal of the same ID must not disturb the other four users.
        UsersDatabase.RemoveUser(users[2].ID);

        Assert.Null(UsersDatabase.FindUser(users[2].ID));
        foreach (UserData user in users.Where(user => user != users[2]))
            Assert.Equal(user.Nickname, UsersDatabase.FindUser(user.ID).Nickname);
        // Lower-case "removal_" must still find the four remaining Removal_ names.
        Assert.Equal(4, UsersDatabase.FindUsersByName("removal_").Count);
    }

    [Fact]
    public void Leaderboards_ComeBackInOrderAfterARestart()
    {
        UserData[] users = Enumerable.Range(0, 3).Select(i => new UserData().Init(UsersDatabase.GenerateID, ProviderType.Guest, "guest", "p", "Rated_" + i, CountryCode.Unknown)).ToArray();
        foreach (UserData user in users)
            UsersDatabase.AddUser(user);
        LeaderboardsDatabase.AddRating(users[0].ID, 2);
        LeaderboardsDatabase.AddRating(users[1].ID, 5);
        LeaderboardsDatabase.AddRating(users[2].ID, 2);
        // User 0 totals 2 + 1 = 3, so the all-time board reads 5, 3, 2 for these users.
        LeaderboardsDatabase.AddRating(users[0].ID, 1);
        Func<Leaderboard, (long, int)[]> read = board => board.Select(node => (node.UserID, node.Rating)).ToArray();
        var before = new[] { LeaderboardsDatabase.DailyLeaderboard, LeaderboardsDatabase.WeeklyLeaderboard, LeaderboardsDatabase.SeasonlyLeaderboard, LeaderboardsDatabase.AllTimeLeaderboard }.Select(read).ToArray();
        Assert.Equal(new[] { (users[1].ID, 5), (users[0].ID, 3), (users[2].ID, 2) }, before[3].Where(node => users.Any(user => user.ID == node.Item1)));

        // All four boards read after this new component must match those read before, in order.
        new GameObject("Restarted").AddComponent<LeaderboardsDatabase>();

        var after = new[] { LeaderboardsDatabase.DailyLeaderboard, LeaderboardsDatabase.WeeklyLeaderboard, LeaderboardsDatabase.SeasonlyLeaderboard, LeaderboardsDatabase.AllTimeLeaderboard }.Select(read).ToArray();
        Assert.Equal(before, after);
    }

    [Fact]
    public void MalformedMessages_AreDroppedAndTheConnectionGoesOn()
    {
        using Client client = Client.Guest(out UserData user);
        user.Coin = 999;
        byte[] data = user.Serialize();
        // Captured output makes anything printed while handling the bad messages fail the test.
        TextWriter output = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);

        // Declares the full UserData length but sends only 100 bytes; the stored Coin must stay
        // 100, not 999.
        client.Send(ReceiveMessageType.UpdateUser, d => d.Write(data.Length).Write(data[..100], 4)).ExpectNoAnswer();
        client.Send((ReceiveMessageType)200).ExpectNoAnswer();
        client.Send(ReceiveMessageType.GetFriendInfo, d => d.Write(1)).ExpectNoAnswer();

        Console.SetOut(output);
        Assert.Equal(100, UsersDatabase.FindUser(user.ID).Coin);
        Assert.Equal("", printed.ToString());
    }
}
