namespace Cyvitec.Wpf;

sealed class UserOrder
{
}
