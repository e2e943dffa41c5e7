// Stand-in for BepInEx.Logging: a named log source that writes each line to the console, as the
// loader's console log does.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public string SourceName { get; }

    public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
}
