/*
 * A borderless window that does not take focus, fills the working area of a given screen and shows
 * the call-number page in a WebView2. Load navigates to the display URL built from the current
 * settings. It does nothing until the Loaded handler has initialized the web view and set _ready,
 * and that handler then calls Load itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace WelbeRix;

/// <summary>2 画面モードの表示窓。</summary>
public sealed class DisplayWindow : Window
{
    private readonly WebView2 _web = new();
    private bool _ready;

    public string ScreenName { get; }

    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    public DisplayWindow(WinForms.Screen screen)
    {
        ScreenName = screen.DeviceName;
        Title = "iList 呼び出し表示";
        Icon = Ui.Image("ilist.ico");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // 作業領域(タスクバーを除く全表示の可視領域)いっぱい。WPF の MaxWidth は
        // 自分のモニタの寸法なので信用しない。
        var r = screen.WorkingArea;
        // A small provisional rectangle on the target screen. The real size is applied in
        // SourceInitialized, once a window handle exists.
        Left = r.Left + 10;
        Top = r.Top + 10;
        Width = 400;
        Height = 300;

        Content = _web;
        SourceInitialized += (_, __) => {
            // Sets the window to the screen's working-area rectangle without taking focus or
            // changing z-order, then maximizes it on that monitor.
            SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero,
                r.Left, r.Top, r.Width, r.Height, SWP_NOZORDER | SWP_NOACTIVATE);
            WindowState = WindowState.Maximized;
        };

        Loaded += async (_, _) => {
            try {
                await WebViews.InitAsync(_web);
                _ready = true;
                Load();
            }
            // Closed, so MainWindow's next UpdateDisplayWindow creates a new one and tries again.
            catch (Exception e) { Log.Write("2 画面目を出せない: " + e.Message); Close(); }
        };
    }

    public void Load() {
        if (!_ready) return;
        _web.CoreWebView2.Navigate(Ilist.DisplayUrl(AppSettings.Current).AbsoluteUri);
    }
}
