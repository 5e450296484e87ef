// Stand-in for the mod loader (BepInEx.Logging): a named log that writes to the console.
namespace BepInEx.Logging;
using System;

public class ManualLogSource {
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }
    void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(15) + "] " + data);
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
}
