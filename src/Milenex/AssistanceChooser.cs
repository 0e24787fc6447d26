/*
 * Shows a modal, dark-styled dialog with two buttons, one for each assistance mode. Each button
 * closes the dialog and passes the same owner window to its launcher: DesktopAssistance for remote
 * desktop, RemoteAssistance for technical commands.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Milenex {
    internal static class AssistanceChooser {
        internal static void Open(IWin32Window owner) {
            // ShowDialog does not dispose the form, so the using block disposes the form and its
            // child buttons once the dialog returns.
            using (Form form = new Form()) {
                form.Text = "ElbeMex · Assistenza";
                form.ClientSize = new Size(520, 210);
                form.StartPosition = FormStartPosition.CenterParent;
                form.Font = new Font("Segoe UI", 11);
                form.BackColor = Color.FromArgb(16, 24, 34);
                form.ForeColor = Color.White;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                form.Controls.Add(new Label { Text = "Scegli come ricevere assistenza da Lorenzo", Bounds = new Rectangle(20, 15, 480, 35) });
                MilenexButton remote = new MilenexButton { Text = "Desktop remoto · accesso non presidiato", Bounds = new Rectangle(20, 60, 480, 45), ForeColor = Color.White, BackColor = Color.FromArgb(24, 55, 75), FlatStyle = FlatStyle.Flat };
                MilenexButton technical = new MilenexButton { Text = "Assistenza tecnica · comandi", Bounds = new Rectangle(20, 120, 480, 45), ForeColor = Color.White, BackColor = Color.FromArgb(24, 55, 75), FlatStyle = FlatStyle.Flat };
                // On a modal form, Close only ends the modal loop after this handler returns, so
                // the launcher runs while ShowDialog is still pending.
                remote.Click += delegate { form.Close(); DesktopAssistance.Open(owner); };
                technical.Click += delegate { form.Close(); RemoteAssistance.Open(owner); };
                form.Controls.Add(remote);
                form.Controls.Add(technical);
                // Blocks until a button or the window's close box ends the dialog. Either way
                // nothing further happens here.
                form.ShowDialog(owner);
            }
        }
    }
}
