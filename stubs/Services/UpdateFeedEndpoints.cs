// Stand-in for the UpdateFeed server's endpoints.
namespace StubServices;

public static class UpdateFeedEndpoints
{
    public static void MapUpdateFeed(this WebApplication app)
    {
    }
}
