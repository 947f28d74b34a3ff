using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelbeRix;

/// <summary>どの画面も使う共通の見た目(色・文字・ボタン・カード)。</summary>
public static class Ui
{
    public static readonly FontFamily Font = new("Yu Gothic UI");

    /// <summary>アクセント色。デモの帯・アイコン・エラー文字。</summary>
    public static readonly Brush Red = Frozen(0xE5, 0x39, 0x35);
    /// <summary>ウェルカム画面の背景。</summary>
    public static readonly Brush Page = Frozen(0xF5, 0xF5, 0xF7);
    /// <summary>補足の灰色文字。</summary>
    public static readonly Brush Secondary = Frozen(0x6B, 0x6B, 0x70);
    private static readonly Brush Edge = Frozen(0xE2, 0xE2, 0xE6);

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>アプリに WPF リソースとして入れた画像(ilist.ico, 512.png)。</summary>
    public static ImageSource Image(string name) =>
        BitmapFrame.Create(new Uri("pack://application:,,,/" + name, UriKind.Absolute));

    /// <summary>
    /// primary は塗りつぶし(白文字)、それ以外は白地に色文字の枠付き。background は塗りを、color はアクセント色を差し替える。
    /// </summary>
    public static Button Button(string text, Action onClick, bool primary = false, Brush? background = null,
                                double height = double.NaN, bool wide = false, Brush? color = null)
    {
        var accent = color ?? Red;
        var button = new Button
        {
            Content = text, FontSize = 16, Height = height, Padding = new Thickness(20, 8, 20, 8),
            Background = background ?? (primary ? accent : Brushes.White),
            Foreground = primary ? Brushes.White : accent,
            BorderBrush = accent, BorderThickness = new Thickness(1.5), Cursor = Cursors.Hand,
            HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            Template = RoundedTemplate,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>角丸の枠に中身を置くだけのボタン。既定の見た目はマウスを乗せると塗りが変わり、白文字が読めなくなる。</summary>
    private static readonly ControlTemplate RoundedTemplate = CreateRoundedTemplate();

    private static ControlTemplate CreateRoundedTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        // 押している間と使えない間は薄くする。
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7));
        template.Triggers.Add(pressed);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabled);
        template.Seal();
        return template;
    }

    /// <summary>折り返す文字。color がなければ親の色を使う。</summary>
    public static TextBlock Text(string text, double size, bool bold = false, Brush? color = null)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
        if (color != null) block.Foreground = color;
        return block;
    }

    /// <summary>白い角丸のカード。薄い枠線付き。</summary>
    public static Border CardBox(UIElement child, double padding) => new()
    {
        Child = child, Padding = new Thickness(padding), Background = Brushes.White,
        BorderBrush = Edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18),
    };
}
