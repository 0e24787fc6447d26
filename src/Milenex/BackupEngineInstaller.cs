using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace Milenex {
    /// <summary>
    /// The engine is this program's own build, copied beside the user's data, that runs the
    /// elevated modes (--backup-worker and --restore-dialog). It is started without a handle: the
    /// journals tell how it went.
    /// </summary>
    internal static class BackupEngineInstaller {
        internal static string Engine { get { return Path.Combine(Program.Home, "BackupEngine", "ElbeMexBackupEngine.exe"); } }
        internal static string Owner { get { return WindowsIdentity.GetCurrent().User.Value; } }
        // Ready only when the engine is this same build of the program.
        internal static bool Ready() {
            try { return File.Exists(Engine) && LocalBackup.Hash(Engine) == LocalBackup.Hash(typeof(Program).Assembly.Location); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        internal static void Ensure() {
            if (Ready()) return;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(Engine));
                // The config travels with the build: it holds the runtime's settings for it.
                foreach (string suffix in new[] { "", ".config" }) {
                    string source = typeof(Program).Assembly.Location + suffix, target = Engine + suffix;
                    if (suffix.Length > 0 && !File.Exists(source)) continue;
                    File.Copy(source, target + ".new", true); if (File.Exists(target)) File.Delete(target); File.Move(target + ".new", target);
                }
            }
            catch (IOException e) { throw new InvalidOperationException("Motore backup non installato: chiudi il backup o il ripristino in corso e riprova. (" + e.Message + ")"); }
            catch (UnauthorizedAccessException) { throw new InvalidOperationException("Motore backup non installato: la cartella di ElbeMex non è scrivibile."); }
        }
        static string CurrentAccount() {
            Profile profile = SyncStorage.Read<Profile>(Path.Combine(Program.Home, "profile.json"));
            return SyncStorage.Key(profile.Url, profile.User);
        }
        internal static void Start() {
            string account = CurrentAccount(); BackupJob job = BackupController.Snapshot(account);
            if (job == null || !BackupController.ValidId(job.Id, 32)) throw new InvalidOperationException("Nessun backup da avviare per questo account.");
            Ensure();
            using (Process.Start(new ProcessStartInfo(Engine, "--backup-worker " + account + " " + job.Id + " " + Owner) { UseShellExecute = true, Verb = "runas" })) { }
        }
        internal static void SwitchTransfer(string account, string id) {
            BackupJob job = BackupController.Snapshot(account);
            if (job == null || job.Id != id) throw new InvalidOperationException("Backup cambiato.");
            if (job.Phase == "uploading") {
                BackupController.RequestStop(account);
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                while ((job = BackupController.Snapshot(account)) != null && job.Id == id && !new[] { "complete", "failed", "attention", "paused" }.Contains(job.Phase)) {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("Il motore di invio non si è fermato. Riprova tra poco.");
                    Thread.Sleep(500);
                }
                if (job == null || job.Id != id || job.Phase == "complete") return;
            }
            // BackupTransfer takes the protected tunnel only while its state is "connected"; any other
            // usable state sends the images to the direct origin of the release file.
            TunnelState tunnel = ProtectedTunnel.Read();
            if (tunnel.State == "connected") { tunnel.State = "direct_https"; tunnel.Message = "Invio diretto a MilenexWeb"; ProtectedTunnel.Save(tunnel); }
            SyncConfig config = SyncStorage.Read<SyncConfig>(Path.Combine(Program.Home, "sync-" + account + ".json"));
            new BackupTransfer(job.Origin, delegate { return Program.Unprotect(config.Token); }).CheckDirect(CancellationToken.None);
            BackupController.RequestResume(job); Start();
        }
        // An engine from before the stop files ignores them: it is ended, and its job left paused to resume.
        internal static void StopLegacyWaiting(string account, string id) {
            BackupJob job = BackupController.Snapshot(account);
            if (job == null || job.Id != id) throw new InvalidOperationException("Backup cambiato.");
            using (Process kill = Process.Start(new ProcessStartInfo("taskkill.exe", "/F /IM " + Path.GetFileName(Engine)) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                if (!kill.WaitForExit(30000)) throw new TimeoutException("Il motore di backup non si è fermato.");
            job.Phase = "paused"; job.Message = "Operazione interrotta; i file locali restano conservati."; job.UpdatedUtc = DateTime.UtcNow;
            SyncStorage.Write(BackupController.Journal(account), job);
        }
    }
}
