/*
 * Keeps a realtime WebSocket to the platform's event endpoint in a background loop. Each attempt
 * POSTs for a ticket, then opens ws or wss with it. Text messages up to 1,000,000 bytes are
 * dispatched by type to callbacks for readiness, invalidation hints, presence lists and pokes.
 * After a drop it clears presence, reports not ready, and reconnects with capped exponential
 * backoff plus jitter. Start launches one loop; Dispose cancels it and releases the token source
 * once the loop ends.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvitec.Wpf;

// An opaque ticket is requested for every handshake; the API key never
// belongs in the URL.
sealed class PokeStream : IDisposable
{
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    readonly PlatformApi api;
    readonly Action<JObject> receive, hint;
    readonly Action<string[]> presence;
    readonly Action<bool> syncReady;
    readonly Random retryJitter = new Random(Guid.NewGuid().GetHashCode());
    /// <summary>
    /// Start and Dispose both lock this object, so at most one loop is started and none after
    /// disposal.
    /// </summary>
    readonly object lifecycle = new object();
    ClientWebSocket? socket;
    Task? running;
    bool disposed;
    internal bool Unsupported { get; private set; }

    internal PokeStream(PlatformApi value, Action<JObject> onEvent, Action<string[]> onPresence, Action<bool>? onSyncReady = null, Action<JObject>? onHint = null)
    { api = value; receive = onEvent; presence = onPresence; syncReady = onSyncReady ?? (_ => { }); hint = onHint ?? (_ => { }); }

    internal void Start()
    {
        lock (lifecycle) if (!disposed && running == null) running = Task.Run(Loop);
    }

    async Task Loop()
    {
        int attempt = 0;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A failing ticket call lands in the general catch and is retried after the
                // backoff delay.
                var ticket = await api.Call("/v1/events/ticket", "POST", new { });
                stop.Token.ThrowIfCancellationRequested();
                // https maps to wss and anything else to ws. A missing ticket yields an empty
                // ticket value.
                var endpoint = new UriBuilder(new Uri(api.BaseUrl + "/v1/events"))
                {
                    Scheme = new Uri(api.BaseUrl).Scheme == "https" ? "wss" : "ws",
                    Query = "ticket=" + Uri.EscapeDataString((string?)ticket["ticket"] ?? "")
                };
                using (var current = new ClientWebSocket())
                {
                    // The socket is stored so Dispose can abort a receive that is waiting.
                    socket = current;
                    current.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    await current.ConnectAsync(endpoint.Uri, stop.Token);

                    var buffer = new byte[8192];
                    while (current.State == WebSocketState.Open && !stop.IsCancellationRequested)
                    {
                        using var memory = new MemoryStream();
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await current.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                            if (result.MessageType == WebSocketMessageType.Close) break;
                            // A binary frame or a message growing past 1,000,000 bytes throws. The
                            // general catch then drops the connection and reconnects.
                            if (result.MessageType != WebSocketMessageType.Text || memory.Length + result.Count > 1_000_000) throw new InvalidOperationException("Event tidak valid.");
                            memory.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                        // A close frame ends the read loop, so the socket is disposed and the
                        // outer loop reconnects.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        try
                        {
                            var root = JObject.Parse(Encoding.UTF8.GetString(memory.ToArray()));
                            if ((string?)root["type"] == "ready")
                            {
                                // A ready message resets the backoff, so the next drop waits about
                                // 1 s again.
                                attempt = 0;
                                syncReady((bool?)root["syncReady"] ?? false);
                            }
                            else if ((string?)root["type"] == "sync_state")
                            {
                                syncReady((bool?)root["ready"] ?? false);
                            }
                            else if ((string?)root["type"] == "invalidate" || (string?)root["type"] == "poll_hint")
                                hint(root);
                            else if ((string?)root["type"] == "presence" && root["online"] is JArray online)
                            {
                                var usernames = new string[online.Count];
                                for (int index = 0; index < usernames.Length; index++) usernames[index] = (string)online[index]!;
                                presence(usernames);
                            }
                            else if ((string?)root["type"] == "poke" && root["id"]?.Type == JTokenType.String && root["senderId"]?.Type == JTokenType.String) receive(root);
                        }
                        catch (JsonException)
                        {
                            // A malformed event must not terminate the realtime loop.
                        }
                    }
                }
            }
            catch (PlatformNotSupportedException) { Unsupported = true; presence(Array.Empty<string>()); break; }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception) { if (stop.IsCancellationRequested) break; }
            finally { socket = null; syncReady(false); }

            presence(Array.Empty<string>());
            // Delays are 1, 2, 4, 8 and 16 s, then 30 s once 32 s would exceed the cap, plus 0 to
            // 500 ms jitter. The attempt count grows after each use.
            try { await Task.Delay(Math.Min(30_000, 1000 * (1 << Math.Min(attempt++, 5))) + retryJitter.Next(0, 501), stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        lock (lifecycle)
        {
            if (disposed) return;
            disposed = true;
            // Not ready is reported first; Abort then unblocks any pending connect or receive.
            syncReady(false);
            stop.Cancel();
            try { socket?.Abort(); }
            catch (ObjectDisposedException) { }

            // The token source is disposed only after the loop finishes, since the loop still
            // reads it while unwinding.
            if (running != null) _ = running.ContinueWith(_ => stop.Dispose());
            else stop.Dispose();
        }
    }
}
