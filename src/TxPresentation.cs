namespace Cyvitec.Wpf;

/// <summary>
/// Decides whether a remote speaker is shown as transmitting. Only the carrier (an unmuted audio
/// track) turns the state on. After the carrier drops, audio still queued for playout, and audio
/// that arrives late, keep it on until that queue has played plus a short tail. Once off, audio
/// alone never turns it on again. A class, so the copy kept per speaker in a dictionary carries
/// its state between calls.
/// </summary>
internal sealed class TxPresentation
{
    internal const double TailMilliseconds = 120;
    private double until;

    internal bool Active { get; private set; }

    /// <summary>
    /// now and queue are in milliseconds; audio tells that new audio arrived since the last call.
    /// </summary>
    internal bool Update(bool carrier, double now, double queue, bool audio = false)
    {
        if (carrier) Active = true;
        if (!Active) return false;
        if (carrier || queue > 0 || audio) until = System.Math.Max(until, now + System.Math.Max(0, queue) + TailMilliseconds);
        if (!carrier && now >= until) Active = false;
        return Active;
    }

    internal void Reset() { Active = false; until = 0; }
}
