// Stand-in for the FileService server's endpoints.
namespace StubServices;

public static class FileServiceEndpoints
{
    public static void MapFileService(this WebApplication app)
    {
    }
}
