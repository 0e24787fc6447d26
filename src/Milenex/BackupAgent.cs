/*
 * Polls a remote service for queued commands and carries out one per call, journaling each command
 * id so a repeated id is refused instead of run again. Poll works on a background task guarded by
 * an interlocked flag. It first resumes any backup still marked active in the journal, then asks
 * for a new job. Backups go through RunBackup and the injected backup function, restores are
 * handed to a callback for local confirmation, and scans run the scanner and report progress every
 * three seconds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Management;
namespace Milenex {
internal sealed class BackupAgent {
readonly Func<string, object, Dictionary<string, object>> request;
readonly Func<System.Threading.CancellationToken, BackupInventory> scan;
readonly string journal;
readonly Action<BackupInventory> rememberInventory;
readonly Action<string> requestRestore;
readonly Func<Dictionary<string, object>, System.Threading.CancellationToken, Action<Dictionary<string, object>>, Dictionary<string, object>> executeBackup;
/// <summary>
/// Set to 1 through Interlocked.CompareExchange while a poll task runs and cleared in its finally
/// block, so overlapping Poll calls just return a completed task.
/// </summary>
int polling;
internal bool Enabled = false;
internal string Status = "Comandi remoti disattivati";
internal BackupAgent(Func<string, object, Dictionary<string, object>> transport, Func<System.Threading.CancellationToken, BackupInventory> scanner, string journalPath, Action<BackupInventory> saveInventory = null, Func<Dictionary<string, object>, System.Threading.CancellationToken, Action<Dictionary<string, object>>, Dictionary<string, object>> backup = null, Action<string> restore = null) { request = transport; scan = scanner; journal = journalPath; rememberInventory = saveInventory; executeBackup = backup; requestRestore = restore; }
/// <summary>
/// Journals the job as "active:" plus its protected serialized form before any work starts, so if
/// the process stops midway the next Poll finds the entry and reruns the job from that copy.
/// </summary>
void RunBackup(Dictionary<string, object> job, Dictionary<string, string> seen, System.Threading.CancellationToken ct) {
string id = Convert.ToString(job["id"]);
string lease = Convert.ToString(job["lease_token"]);
seen[id] = "active:" + Program.Protect(SyncStorage.LocalJson().Serialize(job));
SyncStorage.Write(journal, seen);
Action<Dictionary<string, object>> report = delegate(Dictionary<string, object> progress) {
progress["lease_token"] = lease;
request("jobs/" + id + "/progress", progress);
};
Status = "Backup richiesto da MilenexWeb";
Dictionary<string, object> result;
// Only these two exception types become a failed result, with the message cut to 240 characters;
// any other exception leaves the entry active for the next poll.
try { result = executeBackup(job, ct, report); }
catch (InvalidDataException e) { result = new Dictionary<string, object>{{"state","failed"},{"done",0},{"total",0},{"message",e.Message.Length > 240 ? e.Message.Substring(0,240) : e.Message}}; }
catch (InvalidOperationException e) { result = new Dictionary<string, object>{{"state","failed"},{"done",0},{"total",0},{"message",e.Message.Length > 240 ? e.Message.Substring(0,240) : e.Message}}; }
report(result);
// Replacing the active marker with the final state stops later polls from resuming this job.
seen[id] = Convert.ToString(result["state"]);
SyncStorage.Write(journal, seen);
Status = seen[id] == "complete" ? "Backup verificato su MilenexWeb" : "Controlla il backup nel pannello locale";
}
internal Task Poll(System.Threading.CancellationToken ct) {
if (!Enabled || Interlocked.CompareExchange(ref polling, 1, 0) != 0) return Task.FromResult(0);
return Task.Run(delegate {
try {
ct.ThrowIfCancellationRequested();
var seen = SyncStorage.Read<Dictionary<string, string>>(journal);
if (executeBackup != null) {
foreach (var item in seen) if (item.Value.StartsWith("active:", StringComparison.Ordinal)) {
var j = SyncStorage.LocalJson().Deserialize<Dictionary<string, object>>(Program.Unprotect(item.Value.Substring(7)));
// A stored job whose id differs from its journal key, or whose action is not backup, ends the poll
// through the outer handler. Only the first active entry is resumed, and Poll then returns without
// asking for new work.
if (Convert.ToString(j["id"]) != item.Key || Convert.ToString(j["action"]) != "backup") throw new InvalidDataException("Ricevuta remota non valida.");
RunBackup(j, seen, ct); return;
}
}
var response = request("poll", new {});
object value;
if (!response.TryGetValue("job", out value) || value == null) { Status = "Collegamento remoto pronto"; return; }
var job = (Dictionary<string, object>)value;
var id = Convert.ToString(job["id"]);
var action = Convert.ToString(job["action"]);
var lease = Convert.ToString(job["lease_token"]);
// Ids must be exactly 32 lowercase hex characters before they are used in request paths or as
// journal keys.
if (!Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException("Identificativo comando non valido.");
// Any id already journaled, in any state, is answered as failed rather than run twice.
if (seen.ContainsKey(id)) { request("jobs/" + id + "/progress", new { state = "failed", lease_token = lease, done = 0, total = 0 }); Status = "Richiesta gia ricevuta: verifica lo stato sul PC"; return; }
if (action == "backup" && executeBackup != null) { RunBackup(job, seen, ct); return; }
// Journaling received before the work starts makes an interrupted restore or scan count as already
// seen on the next poll.
seen[id] = "received"; SyncStorage.Write(journal, seen);
object imageValue;
if (action == "restore" && requestRestore != null) {
var image = job.TryGetValue("image", out imageValue) ? Convert.ToString(imageValue) : "";
if (!Regex.IsMatch(image, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException("Backup richiesto non valido.");
requestRestore(image);
// The restore itself is not performed here: the image id goes to the callback, and the job is
// journaled and reported as attention.
seen[id] = "attention";
SyncStorage.Write(journal, seen);
request("jobs/" + id + "/progress", new { state = "attention", lease_token = lease, done = 0, total = 0, message = "Richiesta ricevuta. Conferma il ripristino nel pannello locale di ElbeMex." });
Status = "Ripristino da confermare su questo PC";
return;
}
if (action != "scan") { request("jobs/" + id + "/progress", new { state = "failed", lease_token = lease, done = 0, total = 0 }); seen[id] = "unsupported"; SyncStorage.Write(journal, seen); Status = "Operazione remota non disponibile in questa build"; return; }
request("jobs/" + id + "/progress", new { state = "running", lease_token = lease, done = 0, total = 0 });
Status = "Scansione richiesta da MilenexWeb";
// The linked source lets the failure handlers stop the scanner without cancelling the caller's
// token.
using (var operation = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
Task<BackupInventory> worker = null;
try {
// Wait returns false every three seconds while the scan runs, and each time running progress is
// sent from BackupFeedback. Wait throws OperationCanceledException if the caller cancels.
worker = Task.Run(() => scan(operation.Token), operation.Token);
while (!worker.Wait(3000, ct)) request("jobs/" + id + "/progress", new { state = "running", lease_token = lease, done = BackupFeedback.Done, total = BackupFeedback.Total, message = BackupFeedback.Message });
var inventory = worker.GetAwaiter().GetResult();
ct.ThrowIfCancellationRequested();
inventory.ApplyPublished(request("inventory", inventory.Payload()));
if (rememberInventory != null) rememberInventory(inventory);
request("jobs/" + id + "/progress", new { state = "complete", lease_token = lease, done = inventory.Entries.Count, total = inventory.Entries.Count });
seen[id] = "complete"; SyncStorage.Write(journal, seen); Status = "Scansione inviata a MilenexWeb";
} catch (OperationCanceledException) {
// The cancelled report ignores its own failure, and the rethrow lets the outer handler set the
// cancelled status.
operation.Cancel();
try { request("jobs/" + id + "/progress", new { state = "cancelled", lease_token = lease, done = 0, total = 0 }); } catch {}
seen[id] = "cancelled"; SyncStorage.Write(journal, seen); throw;
} catch (Exception) {
// After cancellation the scanner gets up to five seconds to stop before failure is reported.
operation.Cancel(); if (worker != null) { try { worker.Wait(5000); } catch {} }
try { request("jobs/" + id + "/progress", new { state = "failed", lease_token = lease, done = 0, total = 0 }); } catch {}
seen[id] = "failed"; SyncStorage.Write(journal, seen); Status = "Scansione non completata · operazioni locali utilizzabili";
}
}
} catch (OperationCanceledException) { Status = "Richiesta remota annullata";
} catch (Exception) { Status = "Collegamento remoto non disponibile · operazioni locali utilizzabili";
} finally { Interlocked.Exchange(ref polling, 0); }
});
}}
}
