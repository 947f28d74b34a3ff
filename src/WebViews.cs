/*
 * Sets up every WebView2 in the app on one shared environment and applies the same locked-down
 * settings to each. It injects a bridge script that exposes webkit-style message handlers.
 * Navigation is limited to https pages on iList hosts, and other links that a user opens go to the
 * default browser. The bridge script posts JSON messages with a name and a body. OnMessage accepts
 * these only from iList https pages, then sends them to printing, sound playback or the settings
 * callback.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Text.Json;

namespace WelbeRix;

/// <summary>
/// WebView2 の共通設定。
///  - User-Agent に iListApp、ページへ webkit.messageHandlers.* 互換オブジェクト
///  - 開発者ツール・右クリック・ステータスバー無効
///  - 想定外ホストへは遷移させず、開けるものだけ既定ブラウザへ送る
/// </summary>
public static class WebViews
{
    /// <summary>
    /// Created lazily on first access and then reused, so every WebView2 shares one environment and
    /// one user data folder under AppSettings.Dir. A failed creation is tried again on next access.
    /// </summary>
    private static Task<CoreWebView2Environment>? _env;
    /// <summary>
    /// The autoplay flag lets pages start audio without a user gesture, which the playSound path
    /// relies on.
    /// </summary>
    public static Task<CoreWebView2Environment> Environment =>
        _env is { IsFaulted: false } ? _env : (_env = CoreWebView2Environment.CreateAsync(null,
            Path.Combine(AppSettings.Dir, "WebView2"),
            new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required")));

    /// <summary>
    /// Each handler sends a JSON string of name and body, with body coerced to a string. Any touch
    /// count other than three, or a touch end or cancel, clears the pending openSettings timer.
    /// </summary>
    private const string BridgeScript = """

(function () {
  if (!window.chrome || !window.chrome.webview) return;
  function handler(name) {
    return { postMessage: function (body) {
      window.chrome.webview.postMessage(JSON.stringify({ name: name, body: String(body) }));
    } };
  }
  window.webkit = window.webkit || {};
  window.webkit.messageHandlers = {
    printNumberCard: handler('printNumberCard'),
    playSound: handler('playSound')
  };
  // 3 本指で 2 秒長押し → 設定画面
  var timer = null;
  window.addEventListener('touchstart', function (e) {
    if (e.touches.length === 3) {
      clearTimeout(timer);
      timer = setTimeout(function () { handler('openSettings').postMessage(''); }, 2000);
    } else if (e.touches.length !== 3) { clearTimeout(timer); }
  }, { passive: true, capture: true });
  ['touchend', 'touchcancel'].forEach(function (t) {
    window.addEventListener(t, function () { clearTimeout(timer); }, { passive: true, capture: true });
  });
})();
""";

    /// <summary>
    /// The steps must run in this order. CoreWebView2 is only non-null after
    /// EnsureCoreWebView2Async, and the bridge script must be registered before navigation so that
    /// it runs in every later document.
    /// </summary>
    public static async Task InitAsync(WebView2 wv, Action<bool>? onOfflineChanged = null,
                                       Action? onOpenSettings = null)
    {
        var env = await Environment;
        await wv.EnsureCoreWebView2Async(env);
        var core = wv.CoreWebView2!;
        // The suffix is appended to the default agent string rather than replacing it.
        core.Settings.UserAgent += " iListApp";
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);

        core.NavigationStarting += (_, e) =>
        {
            // URIs that cannot be parsed are cancelled without logging.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) { e.Cancel = true; return; }
            var scheme = u.Scheme.ToLowerInvariant();
            // about and blob URLs pass with no host check.
            if (scheme is "about" or "blob") return;               // 内部用
            // Plain http to an iList host is not allowed here. It is cancelled and, if the user
            // started it, opened externally.
            if (scheme == "https" && Ilist.IsIlistHost(u.Host)) return; // アプリ内で開く
            Log.Write("遷移拒否: " + e.Uri);
            e.Cancel = true;
            // Only user-initiated navigations to these schemes leave the app. Script-driven
            // redirects are just cancelled.
            if (e.IsUserInitiated &&
                scheme is "https" or "http" or "tel" or "mailto")
                Ilist.OpenExternal(u.AbsoluteUri);
        };
        // window.open / target=_blank は許可しない
        core.NewWindowRequested += (_, e) =>
        {
            // Setting Handled with no new window suppresses the popup entirely. Any scheme not
            // listed is dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) &&
                u.Scheme is "https" or "http" or "tel" or "mailto")
                Ilist.OpenExternal(u.AbsoluteUri);
        };
        core.NavigationCompleted += (_, e) =>
        {
            // A success reports online again, so the offline state clears on the next good load.
            if (e.IsSuccess) { onOfflineChanged?.Invoke(false); return; }
            var s = e.WebErrorStatus;
            // Only these connectivity errors report offline. Other failures, such as certificate
            // errors, leave the state unchanged.
            if (s == CoreWebView2WebErrorStatus.HostNameNotResolved ||
                s == CoreWebView2WebErrorStatus.ConnectionAborted ||
                s == CoreWebView2WebErrorStatus.Timeout ||
                s == CoreWebView2WebErrorStatus.ConnectionReset ||
                s == CoreWebView2WebErrorStatus.Disconnected ||
                s == CoreWebView2WebErrorStatus.CannotConnect)
            {
                Log.Write($"読み込み失敗: {e.WebErrorStatus}");
                onOfflineChanged?.Invoke(true);
            }
        };
        core.WebMessageReceived += (_, e) => OnMessage(e, onOpenSettings);
    }

    /// <summary>
    /// The message source is checked first, so pages outside iList https hosts cannot trigger
    /// printing, sound or settings.
    /// </summary>
    private static void OnMessage(CoreWebView2WebMessageReceivedEventArgs e, Action? onOpenSettings)
    {
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) ||
            src.Scheme != "https" || !Ilist.IsIlistHost(src.Host))
        { Log.Write("JS要求拒否: " + e.Source); return; }
        string name, body;
        try
        {
            // Non-string messages, bad JSON, missing name or body, or non-string values throw here
            // and are dropped silently.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            name = doc.RootElement.GetProperty("name").GetString() ?? "";
            body = doc.RootElement.GetProperty("body").GetString() ?? "";
        }
        catch { return; }

        // openSettings is handled before URL validation because its body is empty.
        if (name == "openSettings") { onOpenSettings?.Invoke(); return; }
        // Any name other than printNumberCard or playSound is also dropped after this check.
        var url = Ilist.SafeServerUrl(body);
        if (url == null) return;
        if (name == "printNumberCard")
        {
            Log.Write("番号札プリントのリクエストJavaScript " + url);
            PrinterService.Shared.Enqueue(url);
        }
        else if (name == "playSound")
        {
            Log.Write("音声再生のリクエストJavaScript " + url);
            SoundPlayer.Shared.DownloadPlay(url);
        }
    }
}
