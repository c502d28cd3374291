// Stand-in video server: connects to the enterprise uplink listener with the TelreRex.Messaging
// stand-in protocol, announces its channels and local users, answers logins, client lists,
// approvals, refusals and permission updates.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using TelreRex.Messaging;

namespace VideoServerStandIn;

public sealed class StandInVideoServer : IDisposable
{
    public const int AdminAccessLevel = 11;

    private readonly ECDsa _key;
    private readonly object _sync = new();
    private readonly HashSet<string> _tokens = [];
    private readonly List<Session> _sessions = [];
    private readonly Dictionary<Guid, JsonNode?> _externalPermissions = [];
    private MessageChannel? _channel;
    private uint _nextSessionId = 1000;
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes when the connection to the listener ends.
    /// </summary>
    public Task Closed => _closed.Task;

    public string Inn { get; }
    public string Title { get; }
    public string AdminPassword { get; }
    public IReadOnlyList<string> Channels { get; }
    public IReadOnlyList<string> Users { get; }
    public byte[] PublicKey => Signatures.ExportPublicKey(_key);

    /// <summary>
    /// Lines telling what happened (approvals, refusals, logins), also printed by the console program.
    /// </summary>
    public event Action<string>? Log;

    public StandInVideoServer(string inn, string title, string adminPassword, IReadOnlyList<string> channels,
        IReadOnlyList<string> users, ECDsa? key = null)
    {
        Inn = inn;
        Title = title;
        AdminPassword = adminPassword;
        Channels = channels;
        Users = users;
        _key = key ?? ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    public async Task ConnectAsync(IPEndPoint listener, CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        await client.ConnectAsync(listener, cancellationToken);
        _channel = new MessageChannel(client.GetStream());
        _channel.Closed += error =>
        {
            Log?.Invoke($"disconnected {error?.Message}");
            _closed.TrySetResult();
        };

        var hello = MessageChannel.Message("hello");
        hello["inn"] = Inn;
        hello["title"] = Title;
        hello["version"] = "1.0";
        hello["time"] = DateTime.UtcNow;
        hello["publicKey"] = Convert.ToBase64String(PublicKey);
        hello["channels"] = new JsonArray(Channels.Select((title, i) => (JsonNode)new JsonObject
        {
            ["title"] = title,
            ["pins"] = new JsonArray(new JsonObject
            {
                ["id"] = 0, ["name"] = $"Relay {i + 1}", ["messageOn"] = "Relay on", ["messageOff"] = "Relay off",
            }),
        }).ToArray());
        hello["userEvents"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "Operator alarm" });
        hello["users"] = new JsonArray(Users.Select((login, i) => (JsonNode)new JsonObject
        {
            ["id"] = i + 1,
            ["login"] = login,
        }).ToArray());
        await _channel.SendAsync(hello, cancellationToken);
        _channel.StartReading(OnRequestAsync);
    }

    /// <summary>
    /// A token a client would get for asking the enterprise to let it in.
    /// </summary>
    public string IssueToken()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (_sync)
            _tokens.Add(token);
        return token;
    }

    public IReadOnlyDictionary<Guid, JsonNode?> ExternalPermissions
    {
        get { lock (_sync) return new Dictionary<Guid, JsonNode?>(_externalPermissions); }
    }

    /// <summary>
    /// A local user logs in from 127.0.0.1; the server journals it.
    /// </summary>
    public Task LocalLoginAsync(string login) => ChangeLocalSessionAsync(login, true);

    public Task LocalLogoutAsync(string login) => ChangeLocalSessionAsync(login, false);

    private async Task ChangeLocalSessionAsync(string login, bool isLogin)
    {
        var id = Users.ToList().IndexOf(login) + 1;
        if (id == 0)
            throw new ArgumentException($"Unknown user {login}");

        lock (_sync)
        {
            if (isLogin)
                _sessions.Add(new Session(id, null, false));
            else
                _sessions.RemoveAll(s => !s.IsExternal && s.UserId == id);
        }

        await SendLogAsync(isLogin ? "login" : "logout", id, login);
    }

    private async Task SendLogAsync(string kind, long userId, string login)
    {
        var log = MessageChannel.Message("log");
        log["kind"] = kind;
        log["userId"] = userId;
        log["login"] = login;
        await _channel!.SendAsync(log, CancellationToken.None);
        Log?.Invoke($"{kind} {login}");
    }

    private async Task OnRequestAsync(JsonObject request)
    {
        var reply = new JsonObject();
        var events = new List<JsonObject>();
        switch ((string?)request["type"])
        {
            case "sign":
                var challenge = Convert.FromBase64String((string)request["challenge"]!);
                reply["signature"] = Convert.ToBase64String(Signatures.Sign(_key, challenge));
                break;

            case "login":
                if ((string?)request["password"] == AdminPassword)
                {
                    reply["accessLevel"] = AdminAccessLevel;
                }
                else
                {
                    reply["ok"] = false;
                    reply["error"] = "Invalid password";
                }
                break;

            case "getClients":
                lock (_sync)
                {
                    reply["clients"] = new JsonArray(_sessions.Select(s => (JsonNode)new JsonObject
                    {
                        ["userId"] = s.IsExternal ? (int)s.ExternalId!.Value : s.UserId,
                        ["hostIp"] = BitConverter.ToInt32(IPAddress.Loopback.GetAddressBytes()),
                        ["isExternal"] = s.IsExternal,
                    }).ToArray());
                }
                break;

            case "approve":
            {
                var guid = Guid.Parse((string)request["userId"]!);
                lock (_sync)
                {
                    if (!_tokens.Remove((string?)request["token"] ?? string.Empty))
                    {
                        reply["ok"] = false;
                        reply["error"] = "Unknown token";
                        break;
                    }

                    var id = _nextSessionId++;
                    _sessions.Add(new Session(0, id, true, guid));
                    _externalPermissions[guid] = request["permissions"]?.DeepClone();
                    events.Add(new JsonObject { ["type"] = "externalAuth", ["guid"] = guid.ToString(), ["id"] = id });
                    events.Add(new JsonObject { ["type"] = "log", ["kind"] = "login", ["userId"] = (int)id, ["login"] = (string?)request["userName"] });
                }
                Log?.Invoke($"approved {request["userName"]}");
                break;
            }

            case "refuse":
                lock (_sync)
                    _tokens.Remove((string?)request["token"] ?? string.Empty);
                Log?.Invoke($"refused {request["userName"]}");
                break;

            case "permissions":
            {
                var guid = Guid.Parse((string)request["userId"]!);
                var permissions = request["permissions"];
                lock (_sync)
                {
                    if (permissions == null)
                    {
                        _externalPermissions.Remove(guid);
                        _sessions.RemoveAll(s => s.ExternalUser == guid);
                    }
                    else
                    {
                        _externalPermissions[guid] = permissions.DeepClone();
                    }
                }
                Log?.Invoke($"permissions {guid} {(permissions == null ? "removed" : "updated")}");
                break;
            }

            default:
                reply["ok"] = false;
                reply["error"] = $"Unknown request {request["type"]}";
                break;
        }

        await _channel!.ReplyAsync(request, reply, CancellationToken.None);
        foreach (var e in events)
            await _channel.SendAsync(e, CancellationToken.None);
    }

    public void Dispose()
    {
        _channel?.Dispose();
        _key.Dispose();
    }

    private sealed record Session(int UserId, uint? ExternalId, bool IsExternal, Guid? ExternalUser = null);
}
