/*
 * Installs or updates a Windows service that runs as LocalSystem from a Program Files folder and
 * keeps its state in the machine-wide application data folder. Install first checks the caller and
 * origin, rejects reparse points and untrusted existing state, then locks both folders down with
 * explicit ACLs. Next it reconciles an RSA device key held under DPAPI in two places, one per user
 * and one per machine. It then writes the config, adjusts a system policy value and stops any
 * running service. Last, it stages the embedded binaries, registers and starts the service through
 * sc.exe, and on failure restores the backed-up binaries and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal static class DesktopServiceInstaller {
  const string Name="MilenexDesktopService";
  /// <summary>
  /// Walks from the full path up through each parent. Missing components are skipped, so the check
  /// can run before the folders are created.
  /// </summary>
  static void NoLinks(string path){for(var c=new DirectoryInfo(Path.GetFullPath(path));c!=null;c=c.Parent) if(c.Exists&&(c.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse point in service installation path");}
  /// <summary>
  /// A missing file passes; only an existing reparse point throws.
  /// </summary>
  static void PlainFile(string path){if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse point in service state");}
  /// <summary>
  /// Existing state is accepted only if the folder is owned by LocalSystem (S-1-5-18) or
  /// Administrators (S-1-5-32-544). No other SID may hold an Allow rule with any write, delete or
  /// permission-changing right, and each of the three known files must be a plain file owned by one
  /// of those two SIDs. A missing folder passes, as on a first install.
  /// </summary>
  static void TrustedState(string path){
    if(!Directory.Exists(path))return;
    var d=Directory.GetAccessControl(path);var owner=d.GetOwner(typeof(SecurityIdentifier)).Value;
    if(owner!="S-1-5-18"&&owner!="S-1-5-32-544")throw new IOException("Untrusted owner of existing service state; preserve it for explicit repair");
    const FileSystemRights unsafeRights=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
    // Inherited rules are included, so a write grant coming from a parent folder also rejects the
    // state; Deny rules are not considered.
    foreach(FileSystemAccessRule r in d.GetAccessRules(true,true,typeof(SecurityIdentifier))){
      var sid=r.IdentityReference.Value;
      if(r.AccessControlType==AccessControlType.Allow&&sid!="S-1-5-18"&&sid!="S-1-5-32-544"&&(r.FileSystemRights&unsafeRights)!=0)throw new IOException("Writable service state is not trusted");
    }
    foreach(var n in new[]{"device.json","identity.dpapi","desktop-enabled.txt"}){
      var p=Path.Combine(path,n);PlainFile(p);if(!File.Exists(p))continue;
      var f=File.GetAccessControl(p);var fileOwner=f.GetOwner(typeof(SecurityIdentifier)).Value;
      if(fileOwner!="S-1-5-18"&&fileOwner!="S-1-5-32-544")throw new IOException("Untrusted existing service state file");
    }
  }
  /// <summary>
  /// Replaces the file's ACL with a protected one: inheritance is off and inherited rules are
  /// discarded. Administrators owns the file, and LocalSystem and Administrators get full control.
  /// Program files also give read-and-execute to the Users group (S-1-5-32-545).
  /// </summary>
  static void FileAcl(string path,bool program){var a=new FileSecurity();a.SetAccessRuleProtection(true,false);a.SetOwner(new SecurityIdentifier("S-1-5-32-544"));foreach(var sid in new[]{"S-1-5-18","S-1-5-32-544"})a.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,AccessControlType.Allow));if(program)a.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),FileSystemRights.ReadAndExecute,AccessControlType.Allow));File.SetAccessControl(path,a);}
  static byte[] Embedded(string name){
    // Resources are found under a fixed prefix plus the file name, so each payload name must match
    // an embedded resource exactly.
    using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Milenex.Service."+name)){
      if(s==null)throw new IOException("Missing desktop service payload");
      using(var memory=new MemoryStream()){s.CopyTo(memory);return memory.ToArray();}
    }
  }
  /// <summary>
  /// Directory form of FileAcl, with the same owner and grants marked to inherit into subfolders
  /// and files, so contents created later pick them up.
  /// </summary>
  static void Acl(string path,bool program){var a=new DirectorySecurity();a.SetAccessRuleProtection(true,false);a.SetOwner(new SecurityIdentifier("S-1-5-32-544"));foreach(var sid in new[]{"S-1-5-18","S-1-5-32-544"})a.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));if(program)a.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(path,a);}
  /// <summary>
  /// Returns sc.exe's exit code. Standard error is read asynchronously while standard output is
  /// drained, so neither pipe can fill up and block the child before WaitForExit.
  /// </summary>
  static int Sc(string args){using(var p=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"),args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})){var e=p.StandardError.ReadToEndAsync();p.StandardOutput.ReadToEnd();p.WaitForExit();e.GetAwaiter().GetResult();return p.ExitCode;}}
  internal static void Install(string ownerSid,string origin){
    // The caller must be the account named by ownerSid and be in the Administrators role. A
    // LocalSystem caller can reach the repair path below only by passing S-1-5-18 as ownerSid.
    var actualUser=WindowsIdentity.GetCurrent();if(actualUser.User.Value!=ownerSid||!new WindowsPrincipal(actualUser).IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException("Same-account administrator required");
    // new Uri runs first, so a malformed origin throws UriFormatException before the exact
    // comparison. The reparse and trust checks run before Acl, because rewriting the ACLs would
    // otherwise hide an untrusted existing state.
    var originUri=new Uri(origin);if(origin!="https://assist-server.example/assistenza")throw new IOException("Unexpected assistance origin");var pd=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),Name);var program=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ElbeMex","Service");NoLinks(program);NoLinks(pd);TrustedState(pd);Directory.CreateDirectory(program);Acl(program,true);Directory.CreateDirectory(pd);Acl(pd,false);
    var js=new JavaScriptSerializer();var configPath=Path.Combine(pd,"device.json");var identityPath=Path.Combine(pd,"identity.dpapi");PlainFile(configPath);PlainFile(identityPath);
    // Repair as LocalSystem needs a complete existing install, because the owner and key are taken
    // from the machine state rather than from a user profile.
    bool systemRepair=actualUser.User.Value=="S-1-5-18";if(systemRepair&&(!File.Exists(configPath)||!File.Exists(identityPath)))throw new UnauthorizedAccessException("SYSTEM maintenance requires an existing trusted desktop installation");
    if(File.Exists(configPath)){
      var existing=js.Deserialize<Dictionary<string,object>>(File.ReadAllText(configPath));
      // In repair the stored owner, normalised through SecurityIdentifier, replaces the passed
      // one. In a normal install a different stored owner blocks the install.
      if(systemRepair){if(Convert.ToString(existing["origin"])!=origin)throw new IOException("Existing service origin differs; preserve installation");ownerSid=new SecurityIdentifier(Convert.ToString(existing["owner_sid"])).Value;}
      else if(Convert.ToString(existing["owner_sid"])!=ownerSid)throw new UnauthorizedAccessException("Desktop service already belongs to another Windows account");}
    byte[] servicePrivate=null;
    if(systemRepair){
      if(new FileInfo(identityPath).Length>32768)throw new IOException("Device identity size limit");
      // Decrypting with machine scope and loading the XML proves the stored key is readable; the
      // bytes are cleared straight after and not reused.
      servicePrivate=ProtectedData.Unprotect(File.ReadAllBytes(identityPath),null,DataProtectionScope.LocalMachine);
      try{using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(Encoding.UTF8.GetString(servicePrivate));}}
      finally{Array.Clear(servicePrivate,0,servicePrivate.Length);}
    }
    // Path to the per-user key copy, which is never read during repair.
    var userIdentityPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MilenexAssistance","identity.dpapi");
    if(!systemRepair)PlainFile(userIdentityPath);
    if(!systemRepair&&File.Exists(userIdentityPath)&&new FileInfo(userIdentityPath).Length>32768)throw new IOException("Device identity size limit");
    byte[] identity=null;
    try{
      if(!systemRepair&&File.Exists(userIdentityPath)){
        try{identity=ProtectedData.Unprotect(File.ReadAllBytes(userIdentityPath),null,DataProtectionScope.CurrentUser);}
        catch(CryptographicException){
          if(!File.Exists(configPath)||!File.Exists(identityPath)||new FileInfo(identityPath).Length>32768)throw;
          var existing=js.Deserialize<Dictionary<string,object>>(File.ReadAllText(configPath));
          if(Convert.ToString(existing["origin"])!=origin||Convert.ToString(existing["owner_sid"])!=ownerSid)throw;
          var servicePublic=ProtectedData.Unprotect(File.ReadAllBytes(identityPath),null,DataProtectionScope.LocalMachine);
          try{
            using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(Encoding.UTF8.GetString(servicePublic));if(rsa.PublicOnly)throw new IOException("Service identity incomplete");}
          }finally{Array.Clear(servicePublic,0,servicePublic.Length);}
        }
      }
      else if(!File.Exists(identityPath)){
        // With neither copy present, a new 2048-bit key pair becomes the user copy. If only the
        // machine copy exists, identity stays null and that copy is kept as it is.
        using(var rsa=new RSACryptoServiceProvider(2048)){rsa.PersistKeyInCsp=false;identity=Encoding.UTF8.GetBytes(rsa.ToXmlString(true));}
        Directory.CreateDirectory(Path.GetDirectoryName(userIdentityPath));
        File.WriteAllBytes(userIdentityPath,ProtectedData.Protect(identity,null,DataProtectionScope.CurrentUser));
      }
      // Loading the XML throws on a malformed user key before it can be copied to the machine
      // store.
      if(identity!=null){using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(Encoding.UTF8.GetString(identity));}}
      // With both copies present, their public halves must match; with only the user copy, it is
      // written to the machine store.
      if(identity!=null&&File.Exists(identityPath)){
        var servicePublic=ProtectedData.Unprotect(File.ReadAllBytes(identityPath),null,DataProtectionScope.LocalMachine);
        try{if(!SamePublic(servicePublic,identity))throw new IOException("Service and user device identities differ; preserve both and repair association explicitly");}
        finally{Array.Clear(servicePublic,0,servicePublic.Length);}
      }else if(identity!=null)File.WriteAllBytes(identityPath,ProtectedData.Protect(identity,null,DataProtectionScope.LocalMachine));
    }finally{if(identity!=null)Array.Clear(identity,0,identity.Length);} 
    // device.json is rewritten on every run. identity.dpapi exists on each path that reaches this
    // point, so both state files get the private ACL.
    File.WriteAllText(configPath,js.Serialize(new{origin=origin,owner_sid=ownerSid,version="1.5.35.0"}));FileAcl(configPath,false);FileAcl(identityPath,false);
    object oldEnabled;string backup;
    // The 64-bit view is opened explicitly, so the value lands there whatever the process bitness.
    using(RegistryKey hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)){
      using(RegistryKey k=hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")){
        oldEnabled=k.GetValue("SoftwareSASGeneration");
        // The first recorded value is kept on later runs, so the backup always shows the state
        // from before any change.
        backup=Path.Combine(pd,"sas-policy-before.json");if(!File.Exists(backup))File.WriteAllText(backup,js.Serialize(new{existed=oldEnabled!=null,value=oldEnabled}));
        // 1 and 3 are left as they are, and 2 becomes 3. A missing value, 0, or any other value
        // becomes 1.
        int old=oldEnabled==null?0:Convert.ToInt32(oldEnabled);if(old!=1&&old!=3)k.SetValue("SoftwareSASGeneration",old==2?3:1,RegistryValueKind.DWord);
      }
    }
    bool existedService=false;
    // Reading Status throws InvalidOperationException when no such service exists. existedService
    // is set only after that read, so the catch can tell a missing service from a failed stop.
    using(ServiceController current=new ServiceController(Name))
    try{
      var currentStatus=current.Status;existedService=true;
      if(currentStatus!=ServiceControllerStatus.Stopped){
        // A service that is not stopped is queried first, and the update is refused while the
        // returned active flag is true.
        var desktopStatus=DesktopServiceControl.Call("status");if(Convert.ToBoolean(desktopStatus["active"]))throw new IOException("Aggiornamento assistenza rinviato: desktop remoto in uso");
        current.Stop();current.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(20));
      }
    }catch(InvalidOperationException ex){if(existedService)throw new IOException("Cannot stop previous desktop service",ex);}

    // previous is the backup File.Replace leaves beside the executable; the catch block rolls back
    // only if it exists.
    string exe=Path.Combine(program,"Milenex-Desktop-Service.exe");string previous=exe+".previous";
    try{
      foreach(var fileName in new[]{"Milenex-Desktop-Service.exe","Interop.RDPCOMAPILib.dll"}){
        // Each payload is written to a .new file and then swapped in, so the live file is replaced
        // only after the full write has succeeded.
        string final=fileName=="Milenex-Desktop-Service.exe"?exe:Path.Combine(program,fileName);string staged=final+".new";
        PlainFile(final);PlainFile(staged);PlainFile(final+".previous");
        File.WriteAllBytes(staged,Embedded(fileName));
        // Attributes are reset to Normal because File.Replace fails on read-only files. With no
        // existing file, the staged copy is simply renamed.
        if(File.Exists(final)){File.SetAttributes(final,FileAttributes.Normal);if(File.Exists(final+".previous"))File.SetAttributes(final+".previous",FileAttributes.Normal);File.Replace(staged,final,final+".previous");}else File.Move(staged,final);
        FileAcl(final,true);
      }
      // The executable path is wrapped in escaped quotes, so sc.exe stores a quoted path and the
      // space in Program Files does not split it.
      string create=" binPath= \"\\\""+exe+"\\\"\" start= auto obj= LocalSystem";
      // An existing service is reconfigured, otherwise it is created; both ways it starts
      // automatically as LocalSystem.
      if(Sc((existedService?"config ":"create ")+Name+create)!=0)throw new IOException("Service registration failed");
      // Restarts after 3, 5 and then 10 seconds on successive failures, and the failure count
      // resets after 86400 seconds, one day.
      if(Sc("failure "+Name+" reset= 86400 actions= restart/3000/restart/5000/restart/10000")!=0)throw new IOException("Service recovery policy failed");
      // An existing marker file is kept, but its ACL is reset on each run.
      var enabled=Path.Combine(pd,"desktop-enabled.txt");if(!File.Exists(enabled))File.WriteAllText(enabled,"enabled");FileAcl(enabled,false);
      using(ServiceController sc=new ServiceController(Name)){sc.Start();sc.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(15));}
      // The receipt is written only after the service reached Running within 15 seconds, so
      // service_running is always true here.
      File.WriteAllText(Path.Combine(pd,"install-receipt.json"),js.Serialize(new{
        version="1.5.35.0",
        installed_at=DateTime.UtcNow.ToString("o"),
        service_running=true,
        legacy_guard_present=LegacyDesktopGuard.Present(ownerSid),
        lan_service_running=false}));
    }
    catch
    {
      // Only a service created in this run is disabled; a service that existed before stays
      // registered.
      if(!existedService)Sc("config "+Name+" start= disabled");
      // The DLL is restored from its own backup when one exists, and a service that existed before
      // is restarted. Errors here are swallowed, so throw passes the original exception to the
      // caller.
      if(File.Exists(previous)){
        try{File.Copy(previous,exe,true);string dll=Path.Combine(program,"Interop.RDPCOMAPILib.dll");if(File.Exists(dll+".previous"))File.Copy(dll+".previous",dll,true);if(existedService){using(ServiceController sc=new ServiceController(Name))sc.Start();}}catch{}
      }
      throw;
    }
  }
  /// <summary>
  /// Compares only the public parameters, so a private copy and a public-only copy of the same key
  /// count as equal.
  /// </summary>
  static bool SamePublic(byte[] a,byte[] b){using(var p=new RSACryptoServiceProvider()){using(var q=new RSACryptoServiceProvider()){p.PersistKeyInCsp=q.PersistKeyInCsp=false;p.FromXmlString(Encoding.UTF8.GetString(a));q.FromXmlString(Encoding.UTF8.GetString(b));return p.ToXmlString(false)==q.ToXmlString(false);}}}
}
