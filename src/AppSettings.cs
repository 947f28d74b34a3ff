/*
 * Holds the kiosk settings as one process-wide instance that Current loads lazily from
 * settings.json in the per-user local app data folder. Save writes the same instance back through
 * a temp file and a replacing move. Current and Save take the same lock, so a load and a save
 * never interleave. The raw id preference is parsed on each read into IlistId and Eda. An id that
 * fails the digit patterns reads as empty, which HasIlistId reports as no id.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WelbeRix;

/// <summary>受付機の設定。%LOCALAPPDATA%\iList\settings.json に 1 つだけ。</summary>
public sealed class AppSettings
{
    private static readonly object Gate = new();
    private static AppSettings? _current;

    // 初期値を持たせる → 新規端末では自動で書き込まれ、手編集した端末では保持される。
    public string IlistIdPreference { get; set; } = "";
    public string UseType { get; set; } = "N";
    public PrinterMode PrinterMode { get; set; }

    /// <summary>Windows プリンタ名。空 = 既定のプリンタ。</summary>
    public string WindowsPrinterName { get; set; } = "";
    public string PrinterIp { get; set; } = "";
    public string ComPort { get; set; } = "";
    public int ComBaud { get; set; } = 115200;
    public bool ShowOnSecondScreen { get; set; } = true;
    public bool FullScreen { get; set; } = true;

    /// <summary>印字幅(mm)。</summary>
    public int PaperWidthMM { get; set; }

    /// <summary>最後に実際に就いたプリンタ名(接続と別に保持。スリープ復帰中でも表示できる)。</summary>
    public string CachedPrinter { get; set; } = "";

    /// <summary>iList サーバーから受けた最後の認可結果。</summary>
    public string ServerAuthStatus { get; set; } = "—";

    /// <summary>→ idPreference から取る。「123」「123-1」まで。</summary>
    public string IlistId
    {
        get
        {
            // Example: " 123-1 " trims to "123-1" and splits into "123" and "1", giving "123".
            // "12a" fails the pattern and gives "". The part after the hyphen is ignored here, so
            // "123-abc" still gives "123" while Eda gives "".
            var head = (IlistIdPreference ?? "").Trim().Split('-')[0];
            return System.Text.RegularExpressions.Regex.IsMatch(head, @"^[0-9]{1,8}$") ? head : "";
        }
    }

    /// <summary>枝番。「123-1」の -1。無印 = 本体。</summary>
    public string Eda
    {
        get
        {
            var parts = (IlistIdPreference ?? "").Trim().Split('-');
            return parts.Length > 1 && System.Text.RegularExpressions.Regex.IsMatch(parts[1], @"^[0-9]{1,2}$")
                ? parts[1]
                : "";
        }
    }

    public bool HasIlistId => IlistId != "";

    /// <summary>数字・ハイフンだけ、はじめの部分に数字が入っている語か。</summary>
    public static bool IsValidPreference(string? s) =>
        System.Text.RegularExpressions.Regex.IsMatch((s ?? "").Trim(), @"^[0-9]{1,8}(-[0-9]{1,2})?$");

    /// <summary>保存先ディレクトリ。なければ作る。</summary>
    public static string Dir {
        get {
            var d = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iList");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppSettings Current {
        get {
            lock (Gate) {
                // Once loaded, every caller gets the same instance, so changes made to it are
                // shared in memory before Save is called.
                if (_current != null) return _current;
                try {
                    if (File.Exists(FilePath))
                        _current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                } catch (Exception e) {
                    Log.Write("設定が読めない: " + e.Message);
                }
                // A missing file, unreadable JSON or a JSON null leaves _current null, so defaults
                // are used. Those defaults reach disk only when Save is called.
                return _current ??= new AppSettings();
            }
        }
    }

    /// <summary>書き込みは一時ファイルから差し替える(途中終了で壊さないように)。</summary>
    public void Save() {
        lock (Gate) {
            try {
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                // The move with overwrite replaces settings.json in a single step, so an
                // interrupted write can damage only the .tmp file.
                File.Move(tmp, FilePath, true);
            } catch (Exception e) {
                Log.Write("設定が保存できない: " + e.Message);
            }
        }
    }
}
