using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WelbeRix.Tests;

public class WebSocketClientTests
{
    /// A stand-in for the service's socket on 127.0.0.1: each accepted connection is handed to the test.
    private sealed class FakeService : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly BlockingCollection<WebSocket> _connections = new();
        public Uri Url { get; }

        public FakeService()
        {
            var port = TestSetup.FreePort();
            Url = new Uri($"ws://127.0.0.1:{port}/app");
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = await _listener.GetContextAsync();
                        _connections.Add((await ctx.AcceptWebSocketAsync(null)).WebSocket);
                    }
                }
                catch (Exception e) when (e is ObjectDisposedException or HttpListenerException) { }
            });
        }

        public WebSocket? Next(int ms) => _connections.TryTake(out var ws, ms) ? ws : null;

        public void Dispose() => _listener.Close();
    }

    private static async Task<JsonElement> ReceiveJson(WebSocket ws)
    {
        var buffer = new byte[4096];
        var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)).RootElement;
    }

    [Fact]
    public async Task AuthorizesKeepsTheAnswerReconnectsAndStops()
    {
        var s = AppSettings.Current;
        s.IlistIdPreference = "1234-1";
        s.UseType = "N";
        using var service = new FakeService();
        using var client = new WebSocketClient(service.Url);

        client.Reconnect();
        var ws = service.Next(10_000) ?? throw new TimeoutException("no connection");
        var auth = await ReceiveJson(ws);
        Assert.Equal("auth", auth.GetProperty("type").GetString());
        Assert.Equal("1234", auth.GetProperty("ilist_id").GetString());
        Assert.Equal("1", auth.GetProperty("eda").GetString());
        Assert.Equal("N", auth.GetProperty("use_type").GetString());
        Assert.Equal(DeviceCredential.Device, auth.GetProperty("device").GetString());
        Assert.Equal(DeviceCredential.Secret, auth.GetProperty("secret").GetString());
        Assert.Equal(Ilist.AppVersion, auth.GetProperty("version").GetString());

        await ws.SendAsync(Encoding.UTF8.GetBytes("""{"type":"auth","status":"granted"}"""), WebSocketMessageType.Text, true, CancellationToken.None);
        var file = Path.Combine(AppSettings.Dir, "settings.json");
        TestSetup.WaitFor(() => File.Exists(file) && File.ReadAllText(file).Contains("\"ServerAuthStatus\": \"granted\""), "the answer to be saved");
        Assert.Equal("granted", s.ServerAuthStatus);

        // The service drops the connection: the client comes back after its pause and asks again.
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        var again = service.Next(10_000) ?? throw new TimeoutException("no reconnection");
        Assert.Equal("1234", (await ReceiveJson(again)).GetProperty("ilist_id").GetString());

        client.Disconnect();
        Assert.Null(service.Next(7_000));

        // Without an ID there is nothing to authorize.
        s.IlistIdPreference = "";
        client.Reconnect();
        Assert.Null(service.Next(1_000));
    }
}
