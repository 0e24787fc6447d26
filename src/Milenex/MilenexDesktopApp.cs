/*
 * Lets the user pick which local folders are copied to the NAS, and checks and prepares the
 * Windows WebClient service used for the WebDAV connection. SyncSettingsForm edits the object
 * returned by DesktopSync.Snapshot() and hands it back through engine.Save, while a timer polls
 * the engine's status. WindowsReadiness reads the service state and registry values into a
 * WebClientState and writes each check to a size-capped diagnostic log. It can relaunch the
 * installed program elevated with "--prepare", and it turns Windows and HTTP result codes into
 * messages. UserFolders resolves the Downloads path through the shell, and BackupItem is a plain
 * data holder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Milenex
{
    /// <summary>
    /// Settings dialog whose list rows, checkboxes and buttons all edit the draft; nothing reaches
    /// the engine until Save runs.
    /// </summary>
    internal sealed class SyncSettingsForm : Form
    {
        /// <summary>
        /// One button both pauses and resumes; its caption and enabled state are set only in
        /// RefreshCopy.
        /// </summary>
        private readonly Button copy = new MilenexButton();
        private readonly DesktopSync engine;
        /// <summary>
        /// Added, removed and checked roots live here until Save passes the whole object to
        /// engine.Save.
        /// </summary>
        private readonly SyncConfig draft;
        private readonly ListView roots = new ListView();
        private readonly CheckBox enabled = new CheckBox();
        private readonly Label status = new Label();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        internal SyncSettingsForm(DesktopSync sync)
        {
            // The draft is taken before any controls are built so the checkbox and list can show
            // its values.
            engine = sync; draft = engine.Snapshot();
            Text = "ElbeMex · Impostazioni"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(680, 586); MinimumSize = new Size(650, 616); StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(16, 24, 34); ForeColor = Color.FromArgb(231, 239, 247); Font = new Font("Segoe UI", 10f); AutoScaleMode = AutoScaleMode.Dpi;
            var title = new Label { Text = "Il tuo PC, al sicuro sul NAS", Font = new Font("Segoe UI", 19f, FontStyle.Bold), Bounds = new Rectangle(24, 18, 625, 40) }; Controls.Add(title);
            Controls.Add(new Label { Text = "Scegli le cartelle da copiare sul NAS. Drive PC resta uno spazio separato.\nLe eliminazioni sul PC non vengono propagate.", Bounds = new Rectangle(24, 66, 625, 48) });
            enabled.Text = "Abilita copia automatica ogni 5 minuti"; enabled.Checked = draft.Enabled; enabled.Bounds = new Rectangle(24, 120, 625, 30); Controls.Add(enabled);
            // Each row's Tag holds its SyncRoot from draft.Roots, and the row checkbox mirrors
            // SyncRoot.Enabled.
            roots.Bounds = new Rectangle(24, 158, 632, 210); roots.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; roots.View = View.Details; roots.CheckBoxes = true; roots.FullRowSelect = true;
            roots.BackColor = Color.FromArgb(23, 37, 51); roots.ForeColor = ForeColor; roots.Columns.Add("Cartella sul PC", 380); roots.Columns.Add("Nome su MilenexWeb", 220); Controls.Add(roots);
            RefreshRoots();
            AddButton("Foto", 24, 380, 86, () => Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Foto"));
            AddButton("Documenti", 118, 380, 110, () => Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Documenti"));
            AddButton("Musica", 236, 380, 96, () => Add(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Musica"));
            // Downloads() can throw from the shell call before Add runs, so it gets its own catch;
            // Add catches only its own errors.
            AddButton("Download", 340, 380, 110, () => { try { Add(UserFolders.Downloads(), "Download"); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cartella Download"); } });
            AddButton("Desktop", 458, 380, 104, () => Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop"));
            // The trailing backslash is trimmed first so that, for example, "D:\Foto\" yields the
            // name "Foto" rather than an empty file name.
            AddButton("Scegli cartella…", 24, 422, 165, () => { using (var dialog = new FolderBrowserDialog { Description = "Scegli la cartella da copiare sul NAS" }) { if (dialog.ShowDialog(this) == DialogResult.OK) Add(dialog.SelectedPath, Path.GetFileName(dialog.SelectedPath.TrimEnd('\\'))); } });
            // Removal relies on the row Tag being the same SyncRoot instance held in draft.Roots.
            AddButton("Rimuovi", 197, 422, 110, () => { foreach (ListViewItem item in roots.SelectedItems) draft.Roots.Remove((SyncRoot)item.Tag); RefreshRoots(); });
            status.Text = engine.Status; status.Bounds = new Rectangle(24, 469, 632, 44); Controls.Add(status);
            // While the engine is busy, a click pauses it and unticks auto-copy in the form only.
            // Otherwise the click saves and runs now, which also closes the form on success.
            copy.Bounds = new Rectangle(24, 531, 170, 34); copy.Click += (_, e) => { if (engine.Busy) { engine.Pause(); enabled.Checked = false; } else Save(true); RefreshCopy(); }; Controls.Add(copy); RefreshCopy();
            AddButton("Salva e copia ora", 380, 531, 175, () => Save(true)); AddButton("Salva", 564, 531, 92, () => Save(false));
            // Polling every 600 ms keeps the status text and pause button current, because the
            // engine's state changes outside this form.
            timer.Interval = 600; timer.Tick += (_, e) => { status.Text = engine.Status; RefreshCopy(); }; timer.Start();
            // The timer is disposed so its Tick cannot touch the form after it closes.
            FormClosed += (_, e) => timer.Dispose();
        }
        private void RefreshCopy()
        {
            // Busy and pausing shows "Pausa in corso…" with the button disabled, busy alone offers
            // pause, and idle offers resume.
            copy.Text = engine.Busy ? (engine.Pausing ? "Pausa in corso…" : "Metti in pausa") : "Riprendi copia";
            copy.Enabled = !engine.Pausing;
        }
        private void AddButton(string text, int x, int y, int width, Action click)
        { var b = new MilenexButton { Text = text, Bounds = new Rectangle(x, y, width, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(24, 55, 75), ForeColor = ForeColor }; b.Click += (_, e) => click(); Controls.Add(b); }
        private void RefreshRoots()
        {
            // The draft keeps the unsaved checkbox states, so a rebuilt list shows them again.
            foreach (ListViewItem item in roots.Items) ((SyncRoot)item.Tag).Enabled = item.Checked;
            // The list is rebuilt entirely from draft.Roots, with the second column taken from
            // SyncStorage.RemoteLabel.
            roots.Items.Clear(); foreach (var root in draft.Roots) { var item = new ListViewItem(root.Path) { Tag = root, Checked = root.Enabled }; item.SubItems.Add(SyncStorage.RemoteLabel(root)); roots.Items.Add(item); }
        }
        private void Add(string path, string name)
        {
            try
            {
                // The existence check comes before GetFullPath, so every comparison below works on
                // a normalised absolute path.
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) throw new Exception("Cartella non disponibile.");
                path = Path.GetFullPath(path);
                // UNC paths and any drive not reported as Fixed are rejected, so removable,
                // optical and mapped network drives cannot be added.
                if (path.StartsWith(@"\\") || !new DriveInfo(Path.GetPathRoot(path)).DriveType.Equals(DriveType.Fixed)) throw new Exception("Scegli una cartella su un disco locale del PC.");
                // Only the chosen folder's own attributes are checked for a reparse point, not its
                // parents.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new Exception("Scegli la cartella originale, non un collegamento.");
                // SameOrChild is tested in both argument orders, so a folder overlapping an
                // existing root in either direction is refused.
                if (draft.Roots.Any(r => SyncStorage.SameOrChild(path, r.Path) || SyncStorage.SameOrChild(r.Path, path))) throw new Exception("Questa cartella è già inclusa in una selezione.");
                var added = new SyncRoot { Path = path, Name = SyncStorage.Label(name) };
                // "Drive PC" is kept apart from copied folders, so a root with that label is
                // renamed.
                if (added.Name.Equals("Drive PC", StringComparison.OrdinalIgnoreCase)) added.Name = "Drive PC (copia)";
                // A case-insensitive clash gets the first six characters of the root's Id
                // appended. The new name is not checked again.
                if (draft.Roots.Any(r => r.Name.Equals(added.Name, StringComparison.OrdinalIgnoreCase))) added.Name += " (" + added.Id.Substring(0, 6) + ")";
                draft.Roots.Add(added); RefreshRoots();
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Cartella"); }
        }
        /// <summary>
        /// Writes the checkbox states into the draft, validates it, saves it, optionally starts a
        /// run, and closes the form. On any exception the form stays open.
        /// </summary>
        private void Save(bool now)
        {
            try
            {
                // Checkbox states reach the engine only here, so unchecking without saving
                // changes nothing.
                for (var i = 0; i < roots.Items.Count; i++) ((SyncRoot)roots.Items[i].Tag).Enabled = roots.Items[i].Checked;
                // At least one ticked folder is required when auto-copy is on or a copy is
                // requested now. Saving with auto-copy off and nothing ticked is allowed.
                draft.Enabled = enabled.Checked; if ((draft.Enabled || now) && !draft.Roots.Any(r => r.Enabled)) throw new Exception("Scegli almeno una cartella.");
                // Close is reached only when Save (and Run, if requested) did not throw.
                engine.Save(draft); if (now) engine.Run(true); Close();
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Impostazioni"); }
        }
    }

    /// <summary>
    /// Result of one probe of the WebClient service. Status keeps "Non disponibile" unless the
    /// service status was read, and Failure holds the exception type name of the last failed probe.
    /// </summary>
    internal sealed class WebClientState
    {
        internal bool Exists, Running, Disabled, LargeFiles; internal string Status = "Non disponibile", Failure = "";
        internal string Summary()
        {
            if (!Exists) return "Il componente Windows WebClient/WebDAV non è disponibile.";
            // Registry access alone can set Exists, so this case covers a service that exists but
            // whose status could not be read.
            if (Status == "Non disponibile" && !string.IsNullOrEmpty(Failure)) return "Impossibile leggere lo stato di WebClient. Verifica le autorizzazioni Windows.";
            if (Disabled) return "Il servizio WebClient è disabilitato."; if (!Running) return "Il servizio WebClient non è avviato (" + Status + ").";
            return "WebClient attivo" + (LargeFiles ? " · limite file configurato." : " · limite file da configurare.");
        }
    }

    /// <summary>
    /// Service checks, elevated preparation, WebDAV probing and error wording, all sharing one
    /// diagnostic log.
    /// </summary>
    internal static class WindowsReadiness
    {
        private static readonly object logGate = new object();
        internal static string LogPath { get { return Path.Combine(Program.Home, "diagnostica-collegamento.log"); } }
        /// <summary>
        /// Log failures are swallowed so that diagnostics never interrupt the caller. The lock
        /// serialises rollover and append across threads.
        /// </summary>
        internal static void Log(string eventName, string detail)
        {
            try
            {
                lock (logGate)
                {
                    Directory.CreateDirectory(Program.Home);
                    // Above 256 KiB the log is copied over any existing ".previous" file, then
                    // emptied by the next line. If the copy throws, the catch skips this event.
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 256 * 1024) File.Copy(LogPath, LogPath + ".previous", true);
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 256 * 1024) File.WriteAllText(LogPath, "");
                    // Newlines in the detail are replaced so each event stays on one timestamped
                    // line.
                    File.AppendAllText(LogPath, DateTime.Now.ToString("o") + " " + eventName + " " + detail.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine);
                }
            }
            catch { }
        }
        internal static WebClientState Read()
        {
            var state = new WebClientState();
            // Exists becomes true here only if reading the service status succeeds.
            try { using (var service = new ServiceController("WebClient")) { var status = service.Status; state.Exists = true; state.Status = status.ToString(); state.Running = status == ServiceControllerStatus.Running; } }
            catch (Exception exception) { state.Failure = exception.GetType().Name; }
            try
            {
                using (var serviceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WebClient"))
                {
                    if (serviceKey != null) state.Exists = true;
                    // A Start value of 4 counts as disabled. A missing value defaults to 3, which
                    // is not treated as disabled.
                    state.Disabled = serviceKey != null && Convert.ToInt32(serviceKey.GetValue("Start", 3)) == 4;
                }
                using (var parameters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WebClient\Parameters"))
                {
                    var value = parameters == null ? null : parameters.GetValue("FileSizeLimitInBytes");
                    // Large files count as configured only when FileSizeLimitInBytes reads back as
                    // -1.
                    state.LargeFiles = value != null && Convert.ToInt32(value) == -1;
                }
            }
            catch (Exception exception) { state.Failure = exception.GetType().Name; }
            return state;
        }
        internal static void RecordState(string stage, WebClientState state)
        {
            Log(stage, "exists=" + state.Exists + " status=" + state.Status + " disabled=" + state.Disabled + " large_files=" + state.LargeFiles + " probe=" + state.Failure);
        }
        /// <summary>
        /// Returns 0 when the service ends up running, 1060 if it is absent, and 1460 if sc.exe
        /// exceeds 15 s. It returns sc.exe's own non-zero exit code, 1062 if the service is still
        /// not running, and 1 on any exception.
        /// </summary>
        internal static int PrepareElevated()
        {
            try
            {
                var before = Read(); RecordState("prepare-before", before);
                if (!before.Exists) return 1060;
                using (var changeStart = Process.Start(new ProcessStartInfo("sc.exe", "config WebClient start= auto") { UseShellExecute = false, CreateNoWindow = true }))
                { if (!changeStart.WaitForExit(15000)) return 1460; if (changeStart.ExitCode != 0) return changeStart.ExitCode; }
                // Writes the registry value that Read treats as the large-file setting, and needs
                // write access to HKLM.
                using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\WebClient\Parameters")) key.SetValue("FileSizeLimitInBytes", -1, RegistryValueKind.DWord);
                using (var service = new ServiceController("WebClient"))
                {
                    service.Refresh();
                    // Status is cached by ServiceController, hence the Refresh calls. A stopping
                    // service is awaited so that Start is only issued once it is Stopped.
                    if (service.Status == ServiceControllerStatus.StopPending) service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Stopped) service.Start();
                    // If Running is not reached within 20 s, the wait throws, and the catch below
                    // turns that into return code 1.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                }
                var after = Read(); RecordState("prepare-after", after);
                return after.Running ? 0 : 1062;
            }
            catch (Exception exception) { Log("prepare-failed", exception.GetType().Name); return 1; }
        }
        /// <summary>
        /// A non-interactive call accepts a running service even without the large-file setting. An
        /// interactive call may launch an elevated helper to fix either problem.
        /// </summary>
        internal static WebClientState Ensure(bool interactive)
        {
            var state = Read();
            RecordState("check-before", state);
            if (!state.Exists) throw new InvalidOperationException(state.Summary() + " Consulta il registro diagnostico; l’installazione del componente dipende dalla versione di Windows.");
            // An unprivileged start is tried only when the service is not disabled. Failures are
            // just logged and the state is read again.
            if (!state.Running && !state.Disabled)
            {
                try { using (var service = new ServiceController("WebClient")) { if (service.Status == ServiceControllerStatus.Stopped) service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); } }
                catch (Exception exception) { Log("start-service", exception.GetType().Name); }
                state = Read();
            }
            if (state.Running && (state.LargeFiles || !interactive)) return state;
            if (interactive)
            {
                // The "runas" verb asks Windows for elevation. A refused prompt surfaces as a
                // Win32Exception whose native code is logged, and the result is judged only by
                // re-reading the state.
                try { using (var process = Process.Start(new ProcessStartInfo(Program.Installed, "--prepare") { Verb = "runas", UseShellExecute = true })) { if (!process.WaitForExit(60000)) Log("prepare-helper", "timeout"); else Log("prepare-helper", "exit=" + process.ExitCode); } }
                catch (Win32Exception exception) { Log("prepare-helper", "win32=" + exception.NativeErrorCode); }
                state = Read();
            }
            RecordState("check-after", state);
            // Only Running decides success here, so a running service without the large-file
            // setting still returns normally.
            if (!state.Running) throw new InvalidOperationException(state.Summary() + " Premi «Controlla Windows» e autorizza la preparazione. Dettagli nel registro diagnostico.");
            return state;
        }
        internal static bool RetryWindowsConnection(int code) { return code == 67; }
        internal static int ProbeDav(string origin, string user, string secret)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(origin.TrimEnd('/') + "/dav/");
                request.Method = "PROPFIND"; request.ContentLength = 0; request.Headers["Depth"] = "0"; request.Timeout = 12000; request.ReadWriteTimeout = 12000; request.AllowAutoRedirect = false;
                // The Basic header is set directly so the credentials go out on the first request.
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + secret));
                using (var response = (HttpWebResponse)request.GetResponse()) { var result = (int)response.StatusCode; Log("webdav-probe", "http=" + result); return result; }
            }
            catch (WebException exception) { using (var response = exception.Response as HttpWebResponse) { if (response != null) { Log("webdav-probe", "http=" + (int)response.StatusCode); return (int)response.StatusCode; } } Log("webdav-probe", exception.Status.ToString()); return 0; }
            catch (Exception exception) { Log("webdav-probe", exception.GetType().Name); return 0; }
        }
        /// <summary>
        /// Windows codes are checked before the WebDAV status. For example, (67, 401) skips the 67
        /// message, which needs a 207, and reports the 401 access message.
        /// </summary>
        internal static string ConnectionFailure(int code, int davCode)
        {
            if (code == 1219) return "Un altro account Windows usa già questo portale (1219). Chiudi quel collegamento e riprova; nessuna connessione è stata forzata.";
            if (code == 1326 || code == 86) return "Windows ha rifiutato le credenziali WebDAV (" + code + "). Reinserisci email e password e riprova.";
            if (code == 67 && davCode == 207) return "Il portale e WebDAV rispondono, ma Windows rifiuta il collegamento (67). Premi «Controlla Windows»; verifica eventuali blocchi delle protezioni locali.";
            if (davCode == 401 || davCode == 403) return "Accesso WebDAV rifiutato dal portale (" + davCode + "). Le credenziali web sono valide, ma va verificato l’accesso ai file.";
            return "Collegamento Windows non riuscito (" + code + "). Premi «Controlla Windows»; il registro distingue servizio, HTTPS e WebDAV.";
        }
    }
    internal static class UserFolders
    {
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

        internal static string Downloads()
        {
            var id = new Guid("374DE290-123F-4565-9164-39C4925E467B"); IntPtr path = IntPtr.Zero;
            try
            {
                // The shell allocates the returned string; it is copied to a managed string and
                // then freed in finally, even when the call fails.
                var result = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out path);
                if (result != 0) Marshal.ThrowExceptionForHR(result);
                return Marshal.PtrToStringUni(path);
            }
            finally { if (path != IntPtr.Zero) Marshal.FreeCoTaskMem(path); }
        }
    }

    /// <summary>
    /// Fields only. Paths starts null while UnreadablePaths starts as an empty list, and
    /// SizeComplete defaults to true.
    /// </summary>
    internal sealed class BackupItem
    {
        public string Id, Name, Path, Kind;
        public List<string> Paths, UnreadablePaths = new List<string>();
        public long Bytes, Unreadable;
        public bool Required, Selected, SizeComplete = true;
        public string Note = "";
    }

}
