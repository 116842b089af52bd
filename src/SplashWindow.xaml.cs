/*
 * Builds a borderless, topmost splash window entirely in code. A dark rounded border holds a
 * title, a status line and an indeterminate progress bar, and the window is centered on screen and
 * kept out of the taskbar. Only the status text can change after construction, through SetStatus,
 * which App calls during startup before closing the splash once the main window loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FireControl;

/// <summary>Schneller Startbildschirm — schließt sobald die Hauptoberfläche steht.</summary>
public sealed class SplashWindow : Window
{
    private readonly TextBlock _status;

    public SplashWindow()
    {
        Title = "FireControl";
        Width = 420;
        Height = 168;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Topmost = true;
        // WPF accepts AllowsTransparency only together with WindowStyle.None. The transparent
        // background lets the Border's rounded corners show without square window edges behind
        // them.
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        var panel = new StackPanel { Orientation = Orientation.Vertical };
        var title = new TextBlock
        {
            Text = "FireControl",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
        };
        // Held in a field so SetStatus can replace this text after the window is shown.
        _status = new TextBlock
        {
            Text = "Starte ...",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA3, 0xAD)),
            Margin = new Thickness(0, 4, 0, 12),
        };
        var bar = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 6,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0x8A, 0x3D)),
        };
        panel.Children.Add(title);
        panel.Children.Add(_status);
        panel.Children.Add(bar);

        // The Border, not the window, supplies the visible background, outline, corner radius and
        // inner padding around the stacked content.
        var holder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x21, 0x27)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x41, 0x4A)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(24, 20, 24, 18),
            Child = panel,
        };
        Content = holder;
    }

    /// <summary>
    /// Like any WPF element access, this must run on the thread that created the window.
    /// </summary>
    public void SetStatus(string text) => _status.Text = text;
}
