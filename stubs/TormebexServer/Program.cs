// Stand-in for the Tormebex site's server and the weather service: see README.md.
//   dotnet run --project stubs/TormebexServer -- [--urls http://127.0.0.1:5080] [--seed seed.json]
using TormebexServer;

var url = args.SkipWhile(arg => arg != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
var seed = args.SkipWhile(arg => arg != "--seed").Skip(1).FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || !address.IsLoopback)
{
    Console.Error.WriteLine("The stand-in listens on loopback only.");
    return 2;
}
var app = TormebexStub.Build(url, seed);
await app.StartAsync();
Console.WriteLine("Listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
return 0;
