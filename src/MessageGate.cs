using System.Collections.Generic;

namespace PeldeBex.Revive;

/// <summary>Lets one notice from the same sender through per few seconds.</summary>
internal sealed class MessageGate
{
    private const float Gap = 5f;
    private readonly Dictionary<long, float> _last = new Dictionary<long, float>();

    public bool Allow(long sender, float now)
    {
        if (_last.TryGetValue(sender, out float last) && now - last < Gap)
        {
            return false;
        }
        _last[sender] = now;
        return true;
    }

    public void Clear()
    {
        _last.Clear();
    }
}
