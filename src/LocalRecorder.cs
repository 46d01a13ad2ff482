namespace Cyvitec.Wpf;

sealed class LocalRecorder
{
}
