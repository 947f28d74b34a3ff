/*
 * Holds the service's fixed URLs and builds or checks the URLs the app navigates to. SafeServerUrl
 * accepts only absolute https URLs on the service host or its subdomains, after upgrading http.
 * ReceptionUrl and DisplayUrl are built from the id, Eda and use type in the settings.
 */
using System;
using System.Diagnostics;

namespace WelbeRix;

/// <summary>iList のホストと URL。</summary>
public static class Ilist
{
    public const string HomeUrl    = "https://www.reception-service.example/hp/index.php/app/";
    public const string InquiryUrl = "https://www.reception-service.example/hp/index.php/inquiry/";
    public const string WebSocketUrl = "wss://www.reception-service.example/app";

    /// <summary>認可を依頼するときの版。</summary>
    public static string AppVersion {
        get {
            var v = typeof(Ilist).Assembly.GetName().Version;
            return v == null ? "win" : $"win-{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>iList のホストかどうか。ドットなしの後方一致では "evilreception-service.example" まで通ってしまう。</summary>
    public static bool IsIlistHost(string? host) {
        if (string.IsNullOrEmpty(host)) return false;
        var h = host.ToLowerInvariant();
        return h == "reception-service.example" || h.EndsWith(".reception-service.example", StringComparison.Ordinal);
    }

    /// <summary>サーバーから言われた URL を見に行く前に確かめる。https で iList のホスト配下以外は拒む。</summary>
    public static Uri? SafeServerUrl(string? raw) {
        if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) {
            Log.Write("URL拒否(形式不正): " + raw);
            return null;
        }
        // 平文 http は https に読み替えて通す。
        if (u.Scheme == Uri.UriSchemeHttp)
            u = new UriBuilder(u) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
        if (u.Scheme != Uri.UriSchemeHttps || !IsIlistHost(u.Host)) {
            Log.Write("URL拒否(iList以外): " + raw);
            return null;
        }
        return u;
    }

    /// <summary>設定から受付画面の URL を組み立てる。</summary>
    public static Uri ReceptionUrl(AppSettings s) {
        // Without a valid id the app home page is shown. Example: preference "123-1" with use type
        // N gives /i/123-1/N.
        if (!s.HasIlistId) return new Uri(HomeUrl);
        var url = $"https://www.reception-service.example/i/{s.IlistId}";
        if (s.Eda != "") url += $"-{s.Eda}";
        url += $"/{s.UseType}";
        return new Uri(url);
    }

    public static Uri DisplayUrl(AppSettings s) =>
        new($"https://www.reception-service.example/public/now_number6/{s.IlistId}");

    public static void OpenExternal(string url) {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("外部で開けない: " + url + " " + e.Message); }
    }
}
