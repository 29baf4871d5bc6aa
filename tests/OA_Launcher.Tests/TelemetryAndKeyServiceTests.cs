using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OA_Launcher.Services;

namespace OA_Launcher.Tests;

[Collection("stand-ins")]
public class TelemetryTests
{
    // J13: with the bundled telemetry.json a traced operation reaches the console exporter.
    [Fact]
    public async Task TracedOperationIsExportedToTheConsole()
    {
        var console = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(console);
        try
        {
            using (var telemetry = new TelemetryService())
            {
                TracingUtility.Initialize(telemetry);
                // The callback receives a possibly null activity, hence the null-conditional
                // SetTag.
                await TracingUtility.TraceOperationAsync("Tests.TracedOperation", activity =>
                {
                    activity?.SetTag("test.tag", "value");
                    return Task.CompletedTask;
                });
            }
        }
        finally
        {
            Console.SetOut(previous);
        }
        // The pattern allows any amount of whitespace between the label and the operation name.
        Assert.Matches(new Regex(@"Activity\.DisplayName:\s+Tests\.TracedOperation"), console.ToString());
        Assert.Contains("test.tag: value", console.ToString());
    }
}

[Collection("stand-ins")]
public class KeyServiceTests
{
    /// <summary>
    /// Starts a service on a free port and returns it with a client already connected to it.
    /// </summary>
    private static async Task<(WebSocketService, ClientWebSocket)> ConnectAsync()
    {
        var port = StandIns.FreePort();
        var service = new WebSocketService(port);
        // The StartAsync task is discarded, not awaited, so the test moves on to connecting while
        // the service keeps serving.
        _ = service.StartAsync();
        return (service, await ConnectAsync(port));
    }

    private static async Task<ClientWebSocket> ConnectAsync(int port, string? origin = null)
    {
        var socket = new ClientWebSocket();
        // An Origin header is sent only when given; one test uses it to connect as a web page
        // would.
        if (origin != null) socket.Options.SetRequestHeader("Origin", origin);
        // A connect that has not finished after ten seconds is cancelled.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), timeout.Token);
        return socket;
    }

    private static async Task<string> SendAsync(ClientWebSocket socket, string message)
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default);
        var buffer = new byte[4096];
        // A single receive into a 4096-byte buffer; each reply in these tests must arrive in that
        // one read.
        var received = await socket.ReceiveAsync(buffer, default);
        return Encoding.UTF8.GetString(buffer, 0, received.Count);
    }

    // J12: a saved key is read back through the keychain and saved again over; a missing one gets
    // the error reply.
    [Fact]
    public async Task SavedKeyIsReadBackAndMissingKeyIsAnError()
    {
        StandIns.UseHome();
        var (service, socket) = await ConnectAsync();
        using (service)
        using (socket)
        {
            // save_key takes a JSON body with keyName and keyValue and answers with a JSON success
            // flag.
            Assert.Contains("\"success\":true", await SendAsync(socket, "save_key {\"keyName\":\"device\",\"keyValue\":\"k-123\"}"));
            var stored = await SendAsync(socket, "get_key device");
            // The get_key reply is Base64 of a JSON string: decoding and then deserializing yields
            // "k-123".
            Assert.Equal("k-123", JsonSerializer.Deserialize<string>(Convert.FromBase64String(stored)));
            Assert.Contains("Failed to retrieve key from Keychain", await SendAsync(socket, "get_key unknown"));
            // Saving over an existing name succeeds, and the next read returns the new value.
            Assert.Contains("\"success\":true", await SendAsync(socket, "save_key {\"keyName\":\"device\",\"keyValue\":\"other\"}"));
            Assert.Equal("other", JsonSerializer.Deserialize<string>(Convert.FromBase64String(await SendAsync(socket, "get_key device"))));
        }
    }

    // A second client is served while the first stays connected; a web page's socket is refused.
    [Fact]
    public async Task SecondClientIsServedAndWebPagesAreRefused()
    {
        StandIns.UseHome();
        var port = StandIns.FreePort();
        using var service = new WebSocketService(port);
        _ = service.StartAsync();
        using var first = await ConnectAsync(port);
        using var second = await ConnectAsync(port);
        // The second client gets an answer while the first stays connected.
        Assert.Contains("Key name is required", await SendAsync(second, "get_key"));
        // The handshake that carries a page Origin fails, and the client sees a
        // WebSocketException.
        await Assert.ThrowsAsync<WebSocketException>(() => ConnectAsync(port, "http://page.example"));
    }

    [Fact]
    public async Task MalformedRequestsGetTheirErrorReplies()
    {
        StandIns.UseHome();
        var (service, socket) = await ConnectAsync();
        using (service)
        using (socket)
        {
            Assert.Contains("Key name is required", await SendAsync(socket, "get_key"));
            // An empty keyName counts as missing, the same as get_key with no name.
            Assert.Contains("Key name is required", await SendAsync(socket, "save_key {\"keyName\":\"\",\"keyValue\":\"x\"}"));
            Assert.Contains("Invalid JSON in save_key request", await SendAsync(socket, "save_key {not json"));
            // Any command other than get_key or save_key gets the unknown-command reply.
            Assert.Contains("Unknown command", await SendAsync(socket, "delete_key device"));
        }
    }
}
