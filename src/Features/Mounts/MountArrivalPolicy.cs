using System;

namespace Ironbound.Features.Mounts;

/// <summary>
/// Checks that an arrival point is finite and lies within horizontal and vertical reach of the
/// player.
/// </summary>
static class MountArrivalPolicy
{
  internal static bool WithinReach(
    float px, float py, float pz, float x, float y, float z)
  {
    if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
        || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)
        || float.IsNaN(px) || float.IsNaN(py) || float.IsNaN(pz)
        || float.IsInfinity(px) || float.IsInfinity(py) || float.IsInfinity(pz))
      return false;
    // Computed as doubles so that large world coordinates keep their precision. Horizontal reach
    // is 12 m (12² is 144), vertical reach is 6 m.
    var dx = (double)x - px;
    var dy = (double)y - py;
    var dz = (double)z - pz;
    return dx * dx + dz * dz <= 144d
      && Math.Abs(dy) <= 6d;
  }
}
