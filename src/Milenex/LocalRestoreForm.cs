/*
 * Runs a local Windows restore from a server-held backup image in its own elevated dialog process.
 * Launch checks the account and image ids, ensures the engine is installed and starts it elevated
 * with a restore-dialog command line. Open, inside that process, rechecks the arguments, user SID,
 * admin role and executable path, takes a machine-wide mutex and runs the form. Once shown, the
 * form leases, downloads and prepares the image off the UI thread to build a RecoveryPlan, and
 * only then can Reboot arm the restore and schedule a restart.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Milenex {
    internal sealed class LocalRestoreForm : Form {
        readonly Label message = new Label();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button restart = new MilenexButton(), close = new MilenexButton();
        /// <summary>
        /// Shared by the background Acquire work and the close button, which cancels it only while
        /// busy.
        /// </summary>
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        readonly string account, image;
        /// <summary>
        /// Set only when Prepare succeeds; while it is null Reboot does nothing.
        /// </summary>
        RecoveryPlan plan;
        /// <summary>
        /// busy covers the preparation run and armed is set once a restore has been armed; either
        /// one blocks closing the form.
        /// </summary>
        bool busy, armed;

        internal static void Launch(string account, string image) {
            // Both ids are checked with length limits of 64 and 32 before they are joined with
            // spaces into a command line.
            if(!BackupController.ValidId(account, 64) || !BackupController.ValidId(image, 32)) throw new ArgumentException();
            BackupEngineInstaller.Ensure();
            // The runas verb asks for elevation, and Open rejects the call unless the fourth
            // argument equals the SID of the elevated process's user.
            Process.Start(new ProcessStartInfo(BackupEngineInstaller.Engine, "--restore-dialog " + account + " " + image + " " + BackupEngineInstaller.Owner) { UseShellExecute = true, Verb = "runas" });
        }

        internal static int Open(string[] args) {
            // Returns 32 for any rejected argument or role, 33 when another run holds the mutex,
            // and 0 after the dialog closes.
            if(args.Length != 4 || args[0] != "--restore-dialog" || !BackupController.ValidId(args[1], 64) || !BackupController.ValidId(args[2], 32) || args[3] != WindowsIdentity.GetCurrent().User.Value || !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 32;
            if(!string.Equals(Application.ExecutablePath, BackupEngineInstaller.Engine, StringComparison.OrdinalIgnoreCase)) return 32;
            // When created is false the mutex is not owned here, so that path returns without
            // releasing it.
            bool created; using(var mutex = new Mutex(true, @"Global\ElbeMex-SystemImage", out created)) {
                if(!created) { MessageBox.Show("Un backup o ripristino è già in corso.", "ElbeMex"); return 33; }
                // Application.Run blocks until the form closes, and the mutex is released on every
                // exit path afterwards.
                try { using(var dialog = new LocalRestoreForm(args[1], args[2])) Application.Run(dialog); } finally { mutex.ReleaseMutex(); }
            }
            return 0;
        }

        private LocalRestoreForm(string identity, string selected) {
            account=identity; image=selected; Text = "ElbeMex · Ripristina questo PC"; ClientSize = new Size(590, 280); MinimumSize = new Size(590,320);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10f); BackColor=Color.FromArgb(16,24,34); ForeColor=Color.FromArgb(231,239,247);
            Controls.Add(new Label{Text="Ripristino di Windows",Font=new Font(Font,FontStyle.Bold),Bounds=new Rectangle(22,18,540,30)});
            message.SetBounds(22,58,540,105); message.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(message);
            progress.SetBounds(22,174,540,15); progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; progress.Style=ProgressBarStyle.Marquee; Controls.Add(progress);
            restart.Text="Riavvia e ripristina"; restart.SetBounds(22,220,280,38); restart.Anchor=AnchorStyles.Bottom|AnchorStyles.Left; restart.Enabled=false;
            restart.Click += delegate { Reboot(); }; Controls.Add(restart);
            close.Text="Annulla"; close.SetBounds(420,220,140,38); close.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            // While busy this only requests cancellation; the button stays disabled until
            // Prepare's finally block enables it again as a plain close.
            close.Click += delegate { if(busy) { cancellation.Cancel(); message.Text="Interruzione al termine del controllo in corso…"; close.Enabled=false; } else Close(); }; Controls.Add(close);
            // Blocks every close, including the title bar, during preparation and after arming.
            FormClosing += delegate(object s,FormClosingEventArgs e){ if(busy || armed) e.Cancel=true; };
            // Starting on Shown lets the window appear before the background work begins.
            Shown += async delegate { await Prepare(); };
        }

        void Report(string text, long done=0, long total=0) {
            if(IsDisposed) return;
            // Marshals to the UI thread because Acquire calls this from a worker. A total of 0
            // switches to marquee; otherwise the value is clamped to 0..100, so done 250 of total
            // 1000 gives 25.
            try { BeginInvoke((Action)delegate { message.Text=text; progress.Style = total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee; if(total>0) progress.Value=(int)Math.Max(0,Math.Min(100,100.0*done/total)); }); } catch(System.InvalidOperationException) {}
        }

        async Task Prepare() {
            busy=true; message.Text="Controllo del backup e dello spazio necessario…";
            // busy is cleared whether preparation succeeds, is cancelled or fails, and the bar
            // drops to 0 when no plan was built.
            try {
                // Exceptions from the worker surface through await into the catch blocks below.
                plan = await Task.Run<RecoveryPlan>(Acquire);
                message.Text="Backup verificato e ripristino pronto.\nChiudi i documenti aperti. Windows tornerà alla data della copia selezionata, poi si riavvierà automaticamente. La versione precedente viene conservata per il recupero."; restart.Enabled=true;
                progress.Style=ProgressBarStyle.Continuous; progress.Value=100;
            } catch(OperationCanceledException) { message.Text="Preparazione annullata. Nessun riavvio effettuato."; } catch(Exception error) { message.Text="Ripristino non avviato: " + error.Message; }
            finally { busy=false; close.Enabled=true; close.Text="Chiudi"; if(plan==null) { progress.Style=ProgressBarStyle.Continuous; progress.Value=0; } }
        }

        void Reboot() {
            if(plan==null || busy || armed) return;
            if(MessageBox.Show(this,"Riavviare e ripristinare Windows dalla copia selezionata?\nLe modifiche successive al backup non saranno nel sistema ripristinato. La versione attuale verrà conservata nella cartella di recupero.", "Conferma ripristino", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)!=DialogResult.Yes) return;
            try {
                // armed is set only after ArmValidatedRestore returns, so a failure there skips
                // Disarm. shutdown /r /t 30 schedules a restart in 30 seconds.
                SystemRecoverySetup.ArmValidatedRestore(plan); armed=true; restart.Enabled=false; close.Enabled=false; SystemRecoverySetup.Run(System.IO.Path.Combine(Environment.SystemDirectory,"shutdown.exe"),"/r /t 30 /d p:4:1",300000); message.Text="Riavvio tra 30 secondi. Il ripristino procede sul PC, senza chiavetta USB e senza bisogno della rete.";
            } catch(Exception error) {
                if(armed) {
                    // If disarming fails, restart stays disabled and the message warns that the
                    // next boot may enter recovery.
                    try { SystemRecoverySetup.Disarm(plan); } catch(Exception disarmError) { armed=false; close.Enabled=true; message.Text="Riavvio non eseguito. Il prossimo avvio potrebbe entrare nel recupero: " + disarmError.Message; return; }
                }
                // Re-enables restart so the user can try again.
                armed=false; close.Enabled=true; restart.Enabled=true; message.Text="Riavvio non completato: " + error.Message;
            }
        }

        RecoveryPlan Acquire() {
            var profile = SyncStorage.Read<Profile>(System.IO.Path.Combine(Program.Home,"profile.json"));
            // The account key derived from the current profile's URL and user must match the
            // requested account.
            if(SyncStorage.Key(profile.Url, profile.User) != account) throw new System.InvalidOperationException("Account cambiato: riapri il backup dall'account corretto.");
            var sync = SyncStorage.Read<SyncConfig>(System.IO.Path.Combine(Program.Home, "sync-" + account + ".json"));
            if(sync.Blocked) throw new System.InvalidOperationException("Collega questo PC a MilenexWeb.");
            // The token is unprotected only when the transfer invokes this delegate.
            var transfer = new BackupTransfer(profile.Url, delegate { return Program.Unprotect(sync.Token); });
            string lease = null;
            try {
                // The lease is released in finally with its own 5-second token, so release still
                // runs after the main token is cancelled; release errors are ignored.
                var acquired = transfer.Acquire(image, cancellation.Token);
                lease = System.Convert.ToString(acquired["lease"]);
                string tools = BackupController.RecoveryTools();
                string winre = SystemRestore.WinreSource(tools);
                // Downloads go into a per-image folder beside the image's trusted journal.
                string downloads = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(BackupController.TrustedJournal(image)), "RestoreDownloads", image);
                SystemBackup.CheckPath(downloads); SystemBackup.PrivateDirectory(downloads); SystemRestore.Plan(acquired, downloads, tools, 0);
                Report("Download del backup da MilenexWeb");
                transfer.DownloadAcquired(image, downloads, acquired, cancellation.Token, delegate(long done,long total){ Report("Download del backup · " + (100.0*done/total).ToString("0.0") + "%", done, total); });
                return SystemRestore.Prepare(acquired, downloads, tools, winre, cancellation.Token, delegate(string text){ Report(text); });
            } finally { if(lease!=null) { try { using(var cleaning=new CancellationTokenSource(5000)) transfer.Release(lease, cleaning.Token); } catch {} } }
        }
    }
}
