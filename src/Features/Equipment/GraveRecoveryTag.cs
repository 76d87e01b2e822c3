/*
 * Accepts a tag shaped owner:slot:GUID (32 hex digits, no hyphens) only when the owner matches,
 * returning the slot through the out parameter.
 */
using System;
namespace Ironbound.Features.Equipment;

internal static class GraveRecoveryTag
{
    internal static bool TryRead(string value, long owner, out int slot)
    {
        slot = -1;
        if (string.IsNullOrEmpty(value)) return false;
        string[] parts = value.Split(':');
        return parts.Length == 3 && long.TryParse(parts[0], out long savedOwner) && savedOwner == owner
            && int.TryParse(parts[1], out slot) && Guid.TryParseExact(parts[2], "N", out _);
    }
}
