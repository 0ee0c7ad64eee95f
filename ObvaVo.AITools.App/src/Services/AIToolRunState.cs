using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// The single "an AI tool is running" slot. One instance is shared by the tray app and the
/// dispatcher, so a tool started from either blocks the other.
/// </summary>
public sealed class AIToolRunState : IAIToolRunState
{
    private readonly object _gate = new();
    private string? _current;

    public string? CurrentToolDisplayName
    {
        get { lock (_gate) return _current; }
    }

    public bool TryEnter(string displayName)
    {
        lock (_gate)
        {
            if (_current is not null) return false;
            _current = displayName;
            return true;
        }
    }

    public void Exit()
    {
        lock (_gate) _current = null;
    }
}
