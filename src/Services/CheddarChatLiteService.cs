/*
 * Relays donations to browser overlays and dashboards over WebSockets, driven both by calls from
 * controllers and by invoice events. Once StartAsync has run, every settled invoice that carries
 * cheddarChat metadata refreshes the dashboards of each app tagged on it. If that app's AutoPlay
 * is on, it also sends the app's overlays an alert. Each connected socket is served by its own Run
 * call, which registers an unbounded channel under the app id while a separate sender task drains
 * that channel to the socket, so a slow socket never holds up Send. Overlay connects and
 * disconnects refresh the dashboards, which show GetOverlayCount.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BTCPayServer.Client.Models;
using BTCPayServer.Data;
using BTCPayServer.Events;
using BTCPayServer.Services;
using BTCPayServer.Services.Apps;
using BTCPayServer.Services.Invoices;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Plugins.CheddarChatLite.Services
{
    /// <summary>
    /// The open overlay and dashboard sockets of each app, each with one sender fed by a channel.
    /// </summary>
    public class CheddarChatLiteService(EventAggregator eventAggregator, AppService appService, DisplayFormatter displayFormatter) : IHostedService
    {
        /// <summary>
        /// Maps app id to the channels of the app's connected overlay sockets, one per socket.
        /// </summary>
        private readonly Sockets _overlays = new();
        /// <summary>
        /// Same structure for dashboard sockets, which only ever receive Refresh events.
        /// </summary>
        private readonly Sockets _dashboards = new();
        /// <summary>
        /// Set by StartAsync and disposed by StopAsync; it is null before the service starts.
        /// </summary>
        private IDisposable? _subscription;

        /// <summary>
        /// Makes 16 bytes from a cryptographic random generator and writes them as 32 lowercase hex
        /// characters.
        /// </summary>
        public static string CreateOverlayKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        /// <summary>
        /// An app with no key set rejects every key, including an empty one; the comparison is
        /// exact and case-sensitive.
        /// </summary>
        public static bool IsOverlayKeyValid(CheddarChatLiteSettings settings, string key) =>
            !string.IsNullOrEmpty(settings.OverlayKey) && settings.OverlayKey == key;

        /// <summary>
        /// Builds the cheddarChat invoice metadata in the shape that GetDonation reads back.
        /// </summary>
        public static JObject CreateMetadata(string? name, string message) => new() { ["name"] = name, ["message"] = message };

        /// <summary>
        /// Returns null for invoices without cheddarChat metadata, so only invoices made through
        /// this app become donations. Amount, currency and time come from the invoice itself, not
        /// from the metadata.
        /// </summary>
        public static Donation? GetDonation(InvoiceEntity invoice)
        {
            var metadata = invoice.Metadata.GetAdditionalData<JObject>("cheddarChat");
            return metadata is null ? null : new Donation
            {
                InvoiceId = invoice.Id,
                Name = metadata.Value<string>("name"),
                Message = metadata.Value<string>("message"),
                Amount = invoice.Price,
                Currency = invoice.Currency,
                Time = invoice.InvoiceTime
            };
        }

        /// <summary>
        /// Counts the overlays connected right now; an app id that was never connected gives 0.
        /// </summary>
        public int GetOverlayCount(string appId) => _overlays.TryGetValue(appId, out var sockets) ? sockets.Count : 0;

        /// <summary>
        /// Completes with false when no overlay of the app is connected, so the caller can tell
        /// that the alert reached no one.
        /// </summary>
        public Task<bool> PlayAlert(AppData app, Donation donation) => Task.FromResult(Play(app, donation));

        public bool PlayTestAlert(AppData app)
        {
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            // Uses the app's minimum amount but at least 1: MinAmount 0 gives 1 and MinAmount 5
            // gives 5. It relies on Currency having been set, which SetDefaultSettings does.
            return Play(app, new Donation { Name = "CheddarChat", Message = "This is a test alert.", Amount = Math.Max(settings.MinAmount, 1), Currency = settings.Currency! });
        }

        /// <summary>
        /// Returns false when no overlay is connected.
        /// </summary>
        public bool SkipAlert(string appId) => _overlays.Send(appId, CheddarChatLiteEventType.Skip);

        /// <summary>
        /// Each overlay's sender stops at this event and closes its side of the socket. Run then
        /// unregisters the socket when the client's close arrives.
        /// </summary>
        public void DisconnectOverlays(string appId) => _overlays.Send(appId, CheddarChatLiteEventType.DisconnectOverlays);

        public void RefreshDashboards(string appId) => _dashboards.Send(appId, CheddarChatLiteEventType.Refresh);

        // Overlays coming and going change the count that dashboards show.
        public Task RunOverlaySocket(string appId, WebSocket socket, CancellationToken cancellationToken) =>
            _overlays.Run(appId, socket, () => RefreshDashboards(appId), cancellationToken);

        /// <summary>
        /// Dashboards pass an empty callback, since nothing depends on how many of them are open.
        /// </summary>
        public Task RunDashboardSocket(string appId, WebSocket socket, CancellationToken cancellationToken) =>
            _dashboards.Run(appId, socket, () => { }, cancellationToken);

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The handler's task is discarded, so the publisher does not wait for the app lookups
            // and nothing observes exceptions they throw.
            _subscription = eventAggregator.Subscribe<InvoiceEvent>(evt => _ = OnInvoiceEvent(evt.Invoice));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscription?.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the app's settings at send time, so a changed AlertDuration applies to the next
        /// alert. The amount is sent already formatted with the currency symbol.
        /// </summary>
        private bool Play(AppData app, Donation donation)
        {
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            return _overlays.Send(app.Id, CheddarChatLiteEventType.Alert, new
            {
                donation.Name,
                Amount = displayFormatter.Currency(donation.Amount, donation.Currency, DisplayFormatter.CurrencyFormat.Symbol),
                donation.Message,
                Duration = settings.AlertDuration
            });
        }

        private async Task OnInvoiceEvent(InvoiceEntity invoice)
        {
            // Only settled invoices count, and GetDonation then drops those without cheddarChat
            // metadata.
            var donation = invoice.Status == InvoiceStatus.Settled ? GetDonation(invoice) : null;
            if (donation is null)
                return;

            // An invoice can carry several app tags. A tag naming an app of another type, or a
            // missing app, is skipped because GetApp returns null.
            foreach (var appId in AppService.GetAppInternalTags(invoice))
            {
                var app = await appService.GetApp(appId, "CheddarChatLite");
                if (app is null)
                    continue;

                // Dashboards refresh even with AutoPlay off, so the new donation shows up in their
                // list either way.
                RefreshDashboards(app.Id);
                if (app.GetSettings<CheddarChatLiteSettings>().AutoPlay)
                    Play(app, donation);
            }
        }

        /// <summary>
        /// A per-app registry of event channels. The inner concurrent dictionary is used as a set
        /// of channels, one per open socket, and its values carry no meaning.
        /// </summary>
        private class Sockets : ConcurrentDictionary<string, ConcurrentDictionary<Channel<CheddarChatLiteEvent>, bool>>
        {
            public bool Send(string appId, CheddarChatLiteEventType type, object? data = null)
            {
                // False tells callers that no socket of this app is open. An app whose sockets
                // have all closed keeps an empty set here, which gives the same answer.
                if (!TryGetValue(appId, out var channels) || channels.IsEmpty)
                    return false;

                foreach (var channel in channels.Keys)
                    channel.Writer.TryWrite(new CheddarChatLiteEvent { Type = type, Data = data });
                return true;
            }

            /// <summary>
            /// Lasts for the whole connection. It registers the socket's channel, starts the
            /// sender, waits for the client to close, and then unregisters. onChange runs once
            /// after registering and once after unregistering.
            /// </summary>
            public async Task Run(string appId, WebSocket socket, Action onChange, CancellationToken cancellationToken)
            {
                var channel = Channel.CreateUnbounded<CheddarChatLiteEvent>();
                // The per-app set is never removed, so later sockets of the same app reuse it.
                var channels = GetOrAdd(appId, _ => new());
                channels.TryAdd(channel, true);
                onChange();
                // The sender runs alongside the receive loop. It ends when the channel is
                // completed in the finally block, or when a DisconnectOverlays event arrives.
                var sender = SendEvents(socket, channel.Reader);
                try
                {
                    // Nothing is read from the socket: receiving only notices when it closes.
                    var buffer = new ArraySegment<byte>(new byte[1024]);
                    // The loop ends on the client's Close frame. A cancelled token or a broken
                    // connection throws into the catch below instead.
                    while ((await socket.ReceiveAsync(buffer, cancellationToken)).MessageType != WebSocketMessageType.Close)
                    {
                    }
                }
                catch (Exception e) when (e is OperationCanceledException or WebSocketException)
                {
                }
                finally
                {
                    // Unregistering first stops Send from writing to this channel. Completing it
                    // lets the sender finish once events already queued have been tried; send
                    // failures for those events are swallowed by the sender.
                    channels.TryRemove(channel, out _);
                    channel.Writer.TryComplete();
                    // Waiting for the sender keeps the second onChange from reporting the socket
                    // gone while the socket may still be written to.
                    await sender;
                    onChange();
                }
            }

            /// <summary>
            /// Writes each event as one JSON text frame, with enum values as names. Sends are not
            /// cancellable, and a WebSocketException ends the sender without error.
            /// </summary>
            private static async Task SendEvents(WebSocket socket, ChannelReader<CheddarChatLiteEvent> events)
            {
                try
                {
                    await foreach (var evt in events.ReadAllAsync())
                    {
                        // DisconnectOverlays is never sent to the client; it only stops this
                        // sender, which then closes the socket.
                        if (evt.Type == CheddarChatLiteEventType.DisconnectOverlays)
                            break;

                        // A refresh becomes {"Type":"Refresh","Data":null}, keeping the C#
                        // property names.
                        var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(evt, new StringEnumConverter()));
                        await socket.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, CancellationToken.None);
                    }

                    // Open means the sender stopped on DisconnectOverlays. CloseReceived means the
                    // client closed first, and this call completes the handshake. Other states are
                    // left as they are.
                    if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                }
            }
        }
    }
}
