/*
 * Does the same job for the technical-commands tool. It unpacks the embedded Milenex-Assistance
 * executable and two companion files into a hash-named folder under Program.Home and starts the
 * executable elevated. Open lets UnifiedTray.Signal("technical-show") handle the request first,
 * then checks running Milenex-Assistance processes. A running copy with the same content is
 * restored and brought forward, and any other running copy blocks the launch. Prepare unpacks the
 * files before the start, and every exception ends in an information message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Milenex {
    internal static class RemoteAssistance {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
        /// <summary>
        /// Files[0] must be the executable: both the folder name and Prepare's return value depend
        /// on it.
        /// </summary>
        static readonly string[] Files = { "Milenex-Assistance.exe", "assistance.json", "work-cert.sha256" };
        internal static byte[] Resource(string name) {
            // Reads from the "Milenex.Assistance." resource prefix and buffers the whole stream in
            // memory.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Milenex.Assistance." + name)) {
                if (stream == null) throw new IOException("Componente assistenza mancante: " + name);
                using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
            }
        }
        internal static string Digest(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Because the folder sits under "Assistance" and is keyed by the first 16 hex characters
        /// of the hash, a new build never overwrites files belonging to an older one.
        /// </summary>
        internal static string PackageFolder { get { return Path.Combine(Program.Home, "Assistance", Digest(Resource(Files[0])).Substring(0, 16)); } }
        internal static string Prepare() {
            string folder = PackageFolder; Directory.CreateDirectory(folder);
            foreach (string name in Files) {
                byte[] bytes = Resource(name); string destination = Path.Combine(folder, name);
                // Skips a file whose on-disk hash already equals the embedded one, so repeated
                // launches rewrite nothing.
                if (File.Exists(destination) && Digest(File.ReadAllBytes(destination)) == Digest(bytes)) continue;
                string temporary = destination + ".new"; File.WriteAllBytes(temporary, bytes);
                // File.Replace with no backup overwrites an existing file, while File.Move places
                // a file that is not there yet.
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
                // This check after the write catches content that does not match the embedded
                // bytes.
                if (Digest(File.ReadAllBytes(destination)) != Digest(bytes)) throw new IOException("Componente assistenza non valido.");
            }
            return Path.Combine(folder, Files[0]);
        }
        internal static void Open(IWin32Window owner) { try {
            // A true result means the request was handled elsewhere, so no process check or launch
            // follows.
            if (UnifiedTray.Signal("technical-show")) return;
            string digest = Digest(Resource(Files[0]));
            // Compares only against live processes of this name, skipping any that have already
            // exited.
            foreach (Process old in Process.GetProcessesByName("Milenex-Assistance")) using (old) { if (old.HasExited) continue;
                string path; try { path = old.MainModule.FileName; } catch { throw new IOException("Assistenza già aperta come amministratore. Usa la sua finestra nella barra delle applicazioni."); }
                // A copy with different content blocks the launch, because both would run under
                // the same process name.
                if (Digest(File.ReadAllBytes(path)) != digest) throw new IOException("Un'altra versione dell’assistenza è già aperta. Chiudila prima di aprire quella integrata.");
                IntPtr handle = old.MainWindowHandle; if (handle != IntPtr.Zero) { ShowWindow(handle, 9); SetForegroundWindow(handle); return; }
                // The process exists but has no main window yet, so the user is asked to wait.
                throw new IOException("Assistenza già avviata: attendi che compaia la sua finestra.");
            }
            // PackageFolder is evaluated again here, hashing the resource once more. The "runas"
            // verb requests elevation.
            ProcessStartInfo info = new ProcessStartInfo(Prepare()) { UseShellExecute = true, Verb = "runas", WorkingDirectory = PackageFolder };
            Process.Start(info);
        } catch (Exception error) { MessageBox.Show(owner, error.Message, "Assistenza remota", MessageBoxButtons.OK, MessageBoxIcon.Information); } }
    }
}
