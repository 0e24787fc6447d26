/*
 * Runs the application's message loop around a panel form that starts hidden and is reached
 * through a tray icon and its menu. Other processes can ask this one to show the panel or quit by
 * signalling two named events, and thread-pool waits marshal those signals onto the UI thread. One
 * timer checks for updates after three seconds and then once a minute until a check completes or
 * six attempts pass, while another refreshes the tray text from backup status. On the first idle,
 * the constructor flags choose an update check, an automatic reconnect or showing the panel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Milenex {
internal sealed class DriveContext : ApplicationContext {
    /// <summary>
    /// exiting stops the panel from hiding on close, blocks Dispatch and suppresses dialogs during
    /// shutdown; checkingUpdate keeps update checks from overlapping.
    /// </summary>
    private readonly DriveForm panel; private readonly NotifyIcon tray; private readonly UnifiedTray unifiedTray; private readonly System.Windows.Forms.Timer updateTimer; private readonly EventWaitHandle show, quit; private readonly RegisteredWaitHandle showWait, quitWait; private bool exiting, checkingUpdate; private int updateAttempts; private UpdateNotice updateNotice;
    internal DriveContext(bool background, bool checkUpdates = false) {
        updateTimer = new System.Windows.Forms.Timer();
        panel = new DriveForm();
        // Reading Handle creates the form's window while it is still hidden, so Dispatch's
        // BeginInvoke works before the panel is ever shown.
        var h = panel.Handle;
        tray = new NotifyIcon { Icon = panel.Icon, Text = "ElbeMex · pronto", Visible = false };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Apri i miei file", null, (s, e) => panel.OpenFromTray());
        menu.Items.Add("Apri pannello ElbeMex", null, (s, e) => panel.ShowPanel());
        menu.Items.Add("Impostazioni e copie automatiche", null, (s, e) => panel.OpenSettings());
        menu.Items.Add("Backup del PC", null, (s, e) => panel.OpenBackup());
        menu.Items.Add("Assistenza remota", null, (s, e) => AssistanceChooser.Open(panel));
        menu.Items.Add("Ricollega", null, async (s, e) => await panel.Connect(true));
        menu.Items.Add("Cerca aggiornamenti", null, async (s, e) => await CheckUpdates(true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Esci da ElbeMex", null, (s, e) => ExitThread());
        UnifiedTray.AddSupportMenu(menu);
        tray.ContextMenuStrip = menu;
        unifiedTray = new UnifiedTray(tray, "app", () => panel.ShowPanel(), null, () => { var ignored = CheckUpdates(true); });
        tray.DoubleClick += (s, e) => panel.ShowPanel();
        panel.StateChanged += () => tray.Text = panel.Connected ? "ElbeMex · collegato" : "ElbeMex · apri il pannello per lo stato";
        // A user close only hides the panel; once ExitThreadCore sets exiting, the close goes
        // through.
        panel.FormClosing += (s, e) => { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; panel.Hide(); } };
        panel.Resize += (s, e) => { if (panel.WindowState == FormWindowState.Minimized) { panel.ShowInTaskbar = false; panel.Hide(); } };
        // Each Set on an auto-reset event wakes one wait and resets it, and registering with
        // timeout -1 and executeOnlyOnce false re-arms the callback after every signal.
        show = new EventWaitHandle(false, EventResetMode.AutoReset, Program.InstanceName + "-Show");
        quit = new EventWaitHandle(false, EventResetMode.AutoReset, Program.InstanceName + "-Quit");
        showWait = ThreadPool.RegisterWaitForSingleObject(show, (s, t) => Dispatch(() => panel.ShowPanel()), null, -1, false);
        quitWait = ThreadPool.RegisterWaitForSingleObject(quit, (s, t) => Dispatch(() => ExitThread()), null, -1, false);
        updateTimer.Interval = 3000;
        updateTimer.Tick += async (s, e) => {
            updateTimer.Stop();
            updateAttempts++;
            var updated = await CheckUpdates(false);
            // Attempt 1 runs at 3 s. A failed check restarts the timer at 60 s, so at most five
            // more attempts follow. A completed check stops the retries even when no newer version
            // exists.
            if (!exiting && !updated && updateAttempts < 6) {
                updateTimer.Interval = 60000;
                updateTimer.Start();
            }
        };
        updateTimer.Start();
        var activityTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        activityTimer.Tick += (s, e) => {
            try {
                panel.CheckTunnelRoute(); panel.CheckBackupPower();
                var status = panel.BackupStatus();
                // Tooltip text is cut to 63 characters, the NotifyIcon limit; any exception from
                // the panel checks is swallowed so the timer keeps running.
                tray.Text = string.IsNullOrEmpty(status) ? panel.Connected ? "ElbeMex · collegato" : "ElbeMex · pronto" : ("ElbeMex · " + status).Substring(0, Math.Min(63, ("ElbeMex · " + status).Length));
            } catch { }
        };
        activityTimer.Start();
        panel.Disposed += (s, e) => activityTimer.Dispose();
        EventHandler start = null;
        // The handler unsubscribes itself, so it runs once, after the message loop has started.
        start = async (s, e) => {
            Application.Idle -= start;
            if (checkUpdates) await CheckUpdates(true); else if (background) await panel.AutoReconnect(); else panel.ShowPanel();
        };
        Application.Idle += start;
    }
    private async Task<bool> CheckUpdates(bool manual) {
        // A call made during a running check returns true at once, so the retry timer counts it as
        // done.
        if (checkingUpdate) return true; checkingUpdate = true;
        try {
            try {
                UpdateInfo u = await Task.Run(() => UpdateClient.Latest());
                if (exiting) return true;
                var current = Application.ProductVersion;
                // An open notice is brought to the front rather than duplicated.
                if (u.Version > UpdateClient.Normalize(current)) {
                    if (updateNotice == null || updateNotice.IsDisposed) { updateNotice = new UpdateNotice(u, current); updateNotice.Show(); } else updateNotice.Activate();
                } else if (manual) MessageBox.Show("ElbeMex è aggiornato alla versione " + current + ".", "Verifica aggiornamenti", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            } catch { if (manual && !exiting) MessageBox.Show("Controllo aggiornamenti non disponibile. Riprova quando la rete è connessa.", "ElbeMex", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
        } finally { checkingUpdate = false; }
    }
    /// <summary>
    /// BeginInvoke can throw InvalidOperationException if the form's handle is gone during
    /// shutdown; that case is ignored.
    /// </summary>
    private void Dispatch(Action action) { try { if (!exiting && !panel.IsDisposed) panel.BeginInvoke(action); } catch (InvalidOperationException) { } }
    /// <summary>
    /// exiting is set before Close so the FormClosing handler does not cancel the close.
    /// </summary>
    protected override void ExitThreadCore() { exiting = true; tray.Visible = false; panel.Close(); base.ExitThreadCore(); }
    protected override void Dispose(bool disposing) {
        // The waits are unregistered before their event handles are disposed.
        if (disposing) { exiting = true; unifiedTray.Dispose(); updateTimer.Dispose(); if (updateNotice != null) updateNotice.Dispose(); showWait.Unregister(null); quitWait.Unregister(null); tray.Visible = false; tray.Dispose(); panel.Dispose(); show.Dispose(); quit.Dispose(); }
        base.Dispose(disposing);
    }
}
/// <summary>
/// Plain settings holder whose fields start with defaults, with Reconnect off.
/// </summary>
internal class Profile {
    public string Url = "https://immich-server.example:8443/", User = "", Letter = "G", Secret = "", TransportOrigin = ""; public bool Reconnect = false;
}
}
