using Xunit;

namespace WelbeRix.Tests;

/// Tickets go through PrinterService.Shared.Enqueue, as the page's printNumberCard request does.
/// PrinterIp is always 127.0.0.1, so a search tries that address alone and never scans the network.
public class PrinterJobTests
{
    private static readonly byte[] Cut = { 0x1D, 0x56, 0x42, 0x00 };

    private static AppSettings Use(PrinterMode mode, string cached = "")
    {
        var s = AppSettings.Current;
        s.PrinterIp = "127.0.0.1";
        s.PrinterMode = mode;
        s.CachedPrinter = cached;
        s.PaperWidthMM = 80;
        return s;
    }

    /// GS v 0, mode 0, then bytes a row and lines as little-endian pairs; ESC @ and ESC a 1 come first.
    private static void AssertTicket(byte[] job, int bytesPerRow)
    {
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1D, 0x76, 0x30, 0x00, (byte)bytesPerRow, 0 }, job[..11]);
        Assert.Equal(Cut, job[^4..]);
    }

    [Fact]
    public void LanModePrintsTheTicketFittedToThePaper()
    {
        var s = Use(PrinterMode.EscPosLan);
        using var printer = new FakePrinter();
        using var server = new TicketServer(1152, 400);

        PrinterService.Shared.Enqueue(server.Url);
        AssertTicket(printer.NextJob(), 72);
        TestSetup.WaitFor(() => PrinterService.Shared.Status == "ESC/POS 127.0.0.1（LAN）", "the status to name the printer");

        s.PaperWidthMM = 58;
        PrinterService.Shared.Enqueue(server.Url);
        var job = printer.NextJob();
        AssertTicket(job, 48);
        // 1152x400 fitted to 384 dots is 384x133: one band of 133 lines of 48 bytes.
        Assert.Equal(new byte[] { 133, 0 }, job[11..13]);
        Assert.Equal(2 + 3 + 8 + 48 * 133 + 3 + 4, job.Length);
    }

    [Fact]
    public void ChosenPrinterGetsOneRetry()
    {
        Use(PrinterMode.EscPosLan);
        using var server = new TicketServer(576, 100);
        var logged = File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath).Length : 0;

        PrinterService.Shared.Enqueue(server.Url);
        TestSetup.WaitFor(() => File.Exists(Log.FilePath) && File.ReadAllText(Log.FilePath)[logged..].Contains("再試行します"), "the first try to fail");
        using var printer = new FakePrinter();
        AssertTicket(printer.NextJob(), 72);
    }

    [Fact]
    public void NoneModePrintsNothing()
    {
        Use(PrinterMode.None);
        using var printer = new FakePrinter();
        using var server = new TicketServer(576, 100);

        PrinterService.Shared.Enqueue(server.Url);
        Assert.False(printer.HasJobWithin(2000));
    }

    [Fact]
    public void AutoModeDropsADeadCacheSearchesAndSaysWhenNothingAnswers()
    {
        // Nothing listens on 127.0.0.2, so the cached printer refuses.
        var s = Use(PrinterMode.Auto, cached: "lan:127.0.0.2");
        using var server = new TicketServer(576, 100);
        using (var printer = new FakePrinter())
        {
            PrinterService.Shared.Enqueue(server.Url);
            AssertTicket(printer.NextJob(), 72);
            TestSetup.WaitFor(() => s.CachedPrinter == "lan:127.0.0.1", "the found printer to be cached");
        }

        PrinterService.Shared.Enqueue(server.Url);
        TestSetup.WaitFor(() => PrinterService.Shared.Status == "見つかりません", "the status to say nothing was found");
        Assert.Equal("", s.CachedPrinter);
    }

    [Fact]
    public async Task SettingsDialogCallsDetectTestPrintAndForget()
    {
        var s = Use(PrinterMode.Auto);
        PrinterTarget? found;
        using (var printer = new FakePrinter())
        {
            found = await PrinterService.Shared.DetectAsync();
            Assert.Equal("lan:127.0.0.1", found?.ToString());
            Assert.Equal("lan:127.0.0.1", s.CachedPrinter);

            Assert.Null(await PrinterService.Shared.PrintTestAsync(found));
            AssertTicket(printer.NextJob(), 72);
        }

        PrinterService.Shared.ResetCache();
        Assert.Equal("", s.CachedPrinter);
        Assert.Equal("自動", PrinterService.Shared.Status);

        Assert.False(string.IsNullOrEmpty(await PrinterService.Shared.PrintTestAsync(found)));
    }
}
