/*
 * Shows a dialog that lists backup catalogue entries, one row per entry, each with restore,
 * remote-delete and local-delete buttons. The catalogue read and both deletions come from
 * delegates passed in by the caller. They run on the thread pool through Task.Run and share one
 * cancellation token, which is cancelled when the form closes. A single busy flag, set through
 * Working, lets only one operation run at a time: while it is set, the refresh button and the row
 * area are disabled and any further load or delete returns at once. A successful deletion ends by
 * reloading the whole catalogue, which disposes and rebuilds every row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Milenex {
// Lists the backups stored in the user's account and the local copies kept on this PC.
internal sealed class BackupCataloguePanel : Form {
    /// <summary>
    /// The caller supplies all five delegates; the last three may be null, in which case the
    /// matching button stays disabled or the local-copy check reports false.
    /// </summary>
    private readonly Func<CancellationToken,Dictionary<string,object>> fetch;
    private readonly Action<string,CancellationToken> remove;
    private readonly Action<string> restoreSelected;
    private readonly Func<string,bool> hasLocal;
    private readonly Func<string,CancellationToken,bool> removeLocal;
    /// <summary>
    /// Cancelled in OnFormClosed, so pending fetch or delete calls that observe the token can stop
    /// once the dialog is gone.
    /// </summary>
    private readonly CancellationTokenSource cancellation=new CancellationTokenSource();
    private readonly FlowLayoutPanel rows=new FlowLayoutPanel();
    private readonly Label status=new Label();
    private readonly Button refresh=new MilenexButton();
    /// <summary>
    /// True while a load or delete is in progress; each operation checks it first and returns if it
    /// is set.
    /// </summary>
    private bool busy;
    internal BackupCataloguePanel(Func<CancellationToken,Dictionary<string,object>> read, Action<string,CancellationToken> erase, Action<string> recover=null, Func<string,bool> localExists=null, Func<string,CancellationToken,bool> eraseLocal=null) {
        fetch=read; remove=erase; restoreSelected=recover; hasLocal=localExists; removeLocal=eraseLocal;
        Text="ElbeMex · Backup salvati";
        ClientSize=new Size(790,440);
        MinimumSize=new Size(790,420);
        StartPosition=FormStartPosition.CenterParent;
        BackColor=Color.FromArgb(16,24,34);
        ForeColor=Color.FromArgb(231,239,247);
        Font=new Font("Segoe UI",10f);
        Controls.Add(new Label{Text="Backup nel tuo account · copie locali su questo PC",Font=new Font(Font,FontStyle.Bold),Bounds=new Rectangle(20,17,740,28)});
        rows.SetBounds(20,60,750,280);
        rows.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
        rows.AutoScroll=true;
        rows.FlowDirection=FlowDirection.TopDown;
        rows.WrapContents=false;
        Controls.Add(rows);
        status.SetBounds(20,347,750,40);
        status.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
        Controls.Add(status);
        refresh.Text="Aggiorna";
        refresh.SetBounds(20,395,130,32);
        refresh.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
        refresh.Click+=async (s,e)=>await LoadCatalogue();
        Controls.Add(refresh);
        var close=new MilenexButton{Text="Chiudi",Bounds=new Rectangle(640,395,130,32),Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
        close.Click+=(s,e)=>Close();
        Controls.Add(close);
        // Loading starts when the form is first shown, so the empty dialog appears before the
        // catalogue arrives.
        Shown+=async (s,e)=>await LoadCatalogue();
    }
    private void Working(bool value) {
        busy=value;
        refresh.Enabled=!value;
        rows.Enabled=!value;
    }
    /// <summary>
    /// Expects fetch to return a dictionary whose "entries" value enumerates dictionaries with
    /// "id", "state", "created" and "size" keys; a missing key or wrong type falls into the general
    /// catch and is shown in the status label.
    /// </summary>
    private async Task LoadCatalogue() {
        if(busy) return;
        Working(true);
        status.Text="Caricamento delle copie…";
        try {
            try {
                Dictionary<string,object> catalogue=await Task.Run(()=>fetch(cancellation.Token));
                // The form may have been closed during the await, and touching its disposed
                // controls afterwards would throw.
                if(IsDisposed) return;
                // Old rows are disposed with their window handles and their own label fonts.
                foreach(Control old in rows.Controls.Cast<Control>().ToArray()){foreach(Control part in old.Controls)if(part is Label)part.Font.Dispose();old.Dispose();}
                rows.Controls.Clear();
                int count=0;
                foreach(Dictionary<string,object> entry in (IEnumerable)catalogue["entries"]) {
                    count++;
                    string id=Convert.ToString(entry["id"]);
                    string state=Convert.ToString(entry["state"]);
                    bool verified=state=="verified";
                    bool local=false;
                    // Any exception from the local-copy check counts as no local copy.
                    try { local=hasLocal!=null&&hasLocal(id); } catch { }
                    // "created" is read as Unix seconds: 86400 becomes 2 January 1970 00:00 UTC,
                    // which is then converted to local time and formatted with the current
                    // culture's short date and time pattern.
                    string date=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(Convert.ToDouble(entry["created"])).ToLocalTime().ToString("g");
                    var row=new Panel{Width=720,Height=94,BackColor=Color.FromArgb(25,39,52),Margin=new Padding(0,0,0,10)};
                    row.Controls.Add(new Label{Text=date+" · "+BackupPlanner.Size(Convert.ToInt64(entry["size"])),Bounds=new Rectangle(12,9,690,24),Font=new Font(Font,FontStyle.Bold)});
                    // The three known states get a fixed label; any other state string is shown as
                    // it stands.
                    string stateText=verified?"Verificato su MilenexWeb":state=="uploading"?"Invio in corso":state=="verifying"?"Verifica in corso":state;
                    row.Controls.Add(new Label{Text=stateText+(local?" · copia presente su questo PC":" · nessuna copia locale eliminabile"),Bounds=new Rectangle(12,34,690,22),Font=new Font("Segoe UI",9f)});
                    // Restore is offered only for verified entries, and only when a restore
                    // delegate was given.
                    var restore=new MilenexButton{Text="Ripristina",Bounds=new Rectangle(12,59,130,28),Enabled=verified&&restoreSelected!=null};
                    restore.Click+=(s,e)=>{ try { restoreSelected(id); } catch(Exception ex) { status.Text=ex.Message; } };
                    row.Controls.Add(restore);
                    // Remote deletion has no enabling condition, so it is offered for every entry
                    // whatever its state.
                    var deleteWeb=new MilenexButton{Text="Elimina da web",Bounds=new Rectangle(154,59,160,28)};
                    deleteWeb.Click+=async (s,e)=>await DeleteRemote(id,date);
                    row.Controls.Add(deleteWeb);
                    // Local deletion needs a verified entry, a reported local copy and a delete
                    // delegate.
                    var deletePc=new MilenexButton{Text="Elimina dal PC",Bounds=new Rectangle(326,59,160,28),Enabled=verified&&local&&removeLocal!=null};
                    deletePc.Click+=async (s,e)=>await DeleteLocal(id,date);
                    row.Controls.Add(deletePc);
                    rows.Controls.Add(row);
                }
                // With three entries the status reads "3 copie" followed by the note that local
                // deletion leaves the web backup intact.
                status.Text=count==0?"Nessun backup salvato sul server. Una copia in preparazione non è ancora eliminabile.":count+" copie · Elimina dal PC lascia intatto il backup su MilenexWeb.";
            } catch(OperationCanceledException) {
            } catch(Exception ex) {
                if(!IsDisposed) status.Text="Elenco non disponibile: "+ex.Message;
            }
        } finally {
            // Clears busy even after an exception or after the early return on a disposed form.
            if(!IsDisposed) Working(false);
        }
    }
    private async Task DeleteRemote(string id, string date) {
        if(busy) return;
        // Declining the confirmation returns before busy is set, so nothing changes.
        if(MessageBox.Show(this,"Eliminare il backup del "+date+" da MilenexWeb?\nLe copie sui dischi restano disponibili.","Elimina da web",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
        Working(true);
        bool removed=false;
        try {
            await Task.Run(()=>remove(id,cancellation.Token));
            removed=true;
        } catch(Exception ex) {
            if(!IsDisposed) status.Text="Copia conservata: "+ex.Message;
        } finally {
            // Busy is cleared before the reload below; otherwise LoadCatalogue would see it still
            // set and return without refreshing.
            if(!IsDisposed) Working(false);
        }
        // The reload happens only after success; after a failure the current rows and the error
        // message stay.
        if(removed&&!IsDisposed) await LoadCatalogue();
    }
    private async Task DeleteLocal(string id, string date) {
        if(busy||removeLocal==null) return;
        if(MessageBox.Show(this,"Eliminare soltanto la copia del "+date+" su questo PC?\nIl backup verificato su MilenexWeb rimane disponibile.","Elimina dal PC",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
        Working(true);
        status.Text="Verifica della copia web e dell’integrità locale prima di eliminarla…";
        bool removed=false;
        try {
            // Success here means the delegate returned without throwing; the reload that follows
            // shows the resulting state.
            await Task.Run(()=>removeLocal(id,cancellation.Token));
            removed=true;
        } catch(Exception ex) {
            if(!IsDisposed) status.Text="Copia locale conservata: "+ex.Message;
        } finally {
            if(!IsDisposed) Working(false);
        }
        if(removed&&!IsDisposed) await LoadCatalogue();
    }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        // Cancelling here also makes a pending LoadCatalogue end through its silent cancellation
        // catch.
        cancellation.Cancel();
        base.OnFormClosed(e);
    }
}
}
