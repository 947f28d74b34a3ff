using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelbeRix;

/// <summary>
/// 設定画面。キオスクで設定を変えられる唯一の入口(F2・Ctrl+,・ウェルカム画面のボタン・3 本指の長押し)。
/// OK で AppSettings に入れて保存し DialogResult = true。キャンセルと閉じるボタンは何も変えない。
/// </summary>
public sealed class SettingsWindow : Window
{
    private readonly TextBox _id = new() { FontSize = 16, Padding = new(6) };
    private readonly ComboBox _useType = UseTypeBox();
    private readonly CheckBox _fullScreen = new() { Content = "全画面で表示する（F11 でも切り替え）", FontSize = 15 };
    private readonly CheckBox _secondScreen = new() { Content = "もう 1 つの画面に呼び出しを表示する", FontSize = 15 };
    private readonly ComboBox _mode;
    private readonly ComboBox _windowsPrinter;
    private readonly TextBox _ip = new() { FontSize = 16, Padding = new(6) };
    private readonly ComboBox _port;
    private readonly ComboBox _baud;
    private readonly ComboBox _paper;
    private readonly TextBlock _printerState = Ui.Text("", 14);
    private readonly TextBlock _printerResult = Ui.Text("", 14, color: Ui.Secondary);
    private readonly TextBlock _error = Ui.Text("", 14, color: Ui.Red);
    private readonly List<Button> _printerButtons = new();
    /// <summary>このダイアログで探して見つけたプリンタ。自動のときのテスト印刷に使う。</summary>
    private PrinterTarget? _found;

    public SettingsWindow()
    {
        var s = AppSettings.Current;
        Title = "iList 設定";
        Icon = Ui.Image("ilist.ico");
        FontFamily = Ui.Font;
        Background = Ui.Page;
        Width = 660;
        Height = Math.Min(860, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _id.Text = s.IlistIdPreference;
        _fullScreen.IsChecked = s.FullScreen;
        _secondScreen.IsChecked = s.ShowOnSecondScreen;
        _mode = Choices(new (string, object)[] {
            ("自動（つながっているプリンタを探す）", PrinterMode.Auto),
            ("Windows のプリンタ（ドライバ）", PrinterMode.Windows),
            ("LAN の ESC/POS プリンタ", PrinterMode.EscPosLan),
            ("COM・USB の ESC/POS プリンタ（ドライバなし）", PrinterMode.EscPosCom),
            ("印刷しない", PrinterMode.None),
        }, s.PrinterMode);
        _windowsPrinter = Choices(PrinterService.InstalledPrinters().Select(n => (n, (object)n)), s.WindowsPrinterName);
        _ip.Text = s.PrinterIp;
        // USB は "USB:" + パスで保存する(PrinterService.Send がそう読む)。
        _port = Choices(PrinterService.ComPorts().Select(n => (n, (object)n))
            .Concat(UsbPrint.List().Select(d => (d.Label, (object)("USB:" + d.Path)))), s.ComPort);
        _baud = Choices(new[] { 9600, 19200, 38400, 57600, 115200 }.Select(b => (b + " bps", (object)b)), s.ComBaud);
        _paper = Choices(new (string, object)[] { ("58 mm", 58), ("80 mm", 80) }, s.PaperWidthMM == 58 ? 58 : 80);

        var reception = new StackPanel();
        reception.Children.Add(Row("iList ID", _id));
        reception.Children.Add(Note("例: 1234 または 1234-1。空にするとウェルカム画面に戻ります。"));
        reception.Children.Add(Row("使用タイプ", _useType));
        reception.Children.Add(Spaced(_fullScreen));
        reception.Children.Add(Spaced(_secondScreen));

        var printer = new StackPanel();
        printer.Children.Add(Row("印刷のしかた", _mode));
        printer.Children.Add(Row("Windows のプリンタ", _windowsPrinter));
        printer.Children.Add(Row("IP アドレス（LAN）", _ip));
        printer.Children.Add(Note("空のときは同じネットワークの中を探します。"));
        printer.Children.Add(Row("COM ポート・USB", _port));
        printer.Children.Add(Row("通信速度（COM）", _baud));
        printer.Children.Add(Row("用紙の幅", _paper));
        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var button in new[] {
            Ui.Button("プリンタを探す", async () => await PrinterCall("探しています…", Detect), height: 44),
            Ui.Button("テスト印刷", async () => await PrinterCall("印刷しています…", PrintTest), height: 44),
            Ui.Button("見つけたプリンタを忘れる", async () => await PrinterCall("消しています…", Forget), height: 44) })
        {
            button.Margin = new Thickness(0, 0, 10, 8);
            _printerButtons.Add(button);
            buttons.Children.Add(button);
        }
        printer.Children.Add(buttons);
        printer.Children.Add(_printerResult);
        printer.Children.Add(Spaced(_printerState));
        ShowPrinterState();

        var device = new StackPanel();
        device.Children.Add(Ui.Text("サーバーの応答: " + s.ServerAuthStatus, 14));
        device.Children.Add(Spaced(Ui.Text("端末名: " + DeviceCredential.Device, 14)));

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Section("受付", reception));
        panel.Children.Add(Section("プリンタ", printer));
        panel.Children.Add(Section("この端末", device));

        var ok = Ui.Button("OK", Ok, primary: true, height: 48);
        var cancel = Ui.Button("キャンセル", Close, height: 48);
        ok.Width = cancel.Width = 160;
        cancel.Margin = new Thickness(12, 0, 0, 0);
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        bottom.Children.Add(ok);
        bottom.Children.Add(cancel);
        var footer = new StackPanel { Background = Brushes.White };
        footer.Children.Add(_error);
        footer.Children.Add(bottom);
        _error.Margin = new Thickness(20, 10, 20, 0);
        bottom.Margin = new Thickness(20, 10, 20, 14);

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly });
        Content = root;
    }

    /// <summary>使用タイプの選択肢。Tag が使用タイプの文字。手で書いた別の値も選べるまま残す。</summary>
    public static ComboBox UseTypeBox()
    {
        var box = Choices(new (string, object)[] { ("標準（N）", "N") }, AppSettings.Current.UseType ?? "N");
        // WelcomeView.Start は選ばれた項目を必ず読むので、空の値でも 1 つは選んでおく。
        if (box.SelectedItem == null) box.SelectedIndex = 0;
        return box;
    }

    /// <summary>選択肢を並べて current を選ぶ。一覧にない値(外したプリンタ・手で書いた値)は項目を足して残す。</summary>
    private static ComboBox Choices(IEnumerable<(string Label, object Tag)> items, object current)
    {
        var box = new ComboBox { FontSize = 15, MinHeight = 34 };
        foreach (var (label, tag) in items)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        var match = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, current));
        if (match == null && !Equals(current, ""))
            box.Items.Add(match = new ComboBoxItem { Content = current.ToString(), Tag = current });
        box.SelectedItem = match;
        return box;
    }

    private static T? Chosen<T>(ComboBox box) => box.SelectedItem is ComboBoxItem { Tag: T tag } ? tag : default;

    private static Border Section(string title, StackPanel content)
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Text(title, 20, bold: true));
        p.Children.Add(content);
        var card = Ui.CardBox(p, 18);
        card.Margin = new Thickness(0, 0, 0, 14);
        return card;
    }

    private static FrameworkElement Row(string label, FrameworkElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var text = Ui.Text(label, 14, bold: true);
        text.Width = 170;
        text.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(text, Dock.Left);
        row.Children.Add(text);
        row.Children.Add(control);
        return row;
    }

    private static TextBlock Note(string text)
    {
        var note = Ui.Text(text, 12, color: Ui.Secondary);
        note.Margin = new Thickness(170, 4, 0, 0);
        return note;
    }

    private static FrameworkElement Spaced(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 10, 0, 0);
        return e;
    }

    private void ShowPrinterState()
    {
        var cached = PrinterTarget.Parse(AppSettings.Current.CachedPrinter);
        _printerState.Text = "いまの状態: " + PrinterService.Shared.Status
            + "\n使っているプリンタ: " + (cached == null ? "なし" : PrinterService.Describe(cached));
    }

    /// <summary>プリンタの呼び出しは時間がかかるので、ボタンを止めて画面を固めずに待つ。</summary>
    private async Task PrinterCall(string waiting, Func<Task<string>> call)
    {
        _printerButtons.ForEach(b => b.IsEnabled = false);
        _printerResult.Text = waiting;
        try { _printerResult.Text = await call(); }
        finally
        {
            _printerButtons.ForEach(b => b.IsEnabled = true);
            ShowPrinterState();
        }
    }

    private async Task<string> Detect()
    {
        _found = await PrinterService.Shared.DetectAsync();
        return _found == null ? "プリンタが見つかりません" : "見つかりました: " + PrinterService.Describe(_found);
    }

    private async Task<string> PrintTest()
    {
        var target = ChosenTarget();
        if (target == null) return "プリンタが選ばれていません";
        // 印刷そのものは呼んだスレッドで動くので、UI スレッドから外す。
        var error = await Task.Run(() => PrinterService.Shared.PrintTestAsync(target));
        return error == null ? "印刷しました: " + PrinterService.Describe(target) : "印刷できません: " + error;
    }

    private async Task<string> Forget()
    {
        // LAN で IP が空だと ResetCache は探しに行くので、UI スレッドから外す。
        await Task.Run(PrinterService.Shared.ResetCache);
        _found = null;
        return "見つけたプリンタを忘れました";
    }

    /// <summary>ダイアログで選んでいるプリンタ。自動のときは見つけた・保存してあるもの。</summary>
    private PrinterTarget? ChosenTarget() => Chosen<PrinterMode>(_mode) switch
    {
        PrinterMode.Auto => _found ?? PrinterTarget.Parse(AppSettings.Current.CachedPrinter),
        PrinterMode.Windows => Chosen<string>(_windowsPrinter) is { } name ? new(PrinterKind.Windows, name) : null,
        PrinterMode.EscPosLan => _ip.Text.Trim() != "" ? new(PrinterKind.EscPosLan, _ip.Text.Trim()) : null,
        PrinterMode.EscPosCom => Chosen<string>(_port) is { } port ? new(PrinterKind.EscPosCom, port) : null,
        _ => null,
    };

    private void Ok()
    {
        var id = _id.Text.Trim();
        // 空の ID は通す。受付をやめてウェルカム画面に戻るため。
        if (id != "" && !AppSettings.IsValidPreference(id))
        {
            _error.Text = "iList ID は数字（例: 1234）か、数字-枝番（例: 1234-1）で入れてください。";
            return;
        }
        var s = AppSettings.Current;
        s.IlistIdPreference = id;
        s.UseType = Chosen<string>(_useType) ?? s.UseType;
        s.FullScreen = _fullScreen.IsChecked == true;
        s.ShowOnSecondScreen = _secondScreen.IsChecked == true;
        s.PrinterMode = Chosen<PrinterMode>(_mode);
        s.WindowsPrinterName = Chosen<string>(_windowsPrinter) ?? "";
        s.PrinterIp = _ip.Text.Trim();
        s.ComPort = Chosen<string>(_port) ?? "";
        s.ComBaud = Chosen<int>(_baud);
        s.PaperWidthMM = Chosen<int>(_paper);
        s.Save();
        Log.Write("設定を変更しました");
        DialogResult = true;
    }
}
