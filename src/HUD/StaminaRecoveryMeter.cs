using System;

namespace Ironbound.HUD;

/// <summary>Smooths Valheim's positive stamina delta without exposing negative drain.</summary>
internal sealed class StaminaRecoveryMeter
{
    private float gain, elapsed;

    internal float Rate { get; private set; }

    internal void Observe(float before, float after, float dt)
    {
        // Frames with invalid values, or gaps over one second, such as pauses or loading, are
        // ignored and keep the current Rate.
        if (!Finite(before) || !Finite(after) || !Finite(dt) || dt <= 0f || dt > 1f) return;
        float positive = Math.Max(0f, after - before);
        // Any frame without gain resets the meter at once, so draining or being full shows zero
        // straight away instead of a fading average.
        if (positive == 0f) { gain = elapsed = Rate = 0f; return; }
        gain += positive;
        elapsed += dt;
        // Five updates per second is fast enough for gameplay and avoids per-frame text churn.
        if (elapsed >= .2f) { Rate = gain / elapsed; gain = elapsed = 0f; }
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
