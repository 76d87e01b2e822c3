/*
 * Keeps per-world mount riding progression and the rewards waiting to be handed out.
 * MountProgression holds pure math that scales summon cost, windup and tier by a ride skill of 0
 * to 100. MountProgressStore loads a text file for one world id on construction. Each Complete
 * then records a receipt with the user's next sequence number, and each Ack drops that user's
 * oldest receipt once its sequence is confirmed. Both rewrite the whole file and roll memory back
 * if saving fails. MountRecordPolicy turns a bound mount's state into a single refusal message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Ironbound.Features.Mounts
{
    internal static class MountProgression
    {
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        internal static bool Snapshot(float ride, float maximum, float stamina) =>
            Finite(ride) && ride >= 0 && ride <= 100 && Finite(maximum) && maximum > 0 &&
            maximum <= 1000000 && Finite(stamina) && stamina >= 0 && stamina <= maximum + 0.01f;
        /// <summary>
        /// Maps ride to a 0..1 fraction, clamping out-of-range values and turning NaN or infinity
        /// into 0.
        /// </summary>
        internal static float Factor(float ride) =>
            Finite(ride) ? Math.Max(0, Math.Min(1, ride / 100)) : 0;
        /// <summary>
        /// A percent of maximum, reduced linearly by skill: maximum 200, percent 10 and ride 50
        /// give 200*10/100*(1-0.5) = 10, and ride 100 makes the cost 0.
        /// </summary>
        internal static float Cost(float maximum, float ride, float percent) =>
            maximum * percent / 100 * (1 - Factor(ride));
        /// <summary>
        /// Interpolates from 1.2 at ride 0 to expert at ride 100; ride 50 with expert 0.6 gives 1.2
        /// + (0.6-1.2)*0.5 = 0.9.
        /// </summary>
        internal static float Windup(float ride, float expert) =>
            1.2f + (expert - 1.2f) * Factor(ride);
        /// <summary>
        /// Truncates Factor*4, so tiers 0 to 3 cover ride below 100 in steps of 25 and tier 4 is
        /// reached only at 100; ride 99 gives 3.96, tier 3.
        /// </summary>
        internal static int Tier(float ride) => (int)(Factor(ride) * 4);
    }

    internal sealed class MountProgressStore
    {
        internal sealed class Receipt { internal long User; internal long Sequence; internal float Cost, Xp; }

        private readonly string path;
        private readonly long world;
        /// <summary>
        /// Highest sequence issued per user; it only grows, so receipts removed by Ack never free
        /// their numbers.
        /// </summary>
        private readonly Dictionary<long, long> sequences = new Dictionary<long, long>();
        private readonly Dictionary<long, long> summonTimes = new Dictionary<long, long>();
        /// <summary>
        /// One-time bind rewards as "user:marker" keys, where marker is a GUID in 32-digit N
        /// format.
        /// </summary>
        private readonly HashSet<string> bindings = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Receipt> receipts = new List<Receipt>();

        internal MountProgressStore(string path, long world)
        {
            this.path = path; this.world = world;
            if (File.Exists(path)) Read(File.ReadAllText(path));
        }

        /// <summary>
        /// Caps pending receipts at 4096 overall and 32 per user; Complete throws once either is
        /// reached until Ack frees a slot.
        /// </summary>
        internal bool HasRoom(long user) =>
            receipts.Count < 4096 && receipts.Count(r => r.User == user) < 32;
        internal Receipt Next(long user) =>
            receipts.Where(r => r.User == user).OrderBy(r => r.Sequence).FirstOrDefault();
        internal bool FirstBond(long user, string marker) =>
            !bindings.Contains(user.ToString(CultureInfo.InvariantCulture) + ":" + marker);

        internal Receipt Complete(long user, float cost, float xp, long now, float quietSeconds,
            string marker = "")
        {
            if (user == 0 || !HasRoom(user) || (!sequences.ContainsKey(user) && sequences.Count >= 65536) ||
                !MountProgression.Finite(cost) || cost < 0 || cost > 1000000 ||
                !MountProgression.Finite(xp) || xp < 0 || xp > 5 || now < 0 ||
                !MountProgression.Finite(quietSeconds) || quietSeconds < 0)
                throw new InvalidOperationException("Invalid mount progression completion.");
            string key = user.ToString(CultureInfo.InvariantCulture) + ":" + marker;
            // A non-empty marker makes this a bind reward, paid once per user and marker; an empty
            // marker is a summon, paid when the quiet window has passed.
            bool bindReward = marker.Length > 0;
            if (bindReward && (!Guid.TryParseExact(marker, "N", out _) ||
                (!bindings.Contains(key) && bindings.Count >= 65536)))
                throw new InvalidOperationException("Mount reward history is invalid or full.");
            long old = sequences.TryGetValue(user, out var previous) ? previous : 0;
            long oldSummon = summonTimes.TryGetValue(user, out var before) ? before : -1;
            bool first = bindReward && !bindings.Contains(key);
            // Example: last rewarded summon at 1000, quietSeconds 300, now 1200 gives 200 < 300,
            // so the receipt is still recorded with its cost but has Xp 0; at now 1300 it is
            // rewarded. A user with no recorded summon is always rewarded.
            bool rewarded = bindReward ? first : oldSummon < 0 || now - oldSummon >= quietSeconds;
            var receipt = new Receipt { User = user, Sequence = checked(old + 1),
                Cost = cost, Xp = rewarded ? xp : 0 };
            sequences[user] = receipt.Sequence;
            if (first) bindings.Add(key);
            // Only a rewarded summon with positive xp restarts the quiet window, so unrewarded
            // summons do not push it further out.
            if (!bindReward && rewarded && xp > 0) summonTimes[user] = now;
            receipts.Add(receipt);
            // If Save throws, all four changes are undone so memory keeps matching the file, then
            // the error is rethrown.
            try
            {
                Save();
            }
            catch
            {
                receipts.Remove(receipt);
                if (old == 0) sequences.Remove(user); else sequences[user] = old;
                if (first) bindings.Remove(key);
                if (oldSummon < 0) summonTimes.Remove(user); else summonTimes[user] = oldSummon;
                throw;
            }
            return receipt;
        }

        /// <summary>
        /// Acknowledgments must arrive in sequence order: any sequence other than the user's oldest
        /// pending one is ignored. A failed save puts the receipt back.
        /// </summary>
        internal void Ack(long user, long sequence)
        {
            Receipt pending = Next(user);
            if (pending == null || pending.Sequence != sequence) return;
            receipts.Remove(pending);
            try { Save(); }
            catch { receipts.Add(pending); throw; }
        }

        private static string Invariant(IFormattable value) => value.ToString(null, CultureInfo.InvariantCulture);
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var text = new StringBuilder("RagnarokMountProgress 1 " + Invariant(world) + "\n");
            foreach (var row in sequences.OrderBy(p => p.Key))
                text.AppendLine("P " + Invariant(row.Key) + " " + Invariant(row.Value) + " " +
                    Invariant(summonTimes.TryGetValue(row.Key, out long summon) ? summon : -1));
            foreach (var id in bindings.OrderBy(k => k, StringComparer.Ordinal)) text.AppendLine("B " + id);
            foreach (var row in receipts.OrderBy(r => r.User).ThenBy(r => r.Sequence))
                text.AppendLine("R " + Invariant(row.User) + " " + Invariant(row.Sequence) + " " + Invariant(row.Cost) + " " + Invariant(row.Xp));
            // Writes a uniquely named temporary file, flushes it to disk, then swaps it in,
            // keeping the previous file as .bak, so an interrupted write leaves the existing file
            // in place. The finally removes the temporary file if the swap did not consume it.
            string pending = path + ".pending-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());
                    output.Write(bytes, 0, bytes.Length); output.Flush(true);
                }
                if (File.Exists(path)) File.Replace(pending, path, path + ".bak");
                else File.Move(pending, path);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }

        /// <summary>
        /// P lines must come before any B or R line for the same user, because both check that the
        /// user already has a sequence. Blank lines are skipped and any other line shape throws.
        /// </summary>
        private void Read(string text)
        {
            using (var reader = new StringReader(text))
            {
                if (reader.ReadLine() != "RagnarokMountProgress 1 " + Invariant(world))
                    throw new InvalidDataException("Mount progression world/version mismatch.");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] f = line.Split(' ');
                    if (f[0] == "P" && f.Length == 4)
                    {
                        long user = long.Parse(f[1], CultureInfo.InvariantCulture);
                        long sequence = long.Parse(f[2], CultureInfo.InvariantCulture);
                        long lastSummon = long.Parse(f[3], CultureInfo.InvariantCulture);
                        if (user == 0 || sequence <= 0 || lastSummon < -1 ||
                            sequences.ContainsKey(user) || sequences.Count >= 65536)
                            throw new InvalidDataException("Invalid mount progression player.");
                        sequences.Add(user, sequence);
                        if (lastSummon >= 0) summonTimes.Add(user, lastSummon);
                    }
                    else if (f[0] == "B" && f.Length == 2)
                    {
                        var parts = f[1].Split(':');
                        if (parts.Length != 2 || !long.TryParse(parts[0], out long user) ||
                            user == 0 ||
                            !Guid.TryParseExact(parts[1], "N", out _) ||
                            !sequences.ContainsKey(user) || bindings.Count >= 65536 ||
                            !bindings.Add(f[1]))
                            throw new InvalidDataException("Invalid mount binding reward.");
                    }
                    else if (f[0] == "R" && f.Length == 5)
                    {
                        var r = new Receipt { User = long.Parse(f[1], CultureInfo.InvariantCulture),
                            Sequence = long.Parse(f[2], CultureInfo.InvariantCulture),
                            Cost = float.Parse(f[3], CultureInfo.InvariantCulture),
                            Xp = float.Parse(f[4], CultureInfo.InvariantCulture) };
                        if (!sequences.TryGetValue(r.User, out var highest) || r.Sequence <= 0 ||
                            r.Sequence > highest || !HasRoom(r.User) ||
                            !MountProgression.Finite(r.Cost) || r.Cost < 0 || r.Cost > 1000000 ||
                            !MountProgression.Finite(r.Xp) || r.Xp < 0 || r.Xp > 5 ||
                            receipts.Any(other => other.User == r.User && other.Sequence == r.Sequence))
                            throw new InvalidDataException("Invalid mount completion receipt.");
                        receipts.Add(r);
                    }
                    else throw new InvalidDataException("Invalid mount progression record.");
                }
            }
        }
    }
    internal static class MountRecordPolicy
    {
        /// <summary>
        /// Checks in a fixed order and reports only the first failure, so a mount that is both
        /// untamed and unsaddled reports that it is no longer tamed. NaN or infinite health is
        /// rejected before the death check; an empty reason means valid.
        /// </summary>
        internal static bool Validate(bool rideable, bool tamed, bool saddle, float health, out string reason)
        {
            reason = !rideable ? "Your bound mount's rideable prefab is unavailable on this machine."
                : !tamed ? "Your bound mount is no longer tamed."
                : !saddle ? "Your bound mount no longer has a saddle equipped."
                : float.IsNaN(health) || float.IsInfinity(health) ? "Your mount's health state is invalid."
                : health <= 0 ? "Your bound mount is dead and cannot be summoned." : "";
            return reason.Length == 0;
        }
    }
}
