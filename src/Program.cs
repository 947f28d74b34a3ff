/*
 * Starts the WPF app only when no other instance holds the named mutex. It logs start and end, and
 * runs until the main window closes.
 */
namespace WelbeRix;

/// エントリーポイント。
public static class Program
{
    [STAThread]
    public static void Main()
    {
        // 二重起動を防ぐ。
        using var mutex = new System.Threading.Mutex(true, "jp.seldenix.ilist.windows", out bool created);
        if (!created)
        {
            System.Windows.MessageBox.Show("iList 受付アプリはすでに起動しています。", "iList",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        Log.Write("起動 " + Ilist.AppVersion);
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write("想定外のエラー: " + e.Exception);
            // Marking the exception as handled keeps the app running after the error is logged.
            e.Handled = true;
        };
        app.Run(new MainWindow());
        Log.Write("終了");
    }
}
