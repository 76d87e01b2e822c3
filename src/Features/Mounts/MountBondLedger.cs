/*
 * Keeps at most one mount per player for one world and converts the ledger to and from a
 * line-based text format. An identity with a marker is matched by marker alone; identities without
 * markers are matched by their user and object pair. TryBind refuses any mount already bound to
 * another player. Serialize always writes version 2. Parse accepts version 1 (three fields) or 2
 * (four fields) and throws on the first bad, duplicate or conflicting line, so a file loads
 * completely or not at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Ironbound.Features.Mounts;

/// <summary>
/// A mount is not its short-lived zone ZDO identifier. A save marker is authoritative; the old
/// owner/object pair remains a migration and non-Ironbound fallback.
/// </summary>
readonly struct MountIdentity : IEquatable<MountIdentity>
{
  internal readonly long User;
  internal readonly uint Object;
  internal readonly string Marker;
  /// <summary>
  /// The marker is lowercased so hex "N" GUID text compares the same whatever its case, in both
  /// Equals and GetHashCode.
  /// </summary>
  internal MountIdentity(long user, uint instance, string marker = "") { User = user; Object = instance; Marker = marker.ToLowerInvariant(); }
  /// <summary>
  /// Both numbers must be nonzero. A marker, if present, must be 32 hex digits in GUID "N" form.
  /// </summary>
  internal bool Valid => User != 0 && Object != 0
    && (string.IsNullOrEmpty(Marker) || Guid.TryParseExact(Marker, "N", out _));
  /// <summary>
  /// A marked and an unmarked identity never match, even with the same user and object. GetHashCode
  /// follows the same split.
  /// </summary>
  public bool Equals(MountIdentity other) => string.IsNullOrEmpty(Marker) && string.IsNullOrEmpty(other.Marker)
    ? User == other.User && Object == other.Object
    : !string.IsNullOrEmpty(Marker) && Marker == other.Marker;
  public override bool Equals(object other) => other is MountIdentity m && Equals(m);
  public override int GetHashCode() => string.IsNullOrEmpty(Marker) ? User.GetHashCode() * 397 ^ Object.GetHashCode() : Marker.GetHashCode();
}

/// <summary>Immutable-by-convention world ledger: at most one mount per player.</summary>
/// <remarks>
/// ZDO identifiers are restart-local. Persist the valid durable marker, or a valid legacy
/// user+instance identity pair. Version 1 records carry no marker.
/// </remarks>
sealed class MountBondLedger
{
  readonly Dictionary<long, MountIdentity> bonds = new();
  internal readonly long World;
  internal int Count => bonds.Count;
  internal IEnumerable<MountIdentity> Mounts => bonds.Values;
  internal MountBondLedger(long world) => World = world;

  internal MountBondLedger Copy()
  {
    var copy = new MountBondLedger(World);
    // Entries are structs holding immutable strings, so later binds or releases on either ledger
    // do not affect the other.
    foreach (var p in bonds) copy.bonds.Add(p.Key, p.Value);
    return copy;
  }

  internal bool TryGet(long player, out MountIdentity mount) => bonds.TryGetValue(player, out mount);

  internal bool TryBind(long player, MountIdentity mount)
  {
    // Player 0 and invalid identities are refused.
    if (player == 0 || !mount.Valid) return false;
    foreach (var existing in bonds)
      if (existing.Key != player && existing.Value.Equals(mount)) return false;
    bonds[player] = mount;
    return true;
  }

  internal bool Release(long player) => bonds.Remove(player);

  /// <summary>
  /// Rows are sorted by player for deterministic output, e.g. "RagnarokMountBonds 2 7\n5 11 22
  /// -\n", where "-" means no marker.
  /// </summary>
  internal string Serialize() =>
    "RagnarokMountBonds 2 " + Invariant(World) + "\n" +
    string.Join("\n", bonds.OrderBy(p => p.Key).Select(p =>
      Invariant(p.Key) + " " + Invariant(p.Value.User) + " " + Invariant(p.Value.Object) + " " +
      (string.IsNullOrEmpty(p.Value.Marker) ? "-" : p.Value.Marker))) + "\n";

  internal static MountBondLedger Parse(long world, string text)
  {
    using var reader = new StringReader(text);
    var header = reader.ReadLine();
    // The header must name exactly this world; any other world or version throws.
    var legacy = header == "RagnarokMountBonds 1 " + world.ToString(CultureInfo.InvariantCulture);
    if (!legacy && header != "RagnarokMountBonds 2 " + world.ToString(CultureInfo.InvariantCulture))
      throw new InvalidDataException("Mount bond file belongs to another world or version.");
    var ledger = new MountBondLedger(world);
    string line;
    while ((line = reader.ReadLine()) != null)
    {
      if (string.IsNullOrWhiteSpace(line)) continue;
      var p = line.Split(' ');
      // The 4096-entry cap is checked before binding, so a 4097th record throws.
      if (p.Length != (legacy ? 3 : 4) ||
          !long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var player) ||
          !long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var user) ||
          !uint.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var instance) ||
          !legacy && p[3] != "-" && !Guid.TryParseExact(p[3], "N", out _) ||
          ledger.bonds.ContainsKey(player) || ledger.Count >= 4096 ||
          !ledger.TryBind(player, new MountIdentity(user, instance, legacy || p[3] == "-" ? "" : p[3])))
        throw new InvalidDataException("Invalid or conflicting mount bond record.");
    }
    return ledger;
  }

  internal static string Invariant<T>(T value) where T : IFormattable =>
    value.ToString(null, CultureInfo.InvariantCulture);
}
