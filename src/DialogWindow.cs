using System.Windows;

namespace Cyvitec.Wpf;

public class DialogWindow : Window
{
}
