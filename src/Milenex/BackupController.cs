/*
 * Runs a per-account system backup job whose state is kept as a JSON journal in the user's home
 * folder, from queuing through capture and upload. Activity and Status turn that saved state into
 * progress figures, reading side files and log tails in the work folder while capture runs. Queue,
 * RequestStop, RequestResume and Remote act on the user journal under a per-account lock file or
 * through a stop file. Worker runs elevated: it copies the journal into a folder restricted to
 * SYSTEM and administrators, then drives a BackupWorkflow whose callbacks check space, capture,
 * upload and mirror each state back to the user journal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace Milenex {
    internal static class BackupController {
        /// <summary>
        /// lastReport and reporting throttle Publish. Reports go out at most once every five
        /// seconds, and never two at a time: reporting is 0 when idle and 1 while a queued report
        /// runs.
        /// </summary>
        static DateTime lastReport=DateTime.MinValue;
        static int reporting;

        /// <summary>
        /// Starts from the job's own counters. It refines them only while capturing with no known
        /// total, or while uploading with no known total. The message falls back to the phase name.
        /// </summary>
        internal static Dictionary<string,object> Activity(BackupJob job) {
            long done=job.DoneBytes,total=job.TotalBytes;
            string message=job.Message??job.Phase;
            if(job.Phase=="capturing"&&total==0&&job.Destination!=null){
                try{
                    // The work folder sits next to the archive path and is named after the job id
                    // with a ".work" suffix.
                    string work=Path.Combine(
                        Path.GetDirectoryName(BackupLocalStorage.ArchivePath(job.Destination,job.Device,job.Id)),
                        job.Id+".work");
                    if(message.IndexOf("Preparazione del file",StringComparison.OrdinalIgnoreCase)>=0){
                        string container=Path.Combine(work,"system.wim");
                        string single=Path.Combine(work,"system.gbackup");
                        if(File.Exists(container)){
                            long containerBytes=new FileInfo(container).Length;
                            // Rounds the container size up to the next 16-byte block, always
                            // adding one block, then adds 32. For example, 1000 bytes gives
                            // (62+1)*16+32 = 1040, and 1008 bytes gives (63+1)*16+32 = 1056.
                            // checked makes an overflow throw instead of wrapping, and that
                            // exception is not among those caught below.
                            long virtualBytes=checked((containerBytes/16L+1L)*16L+32L);
                            string[] partial=Directory.GetFiles(work,"system.gbackup.*.partial",SearchOption.TopDirectoryOnly);
                            // The byte count comes from a partial file only when exactly one
                            // matches. With zero or several matches, the code checks for the
                            // finished single file instead.
                            if(partial.Length==1){
                                // done is capped at virtualBytes, so the percentage shown by
                                // Status cannot pass 100.
                                done=Math.Min(new FileInfo(partial[0]).Length,virtualBytes);
                                total=virtualBytes;
                                message=done<total?"Preparazione file unico · byte scritti":"Scrittura file unico completata · controllo integrità in corso";
                            }else if(File.Exists(single)){
                                message="File unico pronto · verifica locale in corso";
                                // With both figures at zero, Status shows the message with no
                                // percentage.
                                done=0;total=0;
                            }
                        }
                    }
                    // A message containing "Verifica dell" selects verify.log; any other message
                    // selects capture.log.
                    string log=Path.Combine(work,
                        message.IndexOf("Verifica dell",StringComparison.OrdinalIgnoreCase)>=0?"verify.log":"capture.log");
                    // This tests job.Message, not the possibly rewritten message. That keeps log
                    // parsing off while the single file is being prepared, even after message was
                    // replaced above. A null Message counts as no preparation.
                    if((job.Message??"").IndexOf("Preparazione del file",StringComparison.OrdinalIgnoreCase)<0&&File.Exists(log)){
                        // Sharing ReadWrite and Delete keeps this reader from blocking the process
                        // that is still writing or removing the log.
                        using(FileStream stream=new FileStream(log,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
                        {
                            // Only the last 32 KiB is read. A 100 KiB log is read from offset
                            // 69,632, and a smaller log from its start. The first line read may
                            // therefore be cut.
                            stream.Seek(Math.Max(0L,stream.Length-32*1024),SeekOrigin.Begin);
                            using(StreamReader reader=new StreamReader(stream))
                            {
                                string[] lines=reader.ReadToEnd().Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
                                // Walks backwards so the newest line that BackupFeedback.Percent
                                // accepts wins. A negative value means the line holds no
                                // percentage.
                                for(int index=lines.Length-1;index>=0;index--)
                                {
                                    int value=BackupFeedback.Percent(lines[index]);
                                    if(value>=0)
                                    {
                                        // The percentage becomes done out of a total of 100, so 42
                                        // is shown as 42/100.
                                        done=value;
                                        total=100;
                                        message+=" · fase corrente";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }catch(IOException){}catch(UnauthorizedAccessException){}
            }
            if(job.Phase=="uploading"&&total==0&&job.Artifact!=null){
                // Before the first upload progress arrives, the total is the stored archive size
                // and nothing has been received yet.
                done=0;total=job.Artifact.StoredBytes;
                message="Preparazione invio · archivio "+BackupPlanner.Size(total)+" · ricevuti 0 B";
            }
            // done and total are clamped to zero or more.
            return new Dictionary<string,object>{{"id",job.Id},{"phase",job.Phase},{"message",message},{"done",Math.Max(0L,done)},{"total",Math.Max(0L,total)}};
        }
        internal static string Status(BackupJob job){
            if(job==null)return null;
            var activity=Activity(job);long total=Convert.ToInt64(activity["total"]);
            // Returns null for a null job. When total is positive it adds the percentage with one
            // decimal in invariant culture: done 512 of 2048 gives " · 25.0%". The percentage is
            // capped at 100.
            return Convert.ToString(activity["message"])+(total>0?" · "+Math.Min(100d,100d*Convert.ToInt64(activity["done"])/total).ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+"%":"");
        }
        internal static void Publish(BackupTransfer transfer,Dictionary<string,object> activity){
            // The time is checked before the flag. Only the caller that wins the compare-exchange
            // updates lastReport and sends a report; the others return at once.
            if(DateTime.UtcNow-lastReport<TimeSpan.FromSeconds(5)||Interlocked.CompareExchange(ref reporting,1,0)!=0)return;lastReport=DateTime.UtcNow;
            // The call runs on the thread pool so the worker loop never waits on the network.
            // Failures are swallowed, and the flag is cleared in finally so the next report can
            // go.
            ThreadPool.QueueUserWorkItem(delegate {try{transfer.Call("activity",activity,CancellationToken.None);}catch{}finally{Interlocked.Exchange(ref reporting,0);}});
        }

        /// <summary>
        /// True only for exactly length lowercase hex characters. \A and \z anchor the whole
        /// string, so a trailing newline fails. Null gives false.
        /// </summary>
        internal static bool ValidId(string value,int length){return value!=null&&Regex.IsMatch(value,@"\A[a-f0-9]{"+length+@"}\z");}
        internal static string Journal(string account)
        {
            // The account key must be 64 lowercase hex characters. The journal is
            // backup-job-<account>.json under Program.Home.
            if(account==null||!Regex.IsMatch(account,@"\A[a-f0-9]{64}\z"))throw new InvalidDataException("Account non valido.");
            return Path.Combine(Program.Home,"backup-job-"+account+".json");
        }
        /// <summary>
        /// Looks in the live journal first, then in the history file for that id. Either result
        /// must pass LocalCopyMatches against the current user's SID, or null is returned.
        /// </summary>
        internal static BackupJob LocalCopy(string account,string id)
        {
            if(!ValidId(id,32))throw new InvalidDataException("Backup non valido.");
            BackupJob job=Snapshot(account);
            if(job==null||job.Id!=id)
            {
                string historyPath=Path.Combine(Program.Home,"backup-history",id+".json");
                if(!File.Exists(historyPath))return null;
                job=SyncStorage.Read<BackupJob>(historyPath);
            }
            if(!LocalCopyMatches(job,account,id,WindowsIdentity.GetCurrent().User.Value))return null;
            return job;
        }
        internal static bool LocalCopyMatches(BackupJob job,string account,string id,string owner)
        {
            // A local copy counts only for a completed job with an artifact and destination whose
            // account, id, owner SID and artifact id all match.
            return job!=null&&job.AccountKey==account&&job.Id==id&&job.OwnerSid==owner&&
                job.Phase=="complete"&&job.Artifact!=null&&job.Artifact.Id==id&&
                job.Destination!=null;
        }
        internal static bool HasLocalCopy(string account,string id)
        {
            BackupJob job=LocalCopy(account,id);
            // The archive file must also still exist at the path derived from the destination,
            // device and id.
            return job!=null&&File.Exists(BackupLocalStorage.ArchivePath(job.Destination,job.Device,id));
        }
        internal static bool DeleteLocalCopy(string account,string id,Dictionary<string,object> remote)
        {
            BackupJob job=LocalCopy(account,id);
            if(job==null)throw new InvalidOperationException("Backup ancora in corso o copia non appartenente a questo PC.");
            // The remote record must name the same device as the local job, otherwise nothing is
            // deleted.
            if(remote==null||!remote.ContainsKey("device")||Convert.ToString(remote["device"])!=job.Device)
                throw new InvalidDataException("Backup web appartenente a un altro PC.");
            // A new options object with KeepLocalCopy false is passed, so the job's stored
            // preference does not block the delete. The job's own Destination is left unchanged.
            BackupDestinationOptions destination=new BackupDestinationOptions{
                Folder=job.Destination.Folder,VolumeId=job.Destination.VolumeId,
                KeepLocalCopy=false
            };
            return BackupLocalStorage.DeleteAfterVerifiedUpload(
                destination,job.Device,job.Artifact,remote,true);
        }
        internal static string StopFile(string account,string id)
        {
            if(!ValidId(id,32))throw new InvalidDataException("Backup non valido.");
            // The worker's monitor timer looks for this file: the journal path plus "." + id +
            // ".stop".
            return Journal(account)+"."+id+".stop";
        }
        internal static void RequestStop(string account)
        {
            BackupJob job=Snapshot(account);
            // Only the owning user can stop a job, and only while its phase is something other
            // than complete, failed, attention or paused.
            if(job==null||job.OwnerSid!=WindowsIdentity.GetCurrent().User.Value||
                new[]{"complete","failed","attention","paused"}.Contains(job.Phase))
                throw new InvalidOperationException("Nessun backup attivo da interrompere.");
            if(!job.StopSupported)
            {
                // Jobs whose worker has not set StopSupported are stopped through the installer
                // instead of a stop file.
                BackupEngineInstaller.StopLegacyWaiting(account,job.Id);
                return;
            }
            string path=StopFile(account,job.Id);
            // The file holds the job id, but the worker only checks that the file exists.
            SystemBackup.CheckPath(path);File.WriteAllText(path,job.Id);
        }
        internal static BackupJob Snapshot(string account)
        {
            string path=Journal(account);
            return File.Exists(path)?SyncStorage.Read<BackupJob>(path):null;
        }
        internal static BackupJob Queue(string origin,string username,string device,BackupInventory inventory,BackupDestinationOptions destination,string remoteId=null,bool replaceInterrupted=false)
        {
            // The inputs are checked before the lock is taken. ArchivePath is called with an id of
            // 32 'a' characters, and its returned path is discarded.
            if(remoteId!=null&&!ValidId(remoteId,32))throw new InvalidDataException("Identificativo richiesta non valido.");
            Program.Unc(origin);BackupPlanner.Validate(inventory);
            BackupLocalStorage.ArchivePath(destination,device,new string('a',32));
            string account=SyncStorage.Key(origin,username);string path=Journal(account);
            Directory.CreateDirectory(Program.Home);
            // Opening the lock file with FileShare.None serializes Queue and RequestResume for the
            // same account; a second opener gets an IOException. The lock file itself stays on
            // disk.
            using(new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                if(File.Exists(path))
                {
                    BackupJob current=SyncStorage.Read<BackupJob>(path);
                    // An existing journal may be replaced only when it is complete, or when it is
                    // failed or attention and replaceInterrupted is set.
                    if(current.Phase!="complete"&&!(replaceInterrupted&&
                        new[]{"failed","attention"}.Contains(current.Phase)))
                        throw new InvalidOperationException("C'è già un backup da completare: "+current.Message);
                    if(!ValidId(current.Id,32))throw new InvalidDataException("Identificativo storico non valido.");
                    string last=Path.Combine(Program.Home,"backup-history",current.Id+".json");
                    // The old journal moves to backup-history/<id>.json. File.Move throws if that
                    // file already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(last));File.Move(path,last);
                }
                // Sixty-four random bytes become the job key. They are stored only as Base64
                // passed through Program.Protect, and the local array is cleared in finally.
                byte[] secret=new byte[64];
                using(RandomNumberGenerator random=RandomNumberGenerator.Create())random.GetBytes(secret);
                try{
                    // The inventory and destination are copied through serialization and new
                    // objects, so later changes to the caller's objects do not reach the job.
                    BackupJob job=new BackupJob{AccountKey=account,Device=device,OwnerSid=WindowsIdentity.GetCurrent().User.Value,Origin=origin,Username=username,
                        Inventory=new JavaScriptSerializer(){MaxJsonLength=int.MaxValue}.Deserialize<BackupInventory>(SyncStorage.LocalJson().Serialize(inventory)),Destination=new BackupDestinationOptions{
                            Folder=destination.Folder,VolumeId=destination.VolumeId,KeepLocalCopy=destination.KeepLocalCopy
                        },
                        EstimatedArchiveBytes=inventory.SelectedBytes,
                        EncryptedKey=Program.Protect(Convert.ToBase64String(secret))};
                    // Without remoteId, the job keeps the Id that BackupJob gives it.
                    if(remoteId!=null)job.Id=remoteId;
                    SyncStorage.Write(path,job);return job;
                }finally{Array.Clear(secret,0,secret.Length);}
            }
        }
        internal static BackupInventory ApplyRemoteSelection(BackupInventory saved,Dictionary<string,object> remote)
        {
            // The remote plan must carry the same revision as the saved scan.
            if(saved==null||remote==null||Convert.ToString(remote["revision"])!=saved.Revision)
            throw new InvalidDataException("Scansione cambiata: aggiorna l'elenco su MilenexWeb.");
            HashSet<string> selected=new HashSet<string>();
            foreach(object value in (IEnumerable)remote["selected"])
            {
                string id=value as string;
                // Each selected id must be 32 hex characters and appear once; a duplicate rejects
                // the whole selection.
                if(!ValidId(id,32)||!selected.Add(id))
                    throw new InvalidDataException("Selezione remota non valida.");
            }
            // Ids unknown to the saved scan are rejected, and every Required entry must be
            // selected.
            if(selected.Any(id=>!saved.Entries.Any(item=>item.Id==id))||
                saved.Entries.Any(item=>item.Required&&!selected.Contains(item.Id)))
                throw new InvalidDataException("Selezione incompatibile con Windows.");
            // Works on a serialized copy, so saved is never changed. Each entry is then selected
            // if it is Required or chosen remotely.
            BackupInventory verified=SyncStorage.LocalJson().Deserialize<BackupInventory>(
                SyncStorage.LocalJson().Serialize(saved));
            foreach(BackupItem item in verified.Entries)
                item.Selected=item.Required||selected.Contains(item.Id);
            BackupPlanner.Validate(verified);return verified;
        }
        internal static Dictionary<string,object> Remote(string origin,string username,string device,string planPath,string preferencePath,Dictionary<string,object> request,CancellationToken ct,Action<Dictionary<string,object>> report)
        {
            // Serves one server request. If the journal holds a different id, a new job is queued
            // from the saved plan and the remote selection, but only when no unfinished job
            // exists.
            string id=Convert.ToString(request["id"]);string account=SyncStorage.Key(origin,username);if(!ValidId(id,32))throw new InvalidDataException("Richiesta non valida.");BackupJob job=Snapshot(account);
            if(job==null||job.Id!=id){
                if(job!=null&&job.Phase!="complete")throw new InvalidOperationException("Un backup locale è già in corso.");
                BackupInventory selected=ApplyRemoteSelection(SyncStorage.Read<BackupInventory>(planPath),(Dictionary<string,object>)request["plan"]);
                job=Queue(origin,username,device,selected,BackupLocalStorage.Load(preferencePath),id);
            }
            Process process=null;
            try{
                // The engine is started only for a job still in an active phase.
                if(job.Phase!="complete"&&job.Phase!="failed"&&job.Phase!="attention"&&job.Phase!="paused")process=Launch(job);
                while(true){
                    ct.ThrowIfCancellationRequested();job=Snapshot(account);
                    if(job==null||job.Id!=id)throw new InvalidDataException("Richiesta locale cambiata.");
                    // complete maps to complete; failed, attention and paused all map to failed;
                    // every other phase maps to running.
                    string state=job.Phase=="complete"?"complete":new[]{"failed","attention","paused"}.Contains(job.Phase)?"failed":"running";
                    // The message is cut to 240 characters for the server. A job with no message
                    // yet reports its phase instead.
                    string message=job.Message??job.Phase;
                    var value=new Dictionary<string,object>{{"state",state},{"image",job.Id},{"done",job.DoneBytes},{"total",job.TotalBytes},{"message",message.Length>240?message.Substring(0,240):message}};
                    if(state!="running")return value;
                    // If a launched process exists and has exited with a nonzero code, failure is
                    // reported even while the journal still says running.
                    if(process!=null&&process.HasExited&&process.ExitCode!=0){value["state"]="failed";value["message"]="Il motore locale richiede attenzione. I file sono conservati.";return value;}
                    // Progress is reported every 15 seconds. WaitOne returns true only on
                    // cancellation, which then throws.
                    report(value);if(ct.WaitHandle.WaitOne(15000))ct.ThrowIfCancellationRequested();
                }
            }finally{if(process!=null)process.Dispose();}
        }

        internal static Process Launch(BackupJob job)
        {
            // Refuses a job owned by another SID, or whose account key does not match its origin
            // and username. It returns no Process, so Remote follows only the journal.
            if(job.OwnerSid!=WindowsIdentity.GetCurrent().User.Value||job.AccountKey!=SyncStorage.Key(job.Origin,job.Username))
                throw new InvalidDataException("Il backup appartiene a un altro utente.");
            BackupEngineInstaller.Start();
            return null;
        }

        internal static void RequestResume(BackupJob job)
        {
            // Resume needs the owning user and a failed or paused phase. A failed job must also
            // already have an artifact.
            if(job.OwnerSid!=WindowsIdentity.GetCurrent().User.Value||
                (job.Artifact==null&&job.Phase!="paused")||
                !new[]{"failed","paused"}.Contains(job.Phase))
                throw new InvalidOperationException("Questo backup richiede un nuovo tentativo locale.");
            using(new FileStream(Journal(job.AccountKey)+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                BackupJob current=Snapshot(job.AccountKey);
                // The journal must still hold the same job under the lock.
                if(current.Id!=job.Id)throw new IOException("Backup cambiato.");
                // Removes any stop file so the worker's monitor does not cancel the resumed run at
                // once. File.Delete does nothing if the file is absent.
                File.Delete(StopFile(job.AccountKey,job.Id));
                // Only the flag is written to the journal; the worker itself moves the phase on.
                current.ResumeRequested=true;
                SyncStorage.Write(Journal(job.AccountKey),current);
            }
            // The caller's copy takes the phase the worker resumes in, so it counts as active again.
            job.ResumeRequested=true;job.Phase=job.Artifact==null?"queued":"ready_upload";
        }

        internal static void WorkerFailed()
        {
            try{
                // Finds the account from profile.json and marks its running job. Any error is
                // swallowed.
                Profile profile=SyncStorage.Read<Profile>(Path.Combine(Program.Home,"profile.json"));
                string account=SyncStorage.Key(profile.Url,profile.User);
                BackupJob current=Snapshot(account);
                if(current==null||!ValidId(current.Id,32)||current.OwnerSid!=WindowsIdentity.GetCurrent().User.Value)return;
                string path=TrustedJournal(current.Id);
                BackupJob mirror=File.Exists(path)?SyncStorage.Read<BackupJob>(path):current;
                // A job that already completed, or a trusted copy that belongs to another id or
                // account, is left as it is.
                if(mirror.Id!=current.Id||mirror.AccountKey!=account||mirror.Phase=="complete")return;
                // A failure during capture becomes attention; a failure in any other phase becomes
                // failed.
                mirror.Phase=mirror.Phase=="capturing"?"attention":"failed";
                mirror.Message="Il motore locale richiede attenzione. I file sono conservati.";
                mirror.UpdatedUtc=DateTime.UtcNow;
                // The trusted copy is rewritten only if it exists. The user journal is always
                // rewritten.
                if(File.Exists(path))SyncStorage.Write(path,mirror);
                SyncStorage.Write(Journal(account),mirror);
            }
            catch{}
        }

        internal static string ExtractTool()
        {
            // TrustedJournal is used only to get, check and if needed create the protected
            // directory; the file name it returns is dropped. The tools folder name includes the
            // assembly version, so each version extracts its own copy.
            string directory=Path.Combine(Path.GetDirectoryName(TrustedJournal(new string('0',32))),
                "tools-1.14.5-recovery-"+Assembly.GetExecutingAssembly().GetName().Version);
            Directory.CreateDirectory(directory);
            foreach(string name in new[]{"wimlib-imagex.exe","libwim-15.dll"}){
                string path=Path.Combine(directory,name);
                // Files already present are kept. CreateNew throws if a file appears between the
                // check and the write.
                if(File.Exists(path))continue;
                using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("Milenex.BackupTools."+name)){
                    if(resource==null)throw new IOException("Motore backup non presente nel pacchetto.");
                    using(FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))resource.CopyTo(output);
                }
            }
            string executable=Path.Combine(directory,"wimlib-imagex.exe");
            LocalBackup.CheckTool(executable);
            return executable;
        }

        internal static string RecoveryTools()
        {
            // Each embedded recovery tool is hashed in memory. A file already on disk is kept but
            // must hash the same, or the method throws.
            string directory=Path.GetDirectoryName(ExtractTool());
            foreach(string name in new[]{"MilenexRecoveryProbe.exe","MilenexSystemRecovery.exe"}){
                using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("Milenex.BackupTools."+name)){
                    if(resource==null)throw new IOException("Motore di ripristino non presente.");
                    using(MemoryStream memory=new MemoryStream()){
                        resource.CopyTo(memory);byte[] bytes=memory.ToArray();
                        string hash;using(SHA256 sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
                        string path=Path.Combine(directory,name);SystemBackup.CheckPath(path);
                        if(!File.Exists(path)){
                            // Flush(true) writes through to disk before the file is hashed back.
                            using(FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}
                        }
                        if(LocalBackup.Hash(path,null)!=hash)throw new InvalidDataException("Motore ripristino diverso dal pacchetto verificato.");
                    }
                }
            }
            return directory;
        }

        internal static string TrustedJournal(string id)
        {
            // Checks or creates a directory under CommonApplicationData. An existing directory
            // must be owned by SYSTEM or Administrators, and no other identity may hold an Allow
            // rule with write, delete, permission or ownership rights. Deny rules are not
            // examined.
            if(!ValidId(id,32))throw new InvalidDataException("Identificativo backup non valido.");
            string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ElbeMex-BackupEngine");
            SystemBackup.CheckPath(directory);
            SecurityIdentifier system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
            SecurityIdentifier administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
            if(Directory.Exists(directory)){
                DirectorySecurity security=Directory.GetAccessControl(directory);
                IdentityReference owner=security.GetOwner(typeof(SecurityIdentifier));
                if(!owner.Equals(system)&&!owner.Equals(administrators))
                    throw new UnauthorizedAccessException("Cartella del motore backup non protetta.");
                foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier))){
                    if(rule.AccessControlType!=AccessControlType.Allow||rule.IdentityReference.Equals(system)||
                        rule.IdentityReference.Equals(administrators))continue;
                    const FileSystemRights danger=FileSystemRights.WriteData|FileSystemRights.AppendData|
                        FileSystemRights.WriteExtendedAttributes|FileSystemRights.WriteAttributes|
                        FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
                    if((rule.FileSystemRights&danger)!=0
                        )throw new UnauthorizedAccessException("Permessi del motore backup non protetti.");
                }
            }
            else{
                DirectorySecurity security=new DirectorySecurity();
                // Blocks inheritance and drops inherited rules, leaving only the two full-control
                // rules added below.
                security.SetAccessRuleProtection(true,false);
                security.SetOwner(administrators);
                foreach(SecurityIdentifier identity in new[]{system,administrators})
                    security.AddAccessRule(new FileSystemAccessRule(identity,FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                Directory.CreateDirectory(directory,security);
            }
            return Path.Combine(directory,id+".json");
        }
        internal static int Worker(string[] args)
        {
            // Expects "--backup-worker", a 64-hex account key, a 32-hex job id and the caller's
            // SID. It returns 20 for bad arguments or a SID mismatch, 21 when not elevated, 22 for
            // bad ids or a journal mismatch, 25, 23 for a bad key, 24 on a failed, attention or
            // paused end, and 0 when complete or already running.
            if(args.Length!=4||args[0]!="--backup-worker")return 20;
            if(args[3]!=WindowsIdentity.GetCurrent().User.Value)return 20;
            if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                return 21;
            if(!ValidId(args[1],64)||!ValidId(args[2],32))return 22;
            string mirror=Journal(args[1]);
            string path=TrustedJournal(args[2]);
            SystemBackup.CheckPath(Program.Home);
            // Reads the trusted copy when it exists, otherwise the user journal.
            BackupJob initial=SyncStorage.Read<BackupJob>(File.Exists(path)?path:mirror);
            if(initial.Id!=args[2]||initial.AccountKey!=args[1]||initial.OwnerSid!=args[3]||
                SyncStorage.Key(initial.Origin,initial.Username)!=initial.AccountKey)return 22;
            if(!File.Exists(path))
            {
                // The user journal can seed the trusted copy only for a queued job with no
                // artifact; any later job must already have a trusted copy.
                if(initial.Artifact!=null||initial.Phase!="queued")
                    return 25;
                SyncStorage.Write(path,initial);
            }
            bool first;
            // A per-job mutex makes a second worker for the same id exit with 0. A global mutex
            // keeps any other system image job out.
            using(Mutex mutex=new Mutex(true,@"Global\ElbeMex-Backup-"+initial.Id,out first)){
                if(!first)return 0;
                bool available;
                using(Mutex global=new Mutex(true,@"Global\ElbeMex-SystemImage",out available)){
                    // The per-job mutex is released by hand here because the finally below has not
                    // been entered yet.
                    if(!available){mutex.ReleaseMutex();
                        throw new InvalidOperationException("Un backup o ripristino di Windows è già in corso.");}
                    byte[] key=null;
                    using(CancellationTokenSource stop=new CancellationTokenSource()){
                    // Polls for the stop file every 500 ms from the start. Once cancelled, the
                    // token stays cancelled.
                    System.Threading.TimerCallback signalMonitor=delegate {
                        try{if(File.Exists(StopFile(initial.AccountKey,initial.Id)))stop.Cancel();}catch{}};
                    using(Timer monitor=new Timer(signalMonitor,null,0,500))
                    try{
                        key=Convert.FromBase64String(Program.Unprotect(initial.EncryptedKey));
                        // The key must be the 64 bytes that Queue creates.
                        if(key.Length!=64)return 23;
                        string tool=ExtractTool();
                        BackupWorkflow workflow=null;
                        // Re-reads the profile and sync config on every call, so an account switch
                        // or a changed or blocked device stops the transfer.
                        Func<string>getToken=delegate{
                            Profile current=SyncStorage.Read<Profile>(Path.Combine(Program.Home,"profile.json"));
                            if(SyncStorage.Key(current.Url,current.User)!=initial.AccountKey)
                                throw new InvalidOperationException("Account cambiato durante il backup.");
                            SyncConfig config=SyncStorage.Read<SyncConfig>(Path.Combine(Program.Home,"sync-"+initial.AccountKey+".json"));
                            if(config.DeviceId!=initial.Device||config.Blocked)throw new InvalidDataException("Associazione PC cambiata.");
                            return Program.Unprotect(config.Token);
                        };
                        BackupTransfer transfer=new BackupTransfer(initial.Origin,getToken,false,null);
                        // MinValue forces a rescan on the first space check.
                        DateTime nextSpaceScan=DateTime.MinValue;
                        workflow=new BackupWorkflow(path,initial.AccountKey,
                            delegate(BackupJob job){
                                // Rescans only before an artifact exists, and at most every five
                                // minutes. Earlier choices are kept and the estimate is refreshed.
                                if(job.Artifact==null&&DateTime.UtcNow>=nextSpaceScan){
                                    workflow.Report(job,"Aggiornamento della stima e dello spazio locale",0,0);
                                    BackupInventory inventory=BackupPlanner.Discover(job.Inventory.Volume,stop.Token,
                                        TimeSpan.FromMinutes(3),delegate(BackupItem item){
                                            workflow.Report(job,BackupFeedback.Message,BackupFeedback.Done,BackupFeedback.Total);
                                    },job.Destination.Folder);
                                    inventory.KeepChoices(job.Inventory);
                                    BackupPlanner.Validate(inventory);
                                    job.Inventory=inventory;
                                    job.EstimatedArchiveBytes=inventory.SelectedBytes;
                                    nextSpaceScan=DateTime.UtcNow.AddMinutes(5);
                                }
                                // The space check result returned here is what the workflow acts
                                // on.
                                return BackupLocalStorage.Check(job.Destination,
                                    BackupLocalStorage.WorkingBytes(job.EstimatedArchiveBytes),
                                    job.EstimatedArchiveBytes);
                            },
                            delegate(long bytes,CancellationToken ct){
                                return transfer.Space(bytes,ct);
                            },
                            delegate(BackupJob job,CancellationToken ct){
                                return SystemBackup.Capture(job,tool,key,ct,
                                    delegate(string message){workflow.Report(job,message,0,0);},
                                    delegate(string message,long done,long total){workflow.Report(job,message,done,total);});
                            },
                            delegate(BackupJob job,CancellationToken ct){
                                // Version is 2 for "wim-plain" images and 1 otherwise. A missing
                                // ImageFormat is sent as "gbackp01".
                                return transfer.UploadManaged(job.Artifact,job.Destination,job.Device,key,
                                     new{Environment.MachineName,Uuid=MachineUuid(),job.Artifact.Source,job.Artifact.InventoryRevision,
                                     Legacy=false,Version=job.Artifact.ImageFormat=="wim-plain"?2:1,
                                     ImageFormat=job.Artifact.ImageFormat??"gbackp01",
                                     job.Artifact.PlainBytes,job.Artifact.PlainSha256,
                                     job.Artifact.ExpandedBytes},ct,
                                     delegate(long done,long total){workflow.Report(job,transfer.RouteLabel,done,total);},
                                     delegate(Dictionary<string,object> value){
                                         // While the server refuses to start, its message is shown
                                         // as progress.
                                         if(!Convert.ToBoolean(value["can_start"]))
                                         workflow.Report(job,Convert.ToString(value["message"]),0,0);
                                     });
                            },
                            delegate(BackupJob job){
                                // Publishes activity and mirrors each saved state into the user
                                // journal. IO and access errors there are ignored, so the trusted
                                // copy stays the one the workflow reads.
                                Publish(transfer,Activity(job));
                                try{
                                    SystemBackup.CheckPath(Program.Home);
                                    SyncStorage.Write(mirror,job);
                                }catch(IOException){}catch(UnauthorizedAccessException){}
                            });
                        BackupJob currentForResume=Snapshot(initial.AccountKey);
                        // Resumes only when the user journal holds the same id with the flag set
                        // and the trusted phase is failed or paused. Both copies are rewritten
                        // with the flag cleared.
                        if(currentForResume!=null&&currentForResume.Id==initial.Id&&currentForResume.ResumeRequested&&
                            new[]{"failed","paused"}.Contains(initial.Phase))
                        {
                            initial.ResumeRequested=false;
                            initial.Phase=initial.Artifact==null?"queued":"ready_upload";
                            initial.Message="Ripresa dell'invio richiesta";
                            SyncStorage.Write(path,initial);SyncStorage.Write(mirror,initial);
                        }
                        // From now on RequestStop uses the stop file instead of the installer.
                        initial.StopSupported=true;SyncStorage.Write(path,initial);SyncStorage.Write(mirror,initial);
                        workflow.RecoverAfterStart();
                        while(true){
                            workflow.Tick(stop.Token);
                            BackupJob value=workflow.Read();
                            if(value.Phase=="complete")return 0;
                            if(new[]{"failed","attention","paused"}.Contains(value.Phase))return 24;
                            // Waits 30 seconds between ticks. After a stop the wait returns at
                            // once, so Tick runs again without delay.
                            stop.Token.WaitHandle.WaitOne(30000);
                        }
                    }finally{
                        // The key bytes are wiped and both mutexes released on every exit from the
                        // try.
                        if(key!=null)Array.Clear(key,0,key.Length);
                        mutex.ReleaseMutex();global.ReleaseMutex();
                    }}
                }
            }
        }
        internal static string MachineUuid()
        {
            // Read the firmware UUID through CIM.
            dynamic locator=Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator"));
            // Queries the firmware UUID through CIM with the scripting locator. It returns the
            // first non-empty, parseable value in lowercase "D" format, and throws if there is
            // none.
            dynamic service=locator.ConnectServer(".","root\\cimv2");
            IEnumerable products=service.ExecQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach(dynamic product in products)
            {
                Guid parsed;
                if(Guid.TryParse(Convert.ToString(product.UUID),out parsed)&&parsed!=Guid.Empty)
                    return parsed.ToString("D");
            }
            throw new InvalidDataException("Identità del computer non disponibile.");
        }
    }
}
