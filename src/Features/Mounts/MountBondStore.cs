/*
 * Loads one world's ledger at construction and commits replacements atomically. Each commit writes
 * a uniquely named temporary file and flushes it to disk, then either replaces the target (keeping
 * a .bak) or moves the file into place. Current changes only after the swap succeeds, and the
 * temporary file is removed on every path.
 */
using System;
using System.IO;
using System.Text;

namespace Ironbound.Features.Mounts;

/// <summary>Per-world commit through a temporary file with backup-file replacement.</summary>
sealed class MountBondStore
{
  readonly string path;
  internal MountBondLedger Current { get; private set; }
  internal MountBondStore(string path, long world)
  {
    this.path = Path.GetFullPath(path);
    // Parse errors propagate, so a corrupt or foreign file makes construction fail instead of
    // starting from an empty ledger.
    Current = File.Exists(path) ? MountBondLedger.Parse(world, File.ReadAllText(path)) : new MountBondLedger(world);
  }

  internal void Commit(MountBondLedger candidate)
  {
    if (candidate.World != Current.World) throw new InvalidOperationException("Cross-world mount bond commit refused.");
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    var temporary = path + ".pending-" + Guid.NewGuid().ToString("N");
    try
    {
      using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
        var bytes = Encoding.UTF8.GetBytes(candidate.Serialize());
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
      }
      if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
      else File.Move(temporary, path);
      // A copy is stored, so later changes to candidate do not alter Current.
      Current = candidate.Copy();
    }
    finally
    {
      if (File.Exists(temporary)) File.Delete(temporary);
    }
  }
}
