using System;
using System.Text;

namespace PeldeBex.Revive;

/// <summary>The plain rules and numbers of reviving.</summary>
internal static class ReviveRules
{
    public const int MaxNameLength = 40;

    public static bool Within(float distance, float range)
    {
        return distance <= range;
    }

    /// <summary>Whole seconds, rounded up, never below 0.</summary>
    public static int DisplaySeconds(float seconds)
    {
        return (int)Math.Ceiling(Math.Max(0f, seconds));
    }

    /// <summary>0 to 100; 100 only once the progress is complete.</summary>
    public static int DisplayPercent(float progress)
    {
        return (int)Math.Floor(Clamp01(progress) * 100f);
    }

    /// <summary>Exactly width characters, filled in proportion to the progress.</summary>
    public static string ProgressBar(float progress, int width)
    {
        int filled = (int)Math.Round(Clamp01(progress) * width);
        return new string('#', filled) + new string('-', width - filled);
    }

    /// <summary>
    /// A name that cannot place text in another player's chat or markup: no angle brackets, line
    /// breaks or control characters, trimmed and capped. Null when nothing is left.
    /// </summary>
    public static string SanitizeName(string name)
    {
        if (name == null)
        {
            return null;
        }
        StringBuilder sb = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            if (c != '<' && c != '>' && !char.IsControl(c))
            {
                sb.Append(c);
            }
        }
        string clean = sb.ToString().Trim();
        if (clean.Length > MaxNameLength)
        {
            clean = clean.Substring(0, MaxNameLength).Trim();
        }
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>The end of a period on the network clock, in milliseconds.</summary>
    public static long EndToMilliseconds(double nowSeconds, float seconds)
    {
        return (long)Math.Round((nowSeconds + seconds) * 1000.0);
    }

    public static double MillisecondsToSeconds(long milliseconds)
    {
        return milliseconds / 1000.0;
    }

    public static float SecondsLeft(double endSeconds, double nowSeconds)
    {
        return (float)Math.Max(0.0, endSeconds - nowSeconds);
    }

    /// <summary>The stored seconds, never above the configured length nor below 0.</summary>
    public static float ResumeSeconds(float stored, float configured)
    {
        return Math.Max(0f, Math.Min(stored, configured));
    }

    /// <summary>That percentage of the maximum health, at least 1.</summary>
    public static float ReviveHealth(float maxHealth, float percent)
    {
        return Math.Max(1f, maxHealth * percent / 100f);
    }

    private static float Clamp01(float value)
    {
        return Math.Max(0f, Math.Min(1f, value));
    }
}
