/*
 * Unpacks three embedded resources, an executable and two companion files, into a folder under
 * Program.Home that is named after the executable's hash, then starts the executable with
 * elevation. Open first lets UnifiedTray.Signal handle the request and then looks for running
 * Milenex-Desktop processes. A matching running copy is brought forward instead of starting
 * another. Prepare writes the files and returns the executable path, which Process.Start then
 * launches. Any exception from these steps is shown to the user as an information message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Milenex {
    internal static class DesktopAssistance {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
        /// <summary>
        /// Files[0] must remain the executable, because PackageFolder hashes it and Prepare returns
        /// its path.
        /// </summary>
        static readonly string[] Files = { "Milenex-Desktop.exe", "assistance.json", "work-cert.sha256" };
        internal static byte[] Resource(string name) {
            // The resource name is "Milenex.Desktop." plus the file name. A missing resource
            // becomes an IOException that names the file.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Milenex.Desktop." + name)) {
                if (stream == null) throw new IOException("Componente assistenza mancante: " + name);
                using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
            }
        }
        /// <summary>
        /// Produces 64 lowercase hex characters: BitConverter output such as "AB-01-…" becomes
        /// "ab01…".
        /// </summary>
        internal static string Digest(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Uses the first 16 hex characters of the executable's hash, so each distinct build
        /// unpacks into its own folder. Every access re-reads and re-hashes the resource.
        /// </summary>
        internal static string PackageFolder { get { return Path.Combine(Program.Home, "DesktopAssistance", Digest(Resource(Files[0])).Substring(0, 16)); } }
        internal static string Prepare() {
            string folder = PackageFolder; Directory.CreateDirectory(folder);
            foreach (string name in Files) {
                byte[] bytes = Resource(name); string destination = Path.Combine(folder, name);
                // A file whose content already matches the embedded bytes is left untouched.
                if (File.Exists(destination) && Digest(File.ReadAllBytes(destination)) == Digest(bytes)) continue;
                // Writes to a ".new" sibling first and then swaps it in, so the final name never
                // holds a partly written file.
                string temporary = destination + ".new"; File.WriteAllBytes(temporary, bytes);
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
                // Re-reads the file after the swap and throws if its content differs from the
                // embedded bytes.
                if (Digest(File.ReadAllBytes(destination)) != Digest(bytes)) throw new IOException("Componente assistenza non valido.");
            }
            return Path.Combine(folder, Files[0]);
        }
        internal static void Open(IWin32Window owner) { try {
            // When Signal returns true, the request has been handled elsewhere and nothing is
            // launched.
            if (UnifiedTray.Signal("desktop-show")) return;
            string digest = Digest(Resource(Files[0]));
            foreach (Process old in Process.GetProcessesByName("Milenex-Desktop")) using (old) { if (old.HasExited) continue;
                // Reading another process's module can fail, for example when that process runs
                // elevated. Any such failure is reported as an instance already running as
                // administrator.
                string path; try { path = old.MainModule.FileName; } catch { throw new IOException("Assistenza già aperta come amministratore. Usa la sua finestra nella barra delle applicazioni."); }
                if (Digest(File.ReadAllBytes(path)) != digest) throw new IOException("Un'altra versione dell’assistenza è già aperta. Chiudila prima di aprire quella integrata.");
                // The command value 9 is SW_RESTORE, which un-minimizes the window before it is
                // brought to the front.
                IntPtr handle = old.MainWindowHandle; if (handle != IntPtr.Zero) { ShowWindow(handle, 9); SetForegroundWindow(handle); return; }
                // A matching process that has no window yet stops the launch. The first live
                // process examined decides the outcome.
                throw new IOException("Assistenza già avviata: attendi che compaia la sua finestra.");
            }
            // With UseShellExecute, the "runas" verb asks for elevation through a UAC prompt. If
            // the user declines, the resulting exception reaches the message box.
            ProcessStartInfo info = new ProcessStartInfo(Prepare()) { UseShellExecute = true, Verb = "runas", WorkingDirectory = PackageFolder };
            Process.Start(info);
        } catch (Exception error) { MessageBox.Show(owner, error.Message, "Assistenza remota", MessageBoxButtons.OK, MessageBoxIcon.Information); } }
    }
}
