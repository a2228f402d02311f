/*
 * Holds one player's account, progress and inventory and converts it to and from a fixed 581-byte
 * record, the unit UsersDatabase stores at offset 16 + n × DataSize. Serialize writes the fields
 * in a fixed order, with zero padding after the strings, friends and rewards, so each field sits
 * at the same offset in every record. Deserialize reads them back from those offsets. Init fills a
 * fresh account, ResetQuests draws new quests, and HasWeapon and AddWeapon treat Weapons as a bit
 * set.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Fields are public and changed directly by callers; nothing is stored until a caller serializes
/// the record and writes it.
/// </summary>
public class UserData
{
    public long ID;
    public ProviderType Provider;
    public string Login;
    public string Password;
    public string Nickname;
    public int Coin;
    public int Rubin;
    public int Achievements;
    public int Level;
    public int Xp;
    public DateTime LastActionTime;
    public DateTime LastGetFreeCoinTime;
    /// <summary>
    /// At most MaxFriendsCount entries fit in the record.
    /// </summary>
    public List<long> Friends;
    /// <summary>
    /// Each entry becomes a 4-byte value in the record; Deserialize always reads 32.
    /// </summary>
    public DateTime[] Skins;
    public int SelectedSkin;
    public byte[] Weapons; // max 256
    public int SelectedWeapon;
    public int SelectedRangeWeapon;
    public UserStats Stats;
    public CountryCode CountryCode;
    /// <summary>
    /// At most 8 entries fit in the record.
    /// </summary>
    public List<RewardType> Rewards;
    public sbyte DailyBonus;
    /// <summary>
    /// Three entries, each filled by ResetQuests.
    /// </summary>
    public byte[] Quests;
    public byte[] Cases;
    public bool RequireFeedback;
    public bool SupportUsGooglePlay;
    public bool SupportUsYoutube;
    public bool SupportUsAppStore;


    public static int[] LevelUpExperiences { get; } = new int[] { 0, 40, 100, 320, 780, 1750, 4000 };
    /// <summary>
    /// Must equal the length Serialize produces:
    /// 8+1+3×50+6×4+4+160+128+4+32+4+4+32+1+4+8+1+3+5+1+4+3 = 581.
    /// </summary>
    public static int DataSize { get { return 581; } }
    /// <summary>
    /// Fixes the friends block at 20 × 8 = 160 bytes.
    /// </summary>
    public static int MaxFriendsCount { get { return 20; } }

    /// <summary>
    /// Returns this so creation and setup can be chained.
    /// </summary>
    public UserData Init(long id, ProviderType provider, string login, string password, string nickname, CountryCode countryCode)
    {
        ID = id;
        Provider = provider;
        Login = login;
        Password = password;
        Nickname = nickname;
        CountryCode = countryCode;
        Coin = 100;
        Rubin = 1;
        Achievements = 0;
        Level = 1;
        Xp = 0;
        LastGetFreeCoinTime = CustomExpandedMethods.UnixToTime(0);
        LastActionTime = DateTime.Now;
        Friends = new List<long>();
        Skins = new DateTime[32];
        // Skin 0 gets the time for int.MaxValue, the largest value its 4-byte slot can hold; the
        // other 31 keep the default DateTime.
        Skins[0] = CustomExpandedMethods.UnixToTime(int.MaxValue);
        SelectedSkin = 0;
        Weapons = new byte[32];
        // Sets bit 1 of byte 0, so Weapons[0] becomes 2 and weapon 1 is owned as well as selected.
        AddWeapon(1);
        SelectedWeapon = 1;
        SelectedRangeWeapon = -1;
        Stats = new UserStats();
        Rewards = new List<RewardType>();
        DailyBonus = 1;
        // Must exist before ResetQuests writes into it.
        Quests = new byte[3];
        ResetQuests();
        Cases = new byte[5];
        RequireFeedback = true;
        SupportUsGooglePlay = false;
        SupportUsYoutube = false;
        SupportUsAppStore = false;
        return this;
    }

    /// <summary>
    /// Unity's integer Random.Range excludes its upper bound, so each quest is an even value from 0
    /// to 12.
    /// </summary>
    public void ResetQuests()
    {
        Quests[0] = (byte)(UnityEngine.Random.Range(0, 7) * 2);
        Quests[1] = (byte)(UnityEngine.Random.Range(0, 7) * 2);
        Quests[2] = (byte)(UnityEngine.Random.Range(0, 7) * 2);
    }

    /// <summary>
    /// Reads one record starting at index in buffer, with offsets mirroring Serialize. Each string
    /// is a 4-byte length followed by a 46-byte slot, which puts the text at 13, 63 and 113.
    /// </summary>
    public static UserData Deserialize(byte[] buffer, int index = 0)
    {
        UserData user = new UserData();
        user.ID = BitConverter.ToInt64(buffer, index);
        user.Provider = (ProviderType)buffer[8 + index];

        int len = BitConverter.ToInt32(buffer, 9 + index);
        user.Login = System.Text.Encoding.UTF8.GetString(buffer, 13 + index, len);

        len = BitConverter.ToInt32(buffer, 59 + index);
        user.Password = System.Text.Encoding.UTF8.GetString(buffer, 63 + index, len);

        len = BitConverter.ToInt32(buffer, 109 + index);
        user.Nickname = System.Text.Encoding.UTF8.GetString(buffer, 113 + index, len);

        user.Coin = BitConverter.ToInt32(buffer, 159 + index);
        user.Rubin = BitConverter.ToInt32(buffer, 163 + index);
        user.Level = BitConverter.ToInt32(buffer, 167 + index);
        user.Xp = BitConverter.ToInt32(buffer, 171 + index);
        // Times are stored as 4-byte values and converted back through UnixToTime.
        user.LastActionTime = CustomExpandedMethods.UnixToTime(BitConverter.ToInt32(buffer, 175 + index));
        user.LastGetFreeCoinTime = CustomExpandedMethods.UnixToTime(BitConverter.ToInt32(buffer, 179 + index));

        // The friend count sits at 183 and its IDs follow from 187. The whole 160-byte block is
        // always reserved, so later offsets do not depend on the count.
        len = BitConverter.ToInt32(buffer, 183 + index);
        user.Friends = new List<long>(len);
        for (int i = 0; i < len; i++)
            user.Friends.Add(BitConverter.ToInt64(buffer, 183 + 4 + index + i * 8));

        // Skins start at 347, right after the friends block.
        user.Skins = new DateTime[32];
        for (int i = 0; i < 32; i++)
            user.Skins[i] = CustomExpandedMethods.UnixToTime(BitConverter.ToInt32(buffer, 183 + 4 + 160 + i * 4 + index));

        user.SelectedSkin = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + index);

        // Weapons fill bytes 479 to 510.
        user.Weapons = new byte[32];
        for (int i = 0; i < 32; i++)
            user.Weapons[i] = buffer[183 + 4 + 160 + 32 * 4 + 4 + i + index];

        user.SelectedWeapon = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + index);

        user.SelectedRangeWeapon = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + index);

        user.Stats = new UserStats();
        // Stats run from 519 to 550 as eight 4-byte values.
        user.Stats.WoodCount = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + index);
        user.Stats.StoneCount = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + index);
        user.Stats.FoodCount = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + index);
        user.Stats.CoinCount = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + index);
        user.Stats.MobCount = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + index);
        user.Stats.KillCount = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + index);
        user.Stats.DeadCount = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + index);
        user.Stats.GameTime = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + index);

        // Country code is the single byte at 551.
        user.CountryCode = (CountryCode)buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + index];

        // Rewards count sits at 552, with the reward bytes from 556, one byte each.
        len = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + index);
        user.Rewards = new List<RewardType>(len);
        for (int i = 0; i < len; i++)
            user.Rewards.Add((RewardType)buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + index + i]);

        // Follows the fixed 8-byte rewards block, so it sits at 564; Quests follow at 565 and
        // Cases at 568.
        user.DailyBonus = (sbyte)buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + index];
        user.Quests = new byte[3];
        for (int i = 0; i < 3; i++)
            user.Quests[i] = buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + 1 + i + index];

        user.Cases = new byte[5];
        for (int i = 0; i < 5; i++)
            user.Cases[i] = buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + 1 + 3 + i + index];

        // Flags and Achievements fill 573 to 580, the last byte of the 581-byte record.
        user.RequireFeedback = Convert.ToBoolean(buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + 1 + 3 + 5 + index]);
        user.Achievements = BitConverter.ToInt32(buffer, 183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + 1 + 3 + 5 + 1 + index);
        user.SupportUsGooglePlay = Convert.ToBoolean(buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + 1 + 3 + 5 + 1 + 4 + index]);
        user.SupportUsYoutube = Convert.ToBoolean(buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + 1 + 3 + 5 + 1 + 4 + 1 + index]);
        user.SupportUsAppStore = Convert.ToBoolean(buffer[183 + 4 + 160 + 32 * 4 + 4 + 32 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1 + 4 + 8 + 1 + 3 + 5 + 1 + 4 + 1 + 1 + index]);

        return user;
    }

    /// <summary>
    /// Each string must encode to at most 46 UTF-8 bytes, Friends may hold at most 20 IDs and
    /// Rewards at most 8 entries; otherwise a padding length goes negative and the array creation
    /// throws.
    /// </summary>
    public byte[] Serialize()
    {
        // Sets capacity only; the final length comes from the padding.
        List<byte> result = new List<byte>(DataSize);
        result.AddRange(BitConverter.GetBytes(ID));
        result.Add((byte)Provider);
        byte[] name = System.Text.Encoding.UTF8.GetBytes(Login);
        result.AddRange(BitConverter.GetBytes(name.Length));
        result.AddRange(name);
        // Pads the slot to 46 bytes so the next field always starts at a fixed offset.
        result.AddRange(new byte[46 - name.Length]);
        name = System.Text.Encoding.UTF8.GetBytes(Password);
        result.AddRange(BitConverter.GetBytes(name.Length));
        result.AddRange(name);
        result.AddRange(new byte[46 - name.Length]);
        name = System.Text.Encoding.UTF8.GetBytes(Nickname);
        result.AddRange(BitConverter.GetBytes(name.Length));
        result.AddRange(name);
        result.AddRange(new byte[46 - name.Length]);
        result.AddRange(BitConverter.GetBytes(Coin));
        result.AddRange(BitConverter.GetBytes(Rubin));
        result.AddRange(BitConverter.GetBytes(Level));
        result.AddRange(BitConverter.GetBytes(Xp));
        // Writes the current time, not LastActionTime, so every save stamps the moment it was
        // written.
        result.AddRange(BitConverter.GetBytes(DateTime.Now.TimeToUnix()));
        result.AddRange(BitConverter.GetBytes(LastGetFreeCoinTime.TimeToUnix()));
        result.AddRange(BitConverter.GetBytes(Friends.Count));
        for (int i = 0; i < Friends.Count; i++)
            result.AddRange(BitConverter.GetBytes(Friends[i]));
        // Zeroes fill the unused friend slots up to 160 bytes.
        result.AddRange(new byte[MaxFriendsCount * 8 - Friends.Count * 8]);

        for (int i = 0; i < Skins.Length; i++)
            result.AddRange(BitConverter.GetBytes(Skins[i].TimeToUnix()));
        result.AddRange(BitConverter.GetBytes(SelectedSkin));

        // Writes all 32 bytes with no length prefix; Deserialize reads exactly 32.
        result.AddRange(Weapons);
        result.AddRange(BitConverter.GetBytes(SelectedWeapon));
        result.AddRange(BitConverter.GetBytes(SelectedRangeWeapon));
        result.AddRange(BitConverter.GetBytes(Stats.WoodCount));
        result.AddRange(BitConverter.GetBytes(Stats.StoneCount));
        result.AddRange(BitConverter.GetBytes(Stats.FoodCount));
        result.AddRange(BitConverter.GetBytes(Stats.CoinCount));
        result.AddRange(BitConverter.GetBytes(Stats.MobCount));
        result.AddRange(BitConverter.GetBytes(Stats.KillCount));
        result.AddRange(BitConverter.GetBytes(Stats.DeadCount));
        result.AddRange(BitConverter.GetBytes(Stats.GameTime));
        result.Add((byte)CountryCode);

        result.AddRange(BitConverter.GetBytes(Rewards.Count));
        for (int i = 0; i < Rewards.Count; i++)
            result.Add((byte)Rewards[i]);
        // Pads the rewards to 8 bytes.
        result.AddRange(new byte[8 - Rewards.Count]);

        result.Add((byte)DailyBonus);
        result.AddRange(Quests);
        result.AddRange(Cases);
        result.Add(Convert.ToByte(RequireFeedback));
        result.AddRange(BitConverter.GetBytes(Achievements));
        result.Add(Convert.ToByte(SupportUsGooglePlay));
        result.Add(Convert.ToByte(SupportUsYoutube));
        result.Add(Convert.ToByte(SupportUsAppStore));
        return result.ToArray();
    }

    /// <summary>
    /// Checks bit index % 8 of byte index / 8, e.g. weapon 10 is bit 2 of Weapons[1]. Indexes 0 to
    /// 255 fit the 32 bytes.
    /// </summary>
    public bool HasWeapon(int index)
    {
        return (Weapons[index / 8] & (1 << (index % 8))) > 0;
    }

    public void AddWeapon(int index)
    {
        // Only sets the bit, so adding a weapon already owned changes nothing.
        Weapons[index / 8] |= (byte)(1 << (index % 8));
    }

    /// <summary>
    /// Produces JSON-shaped text from the scalar fields; the password and the collections are left
    /// out.
    /// </summary>
    public override string ToString()
    {
        return string.Format("{{\"ID\":{0}, \"Provider\":\"{1}\", \"Login\":\"{2}\", \"Nickname\":\"{3}\", \"Coin\":{4}, \"Rubin\":{5}, \"Level\":{6}, \"Xp\":{7}, \"LastActionTime\": \"{8}\", \"LastGetFreeCoinTime\": \"{9}\", \"Achievements\": \"{10}\"}}",
            ID, Provider, Login, Nickname, Coin, Rubin, Level, Xp, LastActionTime, LastGetFreeCoinTime, Achievements);
    }
}

/// <summary>
/// Per-player counters that Serialize writes in declaration order.
/// </summary>
public class UserStats
{
    public int WoodCount { get; set; }
    public int StoneCount { get; set; }
    public int FoodCount { get; set; }
    public int CoinCount { get; set; }
    public int MobCount { get; set; }
    public int KillCount { get; set; }
    public int DeadCount { get; set; }
    public int GameTime { get; set; }
}
