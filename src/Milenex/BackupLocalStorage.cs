/*
 * Keeps backup archives in a local folder tied to one Windows volume, identified by its volume
 * GUID name, so that a swapped or missing disk is caught. Destination options are chosen, or
 * loaded with a default Backup folder under Program.Home. They are saved as JSON through a
 * write-then-swap and checked again before each run for volume identity, FAT32 file-size limits
 * and free space against a working-space estimate. Archive paths are built from strictly validated
 * hex identifiers. A local archive is deleted only after the remote record matches it and the
 * local file still matches on volume, path, size and hash or write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Milenex
{
    internal static class BackupLocalStorage
    {
        /// <summary>
        /// CharSet.Unicode binds the wide-character Win32 entry points, so non-ASCII folder names
        /// pass through unchanged.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool GetVolumePathName(string file, System.Text.StringBuilder volume, int length);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool GetVolumeNameForVolumeMountPoint(string volume, System.Text.StringBuilder name, int length);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool GetDiskFreeSpaceEx(string folder, out ulong available, out ulong total, out ulong free);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool GetVolumeInformation(string root, System.Text.StringBuilder label, int labelLength, out uint serial, out uint maxComponent, out uint flags, System.Text.StringBuilder fileSystem, int fileSystemLength);
        /// <summary>
        /// Every method that takes a folder or file path sends it through here first, so relative
        /// paths become absolute against the current directory.
        /// </summary>
        static string LocalPath(string path)
        {
            // A leading double backslash marks a UNC network path and is rejected, as is any path
            // containing CR or LF, so only local or attached drives are accepted.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\") || path.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidOperationException("Scegli una cartella su questo PC o su un disco esterno.");
            return Path.GetFullPath(path);
        }
        internal static string Volume(string path)
        {
            path = LocalPath(path);
            var root = new System.Text.StringBuilder(1024);
            // Resolves the mount-point root holding the path, for example D:\ for D:\Backup\x.
            // That root is then turned into a \\?\Volume{GUID}\ name, which stays the same if the
            // drive letter changes.
            if (!GetVolumePathName(path, root, root.Capacity))
                throw new IOException("Disco non disponibile. Collega il supporto scelto per il backup.");
            var volume = new System.Text.StringBuilder(1024);
            if (!GetVolumeNameForVolumeMountPoint(root.ToString(), volume, volume.Capacity))
                throw new IOException("Disco non disponibile. Collega il supporto scelto per il backup.");
            return volume.ToString();
        }
        internal static BackupDestinationOptions Choose(string folder, bool keep)
        {
            folder = LocalPath(folder);
            // The volume identity is captured when the folder is chosen; Check and
            // DeleteAfterVerifiedUpload later compare against it.
            return new BackupDestinationOptions { Folder = folder, VolumeId = Volume(folder), KeepLocalCopy = keep };
        }
        internal static BackupDestinationOptions Load(string file)
        {
            // With no saved file the default folder is used and KeepLocalCopy is false. Choose
            // still throws if that disk's volume cannot be resolved.
            if (!File.Exists(file)) return Choose(Path.Combine(Program.Home, "Backup"), false);
            var value = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<BackupDestinationOptions>(File.ReadAllText(file));
            if (value == null || string.IsNullOrWhiteSpace(value.Folder) || string.IsNullOrWhiteSpace(value.VolumeId))
                throw new InvalidDataException("Destinazione backup salvata non valida.");
            // Only the path is normalised here; whether the disk is still the same one is left to
            // Check.
            value.Folder = LocalPath(value.Folder);
            return value;
        }
        internal static void Save(string file, BackupDestinationOptions value)
        {
            LocalPath(value.Folder); if (string.IsNullOrWhiteSpace(value.VolumeId)) throw new InvalidDataException("Identità del disco assente.");
            // Writing to a ".new" sibling first means the settings file holds either the old or
            // the new JSON, never a partial write. The JSON is UTF-8 without a BOM.
            Directory.CreateDirectory(Path.GetDirectoryName(file)); string next = file + ".new"; File.WriteAllText(next, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value), new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(file)) File.Replace(next, file, null); else File.Move(next, file);
        }
        internal static long WorkingBytes(long logicalBytes)
        {
            // The bound keeps doubling plus 512 MiB inside long. For example, 10 GiB of logical
            // data needs 20 GiB + 512 MiB = 20.5 GiB of working space.
            if (logicalBytes < 0 || logicalBytes > (long.MaxValue - 512L * 1024 * 1024) / 2) throw new ArgumentOutOfRangeException();
            return checked((logicalBytes * 2) + (512L * 1024 * 1024));
        }
        internal static BackupLocalSpace Check(BackupDestinationOptions value, long required, long largestFile)
        {
            // The argument check comes after this object is built but sits outside the try, so bad
            // sizes throw rather than becoming a message. CanStart is assigned only at the end, so
            // every early return or caught failure leaves it at its default.
            var s = new BackupLocalSpace { RequiredBytes = required };
            if (required < 0 || largestFile < 0) throw new ArgumentOutOfRangeException();
            try {
                string folder = LocalPath(value.Folder); s.VolumeId = Volume(folder);
                if (!string.Equals(s.VolumeId, value.VolumeId, StringComparison.OrdinalIgnoreCase)) { s.Message = "Il disco selezionato è cambiato. Ricollega quello scelto per il backup."; return s; }
                // Only the file system name, such as NTFS or FAT32, is used; the label, serial
                // number and flags are discarded.
                var fs = new System.Text.StringBuilder(64); uint serial, component, flags; if (!GetVolumeInformation(s.VolumeId, null, 0, out serial, out component, out flags, fs, fs.Capacity)) throw new IOException(); s.FileSystem = fs.ToString();
                ulong available, total, free; if (!GetDiskFreeSpaceEx(s.VolumeId, out available, out total, out free)) throw new IOException();
                // The available figure is the free space usable by the caller; it is clamped
                // before the cast so it cannot overflow. Example: 20 GiB required and 15 GiB
                // available leaves 5 GiB missing.
                s.AvailableBytes = (long)Math.Min(available, long.MaxValue); s.MissingBytes = Math.Max(0, required - s.AvailableBytes);
                // 4294967295 bytes is the largest file FAT32 can hold, so a larger expected
                // archive blocks the run whatever the free space.
                if (s.FileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase) && largestFile > 4294967295L)
                {
                    s.Message = "Questo disco FAT32 non può contenere il file di backup previsto. Scegli un disco NTFS o exFAT.";
                    return s;
                }
                s.CanStart = s.MissingBytes == 0;
                s.Message = s.CanStart ? "Spazio locale disponibile" : "Bisogna liberare " + BackupPlanner.Size(s.MissingBytes) + " sul disco scelto (liberi " + BackupPlanner.Size(s.AvailableBytes) + "; spazio di lavoro richiesto " + BackupPlanner.Size(required) + "). Puoi interrompere o attendere che lo spazio sia disponibile.";
            }
            catch (IOException) { s.Message = "Disco non disponibile. Ricollega il supporto scelto per il backup."; }
            catch (UnauthorizedAccessException) { s.Message = "Impossibile accedere al disco scelto per il backup."; }
            return s;
        }
        internal static string ArchivePath(BackupDestinationOptions options, string device, string image)
        {
            // Both identifiers must be exactly 32 lowercase hex characters, so neither can add
            // separators or ".." when joined into the path.
            if (!System.Text.RegularExpressions.Regex.IsMatch(device ?? "", @"\A[a-f0-9]{32}\z") || !System.Text.RegularExpressions.Regex.IsMatch(image ?? "", @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Identificativo backup non valido.");
            return Path.Combine(LocalPath(options.Folder), "ElbeMex-Backups", device, image + ".gbackup");
        }
        internal static bool DeleteAfterVerifiedUpload(BackupDestinationOptions options, string device, BackupArtifact artifact, Dictionary<string, object> remote, bool hashLocal = true)
        {
            if (options.KeepLocalCopy) return false;
            // The remote record must report the same id, the state "verified", the same SHA-256
            // and the same size. Otherwise the method throws and the local copy stays.
            if (remote == null || Convert.ToString(remote["id"]) != artifact.Id || Convert.ToString(remote["state"]) != "verified" || Convert.ToString(remote["sha256"]) != artifact.Sha256 || Convert.ToInt64(remote["size"]) != artifact.StoredBytes) throw new InvalidDataException("La verifica del backup su MilenexWeb non è completa: la copia locale viene conservata.");
            string file = ArchivePath(options, device, artifact.Id);
            // The volume is resolved again from the archive path itself, so a different disk
            // mounted at the same folder is refused.
            if (!string.Equals(Volume(file), options.VolumeId, StringComparison.OrdinalIgnoreCase)) throw new IOException("Disco diverso da quello del backup: nessun file eliminato.");
            // Refuse to delete through a redirected/symlinked folder or any
            // reparse-point ancestor.  Only one archive is removed.
            for (var current = new DirectoryInfo(Path.GetDirectoryName(file)); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Percorso del backup cambiato: nessun file eliminato.");
            // An archive that is already absent is not an error; false signals that nothing was
            // deleted.
            if (!File.Exists(file)) return false;
            // When hashLocal is true or no write time was recorded, the file is re-hashed.
            // Otherwise the cheaper check compares its last UTC write ticks with the value stored
            // in the artifact.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 || new FileInfo(file).Length != artifact.StoredBytes || (hashLocal || artifact.ArchiveWriteTicks <= 0 ? LocalBackup.Hash(file) != artifact.Sha256 : File.GetLastWriteTimeUtc(file).Ticks != artifact.ArchiveWriteTicks)) throw new InvalidDataException("La copia locale è cambiata: nessun file eliminato.");
            File.Delete(file); return true;
        }
    }
    /// <summary>
    /// Carries a fixed message saying the final check on the NAS failed and the local copy is kept.
    /// </summary>
    internal sealed class BackupVerificationError : IOException { internal BackupVerificationError() : base("Verifica finale sul NAS non riuscita. Ripeti il backup; la copia locale è conservata.") { } }
}
