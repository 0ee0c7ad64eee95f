// Stand-in for the BelveRia server's endpoints.
namespace StubServices;

public static class BelveRiaEndpoints
{
    public static void MapBelveRia(this WebApplication app)
    {
    }
}
