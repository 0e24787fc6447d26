/*
 * Holds the account form that checks the portal address, user name and password against the
 * portal's desktop status endpoint over HTTPS with Basic authentication, saves the profile with
 * the password protected, and maps the account's share as a Windows network connection with an
 * Explorer entry. Once the profile has a secret, EnsureSync builds one DesktopSync per account
 * identity and a BackupAgent bound to it. Timers refresh the quota every 30 s, run sync every 5
 * minutes and poll backups every 15 s. Closures made for backup work capture the DesktopSync that
 * was current when they were built and compare it by reference with the live field, so work for a
 * replaced account stops; accountGeneration does the same for quota replies. Disconnect tears all
 * of this down and clears the stored secret.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Milenex {
 class DriveForm : Form {
  TextBox url=new TextBox(),user=new TextBox(),password=new TextBox();
  CheckBox remember=new CheckBox();
  Label status=new Label(),quota=new Label();
  ProgressBar bar=new ProgressBar();
  Button connect=new MilenexButton(),checkWindows=new MilenexButton(),open=new MilenexButton(),disconnect=new MilenexButton(),copy=new MilenexButton();
 Profile profile=new Profile();
 string Config{get{return Path.Combine(Program.Home,"profile.json");}}
 /// <summary>
 /// UNC of the connection this form made itself; null means none. OwnConnection compares it with
 /// the current target, and it is set only after a successful mapping.
 /// </summary>
 string connectedResource;
 /// <summary>
 /// syncIdentity is the account key plus protected secret that desktopSync was built for;
 /// EnsureSync rebuilds whenever the current profile gives a different string.
 /// </summary>
 DesktopSync desktopSync;string syncIdentity="";
 readonly System.Windows.Forms.Timer quotaTimer=new System.Windows.Forms.Timer();
 readonly System.Windows.Forms.Timer syncTimer=new System.Windows.Forms.Timer();
 /// <summary>
 /// Guards against overlapping RefreshQuota calls from the timer, Shown and sync Changed events.
 /// </summary>
 bool quotaBusy;
 /// <summary>
 /// Incremented on every sync rebuild and on Disconnect; RefreshQuota captures it before its
 /// request and drops a reply if it has changed.
 /// </summary>
 int accountGeneration;
 BackupAgent backupAgent;
 /// <summary>
 /// Replaced by each StartBackupAgent; StopBackupAgent cancels the current one, so calls made by
 /// the old agent see a cancelled token.
 /// </summary>
 CancellationTokenSource backupCancel=new CancellationTokenSource();
 readonly System.Windows.Forms.Timer backupTimer=new System.Windows.Forms.Timer();
 readonly BackupPowerObservation powerObservation=new BackupPowerObservation();
 BackupPowerPrompt powerPrompt;
 /// <summary>
 /// Throttles the reconnect branch of CheckTunnelRoute to at most one attempt every 30 seconds.
 /// </summary>
 DateTime nextConnectionRecovery=DateTime.MinValue;
 /// <summary>
 /// Set on an HTTP 401 or 403 reply; it blocks automatic reconnects until a manual Connect or a
 /// later successful authentication clears it.
 /// </summary>
 bool recoveryCredentialsRejected;
  public DriveForm() {
   Text="ElbeMex · Il tuo archivio";
   ClientSize=new Size(550,660);MinimumSize=new Size(566,700);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(16,24,34);ForeColor=Color.FromArgb(231,239,247);Font=new Font("Segoe UI",11);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   var logo=new PictureBox{Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(30,25,48,48)};Controls.Add(logo);
   AddLabel("ElbeMex",92,23,280,43,23,true);
   var settingsButton=new MilenexButton{Text="Impostazioni",Bounds=new Rectangle(392,28,128,36),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(24,55,75),ForeColor=ForeColor};
   Controls.Add(settingsButton);settingsButton.Click+=(s,e)=>OpenSettings();
   AddLabel("Il tuo spazio personale in Esplora file",30,85,265,35,10,false);
   var assistance=new MilenexButton{Text="Assistenza remota",Bounds=new Rectangle(310,85,210,35)};Controls.Add(assistance);assistance.Click+=(s,e)=>AssistanceChooser.Open(this);
   AddField("Indirizzo del portale",url,132);AddField("Email o nome utente web",user,207);AddField("Password",password,282);password.UseSystemPasswordChar=true;password.Width=440;
   var eye=new EyeButton{Bounds=new Rectangle(480,282,40,32),AccessibleName="Mostra password",FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(31,45,60),ForeColor=Color.FromArgb(110,198,235)};eye.FlatAppearance.BorderSize=0;Controls.Add(eye);eye.Click+=delegate{password.UseSystemPasswordChar=!password.UseSystemPasswordChar;eye.Hidden=password.UseSystemPasswordChar;eye.AccessibleName=eye.Hidden?"Mostra password":"Nascondi password";eye.Invalidate();};
   AddLabel("In Esplora file: ElbeMex con la nostra icona",30,335,490,32,11,false);
   remember.Text="Ricollega all’accesso a Windows";remember.Bounds=new Rectangle(30,375,480,30);Controls.Add(remember);
   connect.Text="Collega ElbeMex";connect.Bounds=new Rectangle(30,415,238,43);connect.BackColor=Color.FromArgb(17,139,202);connect.FlatStyle=FlatStyle.Flat;Controls.Add(connect);
   connect.Click+=async(s,e)=>await Connect(false);
   checkWindows.Text="Controlla Windows";checkWindows.Bounds=new Rectangle(282,415,238,43);Controls.Add(checkWindows);
   checkWindows.Click+=async(s,e)=>await CheckWindows();
   open.Text="Apri i miei file";open.Bounds=new Rectangle(30,470,238,39);Controls.Add(open);
   open.Click+=delegate{if(OwnConnection())try{OpenArchive();}catch(IOException ex){status.Text=ex.Message;}else MessageBox.Show("Collega prima il tuo archivio.");};
   disconnect.Text="Disconnetti";disconnect.Bounds=new Rectangle(282,470,238,39);Controls.Add(disconnect);disconnect.Click+=delegate{Disconnect();};
   copy.Text="Riprendi copia";copy.Bounds=new Rectangle(30,520,238,39);Controls.Add(copy);copy.Click+=delegate{ToggleCopy();};
   var backup=new MilenexButton{Text="Backup del PC",Bounds=new Rectangle(282,520,238,39)};Controls.Add(backup);backup.Click+=delegate{OpenBackup();};
   quota.Bounds=new Rectangle(30,570,490,25);Controls.Add(quota);bar.Bounds=new Rectangle(30,599,490,9);Controls.Add(bar);status.Bounds=new Rectangle(30,617,490,38);status.Font=new Font("Segoe UI",9);Controls.Add(status);
   // A missing file keeps the default Profile; an unreadable one also keeps it and only reports it
   // in the status line.
   if(File.Exists(Config)) { try { profile=Program.Json.Deserialize<Profile>(File.ReadAllText(Config)); } catch { status.Text="Profilo non leggibile. Inserisci nuovamente le credenziali."; } }
   url.Text=profile.Url;user.Text=profile.User;remember.Checked=profile.Reconnect;
   // If the stored secret cannot be unprotected, the password box stays empty and the user is
   // asked to type it again.
   if(!String.IsNullOrEmpty(profile.Secret)){try{password.Text=Program.Unprotect(profile.Secret);}catch{status.Text="Password da reinserire su questo account Windows.";}}
   // Re-registers startup on every launch while reconnecting at Windows logon is on.
   if(profile.Reconnect)Program.ConfigureStartup(true);
   quotaTimer.Interval=30000;
   // The quota is polled only while the panel is visible or sync is enabled, so a hidden idle form
   // makes no requests.
   quotaTimer.Tick+=async(s,e)=>{if(Visible||(desktopSync!=null&&desktopSync.Enabled))await RefreshQuota();};
   quotaTimer.Start();
   // Calls EnsureSync first so profile changes are picked up before the periodic non-forced run.
   syncTimer.Interval=300000;syncTimer.Tick+=(s,e)=>{EnsureSync();if(desktopSync!=null)desktopSync.Run(false);};syncTimer.Start();
   EnsureSync();RefreshCopyButton();
   Shown+=async(s,e)=>{await RefreshQuota();if(desktopSync!=null)desktopSync.Run(false);};
   // Polls only when an agent exists and the sync has a token; the token passed belongs to the
   // current backupCancel, so a stopped agent's poll is cancelled.
   backupTimer.Interval=15000;backupTimer.Tick+=async(s,e)=>{if(backupAgent!=null&&desktopSync!=null&&!String.IsNullOrEmpty(desktopSync.Snapshot().Token))await backupAgent.Poll(backupCancel.Token);};backupTimer.Start();
   Disposed+=delegate{StopBackupAgent();backupTimer.Dispose();quotaTimer.Dispose();syncTimer.Dispose();if(desktopSync!=null)desktopSync.Dispose();};
  }
 /// <summary>
 /// Cancels first, then drops the agent, so work already running sees cancellation.
 /// </summary>
 void StopBackupAgent(){backupCancel.Cancel();backupAgent=null;}
 /// <summary>
 /// Wires a BackupAgent to delegates bound to source. Every delegate that reaches the account
 /// checks that source is still the live desktopSync and throws otherwise. lifetime keeps this
 /// agent's own token source, so a later replacement of backupCancel does not change the token used
 /// by these calls.
 /// </summary>
 void StartBackupAgent(DesktopSync source){
  backupCancel=new CancellationTokenSource();var lifetime=backupCancel;
  var transfer=new BackupTransfer(profile.Url,delegate{if(!ReferenceEquals(source,desktopSync))throw new InvalidOperationException("Account cambiato.");return Program.Unprotect(source.Snapshot().Token);},false,null);
  var key=SyncStorage.Key(profile.Url,profile.User);var plan=Path.Combine(Program.Home,"backup-plan-"+key+".json");
  string origin=profile.Url,username=profile.User;
  Func<string,object,Dictionary<string,object>> caller=delegate(string path,object body){return transfer.Call(path,body,lifetime.Token);};
  Func<CancellationToken,BackupInventory> scan=delegate(CancellationToken ct){return ScanBackupPlan(plan,ct);};
  Action<BackupInventory> saveInventory=delegate(BackupInventory inventory){if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();SyncStorage.Write(plan,inventory);};
  Func<Dictionary<string,object>,CancellationToken,Action<Dictionary<string,object>>,Dictionary<string,object>> runBackup=delegate(Dictionary<string,object> request,CancellationToken ct,Action<Dictionary<string,object>> pushLocal){if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();return BackupController.Remote(origin,username,source.Snapshot().DeviceId,plan,Path.Combine(Program.Home,"backup-destination-"+key+".json"),request,ct,pushLocal);};
  // The account check runs twice: once before marshalling and again on the UI thread, because the
  // account can change while Invoke waits.
  Action<string> beforeRecover=delegate(string image){if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();Invoke((Action)delegate{if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();LocalRestoreForm.Launch(key,image);});};
  backupAgent=new BackupAgent(caller,scan,Path.Combine(Program.Home,"backup-requests-"+key+".json"),saveInventory,runBackup,beforeRecover) { Enabled=true };
 }
 /// <summary>
 /// Returns null when no plan file exists; otherwise validates the plan and throws
 /// InvalidDataException if it was made for a volume other than the system volume.
 /// </summary>
 static BackupInventory SavedBackupPlan(string path){
  if(!File.Exists(path))return null;BackupInventory inventory=SyncStorage.Read<BackupInventory>(path);
  BackupPlanner.Validate(inventory);if(!String.Equals(BackupPlanner.Canonical(inventory.Volume),BackupPlanner.Canonical(Path.GetPathRoot(Environment.SystemDirectory)),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Il piano salvato appartiene a un altro volume.");
  return inventory;
 }
 /// <summary>
 /// Scans the system volume with a 90-second limit and keeps the choices from any saved plan. The
 /// shared BackupFeedback scan state is set to scanning, then to complete or attention; Scanning is
 /// reset in finally, and errors are rethrown after being marked.
 /// </summary>
 static BackupInventory ScanBackupPlan(string path,CancellationToken ct){
  BackupFeedback.Scanning=true;BackupFeedback.ScanState="scanning";BackupFeedback.Set("Analisi delle cartelle in corso",0,0);
  try{var inventory=BackupPlanner.Discover(Path.GetPathRoot(Environment.SystemDirectory),ct,TimeSpan.FromSeconds(90),null,null);
   inventory.KeepChoices(SavedBackupPlan(path));BackupFeedback.ScanState="scan_complete";BackupFeedback.Set("Calcolo spazio terminato",100,100);return inventory;
  }catch{BackupFeedback.ScanState="attention";BackupFeedback.Set("Scansione non completata · apri Backup del PC",0,0);throw;}finally{BackupFeedback.Scanning=false;}
 }
 /// <summary>
 /// Returns status text for the current backup and publishes the same state to the portal. Scan
 /// feedback wins while a scan runs, or when there is no job but a scan state is left over; with
 /// neither, it returns null.
 /// </summary>
 internal string BackupStatus(){
  if(String.IsNullOrEmpty(profile.Secret)||desktopSync==null)return null;
  // The URL is normalised to one trailing slash before building the key.
  string key=SyncStorage.Key(profile.Url.TrimEnd('/')+"/",profile.User);
  DesktopSync source=desktopSync;
  BackupJob job=BackupController.Snapshot(key);
  var transfer=new BackupTransfer(profile.Url,delegate{if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();return Program.Unprotect(source.Snapshot().Token);},false,null);
  if(BackupFeedback.Scanning||(job==null&&!String.IsNullOrEmpty(BackupFeedback.ScanState))){
   BackupController.Publish(transfer,new Dictionary<string,object>{{"id",source.Snapshot().DeviceId},{"phase",BackupFeedback.ScanState},{"message",BackupFeedback.Message},{"done",BackupFeedback.Done},{"total",BackupFeedback.Total}});
   return BackupFeedback.Text;
  }
  if(job==null)return null;
  BackupController.Publish(transfer,BackupController.Activity(job));return BackupController.Status(job);
 }
 /// <summary>
 /// Shows at most one power prompt at a time. Observe decides whether the current job and choice
 /// call for a prompt. The choice is then consumed, and the prompt's predicate checks again when it
 /// acts that the form is alive, the account is unchanged, the job is still eligible and the choice
 /// is still consumed.
 /// </summary>
 internal void CheckBackupPower(){
  if(String.IsNullOrEmpty(profile.Secret)||desktopSync==null||(powerPrompt!=null&&!powerPrompt.IsDisposed))return;
  string account=SyncStorage.Key(profile.Url.TrimEnd('/')+"/",profile.User),owner=WindowsIdentity.GetCurrent().User.Value;
  BackupJob job=BackupController.Snapshot(account);BackupPowerChoice selection=BackupPower.Read(account);
  if(!powerObservation.Observe(job,selection,account,owner))return;
  BackupPower.Consume(account,selection);
  powerPrompt=new BackupPowerPrompt(delegate{
   BackupJob current=BackupController.Snapshot(account);BackupPowerChoice latest=BackupPower.Read(account);
   return !IsDisposed&&desktopSync!=null&&account==SyncStorage.Key(profile.Url.TrimEnd('/')+"/",profile.User)&&BackupPower.Eligible(current,latest,account,owner)&&latest.Consumed;
  },BackupPower.Shutdown);
  // Each prompt adds its own handler, and each handler disposes whichever prompt the field then
  // holds.
  powerPrompt.Show();Disposed+=delegate{if(powerPrompt!=null)powerPrompt.Dispose();};
 }
 internal bool Connected{get{return OwnConnection();}}
 internal event Action StateChanged;
 /// <summary>
 /// Brings the form back to the taskbar and front, then refreshes the quota; async void, so callers
 /// do not wait.
 /// </summary>
 internal async void ShowPanel() {
  ShowInTaskbar=true;Show();WindowState=FormWindowState.Normal;Activate();await RefreshQuota();
 }
 /// <summary>
 /// Opens Explorer when the form's own connection is up; on a bad target path, or with no
 /// connection, it shows the panel instead.
 /// </summary>
 internal void OpenFromTray(){if(OwnConnection())try{OpenArchive();}catch(IOException ex){status.Text=ex.Message;ShowPanel();}else ShowPanel();}
 /// <summary>
 /// Without a password it only reports and notifies listeners; otherwise it connects quietly and
 /// starts a sync run.
 /// </summary>
 internal async Task AutoReconnect(){
  if(String.IsNullOrEmpty(password.Text)){status.Text="Apri il pannello e collega il tuo archivio.";if(StateChanged!=null)StateChanged();return;}
  await Connect(true);EnsureSync();if(desktopSync!=null)desktopSync.Run(false);
 }
 void AddLabel(string text,int x,int y,int w,int h,int size,bool bold){Controls.Add(new Label{Text=text,Bounds=new Rectangle(x,y,w,h),Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular)});}
 void AddField(string label,TextBox field,int y){AddLabel(label,30,y-28,490,25,11,false);field.Bounds=new Rectangle(30,y,490,32);field.BackColor=Color.FromArgb(31,45,60);field.ForeColor=ForeColor;field.BorderStyle=BorderStyle.FixedSingle;Controls.Add(field);}
 /// <summary>
 /// Returns while a Connect is running (connect disabled). At most every 30 s it forgets the
 /// connection if Windows readiness reports the service is not running, then reconnects quietly if
 /// allowed and credentials were not rejected. With a live connection, a tunnel for this device
 /// whose data origin differs from the stored TransportOrigin triggers a quiet Connect to remap
 /// onto the new route.
 /// </summary>
 internal async void CheckTunnelRoute() {
  if(!connect.Enabled||desktopSync==null)return;
  if(DateTime.UtcNow>=nextConnectionRecovery){
   nextConnectionRecovery=DateTime.UtcNow.AddSeconds(30);
   if(OwnConnection()&&!WindowsReadiness.Read().Running)connectedResource=null;
   if((!OwnConnection())&&profile.Reconnect&&!recoveryCredentialsRejected&&!String.IsNullOrEmpty(profile.Secret)){await Connect(true);return;}
  }
  if(!OwnConnection())return;
  TunnelState tunnel=ProtectedTunnel.Read();SyncConfig snapshot=desktopSync.Snapshot();
  if(tunnel.Device!=snapshot.DeviceId||(tunnel.State!="connected"&&tunnel.State!="direct_https"))return;
  string route;
  try{route=TunnelPlan.DataOrigin(tunnel.Origin);}catch{return;}
  if(!String.Equals(profile.TransportOrigin,route,StringComparison.OrdinalIgnoreCase))await Connect(true);
 }
 /// <summary>
 /// Compares against the tunnel origin if one is stored, else the typed address; any exception,
 /// such as an address Unc rejects, counts as not connected.
 /// </summary>
 private bool OwnConnection(){try{return Native.SameResource(connectedResource,Program.Unc(String.IsNullOrEmpty(profile.TransportOrigin)?url.Text:profile.TransportOrigin));}catch{return false;}}
 async Task CheckWindows() {
  // Disabling connect also blocks Connect and CheckTunnelRoute while the check runs; finally
  // re-enables both buttons.
  if(!connect.Enabled)return;connect.Enabled=false;checkWindows.Enabled=false;RefreshCopyButton();
  status.Text="Controllo dei servizi Windows…";
  try {
   WebClientState state=await Task.Run(delegate{return Program.EnsureWebClient(true);});
   status.Text=state.Summary();
   MessageBox.Show(this,state.Summary()+"\n\nRegistro diagnostico: "+WindowsReadiness.LogPath,"Controllo Windows",MessageBoxButtons.OK,MessageBoxIcon.Information);
  } catch(Exception ex){status.Text=ex.Message;MessageBox.Show(this,ex.Message+"\n\nRegistro diagnostico: "+WindowsReadiness.LogPath,"Controllo Windows",MessageBoxButtons.OK,MessageBoxIcon.Warning);} finally { connect.Enabled=true;checkWindows.Enabled=true;RefreshCopyButton(); }
 }
 /// <summary>
 /// Reads the mapped folder path from the registry and requires it to sit under the expected folder
 /// of the current UNC and end in the PC folder; otherwise it throws IOException, which both
 /// callers show in the status line.
 /// </summary>
 void OpenArchive() {
  string path; using(var key=Registry.CurrentUser.OpenSubKey(Program.ClassKey+@"\Instance\InitPropertyBag")) path=key==null?"":Convert.ToString(key.GetValue("TargetFolderPath"));
  string unc=Program.Unc(String.IsNullOrEmpty(profile.TransportOrigin)?profile.Url:profile.TransportOrigin);
  if(!path.StartsWith(unc+@"\ElbeMex\",StringComparison.OrdinalIgnoreCase)||!path.EndsWith(@"\Drive PC",StringComparison.OrdinalIgnoreCase)) throw new IOException("Spazio PC non ancora collegato.");
  Process.Start("explorer.exe","\""+path+"\"");
 }
 /// <summary>
 /// Runs on a worker thread. It polls the tunnel state every 300 ms for up to 55 s until it names
 /// this device with a usable or not-ready state, and returns silently on timeout.
 /// </summary>
 void WaitForTunnel(){
  DateTime deadline=DateTime.UtcNow.AddSeconds(55);
  while(DateTime.UtcNow<deadline){
   TunnelState tunnel=ProtectedTunnel.Read();
   if(tunnel.Device==desktopSync.Snapshot().DeviceId&&(tunnel.State=="connected"||tunnel.State=="direct_https"||tunnel.State=="not_ready"))return;
   Thread.Sleep(300);
  }
 }
  /// <summary>
  /// Quiet mode is the automatic path: it does not rebuild or save the profile from the text boxes,
  /// does not release old drive letters and does not open Explorer.
  /// </summary>
  internal async Task Connect(bool quiet) {
   if(!connect.Enabled)return;
   // Credential cooldown is only for non-interactive automatic foreground checks.
   // The user's manual Connect action must clear it and attempt once immediately.
   if(!quiet)recoveryCredentialsRejected=false;
   connect.Enabled=false;checkWindows.Enabled=false;RefreshCopyButton();status.Text="Verifica account e collegamento…";
   string address=url.Text.Trim().TrimEnd('/')+"/";string username=user.Text.Trim();string secret=password.Text;
   bool httpsReady=false;
   try{
    // Unc is called first so an unusable address fails before any network call.
    string unc=Program.Unc(address);
    if(String.IsNullOrWhiteSpace(username)||secret.Length==0)throw new Exception("Inserisci email e password del tuo account web approvato.");
    var auth=await Task.Run(delegate{
     // Redirects are not followed; a 4xx or 5xx reply surfaces as the WebException handled below.
     var request=(HttpWebRequest)WebRequest.Create(address+"api/desktop/status");request.Timeout=20000;request.AllowAutoRedirect=false;request.Headers["Authorization"]="Basic "+Convert.ToBase64String(Encoding.UTF8.GetBytes(username+":"+secret));
     using(WebResponse r=request.GetResponse()) using(var read=new StreamReader(r.GetResponseStream())) return Program.Json.Deserialize<Dictionary<string,object>>(read.ReadToEnd());
    });
    WindowsReadiness.Log("account-https","authenticated");recoveryCredentialsRejected=false;connectedResource=null;
    // Only a manual connect builds a new profile from the fields.
    if(!quiet)profile=new Profile{Url=address,User=username,Reconnect=remember.Checked,Secret=Program.Protect(secret)};
    EnsureSync();if(desktopSync==null)throw new Exception("Impostazioni PC non disponibili.");
    // EnsureSpace returns the device id; an empty one aborts with a retry-later message.
    string device=await desktopSync.EnsureSpace(!quiet);if(String.IsNullOrEmpty(device))throw new Exception("Spazio PC in preparazione. Riprova tra poco.");
    // The profile is saved before mapping, and httpsReady marks the HTTPS part as done, so a later
    // mapping failure is reported as copy still being available.
    if(!quiet){Directory.CreateDirectory(Program.Home);File.WriteAllText(Config,Program.Json.Serialize(profile));}
    Program.ConfigureStartup(profile.Reconnect);ApplyQuota(auth);httpsReady=true;
    // Starting the tunnel is optional; its failures are logged by exception type only, and the
    // code goes on with whatever origin DataOrigin returns.
    if(ConnectivityInstaller.Ready()) {
      status.Text="Preparo il collegamento protetto…";
      try { ConnectivityInstaller.Start(); await Task.Run(new Action(WaitForTunnel)); }
      catch(Exception tex) { WindowsReadiness.Log("tunnel-start",tex.GetType().Name); }
    }
    // TransportOrigin is updated in memory even in quiet mode; it is written to disk only on a
    // manual connect.
    string origin=ProtectedTunnel.DataOrigin(address,desktopSync.Snapshot().DeviceId);profile.TransportOrigin=origin;
    unc=Program.Unc(origin);
    status.Text="Controllo dei servizi Windows…";
     await Task.Run(delegate{Program.EnsureWebClient(!quiet);});
    // Old mappings of both the tunnel UNC and the direct address UNC are gathered without
    // duplicates; quiet mode empties the list, so automatic reconnects never release letters.
    var legacy=Native.LegacyMappings(unc);foreach(string item in Native.LegacyMappings(Program.Unc(address))) if(!legacy.Contains(item))legacy.Add(item);if(quiet)legacy.Clear();
    var migrated=new List<string>();var cachedLocal=new HashSet<string>();var original=new Dictionary<string,string>();
    try {
     // For each letter it records whether it was persistent (a Network registry key exists) and
     // its remote path, then cancels it without forcing. A letter joins migrated only after it is
     // released, so a refusal aborts before anything else changes.
     foreach(string item in legacy) { using(var di=Registry.CurrentUser.OpenSubKey(@"Network\"+item)){if(di!=null)cachedLocal.Add(item);} original[item]=Native.Mapped(item); int rc=Native.WNetCancelConnection2(item+':',1,false); if(rc!=0) throw new Exception("Chiudi le finestre e i file di "+item+": e riprova. Il vecchio collegamento non è stato forzato (errore "+rc+")."); migrated.Add(item);} 
      int rcOld=await Task.Run(delegate{return Native.WNetAddConnection2(Native.ResourceFor(unc),secret,username,4);});
      // One retry after 750 ms, only for codes RetryWindowsConnection accepts.
      WindowsReadiness.Log("windows-connect","code="+rcOld);if(WindowsReadiness.RetryWindowsConnection(rcOld)){rcOld=await Task.Run(delegate{Thread.Sleep(750);return Native.WNetAddConnection2(Native.ResourceFor(unc),secret,username,4);});WindowsReadiness.Log("windows-connect-retry","code="+rcOld);}
      // On failure a DAV probe with the same credentials feeds the error message.
      if(rcOld!=0){int probe=await Task.Run(delegate{return WindowsReadiness.ProbeDav(address,username,secret);});WindowsReadiness.RecordState("windows-connect-failed",WindowsReadiness.Read());throw new Exception(WindowsReadiness.ConnectionFailure(rcOld,probe));}
    } catch(Exception ex) {
     var failed=new List<string>();
     // Rollback: letters released above are re-added to the share each one held. Letters that were
     // persistent get flag 1. Any letter that cannot be restored is listed in the error.
     foreach(string item in migrated) { Native.Resource old=new Native.Resource(); old.LocalName=item+':';old.RemoteName=original[item]; int rcOld=Native.WNetAddConnection2(old,secret,username,cachedLocal.Contains(item)?1:0); if(rcOld!=0)failed.Add(item+": (errore "+rcOld+")"); }
     // When every letter is restored, the original exception is rethrown unchanged.
     if(failed.Count>0)throw new Exception(ex.Message+" Ricollega il precedente archivio: "+String.Join(", ",failed));throw;
    }
    connectedResource=unc;
    // Slashes in the device id become backslashes, e.g. "a/b" becomes "a\b" under the UNC.
    Program.ExplorerEntry(unc+"\\"+device.Replace('/','\\'));
    // Icons are cleaned only for letters that were actually released.
    foreach(string item in migrated)Native.CleanLegacyIcon(item);
    if(!quiet){Directory.CreateDirectory(Program.Home);File.WriteAllText(Config,Program.Json.Serialize(profile));}
    // Saved a second time so the file holds the new TransportOrigin.
    Program.ConfigureStartup(profile.Reconnect);ApplyQuota(auth);EnsureSync();status.Text=(ProtectedTunnel.Read().Connected?"Collegamento protetto attivo. ":"Collegamento HTTPS attivo. ")+"Archivio e copie automatiche pronti; stato dettagliato nel pannello.";if(!quiet)OpenArchive();
   } catch(WebException we) {
    // 401 or 403 stops automatic reconnects until the next manual Connect.
    if(we.Response is HttpWebResponse){int code=(int)((HttpWebResponse)we.Response).StatusCode;if(code==401||code==403)recoveryCredentialsRejected=true;}
    // The message depends on the failure: 401 means credentials or pending approval, TLS trust or
    // channel failures mean HTTPS checks, anything else means the portal is unreachable. The
    // response is disposed.
    WindowsReadiness.Log("account-https-failed",we.Status.ToString());status.Text=we.Response!=null&&((HttpWebResponse)we.Response).StatusCode==System.Net.HttpStatusCode.Unauthorized?"Email/password non valide oppure account in attesa di approvazione.":(we.Status==WebExceptionStatus.TrustFailure||we.Status==WebExceptionStatus.SecureChannelFailure?"Verifica HTTPS non riuscita. Controlla data/ora, certificato e protezioni del PC.":"Portale non raggiungibile. Controlla la connessione HTTPS e riprova.");if(we.Response!=null)we.Response.Dispose();
   } catch(Exception ex) { WindowsReadiness.Log("connection-failed",ex.GetType().Name);status.Text=httpsReady?"Copia diretta disponibile. Esplora file: "+ex.Message:ex.Message; } finally { connect.Enabled=true;checkWindows.Enabled=true;RefreshCopyButton();if(StateChanged!=null)StateChanged(); }
  }
  /// <summary>
  /// Captures URL, user, secret and generation before the request and applies the reply only if
  /// none of them changed meanwhile, so a slow reply for an old account never overwrites the
  /// display. Unc is called only to reject unusable addresses early.
  /// </summary>
  internal async Task RefreshQuota() {
   if(quotaBusy||String.IsNullOrEmpty(profile.Secret)||IsDisposed)return;
   quotaBusy=true;
   string requestUrl=profile.Url.TrimEnd('/')+"/",requestUser=profile.User,requestSecret=profile.Secret;int generation=accountGeneration;
   try{
    string address=requestUrl,username=requestUser;
    Program.Unc(address);
    string secret=Program.Unprotect(requestSecret);
    Dictionary<string,object> data=await Task.Run(delegate{
     var request=(HttpWebRequest)WebRequest.Create(address+"api/desktop/status");request.Timeout=15000;request.ReadWriteTimeout=15000;request.AllowAutoRedirect=false;request.Headers["Authorization"]="Basic "+Convert.ToBase64String(Encoding.UTF8.GetBytes(username+":"+secret));
     using(WebResponse r=request.GetResponse()) using(var read=new StreamReader(r.GetResponseStream())) return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(read.ReadToEnd());
    });
    if(!IsDisposed&&generation==accountGeneration&&profile.Url.TrimEnd('/')+"/"==requestUrl&&profile.User==requestUser&&profile.Secret==requestSecret)ApplyQuota(data);
   }catch{if(!IsDisposed&&generation==accountGeneration&&profile.User==requestUser&&profile.Secret==requestSecret)quota.Text="Quota non aggiornata · in attesa della connessione";}finally{quotaBusy=false;}
   }
  /// <summary>
  /// Uses decimal gigabytes. For example, used 2.5e9 and quota 1e10 give 2.5 GB used, 7.5 GB free
  /// and a bar of 25. Free space is floored at 0, the bar is clamped to 0–100 and is 0 when the
  /// quota is 0; missing keys throw.
  /// </summary>
  void ApplyQuota(Dictionary<string,object> data) {
   double used=Convert.ToDouble(data["used_bytes"]),total=Convert.ToDouble(data["quota_bytes"]);
   quota.Text=String.Format("{0:0.##} GB utilizzati · {1:0.##} GB disponibili",used/1000000000.0,Math.Max(0,total-used)/1000000000.0);bar.Value=total>0?(int)Math.Max(0,Math.Min(100,used/total*100)):0;
  }
  /// <summary>
  /// No-op without a secret or when the identity is unchanged. Otherwise the generation is bumped,
  /// the backup agent is stopped and the old sync disposed before the new one is built. If
  /// construction fails, desktopSync stays null and syncIdentity empty, so the next call tries
  /// again.
  /// </summary>
  void EnsureSync() {
   if(String.IsNullOrEmpty(profile.Secret))return;
   string identity=SyncStorage.Key(profile.Url,profile.User)+"|"+profile.Secret;if(identity==syncIdentity&&desktopSync!=null)return;
   accountGeneration++;StopBackupAgent();if(desktopSync!=null)desktopSync.Dispose();desktopSync=null;syncIdentity="";
   try{desktopSync=new DesktopSync(profile.Url,profile.User,Program.Unprotect(profile.Secret));var running=desktopSync;running.Changed+=delegate{
    // Changed can fire off the UI thread, so it is marshalled with BeginInvoke; events from a
    // replaced instance are ignored, and the InvalidOperationException raised when the handle is
    // gone is swallowed.
    try{if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)async delegate{if(IsDisposed||!ReferenceEquals(desktopSync,running))return;status.Text=running.Status;RefreshCopyButton();if(!running.Busy)await RefreshQuota();});}catch(InvalidOperationException){}
   };syncIdentity=identity;StartBackupAgent(running);RefreshCopyButton();}
   catch{status.Text="Impostazioni copia non leggibili: controlla il profilo salvato.";}
  }
  void RefreshCopyButton() {
   // Three states: pausing in progress, pause while busy, resume when idle or when there is no
   // sync.
   copy.Text=desktopSync!=null&&desktopSync.Busy?(desktopSync.Pausing?"Pausa in corso…":"Metti in pausa"):"Riprendi copia";
   // Disabled while Connect runs, without a sync or while a pause is in progress.
   copy.Enabled=connect.Enabled&&desktopSync!=null&&!desktopSync.Pausing;
  }
  void ToggleCopy() {
   EnsureSync();if(desktopSync==null)return;
   if(desktopSync.Busy) desktopSync.Pause();
   else {
    // With no enabled root, a run would copy nothing, so settings open instead.
    if(!desktopSync.Snapshot().Roots.Any(delegate(SyncRoot r){return r.Enabled;})){OpenSettings();return;}
    desktopSync.Run(true);
   }
   RefreshCopyButton();
  }
  internal void OpenSettings() { EnsureSync(); if(desktopSync==null){MessageBox.Show(this,"Collega prima il tuo account MilenexWeb.","Impostazioni");return;} using(var dialog=new SyncSettingsForm(desktopSync))dialog.ShowDialog(this);RefreshCopyButton(); }
 /// <summary>
 /// Builds the delegates for the backup panel, each bound to the current sync and account key. Any
 /// exception, cancellations included, ends in one message box.
 /// </summary>
 internal async void OpenBackup(){
  EnsureSync();if(desktopSync==null){MessageBox.Show(this,"Collega prima il tuo account MilenexWeb.","Backup del PC");return;}
  DesktopSync source=desktopSync;
  try{
   // Fetches a token first if there is none; gives up quietly if the account changed or there is
   // still no token.
   if(String.IsNullOrEmpty(source.Snapshot().Token))await source.EnsureSpace(true);
   if(!ReferenceEquals(source,desktopSync)||String.IsNullOrEmpty(source.Snapshot().Token))return;
   var transfer=new BackupTransfer(profile.Url,delegate{if(!ReferenceEquals(source,desktopSync))throw new InvalidOperationException("Account cambiato.");return Program.Unprotect(source.Snapshot().Token);},false,null);
   string address=profile.Url.TrimEnd('/')+"/",key=SyncStorage.Key(address,profile.User),destinationPath=Path.Combine(Program.Home,"backup-destination-"+key+".json"),plan=Path.Combine(Program.Home,"backup-plan-"+key+".json");
   bool shutdownChoice=false;
   Action<BackupInventory> saveInventory=delegate(BackupInventory inventory){if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();SyncStorage.Write(plan,inventory);};
   var job=BackupController.Snapshot(key);
   // Starts from the shutdown choice stored for this user on the current job, if there is one.
   shutdownChoice=job!=null&&BackupPower.Selected(job,key,WindowsIdentity.GetCurrent().User.Value);
   Func<bool> readShutdown=delegate{return shutdownChoice;};Action<bool> recordShutdown=delegate(bool value){
    if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();
    BackupJob current=BackupController.Snapshot(key);
    // The choice is written to the job only while it is active, not in a finished or paused phase;
    // the local value is always updated and is applied at the next start.
    if(current!=null&&!new[]{"complete","failed","attention","paused"}.Contains(current.Phase))BackupPower.Set(current,value);
    shutdownChoice=value;
   };
   Action<string> recover=delegate(string id){LocalRestoreForm.Launch(key,id);};Action requestStop=delegate{BackupController.RequestStop(key);};
   var ongoing=BackupController.Snapshot(key);Func<Task> retryVerified=null;
   // Switching transfer is offered only for an upload that already has an artifact; declining
   // throws OperationCanceledException.
   if(ongoing!=null&&ongoing.Phase=="uploading"&&ongoing.Artifact!=null)retryVerified=async delegate{
     if(MessageBox.Show(this,"Passare al collegamento diretto?\nIl motore di invio verrà fermato e ripreso dai byte confermati dal NAS. L’archivio già creato resta lo stesso; Windows non viene acquisito di nuovo.","Collegamento diretto",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)throw new OperationCanceledException("Collegamento invariato.");
     await Task.Run(delegate{BackupEngineInstaller.SwitchTransfer(key,ongoing.Id);});
    };
   Func<string,bool> hasLocal=delegate(string id){return BackupController.HasLocalCopy(key,id);};
   // Looks up the catalogue entry by id (null if absent), then checks cancellation and the account
   // again before deleting the local copy.
   Func<string,CancellationToken,bool> removeLocal=delegate(string id,CancellationToken ct){if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();Dictionary<string,object> cat=transfer.Catalogue(ct);Dictionary<string,object> entry=null;foreach(Dictionary<string,object> candidate in (System.Collections.IEnumerable)cat["entries"])if(Convert.ToString(candidate["id"])==id){entry=candidate;break;}ct.ThrowIfCancellationRequested();if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();return BackupController.DeleteLocalCopy(key,id,entry);};
   Action<Form> browse=delegate(Form owner){
     BackupCataloguePanel panel=new BackupCataloguePanel(delegate(CancellationToken ct){return transfer.Catalogue(ct);},delegate(string id,CancellationToken ct){transfer.Delete(id,ct);},recover,hasLocal,removeLocal);try{panel.ShowDialog(owner);}finally{panel.Dispose();}
    };
   // An active job is never duplicated; the form just hides. For other states: no job or a
   // complete one queues a new job; failed or attention without an artifact queues a replacement;
   // failed with an artifact asks first and then queues a replacement; paused, or attention with
   // an artifact, reuses the current job.
   Action<BackupInventory,BackupDestinationOptions> start=delegate(BackupInventory inventory,BackupDestinationOptions destination){
    if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();BackupJob current=BackupController.Snapshot(key);if(current!=null&&!new[]{"complete","failed","attention","paused"}.Contains(current.Phase)){Hide();return;}
    BackupEngineInstaller.Ensure();
    bool replacingMissingWebMirror=current!=null&&current.Artifact==null&&new[]{"failed","attention"}.Contains(current.Phase);
    bool failedBackup=current!=null&&current.Phase=="failed"&&current.Artifact!=null;
    if(failedBackup&&MessageBox.Show(this,"Il backup precedente non è stato completato. Creare una nuova copia?\nLa copia locale precedente resta conservata; puoi eliminare quella non verificata da MilenexWeb.","Ripeti backup",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)throw new OperationCanceledException("Nuova copia non avviata.");
    var effective=current!=null&&current.Phase!="complete"&&!replacingMissingWebMirror&&!failedBackup?current:BackupController.Queue(address,profile.User,source.Snapshot().DeviceId,inventory,destination,null,replacingMissingWebMirror||failedBackup);
    // Failed or paused jobs that have an artifact, and any paused job, are asked to resume before
    // launch.
    if((effective.Artifact!=null||effective.Phase=="paused")&&new[]{"failed","paused"}.Contains(effective.Phase))BackupController.RequestResume(effective);
    BackupPower.Set(effective,shutdownChoice);
    // The handle returned by Launch is disposed right away.
    using(var launch=BackupController.Launch(effective)){}
   };
   Func<string> status=delegate(){return BackupController.Status(BackupController.Snapshot(key));};Action<string> open=delegate(string suffix){Process.Start(address+suffix);};Func<long,CancellationToken,Dictionary<string,object>> freeSpace=delegate(long required,CancellationToken ct){return transfer.Space(required,ct);};
   // Publishes the saved plan only; with no plan file nothing is sent.
   Func<Task> publish=async delegate{
    await Task.Run(delegate{BackupEngineInstaller.Ensure();});
    if(!ReferenceEquals(source,desktopSync))throw new OperationCanceledException();
    BackupInventory inventory=SavedBackupPlan(plan);
    if(inventory!=null){inventory.ApplyPublished(await Task.Run(delegate{return transfer.Call("inventory",inventory.Payload(),CancellationToken.None);}));saveInventory(inventory);}
   };
   // The scan result is saved before publishing, so a WebException during publishing keeps the
   // local plan; other exceptions propagate to the panel.
   Func<CancellationToken,BackupInventory> scan=delegate(CancellationToken ct){var inventory=ScanBackupPlan(plan,ct);saveInventory(inventory);
    try{inventory.ApplyPublished(transfer.Call("inventory",inventory.Payload(),ct));saveInventory(inventory);}catch(WebException){}
    return inventory;
   };
   using(var panel=new BackupPanel(destinationPath,open,freeSpace,browse,saveInventory,scan,start,status,publish,delegate{Hide();},retryVerified,requestStop,readShutdown,recordShutdown)){
    // A saved plan for another volume throws here and ends in the outer message box.
    var saved=SavedBackupPlan(plan);
    if(saved!=null)panel.LoadInventory(saved);panel.ShowDialog(this);
   }
  }catch(Exception ex){MessageBox.Show(this,"Backup non disponibile: "+ex.Message,"Backup del PC",MessageBoxButtons.OK,MessageBoxIcon.Information);}
 }
 /// <summary>
 /// Releases the Windows connection only when the registry entry points at this account's UNC; an
 /// error other than 2250 aborts with nothing changed. The local teardown then stops startup,
 /// backup and sync, clears the secret, turns off reconnect and saves the profile only if a file
 /// exists, keeping URL and user.
 /// </summary>
 void Disconnect() {
   string unc;
   try{unc=Program.Unc(String.IsNullOrEmpty(profile.TransportOrigin)?profile.Url:profile.TransportOrigin);}catch{status.Text="Collegamento non configurato.";return;}
   const string bag=Program.ClassKey+@"\Instance\InitPropertyBag";
   bool ownMirror=false;
   using(var entry=Registry.CurrentUser.OpenSubKey(bag)){
    if(entry!=null){string target=Convert.ToString(entry.GetValue("TargetFolderPath"));
     ownMirror=Native.SameResource(target,unc)||target.StartsWith(unc+"\\ElbeMex\\",StringComparison.OrdinalIgnoreCase);
    }
   }
   if(ownMirror){
    int rc=Native.WNetCancelConnection2(unc,0,false);
    if(rc!=0&&rc!=2250){MessageBox.Show("Chiudi i file aperti e riprova. Errore Windows "+rc);return;}
    Program.RemoveEntry();
   }
   Program.ConfigureStartup(false);connectedResource=null;accountGeneration++;StopBackupAgent();
   if(desktopSync!=null){desktopSync.Pause();desktopSync.Dispose();desktopSync=null;}syncIdentity="";
   profile.Reconnect=false;profile.Secret="";if(File.Exists(Config))File.WriteAllText(Config,Program.Json.Serialize(profile));password.Text="";RefreshCopyButton();
   status.Text="Disconnesso. I file restano sul server.";if(StateChanged!=null)StateChanged();
  }
 }
}
