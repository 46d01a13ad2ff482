namespace Cyvitec.Wpf;

struct TxPresentation
{
}
