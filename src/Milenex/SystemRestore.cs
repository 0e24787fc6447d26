/*
 * Validates a backup manifest against the current machine, finds a usable Windows recovery image,
 * and turns a downloaded archive into a recovery plan handed to SystemRecoverySetup.Prepare.
 * Prepare calls Plan, which calls Metadata to check the manifest and reads the probed volume list
 * to pick the OS, staging and efi volumes. Encrypted archives are decrypted and hash-checked into
 * a .wim next to the archive first. Plain images are passed through as they are. WinreSource is
 * separate, and its result is passed into Prepare as winreSource.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Milenex
{
    internal static class SystemRestore
    {
        /// <summary>
        /// True only for format version 2 manifests that declare the wim-plain image format; such
        /// images skip decryption in Prepare.
        /// </summary>
        internal static bool PlainImage(Dictionary<string, object> meta)
        {
            // format_version is read before the ContainsKey check, so a manifest without it throws
            // KeyNotFoundException instead of returning false.
            return Convert.ToInt32(meta["format_version"]) == 2 && meta.ContainsKey("image_format") && Convert.ToString(meta["image_format"]) == "wim-plain";
        }
        /// <summary>
        /// Field order mirrors the Win32 standard attribute-data layout: the attributes, three
        /// timestamps as low/high pairs, then the size high part before the low part.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct FileData
        {
            public uint Attributes;
            public uint CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, SizeHigh, SizeLow;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetFileAttributesEx(string path, int level, out FileData data);
        /// <summary>
        /// Returns the file size in bytes, or -1 when the path cannot be queried or is a directory
        /// (attribute bit 0x10). Callers treat only values above zero as a usable image.
        /// </summary>
        internal static long WinreBytes(string path)
        {
            FileData data;
            if (!GetFileAttributesEx(path, 0, out data) || (data.Attributes & 0x10) != 0) return -1;
            // Joins the two 32-bit halves: SizeHigh=1, SizeLow=5 gives 4294967301.
            return ((long)data.SizeHigh << 32) | data.SizeLow;
        }
        /// <summary>
        /// Rejects the manifest unless it has format 1 or the plain format, belongs to this
        /// machine, has well-formed id and hash strings (32 and 64 characters), is in the verified
        /// state and has positive sizes. It returns the inner metadata dictionary.
        /// </summary>
        internal static Dictionary<string, object> Metadata(Dictionary<string, object> material, string machine)
        {
            var m = (Dictionary<string, object>)material["metadata"];
            if ((Convert.ToInt32(m["format_version"]) != 1 && !PlainImage(m)) || RecoveryPlanning.GuidValue(Convert.ToString(m["machine_uuid"])) != RecoveryPlanning.GuidValue(machine)) throw new InvalidDataException("Questo backup appartiene a un altro computer oppure a un formato non compatibile.");
            if (!BackupController.ValidId(Convert.ToString(material["id"]), 32) || !BackupController.ValidId(Convert.ToString(material["sha256"]), 64) || !BackupController.ValidId(Convert.ToString(m["plain_sha256"]), 64)) throw new InvalidDataException("Manifesto backup incompleto.");
            if (Convert.ToString(material["state"]) != "verified" || Convert.ToInt64(material["size"]) < 80 || Convert.ToInt64(m["plain_bytes"]) <= 0 || Convert.ToInt64(m["expanded_bytes"]) <= 0) throw new InvalidDataException("Backup non verificato.");
            return m;
        }
        /// <summary>
        /// Tries three sources in order and returns the first whose Winre.wim has a positive size:
        /// the GLOBALROOT location reported by reagentc /info (waiting up to 300000 ms), the
        /// System32 Recovery folder, and finally, only when tools is given, partitions of one fixed
        /// type on the OS disk.
        /// </summary>
        internal static string WinreSource(string tools = null)
        {
            string info = SystemRecoverySetup.Run(Path.Combine(Environment.SystemDirectory, "reagentc.exe"), "/info", 300000);
            Match match = Regex.Match(info, @"\\\\\?\\GLOBALROOT\\device\\harddisk\d+\\partition\d+\\[^\r\n]+", RegexOptions.IgnoreCase);
            if (match.Success) { string path = Path.Combine(match.Value.Trim(), "Winre.wim"); if (WinreBytes(path) > 0) return path; }
            string local = Path.Combine(Environment.SystemDirectory, "Recovery", "Winre.wim");
            if (WinreBytes(local) > 0) return local;
            if (tools != null)
            {
                Dictionary<string,object> probe = SystemRecoverySetup.Probe(tools);
                RecoveryVolume[] all = ((IEnumerable)probe["volumes"]).Cast<Dictionary<string,object>>().Where(x => x["gpt_partition"] != null).Select(RecoveryPlanning.Volume).ToArray();
                string os = BackupLocalStorage.Volume(Path.GetPathRoot(Environment.SystemDirectory));
                // Single throws unless exactly one probed GPT volume matches the OS volume.
                RecoveryVolume current = all.Single(x => x.Volume == os);
                string[] candidates = all.Where(x => current.DiskNumber.HasValue && x.DiskNumber == current.DiskNumber && string.Equals(x.PartitionType, "de94bba4-06d1-4d40-a16a-bfd50179d6ac", StringComparison.OrdinalIgnoreCase))
                    .Select(x => Path.Combine(x.Volume, @"Recovery\WindowsRE\Winre.wim")).Where(x => WinreBytes(x) > 0).ToArray();
                // Several matching partitions count as ambiguous and fall through to the
                // exception, just like none.
                if (candidates.Length == 1) return candidates[0];
            }
            throw new IOException("Immagine di ripristino Windows interna non disponibile o non univoca. Nessun riavvio effettuato.");
        }
        /// <summary>
        /// The archive must sit directly in the prepared directory and match the manifest size.
        /// With discardDownload the archive's length is counted as reclaimable space when planning,
        /// because it is deleted after decryption.
        /// </summary>
        internal static RecoveryPlan Prepare(Dictionary<string, object> material, string directory, string tools, string winreSource, CancellationToken ct, Action<string> report = null, bool discardDownload = false)
        {
            string archive = Path.GetFullPath(Convert.ToString(material["local_file"])); SystemBackup.CheckPath(archive);
            SystemBackup.CheckPath(directory);
            if (!string.Equals(Path.GetDirectoryName(archive), Path.GetFullPath(directory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archivio fuori dalla cartella preparata.");
            if (new FileInfo(archive).Length != Convert.ToInt64(material["size"])) throw new InvalidDataException("Integrità del backup non verificata.");
            RecoveryPlan plan = Plan(material, directory, tools, discardDownload ? new FileInfo(archive).Length : 0);
            string image = Path.Combine(directory, plan.Id + ".wim");
            ct.ThrowIfCancellationRequested();
            if (report != null) report("Verifica e preparazione dell'immagine Windows");
            var meta = (Dictionary<string, object>)material["metadata"];
            if (PlainImage(meta))
            {
                if (Convert.ToInt64(material["size"]) != plan.PlainImageBytes || Convert.ToString(material["sha256"]) != plan.PlainSha256) throw new InvalidDataException("Manifesto immagine incoerente.");
                ct.ThrowIfCancellationRequested(); if (report != null) report("Preparazione del ripristino");
                // A plain image is only marked stream-verified if the download step recorded the
                // same hash as the plan.
                plan.ImageStreamVerified = material.ContainsKey("download_verified_sha256") && Convert.ToString(material["download_verified_sha256"]) == plan.PlainSha256;
                SystemRecoverySetup.Prepare(plan, archive, winreSource, tools, true, true); return plan;
            }
            byte[] key = Convert.FromBase64String(Convert.ToString(material["key"]));
            DateTime lastProgress = DateTime.MinValue; BackupWriteProof result;
            // Progress is reported at most every 250 ms, plus once at completion. For example,
            // done=512 of total=1024 shows "50.0%".
            try { result=BackupCrypto.DecryptPacked(archive, image, key, Convert.ToString(material["sha256"]), plan.PlainSha256, ct, (done,total)=>{ if(report!=null && ((DateTime.UtcNow-lastProgress).TotalMilliseconds>=250 || done==total)){lastProgress=DateTime.UtcNow;report("Verifica e preparazione immagine · "+(100d*done/total).ToString("0.0")+"%");}}); }
            finally { Array.Clear(key,0,key.Length); }
            // The decrypted size and hash must both equal the plan values before the image is
            // flagged as verified.
            ct.ThrowIfCancellationRequested(); if(result.PlainBytes!=plan.PlainImageBytes || result.PlainSha256!=plan.PlainSha256) throw new InvalidDataException("Immagine Windows diversa dal manifesto."); plan.ImageStreamVerified=true;
            LocalBackup.CheckTool(Path.Combine(tools,"wimlib-imagex.exe"));
            // The archive is deleted only after the decrypted image has passed the checks above.
            if(discardDownload) File.Delete(archive);
            ct.ThrowIfCancellationRequested(); if (report != null) report("Preparazione del riavvio di ripristino");
            SystemRecoverySetup.Prepare(plan, image, winreSource, tools, true, true); return plan;
        }
        /// <summary>
        /// Builds the plan from a fresh probe. The target is the OS volume and the staging volume
        /// is the one holding directory; each must match exactly one probed GPT volume.
        /// </summary>
        internal static RecoveryPlan Plan(Dictionary<string, object> material, string directory, string tools, long verifiedDownloadBytes = 0)
        {
            SystemBackup.CheckPath(directory);
            Dictionary<string,object> probe=SystemRecoverySetup.Probe(tools);
            string machine=Convert.ToString(probe["machine_uuid"]);
            var meta=Metadata(material,machine);
            RecoveryVolume[] all=((IEnumerable)probe["volumes"]).Cast<Dictionary<string,object>>().Where(x=>x["gpt_partition"]!=null).Select(RecoveryPlanning.Volume).ToArray();
            string os=BackupLocalStorage.Volume(Path.GetPathRoot(Environment.SystemDirectory)), cache=BackupLocalStorage.Volume(directory);
            RecoveryVolume target=all.Single(x=>x.Volume==os), staged=all.Single(x=>x.Volume==cache);
            // The reclaimable download may not be negative or exceed the manifest size.
            if (verifiedDownloadBytes < 0 || verifiedDownloadBytes > Convert.ToInt64(material["size"])) throw new InvalidDataException();
            // Free space is raised by the reclaimable bytes but capped at the volume size, and
            // checked throws on overflow. For example, 10 GB free plus 4 GB on a 12 GB volume
            // gives 12 GB.
            staged.FreeBytes = Math.Min(staged.Bytes, checked(staged.FreeBytes + verifiedDownloadBytes));
            // Exactly one volume of this partition type must exist on the target's disk, or Single
            // throws.
            RecoveryVolume efi=all.Single(x=>x.DiskNumber==target.DiskNumber && x.PartitionType=="c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
            RecoveryPlan plan=RecoveryPlanning.Create(Guid.NewGuid().ToString("N"),Convert.ToString(material["id"]),Convert.ToString(material["sha256"]),Convert.ToInt64(material["size"]),Convert.ToInt64(meta["plain_bytes"]),Convert.ToInt64(meta["expanded_bytes"]),machine,target,staged,efi,Path.GetPathRoot(directory)); plan.PlainSha256=Convert.ToString(meta["plain_sha256"]); return plan;
        }
    }
}
