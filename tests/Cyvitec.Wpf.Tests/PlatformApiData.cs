namespace Cyvitec.Wpf;

/// <summary>
/// PlatformApi.cs needs WPF and can't be linked here; GoogleAuth.cs, which is, reads only its data
/// folder from it.
/// </summary>
sealed class PlatformApi
{
    internal static string DataDirectory => System.IO.Path.GetTempPath();
}
