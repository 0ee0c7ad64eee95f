// Stand-in for the outside servers the program talks to: the BelveRia AI API, the file service,
// the Activations licence server (always refuses), the analytics collector and the update feed.
// Start: dotnet run --project stubs/Services -- --urls http://127.0.0.1:5080
using StubServices;

var app = StubServer.Build(args);
app.Run();
