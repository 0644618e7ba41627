// Stand-in for the SABIS web service: dotnet run --project stubs/SabisStub -- <url> <clientId> <secret>
using SabisStub;

using var server = new SabisServer(args[0], args[1], args[2]);
Console.WriteLine("SABIS stand-in listening on " + args[0]);
await Task.Delay(Timeout.Infinite);
