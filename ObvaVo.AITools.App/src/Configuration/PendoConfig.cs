/*
 * Holds one constant: the relative request path for tracked events.
 */
namespace ObvaVo.AITools.App.Configuration;

public static class PendoConfig
{
    public const string TrackEventPath = "/pendo/data/track";
}
