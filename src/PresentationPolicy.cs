using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Cyvitec.Wpf;

/// <summary>
/// The shared presentation switches (lightweight mode and level meters) that animated controls
/// follow. Controls register a refresh callback; the registration holds the control weakly, so a
/// closed control is not kept alive by the policy.
/// </summary>
static class PresentationPolicy
{
    static readonly ConditionalWeakTable<object, Action<object>> owners = new();

    internal static bool Lightweight { get; private set; }
    internal static bool ShowMeters { get; private set; } = true;
    /// <summary>Motion (GIF frames, tickers, talking rings, reaction flight) runs outside lightweight mode.</summary>
    internal static bool Animate => !Lightweight;
    /// <summary>Live level drawing needs the meters on and lightweight mode off.</summary>
    internal static bool Visualize => ShowMeters && !Lightweight;

    /// <summary>Registers or replaces the owner's refresh callback, run after every change.</summary>
    internal static void Register(object owner, Action<object> refresh) => owners.AddOrUpdate(owner, refresh);

    /// <summary>
    /// Sets both switches; when either changes, every registered owner refreshes, on its own
    /// dispatcher when it has one.
    /// </summary>
    internal static void Apply(bool lightweight, bool showMeters)
    {
        if (Lightweight == lightweight && ShowMeters == showMeters) return;
        Lightweight = lightweight; ShowMeters = showMeters;
        foreach (var entry in owners.ToList())
        {
            var owner = entry.Key; var refresh = entry.Value;
            if (owner is DispatcherObject element && !element.CheckAccess()) element.Dispatcher.BeginInvoke(new Action(() => refresh(owner)));
            else refresh(owner);
        }
    }
}
