/*
 * Integration tests drive the app through an in-memory host, using one HttpClient whose cookie
 * container keeps the login session. Enable logs in once, scrapes the antiforgery token and
 * enables the app. Post then adds that token to every admin form, while SendMessage posts the
 * public form without it. PayMessage turns a public message into a paid one through its checkout
 * URL. Overlay and dashboard WebSockets reuse the same cookies, and Receive reads one frame from a
 * socket, reporting a close frame as "closed".
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Xunit;

namespace CheddarChatLite.Tests;

// Each test has its own stand-in host, which loads the plug-in from the test's folder as the server does.
public class CheddarChatLiteTests : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();
    /// <summary>
    /// Shared by the HttpClient handler and by Connect, so WebSocket upgrade requests carry the
    /// same session cookie as page requests.
    /// </summary>
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _client;
    /// <summary>
    /// Stays empty until the first Enable call, so any Post made before that sends an empty token.
    /// </summary>
    private string _token = "";

    /// <summary>
    /// The client only chains the cookie handler and does not follow redirects, which is why tests
    /// read Location headers and PostAndFollow follows one redirect by hand.
    /// </summary>
    public CheddarChatLiteTests() => _client = _factory.CreateDefaultClient(new CookieContainerHandler(_cookies));

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task StoreNavEnableAndDisable()
    {
        // Before any login, the store's link redirects to /login.
        Assert.Equal("/login", (await _client.GetAsync("/stores/demo/cheddarchat")).Headers.Location!.AbsolutePath);
        var appId = await Enable();
        Assert.Contains("href=\"/stores/demo/cheddarchat\"", await Text("/"));
        Assert.Equal(Settings(appId), Location(await _client.GetAsync("/stores/demo/cheddarchat")));
        Assert.Contains("name=\"Currency\" value=\"USD\"", await Text(Settings(appId)));
        // An overlay is connected here so the test can check that disabling the app closes its
        // socket.
        var overlay = await ConnectOverlay(appId);
        await Post(Settings(appId) + "/disable");
        Assert.Equal("closed", await Receive(overlay));
        Assert.Contains("archived", await Text(Settings(appId)));
        // Enabling again returns the same app id and clears the archived state.
        Assert.Equal(appId, await Enable());
        Assert.DoesNotContain("archived", await Text(Settings(appId)));
    }

    [Fact]
    public async Task SettingsAreShownAndSaved()
    {
        var appId = await Enable();
        var overlay = await OverlayPath(appId);
        ContainsAll(await Text(Settings(appId)), "<option>en-GB</option>", $"appid:{appId}", $"/apps/{appId}/cheddarchat\"", "/alerts\"");
        // The padded lowercase " eur " is saved as "EUR", and the empty value posted next falls
        // back to "USD".
        await Post(Settings(appId), ("Currency", " eur "));
        Assert.Contains("value=\"EUR\"", await Text(Settings(appId)));
        await Post(Settings(appId), ("Currency", ""));
        Assert.Contains("value=\"USD\"", await Text(Settings(appId)));
        // Saving settings keeps the overlay key unchanged.
        Assert.Equal(overlay, await OverlayPath(appId));
        foreach (var (field, value, error) in new[] { ("Currency", "XYZ", "Invalid currency"), ("AlertImageUrl", "ftp://a", "valid http(s) URL"), ("Voice", "xx", "select a voice") })
            Assert.Contains(error, await (await Post(Settings(appId), ("Title", "Changed"), (field, value))).Content.ReadAsStringAsync());
        Assert.DoesNotContain("Changed", await Text(Settings(appId)));
    }

    [Fact]
    public async Task PublicFormShowsTheAppUntilItIsDisabled()
    {
        var appId = await Enable();
        ContainsAll(await Text(Public(appId)), "<h1>Demo Store</h1>", "maxlength=\"200\"", "#1E7A44", ">Send</button>");
        Assert.Contains("<h2>Demo Store</h2>", await Text("/"));
        Assert.Equal(HttpStatusCode.NotFound, await Status(Public("unknown")));
        await Post(Settings(appId) + "/disable");
        Assert.Equal(HttpStatusCode.NotFound, await Status(Public(appId)));
    }

    /// <summary>
    /// Each case sets the minimum amount to 5 and the message limit to 7. A whitespace-only message
    /// re-renders the form. "12\r\n34\r\n5" has 5 visible characters and 2 line breaks. It is
    /// accepted and redirected to a path containing /i/, so each CRLF pair is not counted as two
    /// characters.
    /// </summary>
    [Theory]
    [InlineData("0", "Hi", "Please enter an amount")]
    [InlineData("4", "Hi", "The minimum amount is $5.00")]
    [InlineData("5", "12345678", "must not be longer than 7 characters")]
    [InlineData("5", " ", "<form")]
    [InlineData("5", "12\r\n34\r\n5", "/i/")]
    public async Task PublicFormChecksAmountAndMessage(string amount, string message, string expected)
    {
        var appId = await Enable();
        await Post(Settings(appId), ("MinAmount", "5"), ("MaxMessageLength", "7"));
        var response = await SendMessage(appId, message, amount);
        // An accepted message redirects, so the Location header is checked; a rejected one is
        // re-rendered, so the body is checked.
        Assert.Contains(expected, response.Headers.Location?.ToString() ?? await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StoreWithoutPaymentMethodShowsTheError()
    {
        var appId = await Enable("unpaid");
        // A store with no payment method sends the donor back to the public page, which then shows
        // the error.
        Assert.Equal(Public(appId), Location(await SendMessage(appId, "Hi")));
        Assert.Contains("No payment method", await Text(Public(appId)));
    }

    [Fact]
    public async Task PublicPostsAreRateLimited()
    {
        var appId = await Enable();
        // Amount "0" fails validation and re-renders with 200, yet each post still counts, so the
        // eleventh post gets 429.
        for (var i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.OK, (await SendMessage(appId, "Hi", "0")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await SendMessage(appId, "Hi", "0")).StatusCode);
    }

    [Fact]
    public async Task PaidMessagesAreListedNewestFirstInPages()
    {
        var appId = await Enable();
        await PayMessage(appId, "First");
        await PayMessage(appId, "Second");
        await SendMessage(appId, "Unpaid");
        var page = await Text(Alerts(appId));
        // The overlay key in the URL is 32 lowercase hex characters.
        Assert.Matches("/overlay/[0-9a-f]{32}", page);
        Assert.DoesNotContain("Unpaid", page);
        Assert.True(page.IndexOf("Second") < page.IndexOf("First"));
        // With this header the alerts page returns only its list fragment without the layout. The
        // header stays on the client for the rest of the test.
        _client.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        // With newest first, skip=1&count=1 leaves only "First".
        var partial = await Text(Alerts(appId) + "?skip=1&count=1");
        Assert.Contains("First", partial);
        Assert.DoesNotContain("Second", partial);
        Assert.DoesNotContain("<html", partial);
    }

    [Fact]
    public async Task DashboardSocketIsToldToRefresh()
    {
        var appId = await Enable();
        // The dashboard socket gets a Refresh message when an overlay connects, when a message is
        // paid, when auto-play is toggled, and when the overlay disconnects.
        var dashboard = await Connect(Alerts(appId) + "/ws");
        var overlay = await ConnectOverlay(appId);
        Assert.Contains("Refresh", await Receive(dashboard));
        await PayMessage(appId, "Hi");
        Assert.Contains("Refresh", await Receive(dashboard));
        await Post(Alerts(appId) + "/autoplay");
        Assert.Contains("Refresh", await Receive(dashboard));
        await overlay.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        Assert.Contains("Refresh", await Receive(dashboard));
    }

    [Fact]
    public async Task OverlayPageAndSocketNeedTheRightKey()
    {
        var appId = await Enable();
        var path = await OverlayPath(appId);
        ContainsAll(await Text(path), "<title>Demo Store</title>", "#1E7A44", "voice = null");
        await Post(Settings(appId), ("TextToSpeech", "true"), ("Voice", "en-GB"));
        Assert.Contains("voice = \"en-GB\"", await Text(path));
        // Appending "0" changes the key, so the page is not found.
        Assert.Equal(HttpStatusCode.NotFound, await Status(path + "0"));
        // A plain GET to the socket path, without an upgrade, returns 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(path + "/ws"));
        await Assert.ThrowsAnyAsync<Exception>(() => Connect(path + "0/ws"));
    }

    [Fact]
    public async Task ReplaySendsAPaidMessageToTheOverlay()
    {
        var appId = await Enable();
        var invoiceId = await PayMessage(appId, "Again");
        var play = $"{Alerts(appId)}/{invoiceId}/play?skip=0&count=10";
        var overlay = await ConnectOverlay(appId);
        // Replaying redirects back to the alerts page and keeps the skip and count values.
        Assert.Equal(Alerts(appId) + "?skip=0&count=10", Location(await Post(play)));
        Assert.Contains("Again", await Receive(overlay));
        // Removing the three-character "/i/" prefix from the checkout Location leaves the invoice
        // id of an unpaid message, and replaying that id returns 404.
        var unpaid = Location(await SendMessage(appId, "Hi"))[3..];
        Assert.Equal(HttpStatusCode.NotFound, (await Post(play.Replace(invoiceId, unpaid))).StatusCode);
    }

    [Fact]
    public async Task OverlayControlsAndAutoPlay()
    {
        var appId = await Enable();
        Assert.Contains("No overlay is connected", await PostAndFollow(Alerts(appId) + "/test"));
        var overlay = await ConnectOverlay(appId);
        Assert.Contains("A test alert has been sent", await PostAndFollow(Alerts(appId) + "/test"));
        Assert.Contains("Alert", await Receive(overlay));
        await PayMessage(appId, "Hello");
        // The alert shows the amount formatted in the store currency, and Duration is 10.
        Assert.Equal("{\"Type\":\"Alert\",\"Data\":{\"Name\":\"Alice\",\"Amount\":\"$5.00\",\"Message\":\"Hello\",\"Duration\":10}}", await Receive(overlay));
        // Toggling auto-play turns it off, so the next paid message waits to be played manually
        // and can then be skipped.
        ContainsAll(await PostAndFollow(Alerts(appId) + "/autoplay"), "played manually", "Auto-play is <strong>off");
        await PayMessage(appId, "Quiet");
        Assert.Contains("alert has been skipped", await PostAndFollow(Alerts(appId) + "/skip"));
        Assert.Contains("Skip", await Receive(overlay));
    }

    [Fact]
    public async Task ResetOverlayUrlDisconnectsOverlaysAndRetiresTheOldUrl()
    {
        var appId = await Enable();
        var old = await OverlayPath(appId);
        var overlay = await ConnectOverlay(appId);
        await Post(Alerts(appId) + "/overlay-url");
        Assert.Equal("closed", await Receive(overlay));
        Assert.Equal(HttpStatusCode.NotFound, await Status(old));
        Assert.Equal(HttpStatusCode.OK, await Status(await OverlayPath(appId)));
    }

    private static string Settings(string appId) => $"/apps/{appId}/settings/cheddarchat";

    private static string Alerts(string appId) => Settings(appId) + "/alerts";

    private static string Public(string appId) => $"/apps/{appId}/cheddarchat";

    private static string Location(HttpResponseMessage response) => response.Headers.Location!.ToString();

    private static void ContainsAll(string text, params string[] parts) => Assert.All(parts, part => Assert.Contains(part, text));

    private Task<string> Text(string url) => _client.GetStringAsync(url);

    private async Task<HttpStatusCode> Status(string url) => (await _client.GetAsync(url)).StatusCode;

    /// <summary>
    /// Follows exactly one redirect by hand and returns the target page's text.
    /// </summary>
    private async Task<string> PostAndFollow(string url) => await Text(Location(await Post(url)));

    /// <summary>
    /// The first call GETs /login so the cookie container holds a session. It then reads the token
    /// from the hidden field on the store page, and later calls reuse that token for any store.
    /// </summary>
    private async Task<string> Enable(string storeId = "demo")
    {
        if (_token == "")
        {
            await _client.GetAsync("/login");
            _token = Regex.Match(await Text($"/stores/{storeId}/cheddarchat"), "Token\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value;
        }
        // The redirect goes to "/apps/{id}/settings/cheddarchat". Splitting on '/' gives "",
        // "apps", id and so on, so index 2 is the app id.
        return Location(await Post($"/stores/{storeId}/cheddarchat")).Split('/')[2];
    }

    private Task<HttpResponseMessage> Post(string url, params (string, string)[] fields) =>
        _client.PostAsync(url, Form(fields.Append(("__RequestVerificationToken", _token))));

    // The public form needs no antiforgery token.
    private Task<HttpResponseMessage> SendMessage(string appId, string message, string amount = "5") =>
        _client.PostAsync(Public(appId), Form([("Donation.Name", "Alice"), ("Donation.Amount", amount), ("Donation.Message", message)]));

    private static FormUrlEncodedContent Form(IEnumerable<(string Key, string Value)> fields) =>
        new(fields.Select(field => KeyValuePair.Create(field.Key, field.Value)));

    private async Task<string> PayMessage(string appId, string message)
    {
        // The public post redirects to a checkout path starting with "/i/". Posting to that path
        // with no body pays the invoice and redirects to the absolute public URL.
        var checkout = Location(await SendMessage(appId, message));
        Assert.Equal("http://localhost" + Public(appId), Location(await _client.PostAsync(checkout, null)));
        // Removing the "/i/" prefix leaves the invoice id, which replay tests put into the play
        // URL.
        return checkout[3..];
    }

    private async Task<string> OverlayPath(string appId) =>
        Regex.Match(await Text(Alerts(appId)), "localhost(/apps/[^\"]+/overlay/[^\"]+)").Groups[1].Value;

    private Task<WebSocket> Connect(string path)
    {
        var client = _factory.Server.CreateWebSocketClient();
        // Copies the session cookies into the upgrade request, so the socket is opened as the
        // logged-in user.
        client.ConfigureRequest = request => request.Headers.Cookie = _cookies.GetCookieHeader(_factory.Server.BaseAddress);
        return client.ConnectAsync(new Uri(_factory.Server.BaseAddress, path), default);
    }

    private async Task<WebSocket> ConnectOverlay(string appId)
    {
        var socket = await Connect(await OverlayPath(appId) + "/ws");
        // Polls every 20 ms until the dashboard counts exactly one overlay, so the server has
        // registered the socket before the test sends anything. There is no timeout, and the loop
        // never ends if the count shows another number.
        while (!(await Text(Alerts(appId))).Contains("overlay-count\">1<"))
            await Task.Delay(20);
        return socket;
    }

    private static async Task<string> Receive(WebSocket socket)
    {
        var buffer = new byte[4096];
        // A single read of up to 4096 bytes returns only the first frame. If nothing arrives
        // within 5 seconds, the token cancels the read and the awaited call throws.
        var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        return result.MessageType == WebSocketMessageType.Close ? "closed" : Encoding.UTF8.GetString(buffer, 0, result.Count);
    }
}
