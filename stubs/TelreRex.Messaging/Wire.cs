// Stand-in for the TelreRex.Messaging library (the video servers' protocol, not served on NuGet).
// Wire format of this stand-in: one JSON object per line over TCP, each with a "type" field.
// Requests carry "rid"; the answer is a "reply" with the same "rid" and "ok" (+ "error" when false).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelreRex.Messaging;

/// <summary>
/// One side of a line-delimited JSON connection: writes messages, reads them in a loop, matches
/// replies to requests by "rid" and hands every other message to a handler.
/// </summary>
public sealed class MessageChannel : IDisposable
{
    private readonly Stream _stream;
    private readonly StreamReader _reader;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Dictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    private readonly CancellationTokenSource _lifeTime = new();
    private int _nextRid;
    private Func<JsonObject, Task>? _handler;

    public event Action<Exception?>? Closed;

    public MessageChannel(Stream stream)
    {
        _stream = stream;
        _reader = new StreamReader(stream, Encoding.UTF8);
    }

    /// <summary>
    /// Reads one message before the loop starts (the greeting).
    /// </summary>
    public async Task<JsonObject?> ReadAsync(CancellationToken cancellationToken)
    {
        var line = await _reader.ReadLineAsync(cancellationToken);
        return line == null ? null : JsonNode.Parse(line)?.AsObject();
    }

    public void StartReading(Func<JsonObject, Task> handler)
    {
        _handler = handler;
        _ = Task.Run(ReadLoopAsync);
    }

    private async Task ReadLoopAsync()
    {
        Exception? error = null;
        try
        {
            while (!_lifeTime.IsCancellationRequested)
            {
                var message = await ReadAsync(_lifeTime.Token);
                if (message == null)
                    break;

                if ((string?)message["type"] == "reply" && message["rid"] is { } ridNode)
                {
                    TaskCompletionSource<JsonObject>? tcs;
                    lock (_pending)
                    {
                        if (_pending.Remove((int)ridNode, out tcs) == false)
                            continue;
                    }
                    tcs.TrySetResult(message);
                    continue;
                }

                if (_handler != null)
                    await _handler(message);
            }
        }
        catch (OperationCanceledException) when (_lifeTime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            error = ex;
        }

        lock (_pending)
        {
            foreach (var tcs in _pending.Values)
                tcs.TrySetException(new IOException("Connection closed", error));
            _pending.Clear();
        }

        Closed?.Invoke(error);
    }

    public async Task SendAsync(JsonObject message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await _stream.WriteAsync(bytes, cancellationToken);
            await _stream.FlushAsync(cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Sends a request and waits for its reply; a reply with "ok": false throws with its error text.
    /// </summary>
    public async Task<JsonObject> RequestAsync(JsonObject request, CancellationToken cancellationToken)
    {
        var rid = Interlocked.Increment(ref _nextRid);
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending)
            _pending[rid] = tcs;
        request["rid"] = rid;

        using var registration = cancellationToken.Register(() =>
        {
            lock (_pending)
                _pending.Remove(rid);
            tcs.TrySetCanceled(cancellationToken);
        });

        await SendAsync(request, cancellationToken);
        var reply = await tcs.Task;
        if ((bool?)reply["ok"] != true)
            throw new MessagingException((string?)reply["error"] ?? "Request failed");
        return reply;
    }

    public Task ReplyAsync(JsonObject request, JsonObject reply, CancellationToken cancellationToken)
    {
        reply["type"] = "reply";
        reply["rid"] = request["rid"]?.DeepClone();
        reply["ok"] ??= true;
        return SendAsync(reply, cancellationToken);
    }

    public static JsonObject Message(string type) => new() { ["type"] = type };

    public static JsonNode? ToNode<T>(T value) => JsonSerializer.SerializeToNode(value, value?.GetType() ?? typeof(T));

    public void Dispose()
    {
        _lifeTime.Cancel();
        _stream.Dispose();
    }
}

public class MessagingException(string message) : Exception(message);
