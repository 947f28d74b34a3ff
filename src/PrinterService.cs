/*
 * Finds a receipt printer and prints image tickets on it. Enqueue, Prepare, DetectAsync and
 * PrintTestAsync each hold the one-slot semaphore, so printing, detection and test prints run one
 * at a time. In auto mode the target comes from a cached string that FindPrinter writes.
 * FindPrinter tries installed Windows printers, then USB, then port 9100 on the LAN. Send routes
 * the job to the Windows driver, a USB or COM port, or a raw TCP socket, and updates Status when
 * it succeeds.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Sockets;

namespace WelbeRix;

/// レシートプリンターを探して番号札を印刷する。
/// LAN のプリンターは受付アプリと同じネットワークにあることが前提。
public sealed class PrinterService
{
    /// <summary>
    /// There is one shared instance, so all callers go through the same semaphore and Status.
    /// </summary>
    public static readonly PrinterService Shared = new();

    public string Status { get; private set; } = "自動";

    /// 印刷は同時に 1 件ずつ。
    private readonly SemaphoreSlim _queue = new(1, 1);
    /// <summary>
    /// This one client is reused for every download. A download that takes over 20 seconds throws,
    /// and its ticket is dropped.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// Windows にインストールされたプリンターのうち、
    /// レシート印刷に使う物と見分ける語。
    static readonly string[] ReceiptKeywords = {
        "TSP", "mC-Print", "mPOP", "SM-", "Star", "TM-", "EPSON TM", "TM-m", "TM-T",
        "CT-S", "CT-E", "CITIZEN", "RP-", "MP-B", "SII", "Seiko", "Receipt", "POS", "80mm", "58mm", "Thermal",
    };

    /// 番号札を印刷する。1 件ずつ順に印刷する。
    public void Enqueue(Uri url)
    {
        // Returns at once and the task is not awaited, so the caller gets no error back; failures
        // appear only in the log.
        _ = Task.Run(async () =>
        {
            Bitmap image;
            try
            {
                // The download runs before the semaphore is taken, so downloads can overlap.
                // Tickets may then print in the order their downloads finish, not in call order.
                using var ms = new MemoryStream(await Http.GetByteArrayAsync(url));
                image = new Bitmap(ms);
            }
            catch (Exception ex)
            {
                Log.Write("番号札画像の取得に失敗: " + url + " " + ex.Message);
                return;
            }
            await _queue.WaitAsync();
            // The image is disposed only after printing ends, whether it succeeded or threw.
            try { PrintCard(image); }
            finally { _queue.Release(); image.Dispose(); }
        });
    }

    /// 選んであるプリンターを確かめて状態を更新する。
    /// ネットワークを探すので時間がかかる。自動のときは、
    /// はじめから探しておくと最初の印刷で待たずに済む。
    public void Prepare()
    {
        _ = Task.Run(async () =>
        {
            await _queue.WaitAsync();
            try
            {
                var s = AppSettings.Current;
                // In auto mode with no cached printer, search now, which also saves the cache and
                // sets Status, so the first ticket does not wait for the search. Otherwise Resolve
                // gives the cached printer in auto mode, and can still scan the LAN in EscPosLan
                // mode when no IP is set.
                if (s.PrinterMode == PrinterMode.Auto && s.CachedPrinter == "")
                    FindPrinter();
                else
                    Status = Describe(Resolve(s));
            }
            finally { _queue.Release(); }
        });
    }

    /// 探し直して、見つかったプリンターを返す。その場では印刷しない。
    public async Task<PrinterTarget?> DetectAsync()
    {
        await _queue.WaitAsync();
        // The search runs while the semaphore is held, so a LAN scan that takes seconds delays any
        // ticket waiting to print.
        try { return await Task.Run(FindPrinter); }
        finally { _queue.Release(); }
    }

    /// テスト印刷。失敗したときはそのわけの文章を返す。
    public async Task<string?> PrintTestAsync(PrinterTarget? target)
    {
        await _queue.WaitAsync();
        try
        {
            // A null target throws inside TestImage, and the catch returns that exception's
            // message.
            using var image = TestImage(target);
            Send(image, target);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
        finally { _queue.Release(); }
    }

    /// 保存してあるプリンターの情報を消して、つぎの印刷でさがし直す。
    public void ResetCache()
    {
        var s = AppSettings.Current;
        s.CachedPrinter = "";
        s.Save();
        // In auto mode the cache was just cleared, so the status falls back to the default text.
        Status = s.PrinterMode == PrinterMode.Auto ? "自動" : Describe(Resolve(s));
    }

    // ---------- 印刷 ----------

    void PrintCard(Bitmap image)
    {
        var s = AppSettings.Current;
        if (s.PrinterMode == PrinterMode.None) return;

        // Fixed modes do not use the cache. They retry once after a one-second pause; after that
        // the error is only logged and shown in Status.
        if (s.PrinterMode != PrinterMode.Auto)
        {
            var t = Resolve(s);
            if (t == null) { Status = "プリンタが選ばれていません"; Log.Write(Status); return; }
            try { Send(image, t); }
            catch (Exception ex)
            {
                Log.Write($"選択プリンタで失敗 {t}: {ex.Message}。再試行します");
                Thread.Sleep(1000);
                try { Send(image, t); }
                catch (Exception ex2)
                {
                    Log.Write($"印刷エラー {t}: {ex2.Message}");
                    Status = "エラー: " + t.Name + "（選択）";
                }
            }
            return;
        }

        // 自動: 以前に見つけたプリンターを使う。いなくなったら探し直す。
        var cached = PrinterTarget.Parse(s.CachedPrinter);
        // The cache holds the prefixed string from ToString, and Parse turns it back into a
        // target. An empty cache gives null and goes straight to the search.
        if (cached != null)
        {
            try
            {
                Send(image, cached);
                return;
            }
            catch (Exception ex)
            {
                Log.Write($"保存済みプリンタで失敗 {cached}: {ex.Message}。再検索します");
                // Clearing the cache before the search means a failed search leaves no stale
                // target for the next ticket.
                s.CachedPrinter = "";
                s.Save();
            }
        }
        var found = FindPrinter();
        if (found == null)
        {
            Log.Write("プリンターが見つからない");
            Status = "見つかりません";
            return;
        }
        try { Send(image, found); }
        catch (Exception ex)
        {
            Log.Write($"印刷エラー {found}: {ex.Message}");
            // The newly found printer also failed, so it is not kept and the next ticket searches
            // again.
            s.CachedPrinter = "";
            s.Save();
            Status = "エラー: " + found.Name;
        }
    }

    /// 設定で選んであるプリンターを取り出す。自動のときは以前に見つけたプリンター。
    static PrinterTarget? Resolve(AppSettings s) => s.PrinterMode switch
    {
        PrinterMode.Auto => PrinterTarget.Parse(s.CachedPrinter),
        PrinterMode.Windows => s.WindowsPrinterName != ""
            ? new PrinterTarget(PrinterKind.Windows, s.WindowsPrinterName) : null,
        PrinterMode.EscPosLan => s.PrinterIp.Trim() != ""
            ? new PrinterTarget(PrinterKind.EscPosLan, s.PrinterIp.Trim()) : FindLan(),
        PrinterMode.EscPosCom => s.ComPort != ""
            ? new PrinterTarget(PrinterKind.EscPosCom, s.ComPort) : null,
        _ => null,
    };

    /// <summary>
    /// Gives the name with the kind label in brackets, or the unselected text when the target is
    /// null.
    /// </summary>
    internal static string Describe(PrinterTarget? t) => t == null ? "未選択" : t.Name + "（" + t.KindLabel + "）";

    void Send(Bitmap image, PrinterTarget? target)
    {
        Log.Write("印刷: " + target);
        // The target must not be null. The callers check for null first, except PrintTestAsync,
        // which relies on its catch.
        if (target!.Kind == PrinterKind.Windows)
        {
            PrintWithDriver(image, target.Address);
        }
        else
        {
            // A 58 mm paper width gives 384 dots; any other value gives 576.
            int dots = AppSettings.Current.PaperWidthMM == 58 ? 384 : 576;
            using var fitted = FitWidth(image, dots);
            var data = EscPos.Document(fitted);
            // The cache string com:USB:X parses to a COM-kind address USB:X. Here the prefix is
            // cut off, so UsbPrint receives X.
            if (target.Kind == PrinterKind.EscPosCom && target.Address.StartsWith("USB:"))
                UsbPrint.Send(data, target.Address[4..]);
            else if (target.Kind == PrinterKind.EscPosCom)
                ComSend(data, target.Address, AppSettings.Current.ComBaud);
            else
                TcpSend(data, target.Address, RawPort);
        }
        // This is reached only when no exception was thrown, so Status names the last printer that
        // accepted data.
        Status = Describe(target);
    }

    /// Windows のプリンター、USB、LAN の順に印刷できるプリンターを探して返す。
    PrinterTarget? FindPrinter()
    {
        var s = AppSettings.Current;
        // The first match wins in this order, so a Windows printer matched by name is chosen even
        // when a LAN printer also answers.
        var found = FindWindowsReceiptPrinter();
        found ??= FindUsbReceiptPrinter();
        found ??= FindLan();
        if (found != null)
        {
            Log.Write("プリンタ検出: " + found);
            // The target is saved in ToString form so that PrinterTarget.Parse can rebuild it.
            s.CachedPrinter = found.ToString();
            s.Save();
            Status = Describe(found) + "・自動";
        }
        return found;
    }

    public static List<string> InstalledPrinters()
    {
        // Any failure to list printers gives an empty list, and the Windows search then finds
        // nothing.
        try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
        catch { return new(); }
    }

    static PrinterTarget? FindUsbReceiptPrinter()
    {
        var d = UsbPrint.List().FirstOrDefault(x => !x.Label.StartsWith("USB: USB プリンタ"));
        return d == null ? null : new(PrinterKind.EscPosCom, "USB:" + d.Path);
    }

    static PrinterTarget? FindWindowsReceiptPrinter()
    {
        // Uses a case-insensitive substring match; the first installed name that contains any of
        // the words is used.
        var name = InstalledPrinters().FirstOrDefault(n =>
            ReceiptKeywords.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
        return name == null ? null : new(PrinterKind.Windows, name);
    }

    /// Windows の印刷システムへ送る。余白は 0。用紙の横幅からはみ出さない。
    static void PrintWithDriver(Bitmap image, string printerName)
    {
        Exception? error = null;
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException("プリンタが見つかりません: " + printerName);
        doc.DocumentName = "iList 番号札";
        doc.PrintController = new StandardPrintController();
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;
        var area = doc.DefaultPageSettings.PrintableArea;
        // Computes the page height as the printable width times the image's height-to-width ratio,
        // plus 20. For example, a width of 283 and a 576×864 image give 425 + 20 = 445. The next
        // line applies a floor of 100.
        int h = (int)Math.Ceiling((double)((area.Width > 0 ? area.Width : doc.DefaultPageSettings.PaperSize.Width) * image.Height) / image.Width) + 20;
        // If the driver rejects the custom size, the default paper size stays in place.
        try { doc.DefaultPageSettings.PaperSize = new PaperSize("iList", doc.DefaultPageSettings.PaperSize.Width, Math.Max(h, 100)); }
        catch { }
        // Exceptions in the handler are stored and rethrown after Print returns, so the caller
        // also sees drawing errors.
        doc.PrintPage += (_, e) =>
        {
            try
            {
                var printable = e.PageSettings.PrintableArea;
                float width = printable.Width > 0 ? printable.Width : e.PageBounds.Width;
                float height = (float)((double)(width * image.Height) / image.Width);
                e.Graphics!.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(image, 0, 0, width, height);
                e.HasMorePages = false;
            }
            catch (Exception ex) { error = ex; }
        };
        doc.Print();
        if (error != null) throw error;
    }

    /// パソコンにつながっている COM ポートの名前を返す。
    public static List<string> ComPorts()
    {
        // Ordering by length first puts COM2 before COM10.
        try { return SerialPort.GetPortNames().Distinct().OrderBy(n => n.Length).ThenBy(n => n).ToList(); }
        catch { return new(); }
    }

    /// ESC/POS の命令列を COM ポートに送る。
    static void ComSend(byte[] data, string port, int baud)
    {
        // A baud of zero or less falls back to 115200. Writes use RTS/CTS flow control and fail
        // after 15 seconds without progress.
        using var sp = new SerialPort(port, baud <= 0 ? 115200 : baud) { Handshake = Handshake.RequestToSend, WriteTimeout = 15000, WriteBufferSize = 65536 };
        sp.Open();
        for (int p = 0; p < data.Length; p += 4096)
            sp.Write(data, p, Math.Min(4096, data.Length - p));
        // Waits up to 15 seconds for the output buffer to empty, so the end of the job is not cut
        // off when disposal closes the port.
        var deadline = DateTime.Now.AddSeconds(15);
        while (sp.BytesToWrite > 0 && DateTime.Now < deadline)
            Thread.Sleep(50);
    }

    /// ESC/POS のプリンターを、つぎの 2 通りで探す。
    static PrinterTarget? FindLan()
    {
        string ip = AppSettings.Current.PrinterIp.Trim();
        if (ip != "")
        {
            // A configured address is the only one tried, with a 3-second connect limit, and no
            // scan follows.
            return IsOpen(ip, RawPort, 3000) ? new PrinterTarget(PrinterKind.EscPosLan, ip) : null;
        }
        var hosts = ScanLan(RawPort);
        // Without a configured address, the lowest-numbered host that accepts on the raw port is
        // chosen.
        return hosts.Count > 0 ? new PrinterTarget(PrinterKind.EscPosLan, hosts[0]) : null;
    }

    /// プリンターの待ち受け口（RAW 印刷）。
    public const int RawPort = 9100;

    // ---------- LAN 上の ESC/POS プリンター ----------

    /// 同じネットワーク内の全アドレスにつなぎにいく。
    /// 応答したアドレスをアドレス順に並べて返す。
    public static List<string> ScanLan(int port, int timeoutMs = 2000)
    {
        var found = new List<string>();
        foreach (var prefix in LocalIPv4Prefixes())
        {
            // All 254 probes for a prefix run at once, so each prefix takes about one timeout (2
            // seconds by default).
            var tasks = Enumerable.Range(1, 254).Select(async i =>
            {
                string host = $"{prefix}.{i}";
                return await IsOpenAsync(host, port, timeoutMs) ? host : null;
            }).ToArray();
            Task.WaitAll(tasks);
            found.AddRange(tasks.Select(t => t.Result).Where(h => h != null)!);
        }
        // Sorts numerically through IPKey, so .9 comes before .10; plain string order would
        // reverse them.
        return found.Distinct()
            .OrderBy(h => h, Comparer<string>.Create((a, b) => IPKey(a).CompareTo(IPKey(b))))
            .ToList();
    }

    static long IPKey(string ip)
    {
        var n = ip.Split('.').Select(x => long.TryParse(x, out var v) ? v : 0).ToArray();
        // Packs the four parts into one number; for example, parts 1, 2, 3, 4 give 16909060. Parts
        // that are not numbers count as 0, and anything without four parts gets 0 and sorts first.
        return n.Length == 4 ? (n[0] << 24) | (n[1] << 16) | (n[2] << 8) | n[3] : 0;
    }

    public static bool IsOpen(string host, int port, int timeoutMs)
        => IsOpenAsync(host, port, timeoutMs).GetAwaiter().GetResult();

    static async Task<bool> IsOpenAsync(string host, int port, int timeoutMs)
    {
        using var client = new TcpClient();
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            // The token cancels the connect after timeoutMs. Refusal, a timeout or a bad host all
            // end in false.
            await client.ConnectAsync(host, port, cts.Token);
            return client.Connected;
        }
        catch { return false; }
    }

    /// つながっている LAN の「A.B.C」（A.B.C.1 から .254 までを調べる）。
    static IEnumerable<string> LocalIPv4Prefixes()
    {
        var list = new List<string>();
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet) continue;
            foreach (var ip in nic.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var s = ip.Address.ToString();
                // 169.254 はつながっていないネットワーク。127 は自分自身。
                if (s.StartsWith("169.254.") || System.Net.IPAddress.IsLoopback(ip.Address)) continue;
                var parts = s.Split('.');
                // Treats each network as /24: address A.B.C.D gives prefix A.B.C, and duplicates
                // are skipped.
                var prefix = string.Join(".", parts.Take(3));
                if (!list.Contains(prefix)) list.Add(prefix);
            }
        }
        return list;
    }

    /// 印刷データをプリンターへ送る。終わったら切断する。
    static void TcpSend(byte[] data, string host, int port)
    {
        using var client = new TcpClient { SendTimeout = 15000 };
        // The connect must finish within 15 seconds, or an IOException is thrown.
        if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(15)))
            throw new IOException("接続できません: " + host);
        using var stream = client.GetStream();
        stream.Write(data, 0, data.Length);
        stream.Flush();
        // Keeps the connection open 300 ms after the last write before disposal closes it.
        Thread.Sleep(300);
    }

    /// プリンターの印字幅に合わせて縮める。
    static Bitmap FitWidth(Bitmap src, int dots)
    {
        // Only shrinks images: 800×1200 at 576 dots becomes 576×864, while a 400-pixel-wide image
        // keeps its size.
        int width = Math.Min(dots, src.Width);
        int height = (int)Math.Round(src.Height * (width / (double)src.Width));
        // The height is at least 1, so a very flat image still gives a valid bitmap. The white
        // fill turns transparent areas white.
        var dst = new Bitmap(width, Math.Max(height, 1));
        using var g = Graphics.FromImage(dst);
        g.Clear(Color.White);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(src, 0, 0, width, height);
        return dst;
    }

    static Bitmap TestImage(PrinterTarget? t)
    {
        var bmp = new Bitmap(576, 300);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var sf = new StringFormat { Alignment = StringAlignment.Center };
        float y = 20f;
        // Draws four lines, and t must not be null. Each line box is 2.2 × the font size and the
        // next line starts 2.3 × lower, so the lines start at 20, 89, 130.4 and 167.2.
        foreach (var (text, size, bold) in new[] {
            ("iList テスト印刷", 30f, true),
            (t!.Name, 18f, false),
            (t.KindLabel, 16f, false),
            (DateTime.Now.ToString("yyyy/MM/dd HH:mm"), 15f, false),
        })
        {
            using var font = new Font("Yu Gothic UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            g.DrawString(text, font, Brushes.Black, new RectangleF(0, y, 576, size * 2.2f), sf);
            // 行ごとに下げて描く。
            y += size * 2.3f;
        }
        return bmp;
    }
}

/// 印刷先。どの手段でつなぐかと、つなぐ先。
public sealed class PrinterTarget
{
    public PrinterKind Kind { get; }
    public string Address { get; }

    public PrinterTarget(PrinterKind kind, string address)
    {
        Kind = kind; Address = address;
    }

    public string Name => Kind switch
    {
        PrinterKind.Windows => Address,
        PrinterKind.EscPosCom when Address.StartsWith("USB:") => "USB のプリンタ",
        _ => "ESC/POS " + Address,
    };

    public string KindLabel => Kind switch
    {
        PrinterKind.Windows => "Windows のプリンタ",
        PrinterKind.EscPosCom => "ドライバなし",
        _ => "LAN",
    };

    /// <summary>
    /// Any kind other than Windows or EscPosCom is written with the lan: prefix.
    /// </summary>
    public override string ToString() => Kind switch
    {
        PrinterKind.Windows => "win:" + Address,
        PrinterKind.EscPosCom => "com:" + Address,
        _ => "lan:" + Address,
    };

    /// <summary>
    /// Reverses ToString: the four-character prefix picks the kind and the rest is the address.
    /// Null, empty or unknown prefixes give null.
    /// </summary>
    public static PrinterTarget? Parse(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        if (s.StartsWith("win:")) return new(PrinterKind.Windows, s[4..]);
        if (s.StartsWith("lan:")) return new(PrinterKind.EscPosLan, s[4..]);
        if (s.StartsWith("com:")) return new(PrinterKind.EscPosCom, s[4..]);
        return null;
    }
}
