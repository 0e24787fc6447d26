using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Milenex {
 static class Program {
  /// <summary>
  /// Per-user folder under LocalApplicationData, so each Windows account keeps its own copy,
  /// profile and journals.
  /// </summary>
  internal static string Home{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MilenexDrive");}}
  internal static string Installed{get{return Path.Combine(Home,"MilenexDrive.exe");}}
  internal static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  /// <summary>
  /// "Local\" limits the name to this logon session and the SID keeps accounts apart; the -Show and
  /// -Quit events append to the same name.
  /// </summary>
  internal static string InstanceName{get{return @"Local\MilenexDrive-"+WindowsIdentity.GetCurrent().User.Value;}}
  internal const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run",Clsid="{01DFA195-8892-4E3B-A6E6-670E633350D3}",ClassKey=@"Software\Classes\CLSID\"+Clsid,NameSpaceKey=@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\"+Clsid;
  internal static string Protect(string value){return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));}
  // Throws CryptographicException for data protected under another Windows account.
  internal static string Unprotect(string value){return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),null,DataProtectionScope.CurrentUser));}
  // Windows' WebDAV redirector names an HTTPS share \\host@SSL[@port]\path; callers also use this as the address check.
  internal static string Unc(string url){
   Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!=Uri.UriSchemeHttps||String.IsNullOrEmpty(u.Host))throw new ArgumentException("Indirizzo del portale non valido: usa https://…");
   return @"\\"+u.Host+"@SSL"+(u.IsDefaultPort?"":"@"+u.Port)+@"\dav";
  }
  internal static void ConfigureStartup(bool enabled){
   // The path is quoted so spaces in the profile path survive the Run command. Passing false to
   // DeleteValue means an absent value does not throw.
   using(var key=Registry.CurrentUser.CreateSubKey(RunKey)){if(enabled)key.SetValue("MilenexDrive","\""+Installed+"\" --background");else key.DeleteValue("MilenexDrive",false);}
  }
  internal static WebClientState EnsureWebClient(bool interactive){return WindowsReadiness.Ensure(interactive);}
  // A delegate folder of the shell: Explorer shows "ElbeMex" in its navigation pane and opens TargetFolderPath.
  internal static void ExplorerEntry(string target){
   using(var key=Registry.CurrentUser.CreateSubKey(ClassKey)){
    key.SetValue("","ElbeMex");key.SetValue("System.IsPinnedToNameSpaceTree",1,RegistryValueKind.DWord);key.SetValue("SortOrderIndex",0x42,RegistryValueKind.DWord);
    using(var icon=key.CreateSubKey("DefaultIcon"))icon.SetValue("",Installed+",0");
    using(var server=key.CreateSubKey("InProcServer32")){server.SetValue("",@"%SystemRoot%\system32\shell32.dll",RegistryValueKind.ExpandString);server.SetValue("ThreadingModel","Both");}
    using(var instance=key.CreateSubKey("Instance")){instance.SetValue("CLSID","{0E5AAE11-A475-4c5b-AB00-C66DE400274E}");using(var bag=instance.CreateSubKey("InitPropertyBag")){bag.SetValue("Attributes",0x11,RegistryValueKind.DWord);bag.SetValue("TargetFolderPath",target);}}
    using(var folder=key.CreateSubKey("ShellFolder")){folder.SetValue("FolderValueFlags",0x28,RegistryValueKind.DWord);folder.SetValue("Attributes",unchecked((int)0xF080004D),RegistryValueKind.DWord);}
   }
   using(var space=Registry.CurrentUser.CreateSubKey(NameSpaceKey))space.SetValue("","ElbeMex");
   Native.SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
  }
  internal static void RemoveEntry(){
   // Passing false means keys that are already gone do not throw, so removing twice is harmless.
   Registry.CurrentUser.DeleteSubKeyTree(NameSpaceKey,false);Registry.CurrentUser.DeleteSubKeyTree(ClassKey,false);
   Native.SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
  }
  [STAThread] static int Main(string[] args){
   string mode=args.Length==0?"":args[0];
   if(mode=="--prepare")return WindowsReadiness.PrepareElevated();
   // The worker runs without a message loop. Its failure is logged by exception type only and
   // reported through WorkerFailed, with exit code 1.
   if(mode=="--backup-worker"){try{return BackupController.Worker(args);}catch(Exception e){WindowsReadiness.Log("backup-worker-failed",e.GetType().Name);BackupController.WorkerFailed();return 1;}}
   Application.EnableVisualStyles();
   if(mode=="--restore-dialog")return LocalRestoreForm.Open(args);
   if(mode=="--update")return Update();
   // Exit code 2 means an unknown mode or more than one argument; only "", --background and
   // --check-updates reach the single instance.
   if(args.Length>1||(mode!=""&&mode!="--background"&&mode!="--check-updates"))return 2;
   bool created;
   // This thread owns the mutex only when it created it, which is why ReleaseMutex runs only on
   // that path.
   using(var single=new Mutex(true,InstanceName,out created)){
    // A second launch only brings the running instance forward.
    if(!created){EventWaitHandle show;if(EventWaitHandle.TryOpenExisting(InstanceName+"-Show",out show))using(show)show.Set();return 0;}
    try{Application.Run(new DriveContext(mode=="--background",mode=="--check-updates"));}finally{single.ReleaseMutex();}
   }
   return 0;
  }
  // The downloaded setup is a new build of this program: it closes the running one, takes its place and starts it.
  static int Update(){
   // With no running instance there is no event, and the copy simply goes ahead.
   EventWaitHandle quit;if(EventWaitHandle.TryOpenExisting(InstanceName+"-Quit",out quit))using(quit)quit.Set();
   Directory.CreateDirectory(Home);
   // Each IOException means the old exe is still locked by the closing instance. 41 tries spaced
   // 500 ms apart wait about 20 s before giving up.
   for(int attempt=0;;attempt++){
    // When already running from Installed, nothing is copied and the loop ends.
    try{if(!String.Equals(Path.GetFullPath(Application.ExecutablePath),Path.GetFullPath(Installed),StringComparison.OrdinalIgnoreCase))File.Copy(Application.ExecutablePath,Installed,true);break;}
    catch(IOException){if(attempt==40){MessageBox.Show("Aggiornamento non riuscito: chiudi ElbeMex e riprova.","ElbeMex");return 1;}Thread.Sleep(500);}
   }
   Process.Start(new ProcessStartInfo(Installed){UseShellExecute=false});return 0;
  }
 }
}
