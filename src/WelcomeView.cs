/*
 * Builds the scrolling first-run page with a logo, a feature grid and two cards. The left card is
 * for newcomers: it starts with introduction links, then is rebuilt with a demo button if a demo
 * URL arrives on load. The right card takes an iList ID and a use type. Start validates the ID,
 * saves both into AppSettings.Current and then calls the owner's callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WelbeRix;

/// <summary>
/// 紹介・案内ページ。アイリスト未導入の利用希望者向けに、
/// 導入方法と iList ID の入力への道筋を示す。
/// </summary>
public sealed class WelcomeView : ScrollViewer
{
    private readonly Window _owner;
    private readonly Action _onIdEntered;
    /// <summary>
    /// Children are cleared and re-added by BuildNewcomer, so the panel object itself stays inside
    /// the left card.
    /// </summary>
    private readonly StackPanel _newcomer = new();  // デモ URL 取得後に作り直す
    private readonly TextBox _idBox = new() { FontSize = 22, Padding = new(8), MinHeight = 48 };
    /// <summary>
    /// Start casts SelectedItem to ComboBoxItem and its Tag to string, so the box must hold
    /// ComboBoxItem entries with one selected.
    /// </summary>
    private readonly ComboBox _type;
    /// <summary>
    /// Assigned in the constructor before BuildUser, which adds it to the right card.
    /// </summary>
    private readonly TextBlock _idError;

    public WelcomeView(Window owner, Action onIdEntered, Action openSettings)
    {
        _owner = owner; _onIdEntered = onIdEntered;
        _type = SettingsWindow.UseTypeBox();
        Background = Ui.Page;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        PanningMode = PanningMode.VerticalOnly;

        var panel = new StackPanel { MaxWidth = 980, Margin = new Thickness(24, 40, 24, 40) };
        panel.Children.Add(new Image
        {
            Source = Ui.Image("512.png"), Width = 140, Height = 140,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(Center(Ui.Text("順番待ち受付システム アイリスト", 30, bold: true)));
        panel.Children.Add(Center(Ui.Text(
            "番号札・整理券の発行から、LINE での呼び出し通知まで。\nお客様は離れた場所でも安心して順番を待てます。",
            18, color: Ui.Secondary), 8));

        // The four feature cards share one row of equal-width columns.
        var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 28, 0, 28) };
        foreach (var (icon, label) in new[] {
            ("🎫", "番号札・整理券"), ("💬", "LINE で呼び出し"),
            ("🔊", "音声で呼び出し"), ("🏢", "飲食店・病院・窓口・イベント") })
        {
            var box = new StackPanel();
            box.Children.Add(new TextBlock { Text = icon, FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Ui.Red });
            box.Children.Add(Center(Ui.Text(label, 14), 6));
            var card = Ui.CardBox(box, 12);
            card.CornerRadius = new CornerRadius(14);
            card.Margin = new Thickness(6);
            card.MinHeight = 90;
            grid.Children.Add(card);
        }
        panel.Children.Add(grid);

        // The middle column is a fixed 20-pixel gutter. The left card stays in column 0 by
        // default.
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        columns.ColumnDefinitions.Add(new ColumnDefinition());

        var left = Card("✨ はじめての方", _newcomer);
        // Fills the card with the fallback text immediately, so it is not empty while the demo URL
        // is fetched.
        BuildNewcomer(null);

        var right = new StackPanel();
        _idError = Ui.Text("", 13, color: Ui.Red);
        BuildUser(right);
        var rightCard = Card("🔑 ご利用中の方", right);
        Grid.SetColumn(rightCard, 2);

        columns.Children.Add(left);
        columns.Children.Add(rightCard);
        panel.Children.Add(columns);

        var printerBtn = Ui.Button("🖨 プリンタ・画面の設定", openSettings, height: 44);
        printerBtn.HorizontalAlignment = HorizontalAlignment.Center;
        printerBtn.Margin = new Thickness(0, 24, 0, 0);
        panel.Children.Add(printerBtn);

        Content = panel;
        // Loaded can fire again when the view is re-added to the tree. Each time the fetch reruns,
        // and BuildNewcomer clears the card first so nothing is duplicated. A null result keeps
        // the fallback content.
        Loaded += async (_, _) => BuildNewcomer(await AppDemoConfig.FetchDemoUrlAsync());
    }

    /// <summary>
    /// Overwrites any existing margin with a top-only margin and returns the same TextBlock.
    /// </summary>
    private static FrameworkElement Center(TextBlock t, double top = 0)
    {
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.Margin = new Thickness(0, top, 0, 0);
        return t;
    }

    private static Border Card(string title, StackPanel content)
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Text(title, 24, bold: true));
        // Replaces whatever margin the content had, so spacing under the title is always 14.
        content.Margin = new Thickness(0, 14, 0, 0);
        p.Children.Add(content);
        return Ui.CardBox(p, 22);
    }

    /// <summary>
    /// Sets only the top margin, discarding any side margins. Elements that are not
    /// FrameworkElement are added unchanged.
    /// </summary>
    private static void Add(Panel p, UIElement e, double top = 12)
    {
        if (e is FrameworkElement fe)
            fe.Margin = new Thickness(0, top, 0, 0);
        p.Children.Add(e);
    }

    /// <summary>
    /// Both branches end with the same two external-link buttons. Only the intro text and the
    /// optional demo button differ.
    /// </summary>
    private void BuildNewcomer(Uri? demo)
    {
        _newcomer.Children.Clear();
        if (demo != null)
        {
            Add(_newcomer, Ui.Text("体験用の店舗で、実際のアイリストの受付画面を自由に触れます。プリンタがあれば番号札も印刷できます。", 15, color: Ui.Secondary), 0);
            // The demo opens as a modal dialog owned by the main window, so the welcome page is
            // blocked until it closes.
            Add(_newcomer, Ui.Button("▶ デモを体験する", () =>
                new DemoWindow(demo) { Owner = _owner }.ShowDialog(), wide: true, color: Ui.Red));
        }
        else
        {
            Add(_newcomer, Ui.Text("アイリストの機能や料金は、サービス紹介ページでご覧いただけます。お気軽にお問い合わせください。", 15, color: Ui.Secondary), 0);
        }
        Add(_newcomer, Ui.Button("サービス紹介・料金を見る", () => Ilist.OpenExternal("https://www.vendor.example/hp/index.php/app/"), height: 44));
        Add(_newcomer, Ui.Button("お問い合わせ・資料請求", () => Ilist.OpenExternal("https://www.vendor.example/hp/index.php/inquiry/"), height: 44));
    }

    private void BuildUser(StackPanel p)
    {
        Add(p, Ui.Text("お申し込み時にお知らせした iList ID を入れると、受付画面が表示されます。", 15, color: Ui.Secondary), 0);
        Add(p, Ui.Text("iList ID（例: 1234 または 1234-1）", 14, bold: true), 16);
        Add(p, _idBox, 6);
        Add(p, Ui.Text("使用タイプ", 14, bold: true), 12);
        _type.FontSize = 16;
        Add(p, _type, 6);
        Add(p, _idError, 6);
        Add(p, Ui.Button("この ID で始める", Start, wide: true, height: 56), 8);
        Add(p, Ui.Text("ID が分からない場合は、左の「お問い合わせ・資料請求」からご連絡ください。", 13, color: Ui.Secondary), 12);
        // Pressing Enter in the ID box runs the same Start as the button.
        _idBox.KeyDown += (_, e) => { if (e.Key == Key.Return) Start(); };
    }

    private void Start()
    {
        // The ID is trimmed before validation and saving, so " 1234 " is stored as "1234".
        var text = _idBox.Text.Trim();
        if (!AppSettings.IsValidPreference(text))
        {
            _idError.Text = "iList ID は数字（例: 1234）か、数字-枝番（例: 1234-1）で入れてください。";
            return;
        }
        _idError.Text = "";
        var s = AppSettings.Current;
        s.IlistIdPreference = text;
        s.UseType = (string)((ComboBoxItem)_type.SelectedItem).Tag;
        // Settings are saved before the callback runs, so the next screen already finds the new ID
        // and use type in AppSettings.Current.
        s.Save();
        Log.Write("iList ID を設定: " + text);
        _onIdEntered();
    }
}
