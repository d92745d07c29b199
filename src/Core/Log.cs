using System;
using BepInEx.Logging;

namespace PeldeBex.Core;

/// <summary>Writes to the plugin's log.</summary>
internal static class Log
{
    private static ManualLogSource _source;
    private static Func<bool> _debugEnabled;

    /// <summary>The debug switch is read on every Debug call, so a change takes effect at once.</summary>
    public static void Init(ManualLogSource source, Func<bool> debugEnabled)
    {
        _source = source;
        _debugEnabled = debugEnabled;
    }

    public static void Info(string message)
    {
        _source?.LogInfo(message);
    }

    public static void Warning(string message)
    {
        _source?.LogWarning(message);
    }

    public static void Error(string message)
    {
        _source?.LogError(message);
    }

    public static void Debug(string message)
    {
        if (_source != null && _debugEnabled != null && _debugEnabled())
        {
            _source.LogDebug(message);
        }
    }
}
