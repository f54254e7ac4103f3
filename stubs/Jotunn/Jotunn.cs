// Stand-in for Jötunn's main class and Logger: log lines go to the console.
using System;

namespace Jotunn;

public static class Jotunn
{
    public const string ModGuid = "com.jotunn.jotunn";
}

public static class Logger
{
    public static void LogInfo(object data) => Log("Info", data);
    public static void LogWarning(object data) => Log("Warning", data);
    public static void LogError(object data) => Log("Error", data);

    private static void Log(string level, object data) => Console.WriteLine($"[{level}] {data}");
}
