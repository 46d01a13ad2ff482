namespace Cyvitec.Wpf;

// The program's screens and actions behind the menus and clicks of MainWindow; the parts of this
// class stand in Features.*.cs.
sealed partial class Features
{
    readonly MainWindow window;

    internal Features(MainWindow owner) { window = owner; }
}
