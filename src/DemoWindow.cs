/*
 * Builds a borderless, maximized window with a red header bar above a WebView2 that shows the demo
 * store page. The header holds a caption and a close button, and Escape also closes the window. On
 * Loaded the web view is initialized through WebViews.InitAsync, and only then is the given URL
 * opened. The init callback toggles an offline message that shares the web view's grid row. If
 * init or navigation fails, the error is logged and the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace WelbeRix;

/// <summary>暗証番号直後の初期画面。</summary>
public sealed class DemoWindow : Window
{
    public DemoWindow(Uri url)
    {
        Title = "iList デモ";
        Icon = Ui.Image("ilist.ico");
        // 一番下に黒い帯が出ないよう、ルートを Grid にして先頭に 1 段入れる。
        FontFamily = Ui.Font;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        Background = Brushes.White;
        var grid = new Grid();
        // Row 0 sizes to the header and row 1 takes the remaining height for the web view.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());

        // LastChildFill is off, so the close button docks to the right instead of stretching
        // across the bar.
        var bar = new DockPanel { Background = Ui.Red, LastChildFill = false };
        var lead = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 10, 0, 10)
        };
        lead.Children.Add(new TextBlock
        {
            Text = "▶ デモ", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        lead.Children.Add(new TextBlock
        {
            Text = "体験用の店舗です。自由に触ってください",
            FontSize = 15, Foreground = Brushes.White,
            Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel.SetDock(lead, Dock.Left);
        bar.Children.Add(lead);
        var done = Ui.Button("✕ デモを終わる", Close, primary: true,
            background: Brushes.White, height: 44);
        done.Foreground = Ui.Red;
        done.Margin = new Thickness(0, 8, 20, 8);
        DockPanel.SetDock(done, Dock.Right);
        bar.Children.Add(done);
        grid.Children.Add(bar);

        var web = new WebView2();
        var offline = new TextBlock
        {
            Text = "インターネット接続を確認してください。", FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        Grid.SetRow(web, 1);
        Grid.SetRow(offline, 1);
        grid.Children.Add(web);
        // Added after the web view so that, sharing row 1, the message draws on top of it when
        // made visible.
        grid.Children.Add(offline);
        Content = grid;

        Loaded += async (_, __) => {
            try {
                await WebViews.InitAsync(web, off => offline.Visibility = off ? Visibility.Visible : Visibility.Collapsed);
                // CoreWebView2 is only usable after InitAsync completes, so navigation has to wait
                // for the Loaded handler.
                web.CoreWebView2.Navigate(url.AbsoluteUri);
            }
            catch (Exception e) { Log.Write("デモを開けない: " + e.Message); Close(); }
        };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
