/*
 * Shows a Windows Forms dialog that scans the PC for backup candidates, lets the user tick which
 * items to keep, picks a local destination folder and starts a backup through injected callbacks,
 * while reporting local free space and the cloud account quota. A scan runs on a worker thread and
 * is merged with the earlier choices, and LoadInventory then hands the result to Render, which
 * rebuilds the tree from the inventory. Ticks and preset changes write selections straight into
 * the inventory items, then Remember persists them and UpdateLocalSpace recomputes local space and
 * schedules a debounced quota query. Closing or disposing the form runs StopWork once, which
 * cancels the shared token that scans and quota queries use.
 */
namespace Milenex {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Timer = System.Windows.Forms.Timer;

    /// <summary>
    /// Every callback passed to the constructor is optional, and each missing one hides or disables
    /// the control that would use it.
    /// </summary>
    sealed class BackupPanel : Form {
        readonly ProgressBar progressBar = new ProgressBar();
        readonly Label progressLabel = new Label();
        readonly TreeView list = new TreeView();
        /// <summary>
        /// Group kinds the user has expanded; Render clears the tree and uses this set to re-expand
        /// those groups, and the loading guard keeps programmatic expansion out of it.
        /// </summary>
        readonly HashSet<string> expanded = new HashSet<string>();
        readonly Label total = new Label();
        readonly Label detail = new Label();
        readonly ComboBox mode = new ComboBox();
        readonly TextBox search = new TextBox();
        readonly Button scan = new MilenexButton();
        readonly TextBox destinationPath = new TextBox();
        readonly CheckBox keepLocal = new CheckBox();
        readonly Label localSpace = new Label();
        readonly Label accountSpace = new Label();
        readonly Button upgrade = new MilenexButton();
        readonly Button freeCloud = new MilenexButton();
        /// <summary>
        /// When null, the destination and the category overrides are never written to disk.
        /// </summary>
        readonly string preferenceFile;
        readonly Action<string> openWeb;
        /// <summary>
        /// Receives the selected byte count and a token and returns the dictionary that
        /// ShowAccountSpace reads.
        /// </summary>
        readonly Func<long, CancellationToken, Dictionary<string, object>> cloudSpace;
        readonly Timer spaceTimer = new Timer();
        /// <summary>
        /// Incremented by every UpdateLocalSpace; a quota result is shown only if this value has
        /// not changed since its query started, so a result for an older selection is dropped.
        /// </summary>
        long spaceRevision;
        /// <summary>
        /// Stops a second quota query from starting while one is still running.
        /// </summary>
        bool checkingSpace;
        bool closed;
        BackupDestinationOptions destination;
        /// <summary>
        /// Maps item Id to a user-chosen kind; only "game", "program" and "data" are accepted when
        /// the file is loaded.
        /// </summary>
        readonly Dictionary<string, string> categories = new Dictionary<string, string>();
        readonly Action<BackupInventory> remember;
        readonly Func<CancellationToken, BackupInventory> scanner;
        /// <summary>
        /// Lives as long as the form; StopWork cancels it, which stops quota queries and, through
        /// the linked source, any running scan.
        /// </summary>
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Non-null only while Scan is running, which is how the stop button tells a scan apart
        /// from a running backup.
        /// </summary>
        CancellationTokenSource scanCancellation;
        BackupInventory inventory;
        /// <summary>
        /// Re-entrancy guard, true while code itself changes checks, the mode index or expansion,
        /// so that the event handlers ignore those changes.
        /// </summary>
        bool loading;
        internal BackupPanel(string preferences = null, Action<string> browser = null, Func<long, CancellationToken, Dictionary<string, object>> space = null, Action<Form> showHistory = null, Action<BackupInventory> savePlan = null, Func<CancellationToken, BackupInventory> scanPlan = null, Action<BackupInventory, BackupDestinationOptions> startBackup = null, Func<string> jobStatus = null, Func<Task> prepareRemote = null, Action background = null, Func<Task> changeTransfer = null, Action stopBackup = null, Func<bool> shutdownEnabled = null, Action<bool> setShutdown = null) {
            preferenceFile = preferences;
            openWeb = browser;
            cloudSpace = space;
            remember = savePlan;
            scanner = scanPlan;
            if (preferences != null) {
                string categoryFile = Path.ChangeExtension(preferences, "categories.json");
                // Path.ChangeExtension swaps the last extension, so "prefs.json" becomes
                // "prefs.categories.json"; entries with any other kind are skipped.
                if (File.Exists(categoryFile)) foreach (var item in SyncStorage.Read<Dictionary<string, string>>(categoryFile)) if (new[]{"game", "program", "data"}.Contains(item.Value)) categories[item.Key] = item.Value;
            }
            destination = preferences == null ? BackupLocalStorage.Choose(Path.Combine(Program.Home, "Backup"), false) : BackupLocalStorage.Load(preferences);
            // The keep-local option starts off each time the panel opens, whatever was loaded, and
            // the checkbox below is initialised from this value.
            destination.KeepLocalCopy = false;
            Text = "ElbeMex · Backup del PC";
            ClientSize = new Size(760, 650);
            MinimumSize = new Size(740, 650);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(16, 24, 34);
            ForeColor = Color.FromArgb(231, 239, 247);
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            if (stopBackup != null) {
                var stopButton = new MilenexButton { Text = "Interrompi", Bounds = new Rectangle(598, 10, 140, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
                // When a scan is running the click only cancels the scan and returns; otherwise
                // stopBackup runs on a worker thread, and the button stays disabled unless the
                // call throws.
                stopButton.Click += async (s, e) => {
                    if (scanCancellation != null) {
                        scanCancellation.Cancel(); detail.Text = "Interruzione della scansione richiesta"; return;
                    }
                    stopButton.Enabled = false;
                    try { await Task.Run(stopBackup); progressLabel.Text = "Interruzione richiesta · attendo arresto del motore"; detail.Text = "Le copie già create restano conservate."; }
                    catch (Exception ex) { stopButton.Enabled = true; detail.Text = ex.Message; }
                };
                Controls.Add(stopButton);
            }
            Label title = new Label { Text = "Backup del PC", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(20, 17) };
            Controls.Add(title);
            mode.SetBounds(20, 52, 330, 30); mode.DropDownStyle = ComboBoxStyle.DropDownList;
            mode.Items.AddRange(new object[]{"Compatto · giochi e dati pesanti esclusi", "Completo · tutti i contenuti", "Personalizzato"});
            mode.SelectedIndex = 0; mode.SelectedIndexChanged += delegate {
                if (loading || inventory == null || mode.SelectedIndex == 2) return;
                // Compact (0) keeps required items plus non-temporary, non-game items no larger
                // than ReviewThreshold; Full (1) keeps every non-temporary item; Custom (2) leaves
                // choices alone. For example, a "data" item above the threshold is dropped in
                // Compact and kept in Full.
                foreach (var item in inventory.Entries) item.Selected = item.Required || (item.Kind != "temporary" && (mode.SelectedIndex == 1 || (item.Kind != "game" && item.Bytes <= BackupPlanner.ReviewThreshold)));
                Render(); Remember();
            };
            Controls.Add(mode);
            scan.Text = "Calcola spazio"; scan.SetBounds(366, 50, 150, 33); scan.Click += async delegate { await Scan(); };
            Controls.Add(scan);
            search.SetBounds(528, 53, 180, 27); search.AccessibleName = "Cerca elemento"; search.Anchor = AnchorStyles.Top | AnchorStyles.Right; search.TextChanged += delegate { Render(); };
            Controls.Add(search);
            list.SetBounds(20, 100, 718, 200); list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            list.CheckBoxes = true; list.FullRowSelect = true;
            list.ShowPlusMinus = true; list.ShowLines = false; list.ShowRootLines = true; list.ShowNodeToolTips = true;
            list.ItemHeight = 30; list.Indent = 22;
            list.BackColor = Color.FromArgb(25, 39, 52); list.ForeColor = ForeColor;
            // Users cannot untick a required item, but while loading the change is allowed so that
            // Render can set node.Checked.
            list.BeforeCheck += delegate(object s, TreeViewCancelEventArgs e) { var item = e.Node.Tag as BackupItem; if (!loading && item != null && item.Required) e.Cancel = true; };
            list.AfterCheck += Check;
            list.AfterSelect += delegate(object s, TreeViewEventArgs e) { var item = e.Node.Tag as BackupItem; if (item != null) detail.Text = item.Note; };
            // Group nodes carry their kind string as Tag and leaf nodes carry a BackupItem, so
            // this test records only group expansion.
            list.AfterExpand += delegate(object s, TreeViewEventArgs e) { if (!loading && e.Node.Tag is string) expanded.Add((string)e.Node.Tag); };
            list.AfterCollapse += delegate(object s, TreeViewEventArgs e) { if (!loading && e.Node.Tag is string) expanded.Remove((string)e.Node.Tag); };
            Controls.Add(list);
            var menu = new ContextMenuStrip();
            foreach (var kind in new[]{"game", "program", "data"}) {
                // Since C# 5 the foreach variable is fresh on each pass, so each menu entry
                // captures its own kind.
                menu.Items.Add("Sposta in " + GroupName(kind), null, delegate { Reclassify(kind); });
            }
            // The menu does not open for group nodes or for required items, because only optional
            // leaves can be reclassified.
            menu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e) { var item = list.SelectedNode == null ? null : list.SelectedNode.Tag as BackupItem; e.Cancel = item == null || item.Required; };
            // Right-clicking does not select a node by itself; selecting it here lets Opening and
            // Reclassify read the clicked node.
            list.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e) { if (e.Button == MouseButtons.Right) list.SelectedNode = e.Node; };
            list.ContextMenuStrip = menu;
            total.SetBounds(20, 307, 718, 28); total.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; total.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(total);
            progressLabel.SetBounds(20, 338, 718, 24);
            progressLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(progressLabel);
            progressBar.SetBounds(20, 368, 718, 16);
            progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(progressBar);
            detail.SetBounds(20, 394, 718, 30); detail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; detail.Font = new Font("Segoe UI", 9); detail.Text = "Seleziona cosa conservare. Il peso è stimato prima della compressione.";
            Controls.Add(detail);
            var sourceSection = new Label {
                Text = "Disco per creare il backup", AutoSize = false,
                Bounds = new Rectangle(20, 431, 480, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font(Font, FontStyle.Bold)
            };
            Controls.Add(sourceSection);
            MilenexButton open = new MilenexButton {
                Text = "Apri cartella", Bounds = new Rectangle(606, 426, 132, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            open.Click += delegate {
                try {
                    string local = destination.Folder;
                    // The folder may not exist before the first backup, so this is reported as a
                    // message rather than opening Explorer.
                    if (!Directory.Exists(local)) { detail.Text = "La cartella locale non esiste ancora. Verrà creata quando il backup inizierà."; return; }
                    Process.Start("explorer.exe", "\"" + local + "\"");
                } catch (Exception ex) { detail.Text = "Cartella non disponibile: " + ex.Message; }
            };
            Controls.Add(open);
            destinationPath.SetBounds(20, 457, 575, 28); destinationPath.ReadOnly = true; destinationPath.Text = destination.Folder; destinationPath.AccessibleName = "Cartella del backup locale"; destinationPath.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(destinationPath);
            Button change = new MilenexButton { Text = "Scegli disco…" }; change.SetBounds(606, 454, 132, 32); change.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; change.Click += delegate { ChooseDestination(); };
            Controls.Add(change);
            keepLocal.Text = "Conserva una copia su questo disco"; keepLocal.SetBounds(20, 492, 350, 26); keepLocal.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; keepLocal.Checked = destination.KeepLocalCopy;
            // Each toggle is saved at once through SaveDestination, which does nothing when there
            // is no preference file.
            keepLocal.CheckedChanged += delegate { destination.KeepLocalCopy = keepLocal.Checked; SaveDestination(); detail.Text = keepLocal.Checked ? "Il file compresso resterà anche sul disco scelto." : "Il file locale sarà eliminato solo dopo ricezione e verifica su MilenexWeb."; };
            Controls.Add(keepLocal);
            if (setShutdown != null) {
                var power = new CheckBox { Text = "Spegni il PC al termine del backup", Bounds = new Rectangle(377, 492, 361, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
                power.Checked = shutdownEnabled != null && shutdownEnabled();
                // A failure in setShutdown leaves the checkbox ticked as the user set it and only
                // shows the error text.
                power.CheckedChanged += delegate { try { setShutdown(power.Checked); detail.Text = power.Checked ? "Dopo verifica sul NAS: avviso di 60 secondi annullabile. Lascia ElbeMex aperto nell’area notifiche." : "Spegnimento automatico disattivato per questo backup."; } catch (Exception ex) { detail.Text = ex.Message; } };
                Controls.Add(power);
            }
            localSpace.SetBounds(20, 520, 718, 28); localSpace.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; localSpace.Font = new Font("Segoe UI", 9); localSpace.ForeColor = Color.FromArgb(160, 190, 205);
            Controls.Add(localSpace);
            accountSpace.SetBounds(20, 550, 420, 51); accountSpace.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; accountSpace.Font = new Font("Segoe UI", 9); Controls.Add(accountSpace);
            freeCloud.Text = "Libera spazio"; freeCloud.SetBounds(452, 564, 132, 31);
            freeCloud.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; freeCloud.Visible = false;
            freeCloud.Click += delegate { if (openWeb != null) openWeb("#backup-space"); };
            Controls.Add(freeCloud);
            upgrade.Text = "Effettua upgrade";
            upgrade.SetBounds(594, 564, 144, 31);
            upgrade.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            upgrade.Visible = false;
            upgrade.Click += delegate { if (openWeb != null) openWeb("#upgrade"); };
            Controls.Add(upgrade);
            MilenexButton backup = new MilenexButton { Text = "Avvia backup", Enabled = startBackup != null };
            backup.SetBounds(20, 605, 170, 32); backup.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(backup);
            // Choices are saved before startBackup receives a copy of the destination; on success
            // the form closes before background runs, and on any exception it stays open and shows
            // the message.
            backup.Click += delegate { if (inventory == null) detail.Text = "Calcola prima lo spazio e scegli cosa conservare."; else try { Remember(); startBackup(inventory, Destination()); detail.Text = "Backup richiesto. Lavoro in background."; Close(); if (background != null) background(); } catch (Exception ex) { detail.Text = ex.Message; } };
            if (jobStatus != null) {
            Timer activity = new Timer { Interval = 1500 };
            // Polled every 1.5 s; scan feedback takes priority over jobStatus, and a negative
            // result from BackupFeedback.Percent switches the bar to marquee. Exceptions are
            // swallowed so the timer keeps ticking.
            activity.Tick += delegate { try { string state = BackupFeedback.Scanning ? BackupFeedback.Text : jobStatus(); if (!String.IsNullOrEmpty(state)) {
                progressLabel.Text = state;
                int percent = BackupFeedback.Percent(state);
                progressBar.Style = percent >= 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                if (percent >= 0) progressBar.Value = percent;
            } } catch { } };
            // The timer is not a field, so it is released when the form is disposed.
            activity.Start(); Disposed += delegate { activity.Dispose(); };
            }
            var history = new MilenexButton { Text = "Backup salvati", Enabled = showHistory != null };
            history.SetBounds(202, 605, 170, 32); history.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            history.Click += delegate { if (showHistory != null) showHistory(this); };
            Controls.Add(history);
            if (prepareRemote != null || changeTransfer != null) {
                // When both callbacks exist, changeTransfer wins and prepareRemote is never called
                // from this button.
                var remote = new MilenexButton { Text = changeTransfer != null ? "Usa collegamento diretto" : "Abilita dal web" }; remote.SetBounds(384, 605, 200, 32); remote.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                remote.Click += async delegate {
                    remote.Enabled = false;
                    try { if (changeTransfer != null) { await changeTransfer(); detail.Text = "Ripresa dell’invio diretto richiesta. Controlla la percentuale."; remote.Text = "Invio diretto"; } else { await prepareRemote(); detail.Text = "Comandi da MilenexWeb pronti. Esegui una scansione per aggiornare il portale."; remote.Text = "Web abilitato"; } }
                    catch (Exception ex) { detail.Text = ex.Message; remote.Enabled = true; }
                };
                Controls.Add(remote);
            }
            var close = new MilenexButton { Text = "Chiudi" }; close.SetBounds(618, 605, 120, 32); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; close.Click += delegate { Close(); };
            Controls.Add(close);
            spaceTimer.Interval = 400;
            // Acts as a one-shot timer: it stops before awaiting so ticks cannot pile up, and
            // RefreshAccountSpace restarts it when it finishes.
            spaceTimer.Tick += async delegate {
                spaceTimer.Stop();
                await RefreshAccountSpace();
            };
            // Shows local space for zero selected bytes and, when cloudSpace exists, schedules the
            // first quota query 400 ms later.
            UpdateLocalSpace();
        }
        /// <summary>
        /// Returns a fresh copy so a caller cannot change the panel's own destination.
        /// </summary>
        internal BackupDestinationOptions Destination() { return new BackupDestinationOptions { Folder = destination.Folder, VolumeId = destination.VolumeId, KeepLocalCopy = destination.KeepLocalCopy }; }
        /// <summary>
        /// Reads can_start, message and reason, and remaining_bytes only when starting is allowed;
        /// account_missing_bytes is optional and is added only when positive.
        /// </summary>
        internal void ShowAccountSpace(Dictionary<string, object> value) {
            bool allowed = Convert.ToBoolean(value["can_start"]);
            accountSpace.Text = allowed ? "MilenexWeb · " + BackupPlanner.Size(Convert.ToInt64(value["remaining_bytes"])) + " disponibili" : Convert.ToString(value["message"]);
            if (!allowed && value.ContainsKey("account_missing_bytes") && Convert.ToInt64(value["account_missing_bytes"]) > 0) accountSpace.Text += "\nMancano " + BackupPlanner.Size(Convert.ToInt64(value["account_missing_bytes"])) + " rispetto alla stima.";
            accountSpace.ForeColor = allowed ? Color.FromArgb(105, 210, 180) : Color.FromArgb(242, 192, 110);
            // Both cloud buttons appear together, only for an "account_quota" refusal and only
            // when a browser callback was supplied.
            upgrade.Visible = freeCloud.Visible = !allowed && Convert.ToString(value["reason"]) == "account_quota" && openWeb != null;
        }
        /// <summary>
        /// The revision and selected bytes are captured before the query, which runs off the UI
        /// thread; afterwards the timer is rearmed for 30 s if the result was current, or for 400
        /// ms if the selection changed meanwhile. For example, revision 5 at start and one tick
        /// during the query makes it 6: the result is discarded and a new query follows after 400
        /// ms.
        /// </summary>
        async Task RefreshAccountSpace() {
            if (cloudSpace == null || checkingSpace || IsDisposed || closed) return;
            checkingSpace = true;
            long revision = spaceRevision;
            long required = inventory == null ? 0 : inventory.SelectedBytes;
            Func<Dictionary<string, object>> query = delegate { return cloudSpace(required, cancellation.Token); };
            try {
                Dictionary<string, object> value = await Task.Run(query);
                // If a tick fired during the query it returned early on checkingSpace, so this
                // path is also what re-queries a changed selection.
                if (!IsDisposed && !closed && revision == spaceRevision) ShowAccountSpace(value);
            } catch (OperationCanceledException) {
            } catch (Exception) {
                // A failed query hides both cloud buttons, because the last shown quota can no
                // longer be trusted to match the selection.
                if (!IsDisposed && !closed && revision == spaceRevision) { accountSpace.Text = "Quota MilenexWeb non disponibile. Riprovo tra poco."; upgrade.Visible = freeCloud.Visible = false; }
            } finally {
                checkingSpace = false;
                // After StopWork has run, the timer is not restarted, so polling ends with the
                // form.
                if (!IsDisposed && !closed) { spaceTimer.Interval = revision == spaceRevision ? 30000 : 400; spaceTimer.Start(); }
            }
        }
        void SaveDestination() {
            if (preferenceFile != null) try { BackupLocalStorage.Save(preferenceFile, destination); } catch (Exception ex) { detail.Text = "Impostazione non salvata: " + ex.Message; }
        }
        void ChooseDestination() {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = "Scegli una cartella sul PC o su un disco esterno per il file di backup.";
                // An empty SelectedPath lets the dialog use its default start folder when the
                // saved one is missing.
                dialog.SelectedPath = Directory.Exists(destination.Folder) ? destination.Folder : "";
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // The new destination keeps the current keep-local setting; if Choose throws,
                    // the previous destination stays in place.
                    destination = BackupLocalStorage.Choose(dialog.SelectedPath, keepLocal.Checked);
                    destinationPath.Text = destination.Folder;
                    SaveDestination();
                    UpdateLocalSpace();
                } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Disco backup", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        }
        void UpdateLocalSpace() {
            long selected = inventory == null ? 0 : inventory.SelectedBytes;
            // The check is made against the working space from WorkingBytes as well as the
            // selected byte count.
            BackupLocalSpace space = BackupLocalStorage.Check(destination, BackupLocalStorage.WorkingBytes(selected), selected);
            localSpace.Text = space.CanStart ? BackupPlanner.Size(space.AvailableBytes) + " liberi · spazio di lavoro stimato " + BackupPlanner.Size(space.RequiredBytes) : space.Message;
            // Restarting the 400 ms timer on each change merges rapid ticks into a single quota
            // query for the last selection.
            if (cloudSpace != null) { spaceRevision++; spaceTimer.Stop(); spaceTimer.Interval = 400; spaceTimer.Start(); }
        }
        /// <summary>
        /// Category overrides apply only to non-required items, and the mode switch to Custom runs
        /// under loading so the preset handler cannot overwrite the loaded choices.
        /// </summary>
        internal void LoadInventory(BackupInventory value) {
            BackupPlanner.Validate(value);
            inventory = value;
            foreach (var item in inventory.Entries) if (!item.Required && categories.ContainsKey(item.Id)) item.Kind = categories[item.Id];
            loading = true; mode.SelectedIndex = 2; loading = false;
            Render();
        }
        void Remember() {
            if (remember == null || inventory == null) return;
            // A failing save callback does not stop the user's change; it only leaves a warning in
            // the detail line.
            try { remember(inventory); } catch (Exception) { detail.Text = "Scelte non salvate: verifica il registro prima di chiudere."; }
        }
        internal BackupInventory Snapshot() { return inventory; }
        static string GroupName(string kind) { return kind == "game" ? "Giochi" : kind == "program" ? "Programmi" : "Altri dati"; }
        static string GroupKind(BackupItem item) { return item.Kind == "game" || item.Kind == "program" ? item.Kind : "data"; }
        static TreeNode Leaf(BackupItem item) {
            // A "≥ " prefix marks sizes that are only a lower bound because the item's size is
            // incomplete.
            var node = new TreeNode(item.Name + " · " + ((item.SizeComplete ? "" : "≥ ") + BackupPlanner.Size(item.Bytes)) + (item.Required ? " · necessario" : ""));
            node.Tag = item; node.Checked = item.Required || item.Selected; node.ToolTipText = item.Note; node.ForeColor = item.Required ? Color.FromArgb(135, 175, 193) : Color.FromArgb(231, 239, 247);
            return node;
        }
        void GroupLabel(TreeNode group) {
            // Counts come from the whole inventory, not from the visible nodes, so items hidden by
            // the search still count. For example, 2 of 5 game items selected gives "Giochi · 2 /
            // 5 · size".
            var items = inventory.Entries.Where(delegate(BackupItem x) { return !x.Required && GroupKind(x) == (string)group.Tag; }).ToArray();
            group.Text = GroupName((string)group.Tag) + " · " + items.Count(delegate(BackupItem x) { return x.Selected; }) + " / " + items.Length + " · " + BackupPlanner.Size(items.Where(delegate(BackupItem x) { return x.Selected; }).Sum(delegate(BackupItem x) { return x.Bytes; }));
            // An empty group is shown unchecked, because All would return true for zero items.
            group.Checked = items.Length > 0 && items.All(delegate(BackupItem x) { return x.Selected; });
        }
        void Render() {
            loading = true;
            try {
                list.BeginUpdate();
                list.Nodes.Clear();
                if (inventory != null) {
                    // The match is a case-insensitive substring, so an empty search shows every
                    // item.
                    Func<BackupItem, bool> visible = delegate(BackupItem x) { return x.Name.IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0; };
                    // Required items sit at the top level, largest first, outside any group.
                    foreach (BackupItem item in inventory.Entries.Where(delegate(BackupItem x) { return x.Required && visible(x); }).OrderByDescending(delegate(BackupItem x) { return x.Bytes; })) list.Nodes.Add(Leaf(item));
                    string[] groups = new[]{"game", "program", "data"};
                    for (int g = 0; g < groups.Length; g++) {
                        string kind = groups[g];
                        TreeNode group = new TreeNode { Tag = kind };
                        foreach (BackupItem item in inventory.Entries.Where(delegate(BackupItem x) { return !x.Required && GroupKind(x) == kind && visible(x); }).OrderByDescending(delegate(BackupItem x) { return x.Bytes; })) group.Nodes.Add(Leaf(item));
                        GroupLabel(group);
                        list.Nodes.Add(group);
                        // While a search is active, every group is expanded so that matches are
                        // visible.
                        if (expanded.Contains(kind) || search.Text.Length > 0) group.Expand();
                    }
                }
                total.Text = inventory == null ? "Scansione non ancora eseguita" : inventory.Summary;
                // Each rebuild also refreshes local space, which restarts the quota debounce.
                UpdateLocalSpace();
            } finally { list.EndUpdate(); loading = false; }
        }
        /// <summary>
        /// Unticking a leaf updates one item; toggling a group applies to every non-required item
        /// of that kind, including those hidden by the search. Remember runs only after the loading
        /// guard is cleared.
        /// </summary>
        void Check(object sender, TreeViewEventArgs e) {
            if (loading) return;
            BackupItem item = e.Node.Tag as BackupItem;
            loading = true;
            try {
                if (item != null) {
                    item.Selected = item.Required || e.Node.Checked;
                    if (e.Node.Parent != null) GroupLabel(e.Node.Parent);
                    if (item.Kind == "program" && !item.Selected) detail.Text = "Programma escluso: potrà richiedere la reinstallazione.";
                } else {
                    bool selected = e.Node.Checked;
                    string kind = e.Node.Tag as string;
                    foreach (BackupItem child in inventory.Entries.Where(delegate(BackupItem x) { return !x.Required && GroupKind(x) == kind; })) child.Selected = selected;
                    foreach (TreeNode child in e.Node.Nodes) child.Checked = selected;
                    GroupLabel(e.Node);
                }
                total.Text = inventory.Summary;
                UpdateLocalSpace();
                // Switching to Custom fires the mode handler, which returns at once because
                // loading is still true.
                mode.SelectedIndex = 2;
            } finally { loading = false; }
            Remember();
        }
        void Reclassify(string kind) {
            var item = list.SelectedNode == null ? null : list.SelectedNode.Tag as BackupItem;
            if (item == null || item.Required) return;
            // The target group is marked expanded so the moved item is visible after the rebuild.
            item.Kind = kind; categories[item.Id] = kind; expanded.Add(kind); Render();
            // The new kind stays in effect for this session even if writing the file fails.
            try { if (preferenceFile != null) SyncStorage.Write(Path.ChangeExtension(preferenceFile, "categories.json"), categories); detail.Text = "Categoria aggiornata. I file sul disco restano nella loro cartella."; } catch (Exception) { detail.Text = "Categoria cambiata per questa sessione; salvataggio non riuscito."; }
            Remember();
        }
        async Task Scan() {
            // Linked to the form token, so closing the panel also cancels the scan.
            scanCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            scan.Enabled = false;
            BackupFeedback.Scanning = true;
            BackupFeedback.ScanState = "scanning";
            BackupFeedback.Set("Analisi delle cartelle in corso", 0, 0);
            progressBar.Style = ProgressBarStyle.Marquee;
            detail.Text = "Misuro i file leggibili · puoi annullare chiudendo il pannello";
            // Without a scanner callback, the root of the system drive is scanned with a 90 s
            // limit; after the await the form may be disposed, and KeepChoices carries the
            // previous selection into the new inventory before it is loaded.
            try { BackupInventory value = await Task.Run(delegate { return scanner != null ? scanner(scanCancellation.Token) : BackupPlanner.Discover(Path.GetPathRoot(Environment.SystemDirectory), scanCancellation.Token, TimeSpan.FromSeconds(90)); }); if (IsDisposed) return; value.KeepChoices(inventory); LoadInventory(value); BackupFeedback.ScanState = "scan_complete"; BackupFeedback.Set("Calcolo spazio terminato", 100, 100); detail.Text = value.Complete ? "Peso logico prima di compressione e deduplicazione" : "Stima minima: alcuni percorsi non sono leggibili o richiedono una scansione piu lunga"; Remember(); }
            catch (OperationCanceledException) { BackupFeedback.ScanState = "attention"; BackupFeedback.Set("Scansione annullata", 0, 0); }
            catch (Exception ex) { BackupFeedback.ScanState = "attention"; BackupFeedback.Set("Scansione non completata", 0, 0); if (!IsDisposed) detail.Text = "Scansione non completata: " + ex.GetType().Name; }
            finally { scanCancellation.Dispose(); scanCancellation = null; BackupFeedback.Scanning = false; if (!IsDisposed) { scan.Enabled = true; progressBar.Style = ProgressBarStyle.Continuous; progressBar.Value = BackupFeedback.ScanState == "scan_complete" ? 100 : 0; progressLabel.Text = BackupFeedback.Text; } }
        }
        /// <summary>
        /// Safe to call more than once, because it runs both from OnFormClosed and from Dispose and
        /// the closed flag makes the later call do nothing.
        /// </summary>
        void StopWork() {
            if (closed) return;
            closed = true;
            spaceTimer.Stop(); spaceTimer.Dispose();
            cancellation.Cancel();
        }
        protected override void OnFormClosed(FormClosedEventArgs e) { StopWork(); base.OnFormClosed(e); }
        protected override void Dispose(bool disposing) { if (disposing) StopWork(); base.Dispose(disposing); }
    }
}
