// Stand-in for the Knock cloud: the HTTP API that KnockApiClient calls, the cloud /mcp endpoint that LocalMcpProxy
// forwards to, and control endpoints that play the remote collaborator. All state is in memory.
// Start: dotnet run --project stubs/KnockCloud -- --urls http://127.0.0.1:5080
using Knock.Stubs.KnockCloud;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
KnockCloudEndpoints.Map(app, new KnockCloudState());
app.Run();
