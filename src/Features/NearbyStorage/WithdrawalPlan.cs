/*
 * Splits a requested amount over sources in list order, taking as much as possible from each
 * earlier source. If the total is too small it fails and splits nothing. For example, requesting 7
 * from [3, 0, 10] gives [3, 0, 4].
 */
using System;
using System.Collections.Generic;

namespace Ironbound.Features.NearbyStorage;
/// <summary>Computes a complete source split before any item is removed.</summary>
static class WithdrawalPlan
{
  internal static bool TryCreate(int requested, IReadOnlyList<int> available, out int[] amounts)
  {
    if (requested < 0) throw new ArgumentOutOfRangeException(nameof(requested));
    amounts = new int[available.Count];
    // A long sum keeps many large counts from overflowing int.
    long visible = 0;
    foreach (var count in available)
    {
      if (count < 0) throw new ArgumentOutOfRangeException(nameof(available));
      visible += count;
    }
    if (visible < requested) return false;
    // The loop stops once the request is met, so the remaining entries stay 0. A request of 0
    // returns true with all zeros.
    for (var i = 0; i < available.Count && requested > 0; requested -= amounts[i], ++i)
      amounts[i] = Math.Min(available[i], requested);
    return true;
  }
}
