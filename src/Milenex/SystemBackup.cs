/*
 * Captures the running Windows system volume into a WIM image with an external imaging tool and
 * returns a record describing the result. Capture checks privileges, the request and both volumes,
 * re-measures the selection and confirms space. It then builds a locked-down work folder holding
 * the exclusion config, the image, the logs and a selection manifest. The tool first captures from
 * a snapshot and then adds the manifest and log inside the image. Volume identities are compared
 * before and after, and the image is hashed and moved to its archive path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace Milenex{
internal static class SystemBackup{
/// <summary>
/// Rejects characters that cannot be carried inside one quoted argument, then doubles any trailing
/// backslashes so the closing quote is not read as escaped under Windows command-line parsing; for
/// example C:\ becomes "C:\\" while C:\a stays "C:\a".
/// </summary>
internal static string Quote(string value){if(value==null||value.IndexOfAny(new[]{'"','\r','\n','\0'})>=0)throw new ArgumentException("Percorso non valido.");int slash=value.Length-value.TrimEnd('\\').Length;return "\""+value+new string('\\',slash)+"\"";}
/// <summary>
/// Accepts only local paths: UNC-style prefixes are refused, a file that is itself a reparse point
/// is refused, and the walk from the full path up to the drive root fails on any existing directory
/// that is a link or junction. Parts of the path that do not exist yet are skipped, so a
/// destination can be checked before it is created.
/// </summary>
internal static void CheckPath(string path){if(string.IsNullOrWhiteSpace(path)||path.StartsWith("\\\\"))throw new IOException("Il backup richiede un percorso locale.");if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Il file è un collegamento: usa il file originale.");for(var p=new DirectoryInfo(Path.GetFullPath(path));p!=null;p=p.Parent)if(p.Exists&&(p.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("La destinazione contiene un collegamento: scegli una cartella diretta.");}
/// <summary>
/// Starts from BackupPlanner.Exclusions and adds the managed folder only when it lies under the
/// volume root, as a root-relative path with a leading backslash; for example root C:\ and folder
/// C:\Backups\ add \Backups. A folder equal to the root, or a name with line breaks or wildcard
/// characters, is refused because the line would name the root or act as a pattern.
/// </summary>
internal static string CaptureExclusions(BackupInventory inventory,string managedFolder){var item=BackupPlanner.Exclusions(inventory);var root=BackupPlanner.Canonical(inventory.Volume);var managed=BackupPlanner.Canonical(managedFolder);if(BackupPlanner.Contains(root,managed)){var relative=managed.Substring(root.Length).TrimEnd('\\');if(string.IsNullOrEmpty(relative)||relative.IndexOfAny(new[]{'\r','\n','*','?','['})>=0)throw new InvalidDataException("Cartella di lavoro non valida.");item+="\r\n\\"+relative+"\r\n";}
var recovery=Path.Combine(root,"ElbeMex-Recovery");
// An existing ElbeMex-Recovery folder is excluded only after it passes the ownership check; an
// unverified one stops the capture instead of being silently left out.
if(Directory.Exists(recovery)){if(!ManagedRecoveryRoot(recovery))throw new IOException("La cartella ElbeMex-Recovery esiste ma non appartiene a una preparazione verificata.");item+="\r\n\\ElbeMex-Recovery\r\n";}
return item;
}
/// <summary>
/// Runs the local-path and link checks before the ownership test, so a linked or network recovery
/// folder throws instead of returning false.
/// </summary>
internal static bool ManagedRecoveryRoot(string path){CheckPath(path);return BackupPlanner.ManagedRecoveryRoot(path);}
/// <summary>
/// Records what was chosen, not proof of what was captured: complete is always false here, required
/// entries are always listed as selected, and the log is named as it is stored inside the image.
/// The serializer throws if the JSON grows past its 4194304-character limit.
/// </summary>
internal static string CaptureManifest(BackupJob job,BackupInventory inventory,string exclusions,DateTime started,DateTime completed,string captureLog){var outcome=new{schema=1,job=job.Id,device=job.Device,inventoryRevision=inventory.Revision,volume=inventory.Volume,started=started.ToString("o"),completed=completed.ToString("o"),complete=false,method="VSS snapshot via wimlib",entries=inventory.Entries.Select(x=>new{name=x.Name,kind=x.Kind,required=x.Required,selected=x.Required||x.Selected,copiedSources=BackupPlanner.Sources(x).ToArray(),chosenBytes=x.Bytes,sizeComplete=x.SizeComplete,unreadable=x.Unreadable}).ToArray(),excludedPaths=exclusions,captureLog=captureLog,note="Selection record and tool log. The WIM directory index is the actual captured file list; estimates are not proof of every file."};return new JavaScriptSerializer{MaxJsonLength=4194304}.Serialize(outcome);}
internal static void EmbedCaptureManifest(string executable,string image,string manifest,string captureLog,string jobId,string log,CancellationToken ct){
// The anchored pattern allows exactly 32 lowercase hex digits with no trailing newline, so the id
// cannot add separators, quotes or extra script lines to the paths built below.
if(!Regex.IsMatch(jobId,@"\A[a-f0-9]{32}\z"))throw new InvalidDataException("Identità acquisizione non valida.");
var internalManifest="\\ProgramData\\ElbeMex\\CaptureManifests\\"+jobId;
// Each script line adds one file to the image under \ProgramData\ElbeMex\CaptureManifests, named
// after the job; the script is passed to Run with the update command for image index 1.
var script="add "+Quote(manifest)+" "+Quote(internalManifest+".json")+"\n"+"add "+Quote(captureLog)+" "+Quote(internalManifest+".capture.log")+"\n";
LocalBackup.Run(executable,"update "+Quote(image)+" 1",log,ct,null,script);}
/// <summary>
/// Turns off inherited permissions without copying them, so only the grants below apply: the
/// current user, SYSTEM and Administrators, each with full control passed down to files and
/// subfolders.
/// </summary>
internal static void PrivateDirectory(string path){Directory.CreateDirectory(path);var sec=new DirectorySecurity();sec.SetAccessRuleProtection(true,false);SecurityIdentifier owner=WindowsIdentity.GetCurrent().User;
foreach(var identity in new[]{owner,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})
sec.AddAccessRule(new FileSystemAccessRule(identity,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
Directory.SetAccessControl(path,sec);}
internal static BackupArtifact Capture(BackupJob job,string executable,byte[] key,CancellationToken ct,Action<string> progress=null,Action<string,long,long> measured=null){
// Only an administrator can run the capture, and the request must carry an inventory, a
// destination and a 64-byte key.
var principal=new WindowsPrincipal(WindowsIdentity.GetCurrent());if(!principal.IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException("Il motore backup richiede privilegi amministrativi.");if(job==null||job.Inventory==null||job.Destination==null||key==null||key.Length!=64)throw new InvalidDataException("Richiesta backup incompleta.");
// The volume holding the Windows system directory, such as C:\, is the only source accepted.
var systemRoot=BackupPlanner.Canonical(Path.GetPathRoot(Environment.SystemDirectory));
if(!string.Equals(systemRoot,BackupPlanner.Canonical(job.Inventory.Volume),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Questa acquisizione riguarda solo Windows su questo PC.");
if(new DriveInfo(systemRoot).DriveFormat!="NTFS")throw new InvalidOperationException("Il volume Windows deve essere NTFS.");
// The work folder sits next to the archive and is named after the job id; both must be new so no
// earlier run is overwritten.
var archive=BackupLocalStorage.ArchivePath(job.Destination,job.Device,job.Id);var folder=Path.GetDirectoryName(archive);var work=Path.Combine(folder,job.Id+".work");CheckPath(folder);LocalBackup.CheckTool(executable);
if(File.Exists(archive)||Directory.Exists(work))throw new IOException("I file di questa acquisizione esistono già: non vengono sovrascritti.");
ct.ThrowIfCancellationRequested();
if(progress!=null)progress("Verifica selezioni e spazio disponibile");
// The inventory is measured again with a three-minute limit, the choices from the request are
// applied to it, and the result is validated before any space is checked.
var inventory=BackupPlanner.Discover(systemRoot,ct,TimeSpan.FromMinutes(3),item=>{if(measured!=null)measured(BackupFeedback.Message,BackupFeedback.Done,BackupFeedback.Total);},job.Destination.Folder);inventory.KeepChoices(job.Inventory);BackupPlanner.Validate(inventory);
var worstCaseBytes=inventory.SelectedBytes;
// When the measurement did not finish, the used space of the whole volume becomes the estimate if
// larger; for example 500 GB total with 200 GB free gives 300 GB even if only 120 GB were counted.
if(!inventory.Complete)worstCaseBytes=Math.Max(worstCaseBytes,new DriveInfo(systemRoot).TotalSize-new DriveInfo(systemRoot).TotalFreeSpace);
var space=BackupLocalStorage.Check(job.Destination,BackupLocalStorage.WorkingBytes(worstCaseBytes),worstCaseBytes);if(!space.CanStart)throw new IOException(space.Message);
if(!string.Equals(space.FileSystem,"NTFS",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Per l'immagine di sistema scegli una memoria NTFS: serve proteggere i file temporanei contenenti gli account.");
// Taken now and compared after the capture to detect a swapped or remounted source volume.
var sourceVolumeId=BackupLocalStorage.Volume(systemRoot);
PrivateDirectory(work);
var image=Path.Combine(work,"system.wim");var config=Path.Combine(work,"WimScript.ini");
// The folder two levels above the archive is excluded, so the archive store, work folder included,
// stays out of the image when the destination is on the system drive.
var exclusions=CaptureExclusions(inventory,Path.GetDirectoryName(folder));
File.WriteAllText(config,exclusions,new UTF8Encoding(false));
if(progress!=null)progress("Creazione dell'immagine Windows da snapshot");
DateTime started=DateTime.UtcNow;
var captureLog=Path.Combine(work,"capture.log");
// Progress lines that yield no percentage give a negative value and are ignored.
LocalBackup.Run(executable,"capture "+Quote(systemRoot)+" "+Quote(image)+" ElbeMex --snapshot --compress=XPRESS --threads=2 --strict-acls --config="+Quote(config),captureLog,ct,line=>{int percent=BackupFeedback.Percent(line);if(percent>=0&&measured!=null)measured("Creazione immagine · fase corrente",percent,100);},null);
// The log name given here matches the one the embed step stores inside the image.
var captureManifest=Path.Combine(work,"capture-selection.json");File.WriteAllText(captureManifest,CaptureManifest(job,inventory,exclusions,started,DateTime.UtcNow,job.Id+".capture.log"),new UTF8Encoding(false));
if(progress!=null)progress("Salvataggio del rapporto di acquisizione nel backup");
EmbedCaptureManifest(executable,image,captureManifest,captureLog,job.Id,Path.Combine(work,"manifest-update.log"),ct);
ct.ThrowIfCancellationRequested();
// Both the source and the destination must still report the identity seen at the start; otherwise
// the run fails before hashing.
if(!string.Equals(BackupLocalStorage.Volume(systemRoot),sourceVolumeId,StringComparison.OrdinalIgnoreCase)||!string.Equals(BackupLocalStorage.Volume(folder),job.Destination.VolumeId,StringComparison.OrdinalIgnoreCase))throw new IOException("Un volume è cambiato durante il backup.");
if(progress!=null)progress("Preparazione del file unico per MilenexWeb");
// The image is stored unencrypted, so the stored and plain hash and size are the same values; the
// callback checks cancellation on each progress report.
var digest=LocalBackup.Hash(image,(d,t)=>{ct.ThrowIfCancellationRequested();if(measured!=null)measured("Preparazione invio",d,t);});var proof=new BackupWriteProof{Sha256=digest,PlainSha256=digest,StoredBytes=new FileInfo(image).Length,PlainBytes=new FileInfo(image).Length};
ct.ThrowIfCancellationRequested();
// Expanded size is read from the image while it is still in the work folder; the state marks the
// result as awaiting server checks.
var artifact=new BackupArtifact{Id=job.Id,State="captured_pending_server_verification",Archive=Path.GetFileName(archive),Sha256=proof.Sha256,StoredBytes=proof.StoredBytes,PlainBytes=proof.PlainBytes,PlainSha256=proof.PlainSha256,ExpandedBytes=LocalBackup.ImageExpandedBytes(executable,image,Path.Combine(work,"image.xml"),ct),CreatedUtc=DateTime.UtcNow,Source=systemRoot,InventoryRevision=inventory.Revision,SystemRestoreValidated=false};
artifact.ImageFormat="wim-plain";
// The move comes after every measurement, and the write time recorded next is read from the
// archive after the move.
File.Move(image,archive);
artifact.ArchiveWriteTicks=File.GetLastWriteTimeUtc(archive).Ticks;
// The same record is kept in the work folder as verified.json.
File.WriteAllText(Path.Combine(work,"verified.json"),new JavaScriptSerializer().Serialize(artifact),new UTF8Encoding(false));
return artifact;}
}}
