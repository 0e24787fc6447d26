/*
 * Lets several processes of one user share a single tray icon, and lets any of them trigger
 * commands in another. The first process to acquire a per-user mutex shows the icon; the others
 * keep polling and take over when it is released or abandoned. Commands travel as named auto-reset
 * events. A WinForms timer polls them every 250 ms and runs the matching action on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

// Per-user mutex elects the single process that shows the shared tray icon;
// named events let other processes trigger its commands without pipes.
internal sealed class UnifiedTray : IDisposable {
  internal UnifiedTray(NotifyIcon tray, string channel, Action show, Action revoke, Action updates = null) {
    icon = tray;
    var security = new MutexSecurity();
    security.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User, MutexRights.FullControl, AccessControlType.Allow));
    // The mutex is created without being owned; Refresh acquires it later.
    bool created; election = new Mutex(false, prefix + "Owner", out created, security);
    Register(channel + "-show", show);
    if (updates != null) Register("app-update", updates);
    if (revoke != null) Register(channel + "-revoke", revoke);
    timer = new Timer { Interval = 250 }; timer.Tick += (s, e) => Refresh(); timer.Start(); Refresh();
  }
  /// <summary>
  /// Signals and actions are kept at matching indexes. Auto-reset means each Set runs the action
  /// once, and only in whichever process polls it first.
  /// </summary>
  void Register(string name, Action action) {
    var security = new EventWaitHandleSecurity();
    security.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User, EventWaitHandleRights.FullControl, AccessControlType.Allow));
    bool created; signals.Add(new EventWaitHandle(false, EventResetMode.AutoReset, prefix + name, out created, security)); actions.Add(action);
  }
  /// <summary>
  /// Returns false when no process has created the event or access is refused. The Modify right is
  /// enough to call Set.
  /// </summary>
  internal static bool Signal(string command) {
    try { using (var handle = EventWaitHandle.OpenExisting(prefix + command, EventWaitHandleRights.Modify)) { handle.Set(); return true; } }
    catch (WaitHandleCannotBeOpenedException) { return false; }
    catch (UnauthorizedAccessException) { return false; }
  }
  internal static void HideManagement(Form form) { form.ShowInTaskbar = false; form.Hide(); }
  /// <summary>
  /// Falls back to starting the installed executable, then to a message, when no running instance
  /// answers the signal.
  /// </summary>
  internal static void OpenApp(bool updates) {
    if (Signal(updates ? "app-update" : "app-show")) return;
    string executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilenexDrive", "MilenexDrive.exe");
    if (File.Exists(executable)) {
      try { Process.Start(new ProcessStartInfo(executable, updates ? "--check-updates" : "") { UseShellExecute = true }); return; } catch { }
    }
    MessageBox.Show("Apri MilenexDrive dal collegamento installato per controllare gli aggiornamenti.", "MilenexDrive");
  }
  internal static void AddSupportMenu(ContextMenuStrip menu) {
    bool present = false;
    // Either label counts as an existing update item, so the menu does not get a second one.
    foreach (ToolStripItem item in menu.Items) if (item.Text == "Verifica aggiornamenti" || item.Text == "Cerca aggiornamenti") present = true;
    if (!present) menu.Items.Add("Cerca aggiornamenti", null, (s, e) => OpenApp(true));
    menu.Items.Add("Apri desktop remoto", null, (s, e) => { if (!Signal("desktop-show")) MessageBox.Show("Apri Assistenza da MilenexDrive per attivare il componente desktop.", "MilenexDrive"); });
    menu.Items.Add("Apri assistenza tecnica", null, (s, e) => { if (!Signal("technical-show")) MessageBox.Show("Apri Assistenza da MilenexDrive per attivare il componente tecnico.", "MilenexDrive"); });
    menu.Items.Add("Interrompi e revoca desktop", null, (s, e) => Signal("desktop-revoke"));
    menu.Items.Add("Interrompi e revoca assistenza tecnica", null, (s, e) => Signal("technical-revoke"));
  }
  internal void Refresh() {
    if (disposed) return;
    // A process that does not yet own the mutex retries on every tick. An abandoned mutex still
    // becomes owned, so the icon passes on when its holder exits without releasing it.
    if (!owner) { try { owner = election.WaitOne(0); } catch (AbandonedMutexException) { owner = true; } }
    icon.Visible = owner;
    for (int i = 0; i < signals.Count; i++) if (signals[i].WaitOne(0)) actions[i]();
  }
  public void Dispose() {
    if (disposed) return; disposed = true;
    timer.Stop(); timer.Dispose(); icon.Visible = false;
    foreach (EventWaitHandle signal in signals) signal.Dispose();
    // Releasing the mutex lets another process win it on its next Refresh.
    if (owner) election.ReleaseMutex(); election.Dispose();
  }
  readonly NotifyIcon icon; readonly Mutex election; readonly Timer timer;
  readonly List<EventWaitHandle> signals = new List<EventWaitHandle>();
  readonly List<Action> actions = new List<Action>();
  bool owner, disposed;
  /// <summary>
  /// The Local namespace is per session, and the user SID separates accounts within it.
  /// </summary>
  static readonly string prefix = @"Local\MilenexTray-" + WindowsIdentity.GetCurrent().User.Value + "-";
}
