// Stand-in for the Analytics server's endpoints.
namespace StubServices;

public static class AnalyticsEndpoints
{
    public static void MapAnalytics(this WebApplication app)
    {
    }
}
