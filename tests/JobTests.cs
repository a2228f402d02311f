/*
 * Drives the running server end to end. Each test opens loopback clients, builds messages with the
 * Datagram writer, reads replies with a BinaryReader, and then checks the static databases
 * directly. All tests share one server through the Server collection, which xUnit runs one test at
 * a time. Users and ratings created by one test therefore stay for the next, so the assertions
 * look up their own IDs instead of assuming empty tables. Client.Guest and Client.Registered hand
 * back a client that is already logged in, together with the UserData the server returned.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// One test a job, through the running server and a client on loopback.
[Collection("Server")]
public class JobTests
{
    [Fact]
    public void CheckVersion_TakesLaterMessagesOnlyAfterTheServersVersion()
    {
        using Client client = new Client();
        // Network.Version + 1 is a version the server does not have, so the boolean in its reply
        // is false.
        client.Send(ReceiveMessageType.CheckVersion, d => d.Write(Network.Version + 1));
        Assert.False(client.Expect(SendMessageType.CheckVersion).ReadBoolean());

        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Auto).Write(1L).Write("wrong"));
        client.ExpectNoAnswer();

        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Auto).Write(1L).Write("wrong"));
        client.Expect(SendMessageType.UnableToLogin);
    }

    [Fact]
    public void LoginAsGuest_CreatesAndKeepsANewGuest()
    {
        using Client client = Client.Guest(out UserData user);

        Assert.Equal(ProviderType.Guest, user.Provider);
        Assert.Matches("^Guest_[0-9]{8}$", user.Nickname);
        Assert.Equal(100, user.Coin);
        Assert.Equal(CountryCode.Unknown, user.CountryCode);
        // Reading back through UsersDatabase shows the guest was stored on the server, not only
        // echoed to the client.
        Assert.Equal(user.Nickname, UsersDatabase.FindUser(user.ID).Nickname);
    }

    [Fact]
    public void LoginAuto_NeedsTheSavedPassword()
    {
        using Client guest = Client.Guest(out UserData user);
        using Client client = new Client().ExpectNoAnswer();

        // Auto login carries the account ID and the password the server issued with the guest.
        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Auto).Write(user.ID).Write(user.Password));
        Assert.Equal(user.ID, client.Expect(SendMessageType.Logined).User().ID);

        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Auto).Write(user.ID).Write("wrong"));
        // A wrong password under Auto login is reported as UserDoesNotExist, not
        // WrongLoginOrPassword.
        Assert.Equal(LoginFailReason.UserDoesNotExist, (LoginFailReason)client.Expect(SendMessageType.UnableToLogin).ReadByte());
    }

    [Fact]
    public void Register_TurnsTheGuestIntoAnAccountWithAnUnusedLogin()
    {
        using Client client = Client.Registered("Registered", out UserData user);
        // The login is stored lowercased while the nickname keeps its case.
        Assert.Equal(("registered", "Registered", ProviderType.Login), (user.Login, user.Nickname, user.Provider));
        Assert.Equal("registered", UsersDatabase.FindUser(user.ID).Login);

        using Client other = Client.Guest(out _);
        // The login "registered" already belongs to the first account, so this registration is
        // refused with UsedLogin.
        other.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Register).Write("Other").Write("registered").Write("x"));
        Assert.Equal(LoginFailReason.UsedLogin, (LoginFailReason)other.Expect(SendMessageType.UnableToLogin).ReadByte());
    }

    [Fact]
    public void LoginWithPassword_LogsInAndRemovesTheGuest()
    {
        // The login below relies on Client.Registered leaving the account with login "owner" (the
        // lowercased nickname) and password "secret"; the connection is closed at once.
        Client.Registered("Owner", out UserData account).Dispose();
        using Client client = Client.Guest(out UserData guest);
        // One kill gives the guest a leaderboard entry, so the last assertion can show that the
        // entry is removed along with the guest.
        guest.Stats.KillCount = 1;
        client.Send(ReceiveMessageType.UpdateUser, d => d.Write(guest.Serialize()));

        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Login).Write("owner").Write("wrong"));
        Assert.Equal(LoginFailReason.WrongLoginOrPassword, (LoginFailReason)client.Expect(SendMessageType.UnableToLogin).ReadByte());

        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Login).Write("owner").Write("secret"));
        Assert.Equal(account.ID, client.Expect(SendMessageType.Logined).User().ID);
        // Logging in to an existing account deletes the guest that this connection was using.
        Assert.Null(UsersDatabase.FindUser(guest.ID));
        Assert.DoesNotContain(LeaderboardsDatabase.AllTimeLeaderboard, node => node.UserID == guest.ID);
    }

    [Theory]
    [InlineData(ProviderType.Facebook)]
    [InlineData(ProviderType.Google)]
    public void SignIn_WithACodeTheServiceDoesNotConfirm_IsInvalidSign(ProviderType provider)
    {
        using Client client = Client.Guest(out _);
        // A Facebook or Google sign-in carries a single code string; a code the service does not
        // confirm is answered with InvalidSign.
        client.Send(ReceiveMessageType.Login, d => d.Write((byte)provider).Write("unconfirmed-code"));
        Assert.Equal(LoginFailReason.InvalidSign, (LoginFailReason)client.Expect(SendMessageType.UnableToLogin).ReadByte());
    }

    [Fact]
    public void GetFreeCoin_GivesTenCoinsOnceAnHour()
    {
        using Client client = Client.Guest(out UserData user);

        client.Send(ReceiveMessageType.GetFreeCoin);
        Assert.Equal(user.Coin + 10, client.Expect(SendMessageType.GetFreeCoin).User().Coin);
        Assert.Equal(user.Coin + 10, UsersDatabase.FindUser(user.ID).Coin);

        // A second claim straight after the first gets no reply, and by the test's name no coins
        // either.
        client.Send(ReceiveMessageType.GetFreeCoin).ExpectNoAnswer();
    }

    [Fact]
    public void GetFriendInfo_ShowsTheReportedServerWhileOnline()
    {
        using Client asker = Client.Guest(out _);
        Client friend = Client.Guest(out UserData user);
        // ChangeServer records the server name the friend reports and sends no reply.
        friend.Send(ReceiveMessageType.ChangeServer, d => d.Write("eu-1")).ExpectNoAnswer();

        asker.Send(ReceiveMessageType.GetFriendInfo, d => d.Write(user.ID));
        BinaryReader info = asker.Expect(SendMessageType.GetFriendInfo);
        // Reply layout: ID, nickname, an int that is 1 here, the online flag, the reported server
        // name, then the country as one byte.
        Assert.Equal((user.ID, user.Nickname, 1, true, "eu-1", (byte)user.CountryCode),
            (info.ReadInt64(), info.Text(), info.ReadInt32(), info.ReadBoolean(), info.Text(), info.ReadByte()));

        friend.Dispose();
        // Running server frames after closing the friend lets the disconnect reach OnDisconnected,
        // which drops the friend from the online map.
        Server.RunFrames(300);
        asker.Send(ReceiveMessageType.GetFriendInfo, d => d.Write(user.ID));
        info = asker.Expect(SendMessageType.GetFriendInfo);
        // Skips the ID, nickname and int to reach the online flag.
        info.ReadInt64(); info.Text(); info.ReadInt32();
        Assert.False(info.ReadBoolean());
    }

    [Fact]
    public void FriendshipOfferThenAccept_MakesBothFriendsAndTellsBoth()
    {
        using Client offering = Client.Guest(out UserData offerer);
        using Client offered = Client.Guest(out UserData user);

        offering.Send(ReceiveMessageType.FriendshipOffer, d => d.Write(user.ID));
        Assert.Equal(offerer.ID, offered.Expect(SendMessageType.FriendshipOffer).ReadInt64());
        // While the offer is pending, the offered user's friend list holds the negated offerer ID.
        Assert.Contains(-offerer.ID, UsersDatabase.FindUser(user.ID).Friends);

        offered.Send(ReceiveMessageType.FriendshipAccept, d => d.Write(offerer.ID));
        // Acceptance tells both sides, each receiving the other's ID, and the negative entry is
        // replaced by plain IDs in both lists.
        Assert.Equal(user.ID, offering.Expect(SendMessageType.FriendshipAccept).ReadInt64());
        Assert.Equal(offerer.ID, offered.Expect(SendMessageType.FriendshipAccept).ReadInt64());
        Assert.Equal(new[] { offerer.ID }, UsersDatabase.FindUser(user.ID).Friends);
        Assert.Equal(new[] { user.ID }, UsersDatabase.FindUser(offerer.ID).Friends);
    }

    /// <summary>
    /// Sends an offer and takes the offered client's notice off its queue, so later Expect calls
    /// see only newer messages.
    /// </summary>
    static void Offer(Client offering, Client offered, long offeredID)
    {
        offering.Send(ReceiveMessageType.FriendshipOffer, d => d.Write(offeredID));
        offered.Expect(SendMessageType.FriendshipOffer);
    }

    [Fact]
    public void FriendshipReject_RemovesTheOffer()
    {
        using Client offering = Client.Guest(out UserData offerer);
        using Client offered = Client.Guest(out UserData user);
        Offer(offering, offered, user.ID);

        // Rejecting sends no reply and leaves no entry, the negative offer included.
        offered.Send(ReceiveMessageType.FriendshipReject, d => d.Write(offerer.ID)).ExpectNoAnswer();
        Assert.Empty(UsersDatabase.FindUser(user.ID).Friends);
    }

    [Fact]
    public void RemoveFriend_EmptiesBothListsAndTellsBoth()
    {
        using Client first = Client.Guest(out UserData one);
        using Client second = Client.Guest(out UserData two);
        Offer(first, second, two.ID);
        second.Send(ReceiveMessageType.FriendshipAccept, d => d.Write(one.ID));
        first.Expect(SendMessageType.FriendshipAccept);
        second.Expect(SendMessageType.FriendshipAccept);

        first.Send(ReceiveMessageType.RemoveFriend, d => d.Write(two.ID));
        // Removal by one side tells both, each receiving the other's ID.
        Assert.Equal(one.ID, second.Expect(SendMessageType.RemoveFriend).ReadInt64());
        Assert.Equal(two.ID, first.Expect(SendMessageType.RemoveFriend).ReadInt64());
        Assert.Empty(UsersDatabase.FindUser(one.ID).Friends);
        Assert.Empty(UsersDatabase.FindUser(two.ID).Friends);
    }

    [Fact]
    public void UpdateUser_KeepsTheUserAndRatesItsNewKills()
    {
        using Client client = Client.Guest(out UserData user);
        // A second guest whose ID the later update borrows; it is disconnected at once.
        Client.Guest(out UserData other).Dispose();
        user.Coin = 500;
        user.Stats.KillCount = 4;

        client.Send(ReceiveMessageType.UpdateUser, d => d.Write(user.Serialize())).ExpectNoAnswer();
        Assert.Equal(500, UsersDatabase.FindUser(user.ID).Coin);
        // The four kills give this new guest an all-time rating of 4.
        Assert.Equal(4, LeaderboardsDatabase.AllTimeLeaderboard.Single(node => node.UserID == user.ID).Rating);

        user.ID = other.ID;
        client.Send(ReceiveMessageType.UpdateUser, d => d.Write(user.Serialize())).ExpectNoAnswer();
        // A record sent under another user's ID does not overwrite that user: other keeps its
        // starting 100 coins.
        Assert.Equal(100, UsersDatabase.FindUser(other.ID).Coin);
    }

    [Fact]
    public void GetUserInfo_HidesLoginAndPassword()
    {
        using Client asker = Client.Guest(out _);
        using Client client = Client.Guest(out UserData user);
        client.Send(ReceiveMessageType.ChangeServer, d => d.Write("us-2")).ExpectNoAnswer();

        asker.Send(ReceiveMessageType.GetUserInfo, d => d.Write(user.ID));
        BinaryReader info = asker.Expect(SendMessageType.GetUserInfo);
        // The reply starts with the online flag and server name; then comes the user record, with
        // login and password blanked.
        Assert.Equal((true, "us-2"), (info.ReadBoolean(), info.Text()));
        UserData shown = info.User();
        Assert.Equal((user.ID, user.Nickname, "", ""), (shown.ID, shown.Nickname, shown.Login, shown.Password));
    }

    [Fact]
    public void GetLeaderboard_GivesOwnPlaceAndTheTopInOrder()
    {
        using Client second = Client.Registered("Second", out UserData two);
        using Client first = Client.Registered("First", out UserData one);
        two.Stats.KillCount = 1000;
        one.Stats.KillCount = 2000;
        second.Send(ReceiveMessageType.UpdateUser, d => d.Write(two.Serialize())).ExpectNoAnswer();
        first.Send(ReceiveMessageType.UpdateUser, d => d.Write(one.Serialize())).ExpectNoAnswer();

        second.Send(ReceiveMessageType.GetLeaderboard, d => d.Write((byte)LeaderboardType.AllTime));
        BinaryReader board = second.Expect(SendMessageType.GetLeaderboard);
        // After the type byte come the asker's place and rating, here 2 and 1000, and then the
        // table size.
        Assert.Equal((LeaderboardType.AllTime, 2, 1000), ((LeaderboardType)board.ReadByte(), board.ReadInt32(), board.ReadInt32()));
        Assert.Equal(LeaderboardsDatabase.AllTimeLeaderboard.Count, board.ReadInt32());
        Assert.Equal((one.ID, 2000, "First"), (board.ReadInt64(), board.ReadInt32(), board.Text()));
        // Skips the one byte that ends each entry after its nickname.
        board.ReadByte();
        Assert.Equal((two.ID, 1000, "Second"), (board.ReadInt64(), board.ReadInt32(), board.Text()));
    }

    [Fact]
    public void SendFeedback_IsKeptInTheFeedbacksFile()
    {
        using Client client = Client.Guest(out UserData user);
        client.Send(ReceiveMessageType.SendFeedback, d => d.Write(4).Write("Nice game")).ExpectNoAnswer();

        using BinaryReader file = new BinaryReader(File.OpenRead("FeedbacksDatabase.mdl"));
        // Skips the eight-byte ID counter at the head of the file.
        file.ReadInt64();
        while (true)
        {
            // Records are read in order until one from this account turns up. Each is ID, account
            // ID, int stars and a BinaryWriter string, as FeedbacksDatabase.AddFeedback writes
            // them. If no record matches, ReadInt64 throws at the end of the file and the test
            // fails.
            long id = file.ReadInt64(), accountID = file.ReadInt64();
            (int star, string message) = (file.ReadInt32(), file.ReadString());
            if (accountID == user.ID)
            {
                Assert.Equal((4, "Nice game"), (star, message));
                return;
            }
        }
    }

    [Fact]
    public void FindUserByName_FindsNicknamesStartingWithTheTextButNotTheAsker()
    {
        using Client asker = Client.Registered("Finder_1", out _);
        Client.Registered("finder_2", out UserData two).Dispose();
        Client.Registered("FINDER_3", out UserData three).Dispose();
        Client.Registered("Findest", out _).Dispose();

        // Matching ignores case and needs the text at the start of the nickname: finder_2 and
        // FINDER_3 match fInDeR, Findest does not, and the asker's own Finder_1 is left out,
        // giving 2.
        asker.Send(ReceiveMessageType.FindUserByName, d => d.Write("fInDeR"));
        BinaryReader found = asker.Expect(SendMessageType.FindUsersByName);
        Assert.Equal(2, found.ReadInt32());
        // The IDs are sorted on both sides because the reply's order is not checked.
        Assert.Equal(new[] { two.ID, three.ID }.OrderBy(id => id), new[] { found.User().ID, found.User().ID }.OrderBy(id => id));
    }

    [Fact]
    public void ADayPassing_MovesBonusesOn_RewardsTheDailyTopAndRemovesIdleGuests()
    {
        using Client client = Client.Guest(out UserData active);
        Client.Guest(out UserData idle).Dispose();
        Client.Guest(out UserData resting).Dispose();
        Client.Guest(out UserData rewarded).Dispose();
        active.DailyBonus = -2;
        UsersDatabase.UpdateUser(active);
        // Eight rewards are queued beforehand; the count is still 8 afterwards, so this runner-up
        // on the daily table gets no daily reward added.
        rewarded.Rewards.AddRange(Enumerable.Repeat(RewardType.Leaderboard_Weekly_1, 8));
        UsersDatabase.UpdateUser(rewarded);
        // Stores a Unix-seconds timestamp at offset 175 of each guest's stored record: 29 days
        // back for idle, which is removed, and 2 days back for resting, which is kept.
        UsersDatabase.Write(BitConverter.GetBytes(DateTime.Now.AddDays(-29).TimeToUnix()), UsersDatabase.GetUserIndex(idle.ID) + 175);
        UsersDatabase.Write(BitConverter.GetBytes(DateTime.Now.AddDays(-2).TimeToUnix()), UsersDatabase.GetUserIndex(resting.ID) + 175);
        // Ratings far above the other tests' (at most 2000) put these two first and second on the
        // daily table.
        LeaderboardsDatabase.AddRating(active.ID, 1000000);
        LeaderboardsDatabase.AddRating(rewarded.ID, 999999);

        // Saves yesterday's day number. Example: with TimeToUnix at 1,700,000,000, integer
        // division by 86400 gives 19675 and the stored value is 19674, so a newly added
        // TimeBehaviour finds a day has passed.
        PlayerPrefs.SetInt("Time_Day", DateTime.Now.TimeToUnix() / 86400 - 1);
        new GameObject("Time").AddComponent<TimeBehaviour>();

        // The online client is sent the updated user as an UpdateUser message.
        UserData updated = client.Expect(SendMessageType.UpdateUser).User();
        Assert.Equal(3, updated.DailyBonus);
        Assert.Contains(RewardType.Leaderboard_Daily_1, UsersDatabase.FindUser(active.ID).Rewards);
        // The daily table is emptied after its rewards are given.
        Assert.Equal(0, LeaderboardsDatabase.DailyLeaderboard.Count);
        Assert.Null(UsersDatabase.FindUser(idle.ID));
        Assert.NotNull(UsersDatabase.FindUser(resting.ID));
        Assert.Equal(8, UsersDatabase.FindUser(rewarded.ID).Rewards.Count);
    }

    [Fact]
    public void TargetFPS_SetsTheFrameRate()
    {
        // Resetting first means the 60 can only come from the new TargetFPS component, which
        // RunFrame gives its first frame before the check.
        Application.targetFrameRate = -1;
        new GameObject("FPS").AddComponent<TargetFPS>();
        PlayerLoop.RunFrame();
        Assert.Equal(60, Application.targetFrameRate);
    }
}
