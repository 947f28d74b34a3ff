using System.Drawing;
using System.Text.Json;
using Xunit;

namespace WelbeRix.Tests;

public class EscPosTests
{
    [Fact]
    public void RasterSetsTheLeftmostDotInTheTopBitAndPrintsTransparencyAsWhite()
    {
        using var bmp = new Bitmap(10, 1);
        for (int x = 0; x < 10; x++) bmp.SetPixel(x, 0, Color.White);
        bmp.SetPixel(0, 0, Color.Black);
        bmp.SetPixel(1, 0, Color.Transparent);
        bmp.SetPixel(9, 0, Color.Black);

        // 10 dots pad to 2 bytes a row.
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, 2, 0, 1, 0, 0x80, 0x40 }, EscPos.Raster(bmp));
    }

    [Fact]
    public void TallImagesGoInBandsOf256Lines()
    {
        using var bmp = new Bitmap(8, 600);
        var raster = EscPos.Raster(bmp);
        // Bands of 256, 256 and 88 lines, each a GS v 0 header and one byte a line.
        Assert.Equal(3 * 8 + 600, raster.Length);
        Assert.Equal(new byte[] { 1, 0, 0, 1 }, raster[4..8]);
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, 1, 0, 0, 1 }, raster[264..272]);
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, 1, 0, 88, 0 }, raster[528..536]);
    }
}

public class AppSettingsTests
{
    [Theory]
    [InlineData("1234", "1234", "")]
    [InlineData(" 1234-1 ", "1234", "1")]
    [InlineData("1234-100", "1234", "")]
    [InlineData("123456789", "", "")]
    [InlineData("abc", "", "")]
    public void IdAndBranchComeFromThePreference(string preference, string id, string eda)
    {
        var s = new AppSettings { IlistIdPreference = preference };
        Assert.Equal(id, s.IlistId);
        Assert.Equal(eda, s.Eda);
        Assert.Equal(id != "", s.HasIlistId);
    }

    [Theory]
    [InlineData("1234", true)]
    [InlineData("12345678-12", true)]
    [InlineData("1234-100", false)]
    [InlineData("123456789", false)]
    [InlineData("1234-", false)]
    [InlineData("", false)]
    public void OnlyDigitsWithAnOptionalBranchAreValid(string text, bool valid) =>
        Assert.Equal(valid, AppSettings.IsValidPreference(text));

    [Fact]
    public void SaveWritesEverySettingThatLoadsBack()
    {
        var s = AppSettings.Current;
        s.IlistIdPreference = "77-2";
        s.PrinterMode = PrinterMode.EscPosCom;
        s.ComPort = "USB:\\\\?\\usb#vid_0001";
        s.PaperWidthMM = 58;
        s.Save();

        var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(AppSettings.Dir, "settings.json")))!;
        Assert.Equal(("77-2", PrinterMode.EscPosCom, s.ComPort, 58), (loaded.IlistIdPreference, loaded.PrinterMode, loaded.ComPort, loaded.PaperWidthMM));
        Assert.False(File.Exists(Path.Combine(AppSettings.Dir, "settings.json.tmp")));
    }
}

public class IlistTests
{
    [Theory]
    [InlineData("https://www.reception-service.example/sound/1.mp3", "https://www.reception-service.example/sound/1.mp3")]
    [InlineData("http://www.reception-service.example/card/1.png", "https://www.reception-service.example/card/1.png")]
    [InlineData("https://evilreception-service.example/x", null)]
    [InlineData("https://reception-service.example.other.test/x", null)]
    [InlineData("ftp://www.reception-service.example/x", null)]
    [InlineData("/card/1.png", null)]
    [InlineData("", null)]
    public void OnlyHttpsOnTheServiceHostsPasses(string raw, string? expected) =>
        Assert.Equal(expected, Ilist.SafeServerUrl(raw)?.AbsoluteUri);

    [Fact]
    public void HostCheckIgnoresCaseAndTakesTheBareDomain()
    {
        Assert.True(Ilist.IsIlistHost("WWW.Reception-Service.Example"));
        Assert.True(Ilist.IsIlistHost("reception-service.example"));
        Assert.False(Ilist.IsIlistHost(null));
    }

    [Fact]
    public void ReceptionAndDisplayUrlsFollowTheId()
    {
        var s = new AppSettings { IlistIdPreference = "1234-1", UseType = "N" };
        Assert.Equal("https://www.reception-service.example/i/1234-1/N", Ilist.ReceptionUrl(s).AbsoluteUri);
        Assert.Equal("https://www.reception-service.example/public/now_number6/1234", Ilist.DisplayUrl(s).AbsoluteUri);
        Assert.Equal(Ilist.HomeUrl, Ilist.ReceptionUrl(new AppSettings()).AbsoluteUri);
    }
}
