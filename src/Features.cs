using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cyvitec.Wpf;

// The program's screens and actions behind the menus and clicks of MainWindow; the parts of this
// class stand in Features.*.cs.
sealed partial class Features
{
    readonly MainWindow window;

    internal Features(MainWindow owner) { window = owner; }

    /// <summary>A popup with a scrolling panel, the layout of the feedback dialogs.</summary>
    DialogWindow Popup(string title, double width, double height, out StackPanel panel)
    {
        var dialog = Dialogs.Window(window, title, width, height);
        panel = new StackPanel { Margin = new Thickness(18) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return dialog;
    }

    static EmojiBlock Line(Panel panel, string text, double size = 12, Brush color = null)
    {
        var block = new EmojiBlock { Text = text ?? "", FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 6, 6, 6) };
        if (color != null) block.Foreground = color;
        panel.Children.Add(block);
        return block;
    }
}
