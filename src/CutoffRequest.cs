namespace Cyvitec.Wpf;

/// <summary>The channel slug and account a cut-off was requested for, compared by CutoffConverged.</summary>
struct CutoffRequest
{
    internal string slug;
    internal string account;
}
