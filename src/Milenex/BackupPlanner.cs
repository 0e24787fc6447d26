/*
 * Scans the top level of one local volume and turns it into a list of backup items: profiles, game
 * libraries, program folders, system folders and loose files. Each item has a kind, a required
 * flag and a selected flag. Discover builds the list with AddProfiles, AddGameLibrary and NewItem,
 * and ProtectServices then forces items that hold registered service binaries to required. Measure
 * totals sizes under one shared time budget. Validate and Exclusions run afterwards, on the user's
 * selection, and turn it into an exclusion list of volume-relative paths. Canonical and Contains
 * supply the prefix matching that every containment test uses.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Milenex {
internal static class BackupPlanner {
    /// <summary>
    /// Equals 20 × 1073741824 bytes, that is 20 GiB. Discover deselects any optional item larger
    /// than this after measuring it.
    /// </summary>
    internal const long ReviewThreshold=21474836480L;
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct FindData{public uint Attributes;public System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write;public uint SizeHigh,SizeLow,Reserved0,Reserved1;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string Name;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=14)]public string Alternate;}
    /// <summary>
    /// The size of the Name and Alternate fields is fixed, so the struct layout must match the
    /// native find data that FindFirstFile fills in.
    /// </summary>
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr FindFirstFile(string path,out FindData data);
    [DllImport("kernel32.dll")]static extern bool FindClose(IntPtr handle);
    /// <summary>
    /// Reads the reparse tag that the native find data stores in Reserved0 and compares it against
    /// three fixed values. The third value also needs a fixed attribute bit clear and a zero size.
    /// A path that cannot be opened counts as not a stored link. The handle is always closed in the
    /// finally block.
    /// </summary>
    internal static bool IsStoredLink(string path){FindData data;IntPtr handle=FindFirstFile(path.TrimEnd('\\'),out data);if(handle==new IntPtr(-1))return false;try{return data.Reserved0==0xA0000003u||data.Reserved0==0xA000000Cu||(data.Reserved0==0x8000001Bu&&(data.Attributes&16)==0&&data.SizeHigh==0&&data.SizeLow==0);}finally{FindClose(handle);}}
    /// <summary>
    /// Returns true only in these cases: no existing ancestor of the path is a reparse point, the
    /// marker file holds the exact expected text, the owner is one of two fixed SIDs or the current
    /// user, and no Allow rule grants any write-type right to an identity outside that set. Any
    /// other ACE, including inherited ones, makes it false.
    /// </summary>
    internal static bool ManagedRecoveryRoot(string path){for(DirectoryInfo probe=new DirectoryInfo(Path.GetFullPath(path));probe!=null;probe=probe.Parent)if(probe.Exists&&(probe.Attributes&FileAttributes.ReparsePoint)!=0)return false;if(!Directory.Exists(path))return false;string marker=Path.Combine(path,"managed-v1.txt");if(!File.Exists(marker)||(File.GetAttributes(marker)&FileAttributes.ReparsePoint)!=0||File.ReadAllText(marker)!="ElbeMex internal recovery workspace v1\r\n")return false;DirectorySecurity acl=Directory.GetAccessControl(path);string[] trusted=new[]{"S-1-5-18","S-1-5-32-544",WindowsIdentity.GetCurrent().User.Value};if(!trusted.Contains(acl.GetOwner(typeof(SecurityIdentifier)).Value))return false;const FileSystemRights write=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&write)!=0&&!trusted.Contains(rule.IdentityReference.Value))return false;return true;}
    /// <summary>
    /// Values of 1 GiB and up show as GiB, all others as MiB, each with one decimal in the current
    /// culture. For example, 1610612736 gives "1.5 GiB" and 5242880 gives "5.0 MiB".
    /// </summary>
    internal static string Size(long n){return n>=1073741824L?(n/1.073741824e9).ToString("0.0")+" GiB":(n/1.048576e6).ToString("0.0")+" MiB";}
    /// <summary>
    /// Gives every path exactly one trailing backslash, so "D:\Data" and "D:\Data\\" both become
    /// "D:\Data\".
    /// </summary>
    internal static string Canonical(string p){return Path.GetFullPath(p).TrimEnd('\\')+"\\";}
    /// <summary>
    /// Compares the canonical forms by prefix and ignores case. The trailing backslash keeps
    /// "D:\Data" from containing "D:\Database", and any path contains itself.
    /// </summary>
    internal static bool Contains(string root,string path){return Canonical(path).StartsWith(Canonical(root),StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Hashes the canonical path in upper case, so paths that differ only in case or in trailing
    /// backslashes share one Id. The result is the first 32 hex characters of the SHA-256, in lower
    /// case.
    /// </summary>
    internal static string Key(string path){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(Canonical(path).ToUpperInvariant()))).Replace("-","").Substring(0,32).ToLowerInvariant();}
    /// <summary>
    /// The lower-cased name must equal a whole entry, so "Games" matches but "My Games" does not.
    /// </summary>
    internal static bool GameName(string name){string n=name.ToLowerInvariant();return new[]{"steamapps","epic games","gog games","xboxgames","games","riot games","ubisoft game launcher"}.Contains(n);}
    /// <summary>
    /// Collects the backup folder under Program.Home, the optional destination and the folder of
    /// each saved destination file. A file that fails to load with one of the four caught exception
    /// types is skipped, and any other exception propagates. Results are canonical and
    /// de-duplicated without regard to case.
    /// </summary>
    internal static string[] ManagedBackupRoots(string destination=null){var roots=new List<string>{Path.Combine(Program.Home,"Backup","ElbeMex-Backups")};if(!string.IsNullOrWhiteSpace(destination))roots.Add(Path.Combine(destination,"ElbeMex-Backups"));if(Directory.Exists(Program.Home))foreach(var b in Directory.GetFiles(Program.Home,"backup-destination-*.json"))try{roots.Add(Path.Combine(BackupLocalStorage.Load(b).Folder,"ElbeMex-Backups"));}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}return roots.Select(Canonical).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();}
    internal static BackupInventory Discover(string volume,CancellationToken ct,TimeSpan budget,Action<BackupItem> progress=null,string destination=null){
        // UNC roots are refused. Only backup roots that lie on this volume become exclusions.
        volume=Canonical(volume);if(volume.StartsWith(@"\\"))throw new InvalidOperationException("La scansione sistema richiede un volume locale.");var inventory=new BackupInventory{Volume=volume,ManagedExclusions=ManagedBackupRoots(destination).Where(x=>Contains(volume,x)).ToList()};
        var timer=Stopwatch.StartNew();
        foreach(var directory in Directory.GetDirectories(volume)){
            ct.ThrowIfCancellationRequested();
            var name=Path.GetFileName(directory);
            // These two folders get no entry at all, because Exclusions always writes them as
            // fixed lines.
            if(new[]{"System Volume Information","$Recycle.Bin"}.Contains(name,StringComparer.OrdinalIgnoreCase))continue;
            // A folder with this name that fails the checks is not skipped and is listed like any
            // other folder. A managed one is left out of the image like the backup roots.
            if(name.Equals("ElbeMex-Recovery",StringComparison.OrdinalIgnoreCase)&&ManagedRecoveryRoot(directory)){inventory.ManagedExclusions.Add(Canonical(directory));continue;}
            // If AddProfiles returns false, the Users folder falls through and becomes one whole
            // required profile item.
            if(name.Equals("Users",StringComparison.OrdinalIgnoreCase)&&AddProfiles(inventory,directory))continue;
            // Any top-level folder can be a game library. When one is found, its entries replace a
            // single item for the folder.
            if(AddGameLibrary(inventory,directory))continue;
            if(name.Equals("Program Files",StringComparison.OrdinalIgnoreCase)||name.Equals("Program Files (x86)",StringComparison.OrdinalIgnoreCase)){
                // Subfolders that are not game libraries become program items. Only Common Files
                // and WindowsApps are marked required.
                try{foreach(var child in Directory.GetDirectories(directory))if(!AddGameLibrary(inventory,child)){var app=Path.GetFileName(child);bool required=app.Equals("Common Files",StringComparison.OrdinalIgnoreCase)||app.Equals("WindowsApps",StringComparison.OrdinalIgnoreCase);var item=NewItem(child,"program",required);if(required)item.Note="Componenti condivisi e applicazioni di Windows: necessari per un ripristino coerente";inventory.Entries.Add(item);}
                // An access denial adds the whole folder as one required system item. Entries
                // already added for its children stay in the list.
                foreach(var file in Directory.GetFiles(directory))inventory.Entries.Add(NewItem(file,"program",true));}catch(UnauthorizedAccessException){inventory.Entries.Add(NewItem(directory,"system",true));}
            } else inventory.Entries.Add(NewItem(directory,GameName(name)?"game":(new[]{"Windows","ProgramData","Users","Recovery","Boot","EFI"}.Contains(name,StringComparer.OrdinalIgnoreCase)?(name.Equals("Users",StringComparison.OrdinalIgnoreCase)?"profile":"system"):(name.Equals("$Recycle.Bin",StringComparison.OrdinalIgnoreCase)?"temporary":"data")),new[]{"Windows","ProgramData","Users","Recovery","Boot","EFI","System Volume Information"}.Contains(name,StringComparer.OrdinalIgnoreCase)));
        }
        // Page, hibernation and swap files are optional temporary items. Every other root file is
        // required.
        foreach(var file in Directory.GetFiles(volume)){var name=Path.GetFileName(file);bool temporary=new[]{"pagefile.sys","hiberfil.sys","swapfile.sys"}.Contains(name,StringComparer.OrdinalIgnoreCase);inventory.Entries.Add(NewItem(file,temporary?"temporary":"system",!temporary));}
        // Only the volume that holds the Windows system directory is checked for service binaries.
        if(string.Equals(volume,Canonical(Path.GetPathRoot(Environment.SystemDirectory)),StringComparison.OrdinalIgnoreCase))ProtectServices(inventory);
        int measured=0;
        foreach(var item in inventory.Entries){
            // Progress is reported before and after each item, so the count moves even while a
            // long measurement runs.
            ct.ThrowIfCancellationRequested();BackupFeedback.Set("Calcolo spazio · gruppi misurati",measured,inventory.Entries.Count);Measure(item,timer,budget,ct,inventory.ManagedExclusions);BackupFeedback.Set("Calcolo spazio · gruppi misurati",++measured,inventory.Entries.Count);
            // Services were marked required before this loop, so this deselection never touches
            // them. The size rule applies only after measuring, because Bytes is known only then.
            if(!item.Required&&(item.Kind=="game"||item.Kind=="temporary"||item.Bytes>ReviewThreshold))item.Selected=false;if(progress!=null)progress(item);
        }
        return inventory;
    }
    /// <summary>
    /// A grouped item's Paths list replaces its Path, so the folder itself is never measured or
    /// excluded as a whole.
    /// </summary>
    internal static IEnumerable<string> Sources(BackupItem item){return item.Paths ?? (IEnumerable<string>)new[]{item.Path};}
    internal static bool AddGameLibrary(BackupInventory inventory,string directory){
        // Entries collect in a scratch inventory and are copied into the real one only on success,
        // so a failed or empty match adds nothing.
        string name=Path.GetFileName(directory);var item=new BackupInventory();
        try{
            // A reparse-point folder is never treated as a library.
            if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)return false;
            var children=Directory.GetDirectories(directory);var files=Directory.GetFiles(directory);string steam=children.FirstOrDefault(p=>Path.GetFileName(p).Equals("steamapps",StringComparison.OrdinalIgnoreCase));
            if(steam!=null){
                // If the steamapps child is not itself a valid library, the parent is not one
                // either. The parent's remaining files and folders form one grouped program item,
                // so they do not overlap the steamapps entries.
                if(!AddGameLibrary(item,steam))return false;var core=NewItem(directory,"program",false);core.Name=name+" · programma e libreria";core.Paths=files.Concat(children.Where(p=>p!=steam)).ToList();if(core.Paths.Count>0)item.Entries.Add(core);
            } else if(name.Equals("steamapps",StringComparison.OrdinalIgnoreCase)){
                // A steamapps folder without a "common" child is not accepted.
                var common=children.FirstOrDefault(p=>Path.GetFileName(p).Equals("common",StringComparison.OrdinalIgnoreCase));if(common==null)return false;
                // Each folder under common becomes its own game item. Loose files of steamapps and
                // common share one grouped data item.
                foreach(var game in Directory.GetDirectories(common))item.Entries.Add(NewItem(game,"game",false));var data=NewItem(directory,"program",false);data.Name="Steam · dati della libreria";data.Paths=files.Concat(Directory.GetFiles(common)).ToList();if(data.Paths.Count>0)item.Entries.Add(data);
                // The downloading, temp and shadercache folders become temporary items, which
                // start deselected. Other children become program items.
                foreach(var child in children.Where(p=>p!=common)){var temporary=new[]{"downloading","temp","shadercache"}.Contains(Path.GetFileName(child),StringComparer.OrdinalIgnoreCase);var entry=NewItem(child,temporary?"temporary":"program",false);entry.Name="Steam · "+entry.Name;item.Entries.Add(entry);}
            } else if(GameName(name)&&!name.Equals("ubisoft game launcher",StringComparison.OrdinalIgnoreCase)){
                // Children are first tried as nested libraries. A child named "Launcher" becomes a
                // program item and every other child becomes a game item.
                foreach(var child in children){if(!AddGameLibrary(item,child))item.Entries.Add(NewItem(child,Path.GetFileName(child).Equals("Launcher",StringComparison.OrdinalIgnoreCase)?"program":"game",false));}
                if(files.Length>0){var data=NewItem(directory,"program",false);data.Name=name+" · dati libreria";data.Paths=files.ToList();item.Entries.Add(data);}
            } else if(name.Equals("ubisoft game launcher",StringComparison.OrdinalIgnoreCase)){
                var games=children.FirstOrDefault(p=>Path.GetFileName(p).Equals("games",StringComparison.OrdinalIgnoreCase));
                // The folder named "ubisoft game launcher" counts only if its games subfolder is a
                // valid library.
                if(games==null||!AddGameLibrary(item,games))return false;
                var core=NewItem(directory,"program",false);core.Paths=files.Concat(children.Where(p=>p!=games)).ToList();if(core.Paths.Count>0)item.Entries.Add(core);
            } else return false;
            if(item.Entries.Count==0)return false;inventory.Entries.AddRange(item.Entries);return true;
        }catch(UnauthorizedAccessException){return false;}catch(IOException){return false;}
    }
    internal static bool AddProfiles(BackupInventory inventory,string users){
        var items=new List<BackupItem>();
        try{
            // The folder counts as a profiles root only if at least one subfolder holds
            // NTUSER.DAT.
            string[] profiles=Directory.GetDirectories(users);if(!profiles.Any(p=>File.Exists(Path.Combine(p,"NTUSER.DAT"))))return false;
            foreach(var file in Directory.GetFiles(users))items.Add(NewItem(file,"profile",true));
            foreach(var profile in profiles){
                // A profile without NTUSER.DAT, or one that is a reparse point, is kept whole and
                // required.
                string owner=Path.GetFileName(profile);if((File.GetAttributes(profile)&FileAttributes.ReparsePoint)!=0||!File.Exists(Path.Combine(profile,"NTUSER.DAT"))){items.Add(NewItem(profile,"profile",true));continue;}
                foreach(var file in Directory.GetFiles(profile)){var entry=NewItem(file,"profile",true);entry.Name=owner+" · "+entry.Name;items.Add(entry);}
                // AppData, Desktop and reparse-point subfolders are required. Other subfolders are
                // optional game or data items named after the profile owner.
                foreach(var child in Directory.GetDirectories(profile)){string name=Path.GetFileName(child);bool required=name.Equals("AppData",StringComparison.OrdinalIgnoreCase)||name.Equals("Desktop",StringComparison.OrdinalIgnoreCase)||(File.GetAttributes(child)&FileAttributes.ReparsePoint)!=0;var entry=NewItem(child,required?"profile":(GameName(name)?"game":"data"),required);entry.Name=owner+" · "+name;if(required)entry.Note="Impostazioni, profilo e credenziali: necessari al ripristino";items.Add(entry);}
            }
        }catch(UnauthorizedAccessException){return false;}catch(IOException){return false;}
        // Items are committed only after every read has succeeded, so an exception leaves the
        // inventory unchanged.
        inventory.Entries.AddRange(items);return true;
    }
    internal static void ProtectServices(BackupInventory inventory){
        using(RegistryKey services=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")){
            // A missing Services key stops the scan, because required items could not be known.
            if(services==null)throw new InvalidOperationException("Impossibile verificare i servizi necessari.");
            foreach(string service in services.GetSubKeyNames()){
                using(RegistryKey key=services.OpenSubKey(service)){
                    if(key==null)continue;string value=Convert.ToString(key.GetValue("ImagePath",""));if(value.Length==0)continue;
                    // Substring(11) keeps the backslash, so "\SystemRoot\System32\x.sys" becomes
                    // the Windows folder followed by "\System32\x.sys".
                    value=Environment.ExpandEnvironmentVariables(value).Trim();if(value.StartsWith(@"\SystemRoot\",StringComparison.OrdinalIgnoreCase))value=Environment.GetFolderPath(Environment.SpecialFolder.Windows)+value.Substring(11);if(value.StartsWith(@"\??\"))value=value.Substring(4);string path;
                    // A quoted value keeps its text up to the closing quote. An unquoted one is
                    // cut after the first ".exe", or after ".sys" if there is none, so
                    // "C:\App\svc.exe -k net" becomes "C:\App\svc.exe".
                    if(value.StartsWith("\"")){int end=value.IndexOf('"',1);if(end<0)continue;path=value.Substring(1,end-1);}else{int end=value.IndexOf(".exe",StringComparison.OrdinalIgnoreCase);if(end<0)end=value.IndexOf(".sys",StringComparison.OrdinalIgnoreCase);if(end<0)continue;path=value.Substring(0,end+4);}
                    // Relative paths such as "system32\drivers\x.sys" cannot be located and are
                    // skipped.
                    if(!Path.IsPathRooted(path))continue;
                    foreach(var item in inventory.Entries)if(Sources(item).Any(source=>Contains(source,path))){item.Required=true;item.Selected=true;item.Note="Contiene un servizio di Windows o di un programma: necessario per un ripristino coerente";}
                }
            }
        }
    }
    /// <summary>
    /// Required forces Selected to true. Optional game and temporary items start deselected, and
    /// every other kind starts selected.
    /// </summary>
    internal static BackupItem NewItem(string path,string kind,bool required){return new BackupItem{Id=Key(path),Name=Path.GetFileName(path.TrimEnd('\\')),Path=Path.GetFullPath(path),Kind=kind,Required=required,Selected=required||(kind!="game"&&kind!="temporary"),Note=required?"Necessario al sistema o ai profili":(kind=="program"?"Escludere puo richiedere la reinstallazione del programma":"")};}
    internal static void Measure(BackupItem item,Stopwatch watch,TimeSpan budget,CancellationToken ct,IEnumerable<string> exclusions=null){
        // Walks the tree depth-first with an explicit stack instead of recursion.
        var excluded=(exclusions??Enumerable.Empty<string>()).ToArray();var pending=new Stack<string>(Sources(item));
        while(pending.Count>0){
            // The stopwatch is shared by all items in Discover. Once the budget runs out, every
            // later item stops at once with a partial, minimum size.
            ct.ThrowIfCancellationRequested();if(watch.Elapsed>budget){item.SizeComplete=false;item.Note="Scansione parziale: dimensione minima";return;}
            // Managed backup roots are skipped at any depth.
            string path=pending.Pop();if(excluded.Any(root=>Contains(root,path)))continue;
            try{
                // Stored links are skipped silently. Other reparse points are not followed and are
                // recorded as unreadable.
                var attr=File.GetAttributes(path);if((attr&FileAttributes.ReparsePoint)!=0){if(IsStoredLink(path))continue;Unreadable(item,path,"reparse");continue;}
                if((attr&FileAttributes.Directory)==0){item.Bytes+=new FileInfo(path).Length;continue;}
                foreach(string file in Directory.GetFiles(path))pending.Push(file);foreach(string folder in Directory.GetDirectories(path))pending.Push(folder);
            }catch(UnauthorizedAccessException ex){Unreadable(item,path,ex.GetType().Name);}catch(IOException ex){Unreadable(item,path,ex.GetType().Name);}
        }
    }
    /// <summary>
    /// The count of unreadable paths always grows, but only the first 12 reasons are kept.
    /// </summary>
    private static void Unreadable(BackupItem item,string path,string reason){item.Unreadable++;item.SizeComplete=false;if(item.UnreadablePaths.Count<12)item.UnreadablePaths.Add(reason+": "+path);}
    internal static void Validate(BackupInventory inventory){
        if(inventory.Entries.Count==0)throw new InvalidOperationException("Scansione assente.");
        if(inventory.Entries.Any(x=>x.Required&&!x.Selected))throw new InvalidOperationException("Componente necessario escluso.");
        var roots=inventory.Entries.SelectMany(Sources).ToArray();
        // Every item needs at least one source, and all sources must lie on the scanned volume.
        if(inventory.Entries.Any(x=>!Sources(x).Any())||roots.Any(x=>!Contains(inventory.Volume,x)))throw new InvalidOperationException("Percorso fuori dal volume.");
        // Checks every pair. A duplicate path or a nested pair makes sizes count twice, so the
        // scan is rejected.
        for(int i=0;i<roots.Length;i++)for(int j=i+1;j<roots.Length;j++)if(Contains(roots[i],roots[j])||Contains(roots[j],roots[i]))throw new InvalidOperationException("Elementi sovrapposti: stima non valida.");
    }
    internal static string Exclusions(BackupInventory inventory){
        // The header and the five fixed system entries always come first.
        Validate(inventory);var values=new List<string>{"[ExclusionList]",@"\pagefile.sys",@"\hiberfil.sys",@"\swapfile.sys",@"\$Recycle.Bin",@"\System Volume Information"};
        foreach(string path in inventory.Entries.Where(x=>!x.Required&&!x.Selected).SelectMany(Sources).Concat(inventory.ManagedExclusions ?? new List<string>())){
            if(!Contains(inventory.Volume,path))throw new InvalidDataException("Esclusione fuori dal volume.");
            // The canonical volume is a prefix of the path, so for volume "D:\" the path
            // "D:\Games\X" yields "Games\X", written as "\Games\X".
            string relative=path.Substring(Canonical(inventory.Volume).Length).TrimEnd('\\');
            // An empty remainder would exclude the whole volume. Wildcard, bracket and line-break
            // characters would change the meaning of the list, so they are rejected.
            if(relative.Length==0||relative.IndexOfAny(new[]{'\r','\n','*','?','['})>=0)throw new InvalidOperationException("Esclusione non sicura.");
            values.Add(@"\"+relative);
        }
        // Duplicates are dropped without regard to case, and the text ends with a line break after
        // the last entry.
        return string.Join("\r\n",values.Distinct(StringComparer.OrdinalIgnoreCase))+"\r\n";
    }
}
}
