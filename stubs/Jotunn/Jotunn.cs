// Stand-in for Jötunn's main class and Logger: log lines go to the console and to OnLog for hosts and tests.
using System;

namespace Jotunn;

public static class Jotunn
{
    public const string ModGuid = "com.jotunn.jotunn";
}

public static class Logger
{
    // (level, text), level being "Info", "Warning" or "Error".
    public static event Action<string, string> OnLog;

    public static void LogInfo(object data) => Log("Info", data);
    public static void LogWarning(object data) => Log("Warning", data);
    public static void LogError(object data) => Log("Error", data);

    private static void Log(string level, object data)
    {
        string text = data?.ToString();
        Console.WriteLine($"[{level}] {text}");
        OnLog?.Invoke(level, text);
    }
}
