/*
 * Drives one backup job through a persisted sequence of phases and handles an optional power-off
 * once it completes. BackupWorkflow keeps the job in a journal file, and Create, Tick and Resume
 * hold an exclusive lock file beside it while they work. Tick advances the job from queued through
 * space checks, capture, upload and remote verification, and maps each kind of exception to a
 * waiting, paused, attention or failed phase. BackupPower stores a per-account shutdown choice
 * tied to a job, and BackupPowerObservation reports that choice due only after seeing the job
 * running and then complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
namespace Milenex {
internal sealed class BackupJob {
 /// <summary>
 /// Id defaults to a new GUID in "N" form, 32 lowercase hex digits, which is what ValidId accepts.
 /// </summary>
 public string Id = Guid.NewGuid().ToString("N"), AccountKey, Device, EncryptedKey, OwnerSid, Phase = "queued", Message = "Backup in preparazione";
 public string Origin, Username; public BackupInventory Inventory; public BackupDestinationOptions Destination; public BackupArtifact Artifact;
 public long EstimatedArchiveBytes, DoneBytes, TotalBytes; public DateTime CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow;
 public bool ResumeRequested, StopSupported;
}
internal sealed class BackupWorkflow {
 readonly string journal, account; readonly Func<BackupJob, BackupLocalSpace> local; readonly Action<BackupJob> changed;
 readonly Func<long, CancellationToken, Dictionary<string, object>> cloud; readonly Func<BackupJob, CancellationToken, BackupArtifact> capture; readonly Func<BackupJob, CancellationToken, Dictionary<string, object>> upload;
 readonly object gate = new object(); int running; DateTime lastReport = DateTime.MinValue;
 /// <summary>
 /// Opens the journal path plus ".lock" with no sharing, as a cross-process lock. The low 16 bits
 /// of the HRESULT hold the Win32 code. Codes 32 and 33, sharing and lock violations, mean another
 /// holder and yield null; other IO errors are rethrown.
 /// </summary>
 FileStream TryLease() { var value = Path.GetFullPath(journal) + ".lock"; Directory.CreateDirectory(Path.GetDirectoryName(value)); try { return new FileStream(value, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException error) { int code = Marshal.GetHRForException(error) & 0xffff; if (code == 32 || code == 33) return null; throw; } }
 FileStream RequireLease() { var value = TryLease(); if (value == null) throw new IOException("Il backup è già gestito da un'altra operazione di ElbeMex."); return value; }
 internal BackupWorkflow(string file, string accountKey, Func<BackupJob, BackupLocalSpace> localSpace, Func<long, CancellationToken, Dictionary<string, object>> cloudSpace, Func<BackupJob, CancellationToken, BackupArtifact> create, Func<BackupJob, CancellationToken, Dictionary<string, object>> send, Action<BackupJob> notify = null) { journal = file; account = accountKey; local = localSpace; cloud = cloudSpace; capture = create; upload = send; changed = notify; }
 static void ValidId(string value) { if (value == null || !Regex.IsMatch(value, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException("Identificativo backup non valido."); }
 /// <summary>
 /// Rejects a job with a malformed id or device, another account's key, no inventory or
 /// destination, or a negative size estimate, then lets BackupPlanner check the inventory.
 /// </summary>
 void Validate(BackupJob job) { ValidId(job.Id); ValidId(job.Device); if (job.AccountKey != account || job.Inventory == null || job.Destination == null || job.EstimatedArchiveBytes < 0) throw new InvalidDataException("Backup non appartenente all'account attuale."); BackupPlanner.Validate(job.Inventory); }
 /// <summary>
 /// The lease is taken before the existence check, so two processes cannot both find no journal and
 /// create one. An existing journal means an unfinished backup.
 /// </summary>
 internal void Create(BackupJob job) { using (var lease = RequireLease()) lock (gate) { Validate(job); if (File.Exists(journal)) throw new IOException("Esiste già un backup da completare."); Save(job); } }
 internal BackupJob Read() { lock (gate) { var value = SyncStorage.Read<BackupJob>(journal); Validate(value); return value; } }
 void Save(BackupJob job) { lock (gate) { job.UpdatedUtc = DateTime.UtcNow; SyncStorage.Write(journal, job); if (changed != null) changed(job); } }
 /// <summary>
 /// Entering a different phase clears the byte counters, except for complete, where Tick has just
 /// set both to the artifact size; staying in the same phase keeps them.
 /// </summary>
 void Phase(BackupJob job, string phase, string message) { if (job.Phase != phase && phase != "complete") job.DoneBytes = job.TotalBytes = 0; job.Phase = phase; job.Message = message; Save(job); }
 /// <summary>
 /// Saves only when the message changes, done equals total, or a second has passed since the last
 /// save. For example, done 500 of 1000 half a second later updates the job in memory only.
 /// </summary>
 internal void Report(BackupJob job, string message, long done = 0, long total = 0) { bool changedMessage = job.Message != message; job.Message = message; job.DoneBytes = done; job.TotalBytes = total; if (changedMessage || done == total || DateTime.UtcNow - lastReport >= TimeSpan.FromSeconds(1)) { lastReport = DateTime.UtcNow; Save(job); } }
 internal BackupJob RecoverAfterStart() {
  // A job still in capturing goes to attention only if this process gets the lease; with a null
  // lease the job is returned unchanged.
  using (var active = TryLease()) {
   var job = Read();
   if (active != null && job.Phase == "capturing") Phase(job, "attention", "Creazione interrotta. La copia parziale è conservata; verifica il registro prima di riprovare.");
   return job;
  }
 }
 internal void Tick(CancellationToken ct) {
  if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return; BackupJob job = null; FileStream active = null;
  try {
   try {
    active = TryLease(); if (active == null) return;
    job = Read();
    // Finished and held phases are skipped; only Resume returns paused or failed jobs to work,
    // while waiting phases are retried on each tick.
    if (job.Phase == "complete" || job.Phase == "failed" || job.Phase == "attention" || job.Phase == "paused") return;
    ct.ThrowIfCancellationRequested();
    if (job.Artifact == null) {
     // Capturing with no artifact means a capture was cut off, so the job goes to attention
     // instead of being captured again.
     if (job.Phase == "capturing") { Phase(job, "attention", "Creazione interrotta: verifica il registro locale."); return; }
     var space = local(job); if (!space.CanStart) { Phase(job, "waiting_local_space", space.Message); return; }
     var account = cloud(job.EstimatedArchiveBytes, ct);
     if (!Convert.ToBoolean(account["can_start"])) { Phase(job, "waiting_account_space", Convert.ToString(account["message"])); return; }
     Phase(job, "capturing", "Creazione del file compresso");
     job.Artifact = capture(job, ct);
     // The artifact must belong to this job and hold at least one byte before upload. A rejected
     // one is not kept, so a resume cannot send it.
     if (job.Artifact == null || job.Artifact.Id != job.Id || job.Artifact.StoredBytes <= 0) { job.Artifact = null; throw new InvalidDataException("Archivio non corrispondente al backup."); }
     Phase(job, "ready_upload", "Backup locale pronto");
    }
    // Once an artifact is stored, later ticks start here, so a retry after a network error repeats
    // only the upload.
    ct.ThrowIfCancellationRequested(); Phase(job, "uploading", "Invio a MilenexWeb");
    var remote = upload(job, ct);
    // The remote reply must echo the artifact's id, sha256 and stored size with state verified. A
    // mismatch throws InvalidDataException, which the last handler turns into failed.
    if (Convert.ToString(remote["id"]) != job.Artifact.Id || Convert.ToString(remote["state"]) != "verified" || Convert.ToString(remote["sha256"]) != job.Artifact.Sha256 || Convert.ToInt64(remote["size"]) != job.Artifact.StoredBytes) throw new InvalidDataException("Verifica remota del backup non riuscita.");
    job.DoneBytes = job.TotalBytes = job.Artifact.StoredBytes; Phase(job, "complete", "Backup verificato su MilenexWeb");
   } catch (OperationCanceledException) {
    // A job cancelled during capture goes to attention for checking; at any other point it is
    // paused until Resume.
    if (job != null) Phase(job, job.Artifact == null && job.Phase == "capturing" ? "attention" : "paused", "Operazione interrotta; i file locali restano conservati.");
   } catch (WebException) {
    if (job == null) throw;
    bool interrupted = job.Artifact == null && job.Phase == "capturing";
    Phase(job, interrupted ? "attention" : "waiting_network", interrupted ? "Creazione interrotta: copia parziale conservata. Verifica il registro locale." : "Connessione non disponibile. Riprendo quando torna online.");
   } catch (BackupVerificationError error) {
    if (job == null) throw; Phase(job, "failed", error.Message);
   } catch (SyncHttpError error) {
    // An interrupted capture goes to attention first. Otherwise 507 waits for account space, 408,
    // 429 and any 5xx wait for the network, and other statuses fail.
    if (job == null) throw;
    bool interrupted = job.Artifact == null && job.Phase == "capturing";
    if (interrupted) Phase(job, "attention", "Creazione interrotta. Verifica il registro locale.");
    else if (error.Status == 507) Phase(job, "waiting_account_space", "Quota account insufficiente per effettuare il backup. Libera spazio o effettua upgrade.");
    else if (error.Status == 408 || error.Status == 429 || error.Status >= 500) Phase(job, "waiting_network", "MilenexWeb momentaneamente non disponibile. Riprendo automaticamente.");
    else Phase(job, "failed", "Accesso al backup non disponibile: risposta " + error.Status + ". Copia locale conservata.");
   } catch (Exception error) {
    if (job == null) throw; Phase(job, "failed", "Backup non completato: " + error.GetType().Name + ". Copia locale conservata.");
   }
  } finally { if (active != null) active.Dispose(); Interlocked.Exchange(ref running, 0); }
 }
 internal void Resume() {
  // A failed job without an artifact is refused. Otherwise the job re-enters at queued or, if it
  // has an artifact, at ready_upload, so the capture is not repeated.
  using (var active = RequireLease()) { var job = Read(); if (job.Phase != "paused" && job.Phase != "failed") throw new InvalidOperationException("Questo backup richiede una verifica locale."); if (job.Artifact == null && job.Phase == "failed") throw new InvalidOperationException("Verifica la cattura interrotta prima di un nuovo backup."); Phase(job, job.Artifact == null ? "queued" : "ready_upload", "Ripresa richiesta"); }
 }
}
internal sealed class BackupPowerChoice { public string Account, Job, Owner; public bool Enabled, Consumed; }
internal static class BackupPower {
 static string PathFor(string account) { BackupController.Journal(account); return Path.Combine(Program.Home, "backup-power-" + account + ".json"); }
 /// <summary>
 /// A choice applies only while enabled and when the account, owner SID and job id all agree
 /// between the job and the choice.
 /// </summary>
 internal static bool Matches(BackupJob job, BackupPowerChoice choice, string account, string owner) { return job != null && choice != null && choice.Enabled && job.AccountKey == account && choice.Account == account && job.OwnerSid == owner && choice.Owner == owner && choice.Job == job.Id && BackupController.ValidId(job.Id, 32); }
 /// <summary>
 /// Also needs a completed job whose artifact matches its id and carries a 64-character hash, with
 /// byte counters equal to the stored size.
 /// </summary>
 internal static bool Eligible(BackupJob job, BackupPowerChoice choice, string account, string owner) { return Matches(job, choice, account, owner) && job.Phase == "complete" && job.Artifact != null && job.Artifact.Id == job.Id && BackupController.ValidId(job.Artifact.Sha256, 64) && job.Artifact.StoredBytes > 0 && job.DoneBytes == job.Artifact.StoredBytes && job.TotalBytes == job.Artifact.StoredBytes; }
 internal static BackupPowerChoice Read(string account) { string file = PathFor(account); return File.Exists(file) ? SyncStorage.Read<BackupPowerChoice>(file) : null; }
 internal static bool Selected(BackupJob job, string account, string owner) { var choice = Read(account); return Matches(job, choice, account, owner) && !choice.Consumed; }
 internal static void Set(BackupJob job, bool enabled) {
  var owner = WindowsIdentity.GetCurrent().User.Value;
  // Only a job of the current Windows user that is not finished, paused or in attention can take a
  // choice. Writing it replaces any earlier choice for the account.
  if (job == null || job.OwnerSid != owner || !BackupController.ValidId(job.Id, 32) || job.Phase == "complete" || job.Phase == "failed" || job.Phase == "attention" || job.Phase == "paused") throw new InvalidOperationException("Scegli lo spegnimento per un backup attivo o per quello che stai per avviare.");
  SystemBackup.CheckPath(Program.Home); SyncStorage.Write(PathFor(job.AccountKey), new BackupPowerChoice { Account = job.AccountKey, Job = job.Id, Owner = owner, Enabled = enabled, Consumed = false });
 }
 internal static void Consume(string account, BackupPowerChoice choice) { choice.Consumed = true; SyncStorage.Write(PathFor(account), choice); }
 /// <summary>
 /// Runs shutdown.exe from the system directory to power off with no delay, marking the shutdown as
 /// planned.
 /// </summary>
 internal static void Shutdown() { Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/s /t 0 /d p:4:1") { UseShellExecute = false, CreateNoWindow = true }); }
}
internal sealed class BackupPowerObservation {
 readonly HashSet<string> active = new HashSet<string>();
 /// <summary>
 /// True only on the first call that sees the job complete after an earlier call saw it running.
 /// For example, uploading then complete gives false then true, while a job already complete at the
 /// first call gives false.
 /// </summary>
 internal bool Observe(BackupJob job, BackupPowerChoice choice, string account, string owner) { if (!BackupPower.Matches(job, choice, account, owner) || choice.Consumed) return false; if (job.Phase == "failed" || job.Phase == "attention" || job.Phase == "paused") { active.Remove(job.Id); return false; } if (job.Phase != "complete") { active.Add(job.Id); return false; } return active.Remove(job.Id) && BackupPower.Eligible(job, choice, account, owner); }
}
internal sealed class BackupPowerPrompt : Form {
 readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer{Interval=250}; readonly Stopwatch elapsed = Stopwatch.StartNew(); readonly Label message = new Label(); readonly Func<bool> stillAllowed; readonly Action shutdown;
 /// <summary>
 /// Closing the form in any way, including Escape through CancelButton, disposes the timer so no
 /// shutdown follows.
 /// </summary>
 internal BackupPowerPrompt(Func<bool> allowed, Action powerOff) { stillAllowed = allowed; shutdown = powerOff; Text = "ElbeMex · Backup completato"; ClientSize = new Size(465,185); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterScreen; TopMost=true; BackColor=Color.FromArgb(16,24,34); ForeColor=Color.FromArgb(231,239,247); Font=new Font("Segoe UI",10F); message.SetBounds(20,20,425,88); Controls.Add(message); var abort=new MilenexButton{Text="Annulla spegnimento",Bounds=new Rectangle(235,125,210,36)}; abort.Click+=delegate{Close();}; Controls.Add(abort); CancelButton=abort; timer.Tick+=delegate{TickCountdown();}; FormClosed+=delegate{timer.Dispose();}; TickCountdown(); timer.Start(); }
 /// <summary>
 /// Seconds left is 60 minus whole elapsed seconds, floored at zero, so at 59.6 s it shows 1. At
 /// zero the permission is checked once more, and if shutdown throws, the form stays open showing
 /// the error.
 /// </summary>
 void TickCountdown(){ int seconds=Math.Max(0,60-(int)elapsed.Elapsed.TotalSeconds); message.Text="Backup ricevuto e verificato su MilenexWeb.\n\nSpegnimento del PC tra "+seconds+" secondi."; if(seconds<=0){timer.Stop();try{if(stillAllowed())shutdown();Close();}catch(Exception e){message.Text="Spegnimento non eseguito: "+e.Message;}}}
}
}
