namespace ObvaVo.AITools.App.Services;

/// <summary>Holds the message shown when ObvaVo is in the middle of something and cannot take a request.</summary>
public sealed class PluginBusyException : Exception
{
    public const string DefaultMessage = "ObvaVo is busy. Finish what you are doing in ObvaVo and try again.";
}
