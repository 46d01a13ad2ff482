namespace Cyvitec.Wpf;

struct CutoffRequest
{
}
