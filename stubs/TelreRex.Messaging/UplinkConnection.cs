// Stand-in for the TelreRex.Messaging library (the video servers' protocol, not served on NuGet):
// the connection of a video server to the enterprise's uplink listener.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TelreRex.Messaging;

/// <summary>
/// A video server connected over the uplink. Its greeting (id, title, version, public key, channels,
/// user events and local users) is read before the object is handed out.
/// </summary>
public sealed class UplinkConnection : IDisposable
{
    private readonly MessageChannel _channel;

    /// <summary>
    /// The server's identification number (serial).
    /// </summary>
    public string Inn { get; }

    public string Title { get; }

    public string Version { get; }

    /// <summary>
    /// The server's own clock at the moment it greeted.
    /// </summary>
    public DateTime Time { get; }

    /// <summary>
    /// Public key of the server (an uncompressed P-256 point, 65 bytes).
    /// </summary>
    public byte[] PublicKey { get; }

    public IPEndPoint RemoteEndPoint { get; }

    public IReadOnlyList<ChannelInfo> Channels { get; }

    public IReadOnlyList<UserEventInfo> UserEvents { get; }

    public ServerSecurity Security { get; }

    /// <summary>
    /// Messages of the server's journal about users (logins, logouts).
    /// </summary>
    public event EventHandler<LogMessage>? UserAction;

    /// <summary>
    /// An approved external user got a session on the server: user guid and the server's number for it.
    /// </summary>
    public event Action<UplinkConnection, Guid, uint>? ExternalUserAuthentificated;

    public event Action<UplinkConnection, Exception?>? Disconnected;

    private UplinkConnection(MessageChannel channel, JsonObject hello, IPEndPoint remoteEndPoint)
    {
        _channel = channel;
        RemoteEndPoint = remoteEndPoint;
        Inn = (string?)hello["inn"] ?? throw new MessagingException("The greeting has no inn");
        Title = (string?)hello["title"] ?? string.Empty;
        Version = (string?)hello["version"] ?? string.Empty;
        Time = (DateTime?)hello["time"] ?? DateTime.UtcNow;
        PublicKey = Convert.FromBase64String((string?)hello["publicKey"] ?? string.Empty);
        Channels = (hello["channels"]?.AsArray() ?? [])
            .Select(c => new ChannelInfo((string?)c!["title"] ?? string.Empty,
                (c["pins"]?.AsArray() ?? []).Select(p => new PinInfo((uint)p!["id"]!, (string?)p["name"] ?? string.Empty,
                    (string?)p["messageOn"] ?? string.Empty, (string?)p["messageOff"] ?? string.Empty)).ToList()))
            .ToList();
        UserEvents = (hello["userEvents"]?.AsArray() ?? [])
            .Select(e => new UserEventInfo((int)e!["id"]!, (string?)e["name"] ?? string.Empty)).ToList();
        Security = new ServerSecurity(new SecurityUsers((hello["users"]?.AsArray() ?? [])
            .Select(u => new SecurityUser((int)u!["id"]!, (string?)u["login"] ?? string.Empty)).ToList()));
    }

    /// <summary>
    /// Reads the greeting from a freshly accepted connection.
    /// </summary>
    internal static async Task<UplinkConnection> CreateAsync(Stream stream, IPEndPoint remoteEndPoint,
        CancellationToken cancellationToken)
    {
        var channel = new MessageChannel(stream);
        try
        {
            var hello = await channel.ReadAsync(cancellationToken);
            if (hello == null || (string?)hello["type"] != "hello")
                throw new MessagingException("No greeting from the server");

            var server = new UplinkConnection(channel, hello, remoteEndPoint);
            channel.Closed += error => server.Disconnected?.Invoke(server, error);
            channel.StartReading(server.OnMessageAsync);
            return server;
        }
        catch
        {
            channel.Dispose();
            throw;
        }
    }

    private Task OnMessageAsync(JsonObject message)
    {
        switch ((string?)message["type"])
        {
            case "externalAuth":
                ExternalUserAuthentificated?.Invoke(this, Guid.Parse((string)message["guid"]!), (uint)message["id"]!);
                break;
            case "log":
                var userId = (int?)message["userId"] ?? 0;
                var login = (string?)message["login"] ?? string.Empty;
                LogMessage log = (string?)message["kind"] switch
                {
                    "login" => new UserLoginLogMessage(DateTime.UtcNow, userId, login),
                    "logout" => new UserLogoutLogMessage(DateTime.UtcNow, userId, login),
                    _ => new LogMessage(DateTime.UtcNow, (string?)message["text"] ?? string.Empty),
                };
                UserAction?.Invoke(this, log);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the server to sign a random challenge and checks it against the presented public key.
    /// </summary>
    public async Task<bool> VerifySignatureAsync(CancellationToken cancellationToken)
    {
        var challenge = RandomNumberGenerator.GetBytes(32);
        var request = MessageChannel.Message("sign");
        request["challenge"] = Convert.ToBase64String(challenge);
        var reply = await _channel.RequestAsync(request, cancellationToken);
        var signature = Convert.FromBase64String((string?)reply["signature"] ?? string.Empty);
        return Signatures.Verify(PublicKey, challenge, signature);
    }

    /// <summary>
    /// Logs in to the server's administrator account; returns the access level granted. A wrong
    /// password throws UnauthorizedAccessException.
    /// </summary>
    public async Task<int> LoginAsync(string password, CancellationToken cancellationToken)
    {
        var request = MessageChannel.Message("login");
        request["password"] = password;
        try
        {
            var reply = await _channel.RequestAsync(request, cancellationToken);
            return (int?)reply["accessLevel"] ?? 0;
        }
        catch (MessagingException ex)
        {
            throw new UnauthorizedAccessException(ex.Message);
        }
    }

    public async Task<IReadOnlyList<ConnectedClientInfo>> GetConnectedClientsAsync(CancellationToken cancellationToken)
    {
        var reply = await _channel.RequestAsync(MessageChannel.Message("getClients"), cancellationToken);
        return (reply["clients"]?.AsArray() ?? [])
            .Select(c => new ConnectedClientInfo((int)c!["userId"]!, (int)c["hostIp"]!, (bool)c["isExternal"]!))
            .ToList();
    }

    /// <summary>
    /// Lets in the external user who holds the token, with the given permissions. False when the
    /// server does not know the token.
    /// </summary>
    public async Task<bool> SendApproveAsync(string token, Guid userId, string userName, object permissions,
        CancellationToken cancellationToken)
    {
        var request = MessageChannel.Message("approve");
        request["token"] = token;
        request["userId"] = userId.ToString();
        request["userName"] = userName;
        request["permissions"] = MessageChannel.ToNode(permissions);
        return await TryRequestAsync(request, cancellationToken);
    }

    public async Task<bool> SendRefuseAsync(string token, Guid userId, string userName, CancellationToken cancellationToken)
    {
        var request = MessageChannel.Message("refuse");
        request["token"] = token;
        request["userId"] = userId.ToString();
        request["userName"] = userName;
        return await TryRequestAsync(request, cancellationToken);
    }

    /// <summary>
    /// Replaces the permissions of an external user's sessions; null permissions end the sessions.
    /// </summary>
    public async Task SendPermissionsAsync(Guid userId, object? permissions, CancellationToken cancellationToken)
    {
        var request = MessageChannel.Message("permissions");
        request["userId"] = userId.ToString();
        request["permissions"] = permissions == null ? null : MessageChannel.ToNode(permissions);
        await _channel.RequestAsync(request, cancellationToken);
    }

    private async Task<bool> TryRequestAsync(JsonObject request, CancellationToken cancellationToken)
    {
        try
        {
            await _channel.RequestAsync(request, cancellationToken);
            return true;
        }
        catch (MessagingException)
        {
            return false;
        }
    }

    public void Dispose() => _channel.Dispose();
}

public sealed record ChannelInfo(string Title, IReadOnlyList<PinInfo> Pins);

public sealed record PinInfo(uint Id, string Name, string MessageOn, string MessageOff);

public sealed record UserEventInfo(int Id, string Name);

/// <summary>
/// A client session on the server. HostIP is the IPv4 address in network byte order as an int.
/// </summary>
public sealed record ConnectedClientInfo(int UserID, int HostIP, bool IsExternal);
