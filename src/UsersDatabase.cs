/*
 * Stores all users in one binary file. Bytes 0 to 7 hold the user count, bytes 8 to 15 the next ID
 * to issue, and fixed-size UserData records follow from offset 16 in ascending ID order. Lookups
 * by ID binary-search the records on disk and lookups by login scan them. Name searches go through
 * a SortedList that Awake builds from the file and that each add, rename and removal keeps in
 * step. Every Read and Write opens the file, seeks, and closes it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

public class UsersDatabase : MonoBehaviour
{
    /// <summary>
    /// Static and shared by all callers; it lives only in memory and is rebuilt from the file in
    /// Awake.
    /// </summary>
    static SortedList sortedList = new SortedList();
    /// <summary>
    /// Read from the file header on every access.
    /// </summary>
    public static long Count
    {
        get
        {
            byte[] buff = Read(0, 8);
            return BitConverter.ToInt64(buff, 0);
        }
    }

    /// <summary>
    /// Returns the stored value and writes it back incremented, so every read uses up an ID; a new
    /// file starts at 1.
    /// </summary>
    public static long GenerateID
    {
        get
        {
            byte[] buff = Read(8, 8);
            long result = BitConverter.ToInt64(buff, 0);
            Write(BitConverter.GetBytes(result + 1), 8);
            return result;
        }
    }

    private void Awake()
    {
        // A new file gets a header of count 0 and next ID 1 before anything reads it.
        if (!File.Exists("UsersDatabase.mdl"))
        {
            Write(BitConverter.GetBytes(0L), 0); //count
            Write(BitConverter.GetBytes(1L), 8); // generate id
        }

        Foreach((UserData user) => { sortedList.Add(new SortedList.Data(user.ID, user.Nickname)); });
    }

    /// <summary>
    /// Appends after the last record. GetUserIndex relies on ascending IDs, so users must be added
    /// in the order their IDs were generated.
    /// </summary>
    public static void AddUser(UserData user)
    {
        long count = Count;
        Write(user.Serialize(), 16 + count * UserData.DataSize);
        Write(BitConverter.GetBytes(count + 1), 0);
        sortedList.Add(new SortedList.Data(user.ID, user.Nickname));
    }

    public static void UpdateUser(UserData user)
    {
        // A byte offset into the file, not a record number.
        long index = GetUserIndex(user.ID);
        if (index != -1)
        {
            // Passing a long selects the offset overload of GetUser.
            UserData preUser = GetUser(index);

            if (user.Nickname != preUser.Nickname)
                sortedList.Update(user.ID, user.Nickname);

            Write(user.Serialize(), index);
        }
    }

    /// <summary>
    /// Shifts every later record one slot back, truncates the file, then lowers the count. E.g.
    /// with 3 users and the second removed, quantity is 16 + 2×581 = 1178, the record at 1178 moves
    /// to 597, and the file is cut to 1178 bytes. The ID order is kept.
    /// </summary>
    public static void RemoveUser(long id)
    {
        long count = Count;
        long index = GetUserIndex(id);
        if (index != -1)
        {
            long quantity = 16 + (count - 1) * UserData.DataSize;
            while (index < quantity)
            {
                Write(Read(index + UserData.DataSize, UserData.DataSize), index);
                index += UserData.DataSize;
            }
            using (FileStream fileStream = new FileStream("UsersDatabase.mdl", FileMode.OpenOrCreate))
                fileStream.SetLength(quantity);

            Write(BitConverter.GetBytes(count - 1), 0);
            sortedList.Remove(id);
            LeaderboardsDatabase.RemoveUser(id);
        }
    }

    /// <summary>
    /// Returns at most 10 users whose nicknames start with name, ignoring case through SortedList.
    /// </summary>
    public static List<UserData> FindUsersByName(string name, params long[] ignoreIDs)
    {
        List<long> values = sortedList.FindUsers(name, 10, ignoreIDs);
        List<UserData> results = new List<UserData>(values.Count);

        foreach (long value in values)
        {
            results.Add(FindUser(value));
        }

        return results;
    }

    public static UserData FindUser(long id)
    {
        long index = GetUserIndex(id);
        if (index != -1)
        {
            return UserData.Deserialize(Read(index, UserData.DataSize));
        }
        return null;
    }

    /// <summary>
    /// Takes a record number and reads from offset 16 + i × DataSize.
    /// </summary>
    public static UserData GetUser(int i)
    {
        return UserData.Deserialize(Read(16 + i * UserData.DataSize, UserData.DataSize));
    }

    /// <summary>
    /// Takes a byte offset, as returned by GetUserIndex.
    /// </summary>
    public static UserData GetUser(long index)
    {
        return UserData.Deserialize(Read(index, UserData.DataSize));
    }

    /// <summary>
    /// Scans records in file order, reading only the login length at +9 and its bytes at +13. The
    /// first record whose login matches decides the result, and a wrong password returns null
    /// without looking further.
    /// </summary>
    public static UserData Login(string login, string password)
    {
        long count = 16 + Count * UserData.DataSize;
        for (long i = 16; i < count; i += UserData.DataSize)
        {
            byte[] buff = Read(i + 9, 4);
            int len = BitConverter.ToInt32(buff, 0);
            buff = Read(i + 13, len);
            if (System.Text.Encoding.UTF8.GetString(buff) == login)
            {
                buff = Read(i + 59, 4);
                len = BitConverter.ToInt32(buff, 0);
                buff = Read(i + 63, len);
                if (System.Text.Encoding.UTF8.GetString(buff) == password)
                {
                    return UserData.Deserialize(Read(i, UserData.DataSize));
                }
                break;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same scan as Login but matches the login alone.
    /// </summary>
    public static UserData AlternateLogin(string login)
    {
        long count = 16 + Count * UserData.DataSize;
        for (long i = 16; i < count; i += UserData.DataSize)
        {
            byte[] buff = Read(i + 9, 4);
            int len = BitConverter.ToInt32(buff, 0);
            buff = Read(i + 13, len);
            if (System.Text.Encoding.UTF8.GetString(buff).Equals(login))
            {
                return UserData.Deserialize(Read(i, UserData.DataSize));
            }
        }
        return null;
    }

    /// <summary>
    /// Returns true when no record has this login, that is, when the login is still free.
    /// </summary>
    public static bool CheckLogin(string login)
    {
        long count = 16 + Count * UserData.DataSize;
        for (long i = 16; i < count; i += UserData.DataSize)
        {
            byte[] buff = Read(i + 9, 4);
            int len = BitConverter.ToInt32(buff, 0);
            buff = Read(i + 13, len);
            if (System.Text.Encoding.UTF8.GetString(buff) == login)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Finds the user by ID through binary search rather than a scan, then compares the stored
    /// password.
    /// </summary>
    public static UserData Login(long id, string password)
    {
        UserData user = FindUser(id);
        if (user != null && user.Password == password)
            return user;
        return null;
    }

    /// <summary>
    /// Binary search over record IDs; returns the record's byte offset, or -1 when the ID is absent
    /// or the file holds no users.
    /// </summary>
    public static long GetUserIndex(long id)
    {
        long count = Count;
        long start = 0;
        long end = count - 1;
        while (start <= end)
        {
            long medium = (start + end) / 2;
            long current = BitConverter.ToInt64(Read(16 + medium * UserData.DataSize, 8), 0);
            if (id == current)
            {
                return 16 + medium * UserData.DataSize;
            }
            if (id < current)
                end = medium - 1;
            else
                start = medium + 1;
        }
        return -1;
    }

    /// <summary>
    /// Reads each record, passes it to the action and rewrites it, so changes the action makes are
    /// saved and Serialize refreshes each stored last action time. The count is read once
    /// beforehand, so the action must not add or remove users.
    /// </summary>
    public static void Foreach(Action<UserData> action)
    {
        long count = Count;
        for (int i = 0; i < count; i++)
        {
            long offset = 16 + i * UserData.DataSize;
            UserData user = UserData.Deserialize(Read(offset, UserData.DataSize));
            action(user);
            Write(user.Serialize(), offset);
        }
    }

    public static void Write(byte[] buffer, long offset)
    {
        // OpenOrCreate creates the file if it is missing, and writing past its end extends it.
        using (FileStream fileStream = new FileStream("UsersDatabase.mdl", FileMode.OpenOrCreate))
        {
            fileStream.Seek(offset, SeekOrigin.Begin);
            fileStream.Write(buffer, 0, buffer.Length);
        }
    }

    /// <summary>
    /// If the file ends early, the rest of the returned buffer keeps its zeros.
    /// </summary>
    public static byte[] Read(long offset, int count)
    {
        using (FileStream fileStream = new FileStream("UsersDatabase.mdl", FileMode.OpenOrCreate))
        {
            byte[] buffer = new byte[count];
            fileStream.Seek(offset, SeekOrigin.Begin);
            fileStream.Read(buffer, 0, count);
            return buffer;
        }
    }

    /// <summary>
    /// Builds a string of length decimal digits. Bytes of 250 or more are drawn again, so the 250
    /// kept values split evenly, 25 per digit.
    /// </summary>
    public static string GenerateCode(int length)
    {
        string result = "";
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            byte[] digit = new byte[1];
            for (int i = 0; i < length; i++)
            {
                do rng.GetBytes(digit); while (digit[0] >= 250);
                result += digit[0] % 10;
            }
        }
        return result;
    }
}
