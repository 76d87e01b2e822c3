namespace Ironbound.HUD;

/// <summary>Maps the vanilla player appetite fields to health replenished per second.</summary>
internal static class HealthRecoveryRate
{
    internal static float PerSecond(float foodRegen, float modifier, bool missingHealth)
    {
        // The food regen is divided by ten and scaled by the modifier; 20 with a modifier of 1.5
        // gives 3 per second.
        float value = foodRegen / 10f * modifier;
        // At full health, or when the value is NaN, infinite or zero or less, the rate is zero.
        return !missingHealth || float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0f : value;
    }
}
