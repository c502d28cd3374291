/*
 * Streams queued events to one HTTP response in the server-sent events text format. Producers
 * enqueue JSON objects with TryWriteObject into a bounded channel. RunAsync drains the channel in
 * order, writing and flushing each event, until its token is cancelled. When nothing has been sent
 * for the keep-alive interval, a comment event is queued.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;

using Microsoft.AspNetCore.Http;

using TelreRex.Enterprise.Commons;

namespace TelreRex.Enterprise.Api.Infrastructure;

class ServerSentEventSender(int capacity, TimeSpan keepAliveInterval) : Notifications.INotificationsSender
{
    private static readonly JsonSerializerOptions JsonSerializerOptions =
        new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private TimeSpan KeepAliveInterval => keepAliveInterval;

    /// <summary>
    /// With DropOldest, a full channel discards its oldest queued event to make room, so a slow
    /// reader loses old events rather than blocking writers.
    /// </summary>
    private Channel<IServerSentEvent> Channel { get; } =
        System.Threading.Channels.Channel.CreateBounded<IServerSentEvent>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true
            });

    public async Task RunAsync(HttpResponse response, CancellationToken cancellationToken)
    {
        // The delayed action enqueues a KeepAlive comment and rearms itself, so an idle stream
        // gets one comment every interval.
        using var keepAliveAction = new DelayedAction(action =>
                                                      {
                                                          Channel.Writer.TryWrite(new CommentData("KeepAlive"));

                                                          action.Reset();
                                                      }, KeepAliveInterval);

        response.Headers.Append("Cache-Control", "no-cache");
        response.Headers.Append("Content-Type", "text/event-stream");

        // Flushing before any event sends the status and these headers to the client at once.
        await response.Body.FlushAsync(cancellationToken);

        keepAliveAction.Reset();

        await foreach (var item in Channel.Reader.ReadAllAsync(cancellationToken))
        {
            // Each dequeued event pushes the keep-alive back, so comments appear only after a full
            // idle interval.
            keepAliveAction.Reset();

            await item.SendAsync(response, cancellationToken);
        }
    }

    public bool TryWriteObject<T>(string name, T @object)
        => Channel.Writer.TryWrite(new JsonData<T>(name, @object));

    private sealed class JsonData<T>(string name, T @object, string? id = default, int? retry = default)
        : IServerSentEvent
    {
        public string Name { get; } = name;

        public T Object { get; } = @object;

        public string? Id { get; } = id;

        public int? Retry { get; } = retry;

        public async Task SendAsync(HttpResponse httpResponse, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(Id))
            {
                await httpResponse.WriteAsync($"id: {Id}\n", cancellationToken);
            }

            if (Retry.HasValue)
            {
                await httpResponse.WriteAsync($"retry: {Retry}\n", cancellationToken);
            }

            await httpResponse.WriteAsync($"event: {Name}\n", cancellationToken);

            // Web defaults give camelCase names, so TryWriteObject("status", new { Count = 3 })
            // writes "event: status", then "data: {"count":3}", then a blank line that ends the
            // event.
            var json = JsonSerializer.Serialize(Object, JsonSerializerOptions);

            // Splitting gives each line of the payload its own "data: " prefix, as the format
            // requires for multi-line payloads.
            var lines = json.Split(Environment.NewLine);

            foreach (var line in lines)
            {
                await httpResponse.WriteAsync($"data: {line}\n", cancellationToken);
            }

            await httpResponse.WriteAsync("\n", cancellationToken);

            await httpResponse.Body.FlushAsync(cancellationToken);
        }
    }

    private sealed class CommentData(string comment) : IServerSentEvent
    {
        public string Comment { get; } = comment;

        public async Task SendAsync(HttpResponse httpResponse, CancellationToken cancellationToken)
        {
            foreach (var line in Comment.Split('\n'))
            {
                await httpResponse.WriteAsync($": {line}\n", cancellationToken);
            }

            await httpResponse.WriteAsync("\n", cancellationToken);

            await httpResponse.Body.FlushAsync(cancellationToken);
        }
    }

    private interface IServerSentEvent
    {
        Task SendAsync(HttpResponse httpResponse, CancellationToken cancellationToken);
    }
}
