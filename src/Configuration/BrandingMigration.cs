/*
 * Copies a config file saved under the legacy identifier to the current identifier's path, only
 * when the current file does not exist yet.
 */
using System;
using System.IO;

namespace Ironbound.Configuration;

internal static class BrandingMigration
{
    internal const string LegacyGuid = "com.zentafen.ragnarok";
    internal const string CurrentGuid = "com.zentafen.ironbound";

    // Copy-and-move leaves the legacy file untouched, so an interrupted import
    // simply retries cleanly.
    internal static bool ImportConfig(string path)
    {
        // Returns false unless the target's file name equals the current identifier plus ".cfg"
        // (case-insensitive) and no file is there yet, so an existing config is never overwritten.
        if (!string.Equals(Path.GetFileName(path), CurrentGuid + ".cfg",
            StringComparison.OrdinalIgnoreCase) || System.IO.File.Exists(path)) return false;
        string directory = Path.GetDirectoryName(path);
        string source = Path.Combine(directory, LegacyGuid + ".cfg");
        // A fresh token per call keeps the staging name from colliding with a leftover file.
        string staging = path + ".import-" + Guid.NewGuid().ToString("N");
        if (!System.IO.File.Exists(source)) return false;
        try
        {
            System.IO.File.Copy(source, staging);
            System.IO.File.Move(staging, path);
            return true;
        }
        finally
        {
            // After a successful move the staging file is gone; this only removes a copy left by a
            // failed move, and the exception still reaches the caller.
            if (System.IO.File.Exists(staging)) System.IO.File.Delete(staging);
        }
    }
}
