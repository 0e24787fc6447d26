/*
 * Stages and arms a reboot into a modified copy of the Windows Recovery Environment that starts a
 * bundled recovery executable from a local cache volume. Prepare re-probes the machine and disks
 * against a RecoveryPlan and copies the image into a private working folder, where it is checked.
 * It injects the executable, plan.ini and exported drivers into winre.wim, and creates ramdisk
 * boot entries with bcdedit; prepared.json is written last. Arm and ArmValidatedRestore then write
 * ticket.ini and set a one-time boot sequence, which Disarm clears. Every external tool goes
 * through Run, which turns timeouts and nonzero exits into exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace Milenex
{
    internal static class SystemRecoverySetup
    {
        private static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16*1024*1024};
        /// <summary>
        /// The native calls fail when the target already exists, unlike File.Copy's overwrite-free
        /// default in places where that distinction is handled here, and unlike
        /// Directory.CreateDirectory, which silently accepts an existing folder.
        /// </summary>
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool CopyFile(string source,string target,bool failIfExists);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool CreateDirectory(string path,IntPtr security);
        /// <summary>
        /// Both streams are read asynchronously before waiting, so a child that fills one pipe
        /// cannot block. On timeout the process is killed, and TimeoutException carries only the
        /// file name. A nonzero exit throws IOException with the stderr text. The default wait is
        /// five minutes.
        /// </summary>
        internal static string Run(string exe,string args,int timeout=300000)
        {
            using(var process=new Process{StartInfo=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}})
            {
                process.Start();
                var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();
                if(!process.WaitForExit(timeout)){try{process.Kill();}catch{} throw new TimeoutException(Path.GetFileName(exe));}
                string o=output.GetAwaiter().GetResult(),e=error.GetAwaiter().GetResult();
                if(process.ExitCode!=0)throw new IOException(Path.GetFileName(exe)+" exit="+process.ExitCode+" "+e);
                return o;
            }
        }
        private static string Q(string value){return SystemBackup.Quote(value);}
        /// <summary>
        /// Each entry point except ImageSize calls this first; the caller must be an administrator
        /// on 64-bit Windows.
        /// </summary>
        private static void Guard()
        {
            if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)||!Environment.Is64BitOperatingSystem)throw new UnauthorizedAccessException("Ripristino richiesto da amministratore Windows x64.");
        }
        /// <summary>
        /// Runs the probe tool with no arguments and parses its JSON; Prepare reads winre,
        /// machine_uuid and volumes from the result.
        /// </summary>
        internal static Dictionary<string,object> Probe(string tools)
        {
            Guard();return Json.Deserialize<Dictionary<string,object>>(Run(Path.Combine(tools,"MilenexRecoveryProbe.exe"),"",300000));
        }
        /// <summary>
        /// Has wimlib write the image metadata XML to the given path, then loads it with DTDs and
        /// external resolution disabled and a 4 MiB character cap. The archive must hold exactly
        /// one image whose TOTALBYTES parses as a positive long; Prepare compares that value with
        /// ExpandedBytes.
        /// </summary>
        internal static long ImageSize(string image,string tools,string xml)
        {
            Run(Path.Combine(tools,"wimlib-imagex.exe"),"info "+Q(image)+" --extract-xml "+Q(xml),300000);
            var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4*1024*1024};
            var document=new XmlDocument{XmlResolver=null};
            using(var reader=XmlReader.Create(xml,settings))document.Load(reader);
            var nodes=document.SelectNodes("/WIM/IMAGE");
            if(nodes.Count!=1)throw new InvalidDataException("Il backup deve contenere una sola immagine Windows.");
            long total;
            if(!long.TryParse(nodes[0].SelectSingleNode("TOTALBYTES").InnerText,out total)||total<=0)throw new InvalidDataException("Dimensione Windows non valida.");
            return total;
        }
        /// <summary>
        /// Makes every check that can abort before creating any folder or boot entry, then builds
        /// the working folder, the recovery image and the boot entries in that order.
        /// moveVerifiedImage moves the source instead of copying it. deferImageVerification skips
        /// both the hash comparison and the wimlib verify of the image, leaving only the size
        /// checks.
        /// </summary>
        internal static object Prepare(RecoveryPlan plan,string sourceImage,string winreSource,string tools,bool moveVerifiedImage=false,bool deferImageVerification=false)
        {
            Guard();LocalBackup.CheckTool(Path.Combine(tools,"wimlib-imagex.exe"));
            foreach(var path in new[]{plan.CacheRoot,plan.WorkingRoot,sourceImage,tools})SystemBackup.CheckPath(path);
            // Drive letters may have changed since planning, so the cache and Windows roots must
            // still resolve to the volumes recorded in the plan.
            if(BackupLocalStorage.Volume(plan.CacheRoot)!=plan.Cache.Volume||BackupLocalStorage.Volume(plan.WindowsRoot)!=plan.Target.Volume)throw new IOException("Il volume di preparazione è cambiato.");
            // A leftover working folder for this job stops preparation instead of being reused.
            if(Directory.Exists(plan.WorkingRoot))throw new IOException("Preparazione già esistente: nessuna sovrascrittura.");
            // Stops when the probe reports winre as true, or when the machine UUID differs from
            // the one in the plan.
            var probe=Probe(tools);if(Convert.ToBoolean(probe["winre"])||Convert.ToString(probe["machine_uuid"])!=plan.Machine)throw new InvalidDataException("Computer diverso dal piano di ripristino.");
            // Only partitions with a GPT identifier are kept; RecoveryPlanning.Volume throws on
            // any invalid GUID among them.
            var observed=((System.Collections.IEnumerable)probe["volumes"]).Cast<Dictionary<string,object>>().Where(v=>v["gpt_partition"]!=null).Select(RecoveryPlanning.Volume).ToArray();
            foreach(var wanted in new[]{plan.Target,plan.Cache,plan.Efi})
            {
                // SingleOrDefault also throws if two observed volumes share a partition GUID;
                // serial and size must match the plan exactly.
                var current=observed.SingleOrDefault(v=>v.Partition==wanted.Partition);
                if(current==null||current.Serial!=wanted.Serial||current.Bytes!=wanted.Bytes)throw new IOException("Identità di un disco cambiata.");
            }
            var targetVolume=observed.Single(v=>v.Partition==plan.Target.Partition);
            var efiVolume=observed.Single(v=>v.Partition==plan.Efi.Partition);
            // The target must report a disk number equal to the boot partition's, and the boot
            // partition's GPT type must equal the fixed value here.
            if(!targetVolume.DiskNumber.HasValue||targetVolume.DiskNumber!=efiVolume.DiskNumber||efiVolume.PartitionType!="c12a7328-f81f-11d2-ba4b-00a0c93ec93b")
                throw new InvalidOperationException("La partizione EFI deve appartenere al disco Windows verificato.");
            // The file length is always compared with PlainImageBytes, but the hash is compared
            // with PlainSha256 only when verification is not deferred.
            if(new FileInfo(sourceImage).Length!=plan.PlainImageBytes||(!deferImageVerification&&LocalBackup.Hash(sourceImage)!=plan.PlainSha256))throw new InvalidDataException("Immagine diversa dal piano verificato.");
            string protectedVolume=plan.WindowsRoot.TrimEnd('\\');
            // Doubles backslashes and escapes single quotes so the drive letter can sit inside the
            // WQL string literal.
            string queryVolume=protectedVolume.Replace("\\","\\\\").Replace("'","\\'");
            // Any matching volume with nonzero protection or conversion status aborts before
            // anything is written; if the query returns no rows, preparation continues.
            using(var searcher=new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption","SELECT ProtectionStatus,ConversionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='"+queryVolume+"'"))
            using(var encrypted=searcher.Get())
                foreach(ManagementObject status in encrypted)
                    if(Convert.ToInt32(status["ProtectionStatus"])!=0||Convert.ToInt32(status["ConversionStatus"])!=0)throw new InvalidOperationException("Ripristino con BitLocker non ancora disponibile: nessun riavvio eseguito.");
            string parent=Path.GetDirectoryName(plan.WorkingRoot);
            // An existing parent is accepted only if ManagedRecoveryRoot recognizes it; a new one
            // is made private and given the managed-v1.txt marker.
            if(Directory.Exists(parent)){if(!SystemBackup.ManagedRecoveryRoot(parent))throw new IOException("Cartella di ripristino preesistente non riconosciuta: nessuna modifica effettuata.");}
            else
            {
                if(!CreateDirectory(parent,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());
                SystemBackup.PrivateDirectory(parent);File.WriteAllText(Path.Combine(parent,"managed-v1.txt"),"ElbeMex internal recovery workspace v1\r\n",new UTF8Encoding(false));
            }
            // The native call fails if the folder has appeared since the earlier check, so an
            // existing job folder is never reused.
            if(!CreateDirectory(plan.WorkingRoot,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());
            SystemBackup.PrivateDirectory(plan.WorkingRoot);
            string image=Path.Combine(plan.WorkingRoot,"system.wim");
            if(moveVerifiedImage)
            {
                // The move is allowed only from the cache volume, so the staged image stays on the
                // volume the plan sized.
                if(BackupLocalStorage.Volume(sourceImage)!=plan.Cache.Volume)throw new IOException("L'immagine preparata deve trovarsi sul volume di recupero.");
                File.Move(sourceImage,image);
            }
            else File.Copy(sourceImage,image,false);
            string wimlib=Path.Combine(tools,"wimlib-imagex.exe");
            // A full integrity check of the staged copy, allowed up to two hours; it is skipped
            // when verification is deferred.
            if(!deferImageVerification)Run(wimlib,"verify "+Q(image),7200000);
            // The metadata XML is kept in the working folder, and the image's total size must
            // still equal the planned ExpandedBytes.
            if(ImageSize(image,tools,Path.Combine(plan.WorkingRoot,"image.xml"))!=plan.ExpandedBytes)throw new InvalidDataException("Dimensione estratta diversa dal piano.");
            // Listing each registry hive path in image 1 makes Run throw if any one is missing,
            // which rejects an image without a Windows system registry.
            foreach(var target in new[]{"SYSTEM","SAM","SECURITY","SOFTWARE"})Run(wimlib,"dir "+Q(image)+" 1 --path=/Windows/System32/config/"+target,300000);
            string payload=Path.Combine(plan.WorkingRoot,"Payload");Directory.CreateDirectory(payload);
            // The payload holds the recovery executable, wimlib and its library, none overwritten;
            // plan.ini carries the text from NativeConfiguration.
            foreach(var file in new[]{"MilenexSystemRecovery.exe","wimlib-imagex.exe","libwim-15.dll"})File.Copy(Path.Combine(tools,file),Path.Combine(payload,file),false);
            File.WriteAllText(Path.Combine(payload,"plan.ini"),RecoveryPlanning.NativeConfiguration(plan),new UTF8Encoding(false));
            string drivers=Path.Combine(payload,"Drivers");Directory.CreateDirectory(drivers);
            // Exports the running system's drivers into the payload, allowing up to 15 minutes.
            Run(Path.Combine(Environment.SystemDirectory,"dism.exe"),"/online /export-driver /destination:"+Q(drivers),900000);
            // failIfExists is true, so an existing winre.wim is never overwritten; the exception
            // carries the Win32 error code.
            string winre=Path.Combine(plan.WorkingRoot,"winre.wim");if(!CopyFile(winreSource,winre,true))throw new Win32Exception(Marshal.GetLastWin32Error(),"Copia WinRE interno");
            // The ramdisksdipath setting below points to this copy of boot.sdi.
            File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Boot\\DVD\\PCAT\\boot.sdi"),Path.Combine(plan.WorkingRoot,"boot.sdi"));
            string start=Path.Combine(plan.WorkingRoot,"winpeshl.ini");
            // Makes the recovery environment launch the payload executable; the path matches where
            // the payload is added into the image below.
            File.WriteAllText(start,"[LaunchApps]\r\n%SYSTEMDRIVE%\\MilenexRecovery\\MilenexSystemRecovery.exe\r\n",new UTF8Encoding(false));
            // Both files go into image 1 of the copied winre.wim, and the modified image is
            // verified afterwards.
            Run(wimlib,"update "+Q(winre)+" 1 --command="+Q("add '"+payload+"' /MilenexRecovery"),300000);
            Run(wimlib,"update "+Q(winre)+" 1 --command="+Q("add '"+start+"' /Windows/System32/winpeshl.ini"),300000);
            Run(wimlib,"verify "+Q(winre),300000);
            // Free space on the Windows drive is checked again, with the same Margin, after all
            // the copying and before the boot store is changed.
            if(new DriveInfo(plan.WindowsRoot).AvailableFreeSpace<checked(plan.ExpandedBytes+RecoveryPlanning.Margin))throw new IOException("Libera spazio sul disco Windows prima del ripristino.");
            string bcdedit=Path.Combine(Environment.SystemDirectory,"bcdedit.exe");
            // Strip the drive letter but keep its backslash: "D:\" has length 3, so
            // "D:\ElbeMex-Recovery\job" becomes "\ElbeMex-Recovery\job" for ramdisk paths.
            string directory=plan.WorkingRoot.Substring(plan.CacheRoot.Length-1);
            // Exports the boot store before any entry below is created.
            Run(bcdedit,"/export "+Q(Path.Combine(plan.WorkingRoot,"BCD-before")),300000);
            // RamId becomes a device options entry that names the partition and path of boot.sdi.
            // BootId becomes an OS loader entry whose device and osdevice point at winre.wim on a
            // ramdisk that references RamId.
            Run(bcdedit,"/create "+plan.RamId+" /d \"ElbeMex recovery disk\" /device",300000);
            Run(bcdedit,"/set "+plan.RamId+" ramdisksdidevice partition="+plan.CacheRoot.TrimEnd('\\'),300000);
            Run(bcdedit,"/set "+plan.RamId+" ramdisksdipath "+directory+"\\boot.sdi",300000);
            Run(bcdedit,"/create "+plan.BootId+" /d \"ElbeMex ripristino\" /application osloader",300000);
            // The resulting value reads like [D:]\ElbeMex-Recovery\job\winre.wim,{RamId}, built
            // from the drive root and the relative directory.
            foreach(var option in new[]{"device","osdevice"})Run(bcdedit,"/set "+plan.BootId+" "+option+" ramdisk=["+plan.CacheRoot.TrimEnd('\\')+"]"+directory+"\\winre.wim,"+plan.RamId,300000);
            Run(bcdedit,"/set "+plan.BootId+" path \\Windows\\System32\\Boot\\winload.efi",300000);
            Run(bcdedit,"/set "+plan.BootId+" systemroot \\Windows",300000);
            Run(bcdedit,"/set "+plan.BootId+" winpe yes",300000);
            Run(bcdedit,"/set "+plan.BootId+" detecthal yes",300000);
            // Written only after every earlier step has succeeded; Arm requires this file, and
            // ArmValidatedRestore reads it back.
            File.WriteAllText(Path.Combine(plan.WorkingRoot,"prepared.json"),Json.Serialize(plan));
            // The hash returned is of the modified winre.wim, not of the system image.
            return new{status="prepared",movedInPlace=plan.SameVolume,nativeBoot=true,bootEntry=true,probe=false,imageSha256=LocalBackup.Hash(winre)};
        }
        /// <summary>
        /// Writes ticket.ini with the mode, then sets a one-time bootsequence to BootId so that
        /// only the next restart enters recovery. Restore mode also needs ProbePassed on the plan;
        /// probe mode needs only prepared.json.
        /// </summary>
        internal static object Arm(RecoveryPlan plan,bool probe)
        {
            Guard();
            if(!File.Exists(Path.Combine(plan.WorkingRoot,"prepared.json")))throw new IOException("Preparazione non completata.");
            if(!probe&&!plan.ProbePassed)throw new InvalidOperationException("Verifica di avvio interno non completata.");
            File.WriteAllText(Path.Combine(plan.WorkingRoot,"ticket.ini"),"[Ticket]\r\nMode="+(probe?"probe":"restore")+"\r\n",new UTF8Encoding(false));
            Run(Path.Combine(Environment.SystemDirectory,"bcdedit.exe"),"/bootsequence "+plan.BootId,300000);
            return new{status="armed",mode=probe?"probe":"restore",reboot=true};
        }
        /// <summary>
        /// Unlike Arm, this reloads prepared.json and requires its job, boot entry, plain hash and
        /// target partition to match the given plan; it does not look at ProbePassed. A missing
        /// file throws from File.ReadAllText.
        /// </summary>
        internal static object ArmValidatedRestore(RecoveryPlan plan)
        {
            Guard();
            var prepared=Json.Deserialize<RecoveryPlan>(File.ReadAllText(Path.Combine(plan.WorkingRoot,"prepared.json")));
            if(prepared.Id!=plan.Id||prepared.BootId!=plan.BootId||prepared.PlainSha256!=plan.PlainSha256||prepared.Target.Partition!=plan.Target.Partition)throw new InvalidDataException("Preparazione diversa dal ripristino selezionato.");
            File.WriteAllText(Path.Combine(plan.WorkingRoot,"ticket.ini"),"[Ticket]\r\nMode=validated_restore\r\n",new UTF8Encoding(false));
            Run(Path.Combine(Environment.SystemDirectory,"bcdedit.exe"),"/bootsequence "+plan.BootId,300000);
            return new{status="armed",mode="validated_restore",reboot=true};
        }
        /// <summary>
        /// Deletes the boot sequence only when BootId appears anywhere in the verbose boot manager
        /// listing; otherwise nothing is changed. The boot entries and the working folder are left
        /// in place.
        /// </summary>
        internal static void Disarm(RecoveryPlan plan)
        {
            Guard();string tool=Path.Combine(Environment.SystemDirectory,"bcdedit.exe"),bootManager=Run(tool,"/enum {bootmgr} /v",300000);
            if(bootManager.IndexOf(plan.BootId,StringComparison.OrdinalIgnoreCase)>=0)Run(tool,"/deletevalue {bootmgr} bootsequence",300000);
        }
    }
}
