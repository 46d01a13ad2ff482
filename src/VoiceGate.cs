using System;

namespace Cyvitec.Wpf
{
    // Open/closed state with hangover for the voice meter: a short pause between words
    // keeps the gate open for the hold time.
    public sealed class VoiceGate
    {
        private DateTime? lastAbove;

        public void Reset()
        {
            lastAbove = null;
        }

        public bool Update(double level, double threshold, DateTime now, double holdMs = 350)
        {
            if (threshold <= 0)
            {
                // No threshold set: the gate is always open.
                lastAbove = now;
                return true;
            }
            if (level >= threshold)
            {
                lastAbove = now;
                return true;
            }
            if (lastAbove != null)
            {
                // Hold is clamped to 0–2000 ms. With the default 350, a level above at t keeps the
                // gate open at t+349 ms and closed at t+350 ms.
                return (now - lastAbove.Value).TotalMilliseconds <
                    Math.Max(0, Math.Min(2000, holdMs));
            }
            // Nothing above threshold since construction or Reset.
            return false;
        }
    }
}
