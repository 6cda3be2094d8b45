// Stands in for the product's backend (realtime hub, sign-in, app/version/news, chat files, project
// sharing, public watch links), keeping all state in memory. Runs on loopback only:
//   dotnet run --project stubs/Server [-- --urls http://127.0.0.1:5080]
namespace ElteVo.StandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var app = StandInServer.Build(args);
        await app.StartAsync();
        foreach (var a in app.Urls) Console.WriteLine($"ElteVo stand-in backend listening on {a}  (hub: {a.TrimEnd('/')}/hub)");
        await app.WaitForShutdownAsync();
    }
}
