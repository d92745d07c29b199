using System.Globalization;

namespace PeldeBex.Revive;

internal enum RecordStatus
{
    Missing,
    Valid,
    Unreadable,
    UnknownVersion,
}

internal enum ReturnAction
{
    NoRecord,
    LeaveAlone,
    Resume,
}

/// <summary>A downed period stored on the character: its world and the seconds it had left.</summary>
internal sealed record DownRecord(long WorldId, float SecondsLeft);

/// <summary>Writes and reads the record's culture-invariant strings, and decides what a return does with it.</summary>
internal static class DownRecordCodec
{
    private const string Version = "1";

    public static string EncodeVersion()
    {
        return Version;
    }

    public static string EncodeWorld(long world)
    {
        return world.ToString(CultureInfo.InvariantCulture);
    }

    public static string EncodeSeconds(float seconds)
    {
        return seconds.ToString("R", CultureInfo.InvariantCulture);
    }

    public static RecordStatus Parse(string version, string world, string seconds, out DownRecord record)
    {
        record = null;
        if (version == null && world == null && seconds == null)
        {
            return RecordStatus.Missing;
        }
        if (version != null && version != Version)
        {
            return RecordStatus.UnknownVersion;
        }
        if (version == null
            || !long.TryParse(world, NumberStyles.Integer, CultureInfo.InvariantCulture, out long worldId)
            || !float.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out float left)
            || !float.IsFinite(left))
        {
            return RecordStatus.Unreadable;
        }
        record = new DownRecord(worldId, left);
        return RecordStatus.Valid;
    }

    /// <summary>Only this world's record is resumed, and only once the feature, the session and the world are known.</summary>
    public static ReturnAction Decide(DownRecord record, long currentWorld, bool featureEnabled, bool sessionActive)
    {
        if (record == null)
        {
            return ReturnAction.NoRecord;
        }
        if (!featureEnabled || !sessionActive || currentWorld == 0L || record.WorldId != currentWorld)
        {
            return ReturnAction.LeaveAlone;
        }
        return ReturnAction.Resume;
    }
}
