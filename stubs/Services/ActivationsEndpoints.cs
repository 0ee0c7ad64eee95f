// Stand-in for the Activations server's endpoints.
namespace StubServices;

public static class ActivationsEndpoints
{
    public static void MapActivations(this WebApplication app)
    {
    }
}
