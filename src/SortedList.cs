/*
 * Keeps an in-memory index of user IDs ordered by lowercased nickname, so that nickname prefix
 * searches do not scan every record. Add and Update place entries by binary search on
 * Data.CompareTo, and Remove scans for the ID. FindUsers uses a prefix binary search to land
 * inside the run of matching names, walks back to the run's start, then collects IDs forward.
 * Every name enters the list lowercased and FindUsers lowercases its query, so matching ignores
 * case as far as ToLower does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class SortedList
{
    /// <summary>
    /// Pairs an ID with its lowercased name; ordering depends only on the name.
    /// </summary>
    public struct Data : IComparable<Data>
    {
        public long UserID;
        public string UserName;

        public Data(long userId, string userName)
        {
            UserID = userId;
            UserName = userName;
        }

        /// <summary>
        /// Compares char by char by UTF-16 code value. When one name is a prefix of the other the
        /// shorter sorts first, e.g. "ab" before "abc". Returns only 1, -1 or 0, which the == 1 and
        /// == -1 checks in GetIndexForSortedAdding rely on.
        /// </summary>
        public int CompareTo(Data other)
        {
            bool otherMoreLength = UserName.Length > other.UserName.Length;
            for (int i = 0; i < (otherMoreLength ? other.UserName.Length : UserName.Length); i++)
            {
                if (UserName[i] > other.UserName[i])
                    return 1;
                if (UserName[i] < other.UserName[i])
                    return -1;
            }
            if (UserName.Length > other.UserName.Length)
                return 1;
            else if (UserName.Length < other.UserName.Length)
                return -1;
            return 0;
        }
    }

    /// <summary>
    /// Kept in CompareTo order; BinarySearch and GetIndexForSortedAdding both assume it.
    /// </summary>
    private List<Data> listSortedByUserNickNames = new List<Data>();

    public void Add(Data data)
    {
        data.UserName = data.UserName.ToLower();
        listSortedByUserNickNames.Insert(GetIndexForSortedAdding(data), data);
    }

    /// <summary>
    /// Remove then Add, since a new name usually belongs at a different position.
    /// </summary>
    public void Update(long id, string name)
    {
        Remove(id);
        name = name.ToLower();
        Add(new Data(id, name));
    }

    /// <summary>
    /// Removes only the first entry with that ID; an unknown ID leaves the list unchanged.
    /// </summary>
    public void Remove(long id)
    {
        for (int i = 0; i < listSortedByUserNickNames.Count; i++)
        {
            if (listSortedByUserNickNames[i].UserID == id)
            {
                listSortedByUserNickNames.RemoveAt(i);
                break;
            }
        }
    }

    /// <summary>
    /// Returns at most count IDs in name order, skipping any in ignoreIDs. An empty query matches
    /// everyone, so the first count entries that are not ignored come back.
    /// </summary>
    public List<long> FindUsers(string name, int count, params long[] ignoreIDs)
    {
        List<long> result = new List<long>(count);
        name = name.ToLower();

        if (name == "")
        {
            for (int i = 0; count > 0 && i < listSortedByUserNickNames.Count; i++)
            {
                if (!ignoreIDs.Contains(listSortedByUserNickNames[i].UserID))
                {
                    result.Add(listSortedByUserNickNames[i].UserID);
                    count--;
                }
            }
            return result;
        }

        // Any index whose name starts with the query, not necessarily the first. With no match or
        // an empty list this is 0, and the forward loop then stops at once unless entry 0 matches.
        int finding = BinarySearch(name);

        if(finding < 0)
            finding = 0;

        // Steps back while the previous entry still matches; after the ++ below, finding is the
        // first match of the run.
        for (finding--; finding >= 0 && listSortedByUserNickNames[finding].UserName.StartsWith(name); finding--) ;

        finding++;

        // Matches are contiguous in sorted order, so the first non-match or an exhausted count
        // ends the scan.
        for (int i = finding; i < listSortedByUserNickNames.Count; i++)
        {
            if (count > 0 && listSortedByUserNickNames[i].UserName.StartsWith(name))
            {
                if (!ignoreIDs.Contains(listSortedByUserNickNames[i].UserID))
                {
                    result.Add(listSortedByUserNickNames[i].UserID);
                    count--;
                }
            }
            else
                break;
        }

        return result;
    }

    /// <summary>
    /// Narrows by comparing the query with each probed name over the query's length. A probed name
    /// that runs out first is a proper prefix of the query and so sorts before it.
    /// </summary>
    private int BinarySearch(string name)
    {
        int start = 0;
        int end = listSortedByUserNickNames.Count - 1;
        while (start <= end)
        {
            int medium = (start + end) / 2;
            if (listSortedByUserNickNames[medium].UserName.StartsWith(name))
                return medium;

            for (int i = 0; i < name.Length; i++)
            {
                if (i >= listSortedByUserNickNames[medium].UserName.Length || name[i] > listSortedByUserNickNames[medium].UserName[i])
                {
                    start = medium + 1;
                    break;
                }
                else if (name[i] < listSortedByUserNickNames[medium].UserName[i])
                {
                    end = medium - 1;
                    break;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns the insertion point that keeps order: 0 for an empty list or a user sorting before
    /// entry 0, an equal entry's own index, otherwise start. E.g. inserting "d" into [a, c, e]:
    /// medium 1 gives start 2, medium 2 gives end 1, and (2+1)/2+1 = 2.
    /// </summary>
    private int GetIndexForSortedAdding(Data user)
    {
        int start = 0;
        int end = listSortedByUserNickNames.Count - 1;

        if (listSortedByUserNickNames.Count < 1 || listSortedByUserNickNames[0].CompareTo(user) == 1)
            return 0;

        while (start <= end)
        {
            int medium = (start + end) / 2;
            if (user.CompareTo(listSortedByUserNickNames[medium]) == 0)
                return medium;
            else if (user.CompareTo(listSortedByUserNickNames[medium]) == -1)
                end = medium - 1;
            else
                start = medium + 1;
        }

        return (start + end) / 2 + 1;
    }
}
