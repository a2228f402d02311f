/*
 * Keeps four rating tables (daily, weekly, seasonly, all-time) in static fields and mirrors them
 * to one binary file. Every LeaderboardsDatabase.AddRating or RemoveUser applies the change to all
 * four tables and then rewrites the whole file. For each table, in that fixed order, the file
 * holds an int count followed by pairs of user ID and rating. Awake empties the tables and replays
 * those pairs through Leaderboard.AddRating, which rebuilds the descending order.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Leaderboard : IEnumerable<Leaderboard.Node>
{
    public class Node
    {
        public long UserID;
        public int Rating;
    }

    private List<Node> nodes = new List<Node>();

    public int Count { get { return nodes.Count; } }

    public void Clear()
    {
        nodes.Clear();
    }

    public void AddRating(long userID, int delta)
    {
        // A user not yet on the table gets a new node with rating 0, so the delta becomes its
        // rating; the node is taken out first so it can be reinserted at its new place.
        Node node = nodes.Find(other => other.UserID == userID) ?? new Node { UserID = userID };
        nodes.Remove(node);
        node.Rating += delta;

        // The node goes in before the first node with a strictly lower rating, so among equal
        // ratings the earlier ones stay ahead. Example: ratings 50, 30, 20 plus a newcomer at +30
        // gives index 2, so the order is 50, 30, 30(new), 20. When no node is lower, FindIndex
        // gives -1 and the node is appended.
        int index = nodes.FindIndex(other => other.Rating < node.Rating);
        nodes.Insert(index < 0 ? nodes.Count : index, node);
    }

    public void Remove(long userID)
    {
        nodes.RemoveAll(node => node.UserID == userID);
    }

    public IEnumerator<Node> GetEnumerator()
    {
        return nodes.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}

public class LeaderboardsDatabase : MonoBehaviour
{
    const string FileName = "LeaderboardsDatabase.mdl";

    public static Leaderboard DailyLeaderboard = new Leaderboard();
    public static Leaderboard WeeklyLeaderboard = new Leaderboard();
    public static Leaderboard SeasonlyLeaderboard = new Leaderboard();
    public static Leaderboard AllTimeLeaderboard = new Leaderboard();

    static Leaderboard[] Leaderboards
    {
        // Builds a new array on each get, but of the same four shared instances; this order fixes
        // the layout of the file for both reading and writing.
        get { return new[] { DailyLeaderboard, WeeklyLeaderboard, SeasonlyLeaderboard, AllTimeLeaderboard }; }
    }

    private void Awake()
    {
        foreach (Leaderboard leaderboard in Leaderboards)
            leaderboard.Clear();

        // Without a file the tables simply stay empty.
        if (!File.Exists(FileName))
            return;

        using (BinaryReader reader = new BinaryReader(File.OpenRead(FileName)))
            foreach (Leaderboard leaderboard in Leaderboards)
                for (int count = reader.ReadInt32(); count > 0; count--)
                    leaderboard.AddRating(reader.ReadInt64(), reader.ReadInt32());
    }

    public static void AddRating(long userID, int delta)
    {
        // The early return also keeps users who gained nothing off the tables, since
        // Leaderboard.AddRating would otherwise add them with rating 0.
        if (delta == 0)
            return;

        foreach (Leaderboard leaderboard in Leaderboards)
            leaderboard.AddRating(userID, delta);

        SaveLeaderboards();
    }

    public static void RemoveUser(long userID)
    {
        foreach (Leaderboard leaderboard in Leaderboards)
            leaderboard.Remove(userID);

        SaveLeaderboards();
    }

    public static void SaveLeaderboards()
    {
        // File.Create truncates, so each save replaces the whole file with the current tables.
        using (BinaryWriter writer = new BinaryWriter(File.Create(FileName)))
            foreach (Leaderboard leaderboard in Leaderboards)
            {
                writer.Write(leaderboard.Count);
                foreach (Leaderboard.Node node in leaderboard)
                {
                    writer.Write(node.UserID);
                    writer.Write(node.Rating);
                }
            }
    }
}
