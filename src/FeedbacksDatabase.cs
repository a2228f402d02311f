/*
 * Appends star-rated feedback records to one binary file whose first eight bytes hold the next ID
 * to hand out. Awake writes that counter as 1 when the file is missing. It must run before
 * GenerateID, which opens the file with FileMode.Open and so fails if the file is absent.
 * GenerateID returns the stored counter and leaves it one higher. AddFeedback appends the ID,
 * account ID, stars and a BinaryWriter length-prefixed message after the counter.
 */
using System;
using System.IO;
using UnityEngine;

public class FeedbackData
{
    public long ID;
    public long AccountID;
    public int Star;
    public string Message;

    public FeedbackData Init(long id, long accountID, int star, string message)
    {
        ID = id;
        AccountID = accountID;
        Star = star;
        Message = message;
        return this;
    }
}

public class FeedbacksDatabase : MonoBehaviour
{
    const string FileName = "FeedbacksDatabase.mdl";

    public static long GenerateID
    {
        get
        {
            using (FileStream fileStream = new FileStream(FileName, FileMode.Open))
            {
                long result = new BinaryReader(fileStream).ReadInt64();
                // Seeking back to the start makes the incremented counter overwrite the old one
                // instead of landing on the first record.
                fileStream.Seek(0, SeekOrigin.Begin);
                new BinaryWriter(fileStream).Write(result + 1);
                return result;
            }
        }
    }

    private void Awake()
    {
        if (!File.Exists(FileName))
            File.WriteAllBytes(FileName, BitConverter.GetBytes(1L)); // generate id
    }

    public static void AddFeedback(FeedbackData feedback)
    {
        using (BinaryWriter writer = new BinaryWriter(new FileStream(FileName, FileMode.Append)))
        {
            writer.Write(feedback.ID);
            writer.Write(feedback.AccountID);
            writer.Write(feedback.Star);
            writer.Write(feedback.Message);
        }
    }
}
