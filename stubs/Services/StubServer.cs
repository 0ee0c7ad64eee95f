// Stand-in server composition: each outside server's endpoints live in a file of their own.
namespace StubServices;

public static class StubServer
{
    /// <summary>Builds the stand-in with every server's endpoints mapped.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        app.MapActivations();
        app.MapBelveRia();
        app.MapFileService();
        app.MapAnalytics();
        app.MapUpdateFeed();
        return app;
    }

    /// <summary>Starts the stand-in in-process on a free loopback port; tests read the address with <see cref="BaseUrl"/>.</summary>
    public static async Task<WebApplication> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app;
    }

    /// <summary>The first address the started stand-in listens on, with a trailing slash.</summary>
    public static string BaseUrl(this WebApplication app) => app.Urls.First().TrimEnd('/') + "/";
}
