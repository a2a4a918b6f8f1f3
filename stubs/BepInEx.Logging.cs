// Stand-in for the BepInEx loader's log source: each line goes to the console with its level and source.
namespace BepInEx.Logging;

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
}
