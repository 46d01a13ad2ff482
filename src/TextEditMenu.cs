/*
 * Gives a text box a right-click menu of four captioned clipboard and selection commands, all
 * aimed at that box.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyvitec.Wpf;

/// <summary>The Indonesian cut/copy/paste/select-all menu for text boxes.</summary>
static class TextEditMenu
{
    internal static void Install(TextBox box)
    {
        var menu = new ContextMenu();
        // CommandTarget sends each command to this box directly, so it acts on the box's text even
        // though the menu opens in its own popup.
        foreach (var (caption, command) in new[] {
            ("POTONG", ApplicationCommands.Cut), ("SALIN", ApplicationCommands.Copy),
            ("TEMPEL", ApplicationCommands.Paste), ("PILIH SEMUA", ApplicationCommands.SelectAll) })
            menu.Items.Add(new MenuItem { Header = caption, Command = command, CommandTarget = box });
        box.ContextMenu = menu;
    }
}
