/*
 * Downloads the public app config as JSON and, if it holds a "demo" object whose "path" matches
 * the /i/id/hash shape, returns that path as an absolute https Uri on the fixed host. Any failure
 * returns null.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelbeRix;

/// <summary>アプリ暗証番号直後の初期画面、デモ店舗設定。</summary>
public static class AppDemoConfig
{
	const string ConfigUrl = "https://www.reception-service.example/public/app_config";

	/// <summary>暗証番号直後にデモ店舗 URL を取得する。失敗時は null。</summary>
	public static async Task<Uri?> FetchDemoUrlAsync()
	{
		try {
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
			http.DefaultRequestHeaders.UserAgent.ParseAdd("iListApp");
			using var doc = JsonDocument.Parse(await http.GetStringAsync(ConfigUrl));
			if (!doc.RootElement.TryGetProperty("demo", out var demo) || demo.ValueKind != JsonValueKind.Object)
				return null;
			// A missing "path" property throws and ends in null through the catch. A JSON null
			// becomes "" and then fails the pattern below.
			var path = demo.GetProperty("path").GetString() ?? "";
			// /i/イリストID/ハッシュ 以外は受け取らない。任意の URL に飛ばさせない。
			if (!Regex.IsMatch(path, @"^/i/[0-9]{1,8}(-[0-9]{1,2})?/[0-9A-Za-z\-]{1,8}$"))
				return null;
			return new Uri("https://www.reception-service.example" + path);
		}
		catch { return null; }
	}
}
