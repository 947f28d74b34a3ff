/*
 * The main kiosk window shows a welcome view when no valid id is set, and a WebView2 reception
 * page when one is. Showing reception keeps the system and display awake, prepares the printer and
 * reconnects the WebSocket client. The welcome view disconnects the client and lets the machine
 * sleep again. After a confirmed settings dialog, the window reapplies full screen and the
 * second-screen window, and it reshows the main view only if the id or use type changed. A
 * DisplayWindow is kept on another monitor and rebuilt when the display settings change.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace WelbeRix;

/// <summary>受付画面。ここに状態(設定・接続)が集まっている。</summary>
public sealed class MainWindow : Window
{
    private WebView2? _web;
    private readonly Border _offline;
    private readonly Grid _root = new();
    private readonly WebSocketClient _ws = new();
    private WelcomeView? _welcome;
    private DisplayWindow? _display;
    private bool _webReady;

    // スリープしない。
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    public MainWindow() {
        Title = "iList 受付";
        Icon = Ui.Image("ilist.ico");
        FontFamily = Ui.Font;
        Background = Brushes.White;
        Width = 1180;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = _root;
        _offline = BuildOffline();
        _offline.Visibility = Visibility.Collapsed;

        // UpdateDisplayWindow runs on Loaded because it needs this window's handle to find which
        // monitor the window is on.
        Loaded += (_, _) => { ApplyFullScreen(AppSettings.Current.FullScreen); Show(AppSettings.Current); UpdateDisplayWindow(); };
        Closed += (_, _) => { _ws.Dispose(); _display?.Close(); KeepAwake(false); };
        PreviewKeyDown += OnKey;
        // The system event may arrive on another thread, so the update is queued to this window's
        // dispatcher.
        SystemEvents.DisplaySettingsChanged += (_, __) => Dispatcher.BeginInvoke(new Action(UpdateDisplayWindow));
    }

    // MARK: 表示切り替え — IDが無ければウェルカム、あれば受付 WebView

    private void Show(AppSettings s) {
        if (s.HasIlistId) ShowReception(s);
        else ShowWelcome();
    }

    private void ShowWelcome() {
        _ws.Disconnect();
        KeepAwake(false);
        if (_web != null) _web.Visibility = Visibility.Collapsed;
        _offline.Visibility = Visibility.Collapsed;
        if (_welcome == null) {
            _welcome = new WelcomeView(this, onIdEntered: OnIdEntered, openSettings: OpenSettings);
            _root.Children.Add(_welcome);
        }
        _welcome.Visibility = Visibility.Visible;
    }

    private async void ShowReception(AppSettings s) {
        if (_welcome != null) _welcome.Visibility = Visibility.Collapsed;
        // The WebView2 is created and initialized once, or again after a failed try. Later calls
        // only navigate, and _offline goes in after it so it covers it.
        if (_web == null) {
            _web = new WebView2();
            _root.Children.Add(_web);
            // 重ねる。
            _root.Children.Add(_offline);
            try {
                await WebViews.InitAsync(_web, SetOffline, OpenSettings);
                // While InitAsync is pending _web is already set, so a second call skips creation.
                // With _webReady still false it also skips navigation, and the first call
                // navigates once init finishes.
                _webReady = true;
            }
            catch (WebView2RuntimeNotFoundException) { NeedWebView2Runtime(); return; }
            catch (Exception e) {
                Log.Write("WebView2 が使えない: " + e);
                // Removed so the next ShowReception creates and initializes a new one.
                _root.Children.Remove(_web); _root.Children.Remove(_offline); _web.Dispose(); _web = null;
                MessageBox.Show(this, "画面を表示できませんでした。\n" + e.Message, "iList", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }
        _web.Visibility = Visibility.Visible;
        _offline.Visibility = Visibility.Collapsed;
        // Navigates on every call, so returning to reception reloads the page from its start.
        if (_webReady) _web.CoreWebView2.Navigate(Ilist.ReceptionUrl(s).AbsoluteUri);
        KeepAwake(true);
        PrinterService.Shared.Prepare();
        _ws.Reconnect();
    }

    private void OnIdEntered() => Show(AppSettings.Current);

    private void SetOffline(bool offline) =>
        _offline.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;

    private Border BuildOffline() {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = "インターネット接続を確認してください。", FontSize = 22, Margin = new Thickness(0, 0, 0, 20),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        var btn = Ui.Button("再読み込み", Reload, primary: true, height: 56);
        btn.Width = 240;
        stack.Children.Add(btn);
        return new Border { Background = Brushes.White, Child = stack };
    }

    private void Reload() {
        _offline.Visibility = Visibility.Collapsed;
        var s = AppSettings.Current;
        // On the welcome view, or before the web view is ready, this only hides the offline cover.
        if (_webReady && s.HasIlistId) _web!.CoreWebView2.Navigate(Ilist.ReceptionUrl(s).AbsoluteUri);
    }

    // MARK: 設定・操作

    /// <summary>キオスクの入口。</summary>
    public void OpenSettings() {
        // Only one settings dialog may be open at a time, and a repeated request is ignored.
        if (OwnedWindows.OfType<SettingsWindow>().Any()) return;
        // 設定前の ID と利用種別。変わったときだけ表示し直す。
        var (oldId, oldUse) = (AppSettings.Current.IlistIdPreference, AppSettings.Current.UseType);
        var dialog = new SettingsWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var s = AppSettings.Current;
        ApplyFullScreen(s.FullScreen);
        UpdateDisplayWindow();
        // Only a changed id or use type rebuilds the view. Other changes, such as printer
        // settings, do not reload the page.
        if ((oldId, oldUse) != (s.IlistIdPreference, s.UseType)) Show(s);
    }

    private void OnKey(object sender, KeyEventArgs e) {
        if (e.Key == Key.F2 || (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control)) {
            e.Handled = true;
            OpenSettings();
            return;
        }
        if (e.Key == Key.F11) {
            e.Handled = true;
            var s = AppSettings.Current;
            // F11 toggles full screen and saves it at once, without opening the settings dialog.
            s.FullScreen = !s.FullScreen;
            s.Save();
            ApplyFullScreen(s.FullScreen);
            return;
        }
        if (e.Key == Key.F5) {
            e.Handled = true;
            Reload();
        }
    }

    private void ApplyFullScreen(bool on) {
        if (on) {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;   // いったん戻さないとフレームの寸法に従わない
            WindowState = WindowState.Maximized;
        }
        else {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>2 画面モード。別の画面に呼び出し表示を出す。</summary>
    private void UpdateDisplayWindow() {
        var s = AppSettings.Current;
        var screens = WinForms.Screen.AllScreens;
        // Screen.FromHandle gives the monitor holding most of this window. The first other monitor
        // in AllScreens order becomes the display target.
        var mine = WinForms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
        var other = screens.FirstOrDefault(x => x.DeviceName != mine.DeviceName);

        // ID を消したら閉じる。
        if (!s.ShowOnSecondScreen || !s.HasIlistId || other == null) {
            _display?.Close();
            _display = null;
            return;
        }
        // 同じ画面なら画面のURLだけ最初から読み直す。
        if (_display != null && _display.ScreenName == other.DeviceName) {
            _display.Load();
            return;
        }
        // 別の画面になったら作り直す。
        _display?.Close();
        _display = new DisplayWindow(other);
        // When a display window closes, including after its own failed init, it is no longer
        // visible, so the field is cleared and the next update builds a new one. Closing the old
        // window at the line above also clears the field before it is reassigned.
        _display.Closed += (_, _) => { if (_display != null && !_display.IsVisible) _display = null; };
        _display.Show();
        // Hands focus back to the reception window after the display window is shown.
        Activate();
    }

    private static void KeepAwake(bool on) =>
        SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);

    // ---------------------------------------------------------- WebView2 がない

    private void NeedWebView2Runtime() {
        Log.Write("WebView2 ランタイムが無い");
        var r = MessageBox.Show(this,
            "画面の表示に使う「Microsoft Edge WebView2 ランタイム」が入っていません。\n\n" +
            "「OK」を押すとダウンロードのページを開きます。入れ終わったら、このアプリを起動し直してください。",
            "iList", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (r == MessageBoxResult.OK)
            Ilist.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        // The window closes whichever button is chosen, and the app has to be restarted after the
        // runtime is installed.
        Close();
    }
}
