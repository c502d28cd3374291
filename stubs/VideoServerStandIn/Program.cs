// Stand-in video server console program (see StandInVideoServer).
// Usage: VideoServerStandIn <listener address:port> <id> <title> [channels, comma separated]
//        [local users, comma separated] [admin password] [key file]
// Commands on stdin: token | login <user> | logout <user> | quit
using System.Net;
using System.Security.Cryptography;
using VideoServerStandIn;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: VideoServerStandIn <address:port> <id> <title> [channels] [users] [admin password] [key file]");
    return 2;
}

var listener = IPEndPoint.Parse(args[0]);
var channels = (args.Length > 3 ? args[3] : "Camera 1,Camera 2").Split(',', StringSplitOptions.RemoveEmptyEntries);
var users = (args.Length > 4 ? args[4] : "operator").Split(',', StringSplitOptions.RemoveEmptyEntries);
var password = args.Length > 5 ? args[5] : "masterkey";

// The key file keeps the server's identity across runs, so an approved server stays approved.
var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (args.Length > 6)
{
    if (File.Exists(args[6]))
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(args[6]), out _);
    else
        File.WriteAllBytes(args[6], key.ExportPkcs8PrivateKey());
}

using var server = new StandInVideoServer(args[1], args[2], password, channels, users, key);
server.Log += Console.WriteLine;
await server.ConnectAsync(listener, CancellationToken.None);
Console.WriteLine($"connected to {listener} as {server.Inn} ({server.Title}), {channels.Length} channels");

while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    switch (parts.FirstOrDefault())
    {
        case "token":
            Console.WriteLine($"token {server.IssueToken()}");
            break;
        case "login" when parts.Length == 2:
            await server.LocalLoginAsync(parts[1]);
            break;
        case "logout" when parts.Length == 2:
            await server.LocalLogoutAsync(parts[1]);
            break;
        case "quit":
            return 0;
    }
}

// Without a console (stdin closed) the server stays until the listener drops it.
await server.Closed;
return 0;
