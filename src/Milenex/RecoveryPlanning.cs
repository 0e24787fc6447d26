/*
 * Turns probe data about disk partitions into typed records, checks that a Windows restore can be
 * staged on a chosen NTFS cache volume with a FAT32 boot partition, and computes how much free
 * space that needs. Create validates identifiers, sizes and volume identities, and returns a
 * RecoveryPlan with fresh boot entry identifiers. NativeConfiguration later re-checks that plan
 * and renders it as INI text. Create leaves PlainSha256 and ImageStreamVerified unset, so callers
 * must assign them between the two calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Milenex
{
    /// <summary>
    /// One partition as reported by the probe; when built by RecoveryPlanning.Volume, Volume ends
    /// in exactly one backslash and Partition holds a canonical GUID string.
    /// </summary>
    internal sealed class RecoveryVolume
    {
        public string Volume, Partition, FileSystem, PartitionType; public uint Serial; public long Bytes, FreeBytes;
        public bool Windows; public int? DiskNumber;
    }
    /// <summary>
    /// Carries everything the preparation and arming steps need; the fields are public so the whole
    /// plan can be serialized to prepared.json and read back.
    /// </summary>
    internal sealed class RecoveryPlan
    {
        public string Id, Machine, ImageId, ImageSha256, PlainSha256, WorkingRoot, WindowsRoot, CacheRoot;
        public bool ImageStreamVerified;
        public RecoveryVolume Target, Cache, Efi;
        public long ArchiveBytes, PlainImageBytes, ExpandedBytes, RequiredLocalBytes; public bool SameVolume, ProbePassed; public string BootId, RamId;
    }
    internal static class RecoveryPlanning
    {
        /// <summary>
        /// Reserve of 2 GiB (2^31 bytes), added to every free-space requirement here and rechecked
        /// in SystemRecoverySetup.Prepare.
        /// </summary>
        internal const long Margin = 2147483648L;
        /// <summary>
        /// Accepts only the hyphenated 36-character GUID form and rejects the all-zero GUID. It
        /// returns lowercase canonical text, so the same partition compares equal as a plain string
        /// everywhere else.
        /// </summary>
        internal static string GuidValue(string value)
        {
            Guid parsed;
            if (!Guid.TryParseExact(value, "D", out parsed) || parsed == Guid.Empty) throw new InvalidDataException("Identità del disco non valida.");
            return parsed.ToString("D");
        }
        /// <summary>
        /// A missing required key throws KeyNotFoundException; gpt_type may be absent, and
        /// disk_number stays null when absent or null. Trimming then re-adding the backslash makes
        /// both "C:" and "C:\" become "C:\".
        /// </summary>
        internal static RecoveryVolume Volume(Dictionary<string, object> item)
        {
            return new RecoveryVolume{
                Volume = Convert.ToString(item["volume"]).TrimEnd('\\') + "\\",
                Partition = GuidValue(Convert.ToString(item["gpt_partition"])),
                FileSystem = Convert.ToString(item["filesystem"]),
                Serial = Convert.ToUInt32(item["serial"]), Bytes = Convert.ToInt64(item["bytes"]),
                FreeBytes = Convert.ToInt64(item["free_bytes"]), Windows = Convert.ToBoolean(item["windows"]),
                PartitionType = item.ContainsKey("gpt_type") ? Convert.ToString(item["gpt_type"]) : null,
                DiskNumber = item.ContainsKey("disk_number") && item["disk_number"] != null ? new int?(Convert.ToInt32(item["disk_number"])) : null
            };
        }
        internal static RecoveryPlan Create(string job, string image, string hash, long archive, long plain, long expanded, string machine, RecoveryVolume target, RecoveryVolume cache, RecoveryVolume efi, string cacheRoot = null)
        {
            // Job and image ids are checked with BackupController.ValidId at length 32 and the
            // hash at 64, before any size or volume is examined.
            if (!BackupController.ValidId(job, 32) || !BackupController.ValidId(image, 32) || !BackupController.ValidId(hash, 64)) throw new InvalidDataException("Backup non valido.");
            if (archive < 80 || plain <= 0 || expanded <= 0) throw new InvalidDataException("Dimensione immagine assente.");
            machine = GuidValue(machine);
            foreach (var candidate in new[] { target, cache, efi })
            {
                // Each of the three volumes must exist, have a positive size and report free space
                // between zero and its size; its partition is then re-validated as a GUID.
                if (candidate == null || candidate.Bytes <= 0 || candidate.FreeBytes < 0 || candidate.FreeBytes > candidate.Bytes) throw new InvalidDataException("Volume non disponibile.");
                GuidValue(candidate.Partition);
            }
            // The target must be the Windows volume, target and cache must both be NTFS with
            // nonzero serials, and the boot partition must be FAT32.
            if (!target.Windows || target.FileSystem != "NTFS" || cache.FileSystem != "NTFS" || target.Serial == 0 || cache.Serial == 0 || efi.FileSystem != "FAT32") throw new InvalidDataException("Ripristino interno disponibile per Windows NTFS con avvio UEFI/GPT.");
            if (efi.Partition == target.Partition || efi.Partition == cache.Partition) throw new InvalidDataException("Partizione di avvio non valida.");
            // Target and cache may be one partition; then their serials must agree, and the cache
            // must also have room for the expanded system.
            bool sameVolume = target.Partition == cache.Partition;
            if (sameVolume && target.Serial != cache.Serial) throw new InvalidDataException("Identità volume incoerente.");
            // Worked example with archive 10 GB, plain 12 GB, expanded 30 GB: on one volume this
            // is max(22, 42) + 2 GiB, about 44 GB on the cache. On separate volumes it is max(22,
            // 12) + 2 GiB on the cache, plus 30 GB + 2 GiB free on the target. checked makes an
            // overflow throw instead of wrapping.
            long needed = checked(Math.Max(checked(archive + plain), plain + (sameVolume ? expanded : 0)) + Margin);
            if (!sameVolume && target.FreeBytes < checked(expanded + Margin)) throw new IOException("Bisogna liberare " + BackupPlanner.Size(expanded + Margin - target.FreeBytes) + " sul disco Windows prima del ripristino.");
            if (cache.FreeBytes < needed) throw new IOException("Bisogna liberare " + BackupPlanner.Size(needed - cache.FreeBytes) + " sul disco di preparazione prima del ripristino.");
            // The root defaults to the drive of the system directory; any root must be a bare
            // drive root such as "D:\", with no folder part.
            cacheRoot = cacheRoot ?? Path.GetPathRoot(Environment.SystemDirectory);
            if (!System.Text.RegularExpressions.Regex.IsMatch(cacheRoot, @"\A[A-Za-z]:\\\z")) throw new InvalidDataException("Scegli un volume locale con lettera di unità.");
            // BootId and RamId are new braced GUIDs, the form bcdedit takes; WorkingRoot is a
            // per-job folder under the cache root.
            return new RecoveryPlan { Id = job, ImageId = image, ImageSha256 = hash, ArchiveBytes = archive, PlainImageBytes = plain, ExpandedBytes = expanded,
                Machine = machine,
                Target = target, Cache = cache, Efi = efi, SameVolume = sameVolume, RequiredLocalBytes = needed,
                CacheRoot = cacheRoot, WorkingRoot = Path.Combine(cacheRoot, "ElbeMex-Recovery", job), WindowsRoot = Path.GetPathRoot(Environment.SystemDirectory),
                BootId = "{" + Guid.NewGuid().ToString("D") + "}", RamId = "{" + Guid.NewGuid().ToString("D") + "}" };
        }
        /// <summary>
        /// Re-validates a plan that may have been reloaded from JSON, then renders it as
        /// CRLF-separated key=value lines under a [Recovery] section. BootId must be braced, but it
        /// is written without braces.
        /// </summary>
        internal static string NativeConfiguration(RecoveryPlan plan)
        {
            GuidValue(plan.Machine);
            if (!BackupController.ValidId(plan.Id, 32) || !BackupController.ValidId(plan.PlainSha256, 64)) throw new InvalidDataException();
            foreach (var v in new[] { plan.Target, plan.Cache, plan.Efi }) { GuidValue(v.Partition); }
            Guid boot;
            if (!Guid.TryParseExact(plan.BootId, "B", out boot) || boot == Guid.Empty) throw new InvalidDataException("Avvio di recupero non valido.");
            return "[Recovery]\r\nVersion=1\r\nJob=" + plan.Id + "\r\nMachine=" + plan.Machine + "\r\n" +
                   "Target=" + plan.Target.Partition + "\r\nTargetSerial=" + plan.Target.Serial + "\r\n" +
                   "Cache=" + plan.Cache.Partition + "\r\nCacheSerial=" + plan.Cache.Serial + "\r\n" +
                   "Efi=" + plan.Efi.Partition + "\r\n" +
                   "TargetBytes=" + plan.Target.Bytes + "\r\nExpandedBytes=" + plan.ExpandedBytes +
                   "\r\nPlainBytes=" + plan.PlainImageBytes + "\r\nPlainSha256=" + plan.PlainSha256 +
                   "\r\nStreamVerified=" + (plan.ImageStreamVerified ? "1" : "0") +
                   "\r\nRecoveryBoot=" + boot.ToString("D") + "\r\n";
        }
    }
}
