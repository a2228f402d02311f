// Does the host's part: loads the server's scene, as the Unity player would, and runs the frame loop.
using UnityEngine;

public static class Program
{
    public static void LoadScene()
    {
        GameObject server = new GameObject("Server");
        server.AddComponent<UsersDatabase>();
        server.AddComponent<LeaderboardsDatabase>();
        server.AddComponent<FeedbacksDatabase>();
        server.AddComponent<TimeBehaviour>();
        server.AddComponent<TargetFPS>();
        server.AddComponent<Network>();
    }

    public static void Main()
    {
        LoadScene();
        PlayerLoop.Run();
    }
}
