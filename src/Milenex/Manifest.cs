/*
 * Checks a remote JSON manifest for a newer installer, downloads it with size and SHA-256 checks,
 * and offers it in a dialog that launches it with "--update". Latest fetches and parses the
 * manifest into an UpdateInfo. Download either reuses an already verified file or streams into a
 * ".part" file, verifies it, then moves it into place. UpdateNotice runs Download on a worker task
 * and cancels it through a shared token source when the form closes. The remaining types hold sync
 * settings, JSON persistence, path helpers, a filtered directory walk and copy progress counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Milenex {
    /// <summary>
    /// Filled only by Parse, so Hash is 64 lowercase hex digits, Size lies between 1024 and
    /// 20971520, and Version is normalized.
    /// </summary>
    internal sealed class UpdateInfo {
        internal string VersionName;
        internal string Hash;
        internal long Size;
        internal Version Version;
    }

    internal static class UpdateClient {
        internal const string DownloadPath = "download/ElbeMex-Setup.exe";
        internal static Version Normalize(string value) { if (value == null || !Regex.IsMatch(value, @"^\d{1,4}\.\d{1,4}\.\d{1,4}(\.\d{1,4})?$")) throw new FormatException("Versione non valida."); Version v = new Version(value); return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)); }
        /// <summary>
        /// A missing key makes the dictionary indexer throw. The download path must be exactly a
        /// slash plus DownloadPath. The size range is 1 KiB to 20 MiB, and the hash is lowercased
        /// so Verify's lowercase comparison can match.
        /// </summary>
        internal static UpdateInfo Parse(string text) { Dictionary<string,object> m = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text); string version = Convert.ToString(m["version"]), hash = Convert.ToString(m["sha256"]), path = Convert.ToString(m["download_path"]); long size = Convert.ToInt64(m["size"]); if (path != "/" + DownloadPath || !Regex.IsMatch(hash, @"\A[a-fA-F0-9]{64}\z") || size < 1024 || size > 20971520) throw new FormatException("Pacchetto aggiornamento non valido."); return new UpdateInfo { VersionName = version, Version = Normalize(version), Hash = hash.ToLowerInvariant(), Size = size }; }
        /// <summary>
        /// Redirects, credentials and caching are turned off, so each call reaches the fixed host
        /// directly. Both connect and read time out after 15 seconds.
        /// </summary>
        private static HttpWebRequest Request(string path) { HttpWebRequest r = (HttpWebRequest)WebRequest.Create("https://updates.example:8443/" + path); r.Timeout = 15000; r.ReadWriteTimeout = 15000; r.AllowAutoRedirect = false; r.UseDefaultCredentials = false; r.Credentials = null; r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); return r; }
        /// <summary>
        /// Reads 4 KiB chunks and throws as soon as the total would pass 64 KiB, before that chunk
        /// is stored. The buffered bytes are then decoded as UTF-8.
        /// </summary>
        internal static UpdateInfo Latest() { using (HttpWebResponse response = (HttpWebResponse)Request("assets/desktop-release.json").GetResponse()) { if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Manifest non disponibile."); using (Stream s = response.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { byte[] b = new byte[4096]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) { if (m.Length + n > 65536) throw new IOException("Manifest troppo grande."); m.Write(b, 0, n); } return Parse(Encoding.UTF8.GetString(m.ToArray())); } } }
        /// <summary>
        /// The cheap length check runs before hashing. BitConverter yields text like "AB-CD-…", so
        /// dashes are removed and the result is lowercased to match Hash.
        /// </summary>
        internal static bool Verify(string path, UpdateInfo info) { if (!File.Exists(path) || new FileInfo(path).Length != info.Size) return false; using (SHA256 h = SHA256.Create()) using (FileStream s = File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant() == info.Hash; }
        /// <summary>
        /// The name includes the version and the first 12 hash digits, so different builds of one
        /// version get separate files. A file that already verifies is returned without any network
        /// access.
        /// </summary>
        internal static string Download(UpdateInfo info, IProgress<int> progress, CancellationToken cancel) { string folder = Path.Combine(Program.Home, "Updates"); Directory.CreateDirectory(folder); string target = Path.Combine(folder, "ElbeMex-" + info.Version + "-" + info.Hash.Substring(0, 12) + "-Setup.exe"), part = target + ".part"; if (Verify(target, info)) return target;
            // The finally clause removes the ".part" file on every exit path; after a successful
            // move it no longer exists.
            try {
                // ContentLength is -1 when the server omits it, which passes the first check, so
                // the running total enforces Size. Progress for 5242880 of 10485760 bytes reports
                // 50. Flush(true) pushes the data to disk before hashing.
                using (HttpWebResponse response = (HttpWebResponse)Request(DownloadPath).GetResponse()) { if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > info.Size) throw new IOException("Pacchetto non disponibile."); using (Stream source = response.GetResponseStream()) using (FileStream destination = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) { byte[] buffer = new byte[32768]; long done = 0; int n; while ((n = source.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); done += n; if (done > info.Size) throw new IOException("Dimensione pacchetto non valida."); destination.Write(buffer, 0, n); if (progress != null) progress.Report((int)(100 * done / info.Size)); } destination.Flush(true); } }
                // The extra cancellation check covers a cancel that arrived during the final read.
                // An existing target is deleted first because File.Move fails when the destination
                // exists.
                cancel.ThrowIfCancellationRequested(); if (!Verify(part, info)) throw new IOException("La verifica del pacchetto è fallita. La versione attuale resta aperta."); if (File.Exists(target)) File.Delete(target); File.Move(part, target); return target;
            } finally { if (File.Exists(part)) File.Delete(part); }
        }
    }

    /// <summary>
    /// Header panel that draws the brand artwork in a 560-unit design space.
    /// </summary>
    internal sealed class UpdateBrand : Panel {
        private readonly Image logo;
        /// <summary>
        /// If the embedded resource is absent, the form icon's bitmap is used. Otherwise the image
        /// is copied into a new Bitmap, because an image from FromStream needs its stream open for
        /// its whole life.
        /// </summary>
        internal UpdateBrand(Icon icon) { using (Stream s = typeof(UpdateBrand).Assembly.GetManifestResourceStream("Milenex.Brand.png")) { if (s == null) logo = icon.ToBitmap(); else using (Image source = Image.FromStream(s)) logo = new Bitmap(source); } DoubleBuffered = true; AccessibleName = "ElbeMex"; }
        /// <summary>
        /// The panel owns the logo and disposes it with itself.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) logo.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// Coordinates are in 560-wide units scaled to the actual width. The accent bar is drawn
        /// before ScaleTransform, so it scales by hand: a width of 840 gives scale 1.5 and a
        /// 4.5-pixel bar.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (LinearGradientBrush bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(9,29,46), Color.FromArgb(16,53,73), 0F)) e.Graphics.FillRectangle(bg, ClientRectangle); float scale = ClientSize.Width / 560F; using (SolidBrush accent = new SolidBrush(Color.FromArgb(32,181,228))) e.Graphics.FillRectangle(accent, 0, Height - 3*scale, Width, 3*scale); e.Graphics.ScaleTransform(scale, scale); e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; e.Graphics.DrawImage(logo, new Rectangle(26,31,70,70)); using (Font brandBold=new Font("Segoe UI",29f,FontStyle.Bold), brandLight=new Font("Segoe UI",29f,FontStyle.Regular), sub=new Font("Segoe UI",10.5f)) using (SolidBrush white=new SolidBrush(Color.FromArgb(231,239,247)), muted=new SolidBrush(Color.FromArgb(151,187,208))) {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            StringFormat nativeText = StringFormat.GenericTypographic;
            e.Graphics.DrawString("Milenex", brandBold, white, 111F, 28F, nativeText);
            // Measures the bold word with the same typographic format, so the second word starts
            // right after it without default padding.
            float boldWidth = e.Graphics.MeasureString("Milenex", brandBold, 1000, nativeText).Width;
            e.Graphics.DrawString("Drive", brandLight, white, 111F + boldWidth, 28F, nativeText);
            e.Graphics.DrawString("Il tuo spazio in Esplora file", sub, muted, 111F, 82F);
        }}
    }

    internal sealed class UpdateNotice : Form {
        /// <summary>
        /// Cancelled from FormClosed, which stops a running download at its next chunk.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        internal UpdateNotice(UpdateInfo info, string current) {
            Text = "ElbeMex · Nuova versione disponibile"; ClientSize = new Size(560, 370); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(16,24,34); ForeColor = Color.FromArgb(231,239,247); Font = new Font("Segoe UI", 10F); Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The form's icon is passed so the header has a fallback logo.
            Panel brand = new UpdateBrand(Icon) { Bounds = new Rectangle(0,0,560,131) };
            Controls.Add(brand);
            Label title = new Label { Text = "Nuova versione disponibile", Font = new Font("Segoe UI", 18F, FontStyle.Bold), Bounds = new Rectangle(28,151,504,38) };
            Label status = new Label { Text = "È pronta ElbeMex " + info.VersionName + ". Ora hai la " + current + ".\n\nIl tuo accesso e le tue impostazioni restano salvati.", ForeColor = Color.FromArgb(177,202,219), Bounds = new Rectangle(30,198,500,75) };
            ProgressBar progress = new ProgressBar { Bounds = new Rectangle(30,280,500,7), Visible = false };
            MilenexButton install = new MilenexButton { Text="Installa aggiornamento", Bounds=new Rectangle(30,305,290,42), Font=new Font("Segoe UI",11F,FontStyle.Bold), BackColor=Color.FromArgb(17,153,207), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
            install.FlatAppearance.BorderSize = 0;
            MilenexButton later = new MilenexButton { Text="Più tardi", Bounds=new Rectangle(338,305,192,42), BackColor=Color.FromArgb(26,43,59), ForeColor=ForeColor, FlatStyle=FlatStyle.Flat };
            later.FlatAppearance.BorderColor = Color.FromArgb(50,79,100);
            // The Progress is created on the UI thread, so reports are marshalled back to it.
            // IsDisposed checks cover the form closing mid-download. On success the installer
            // starts through the shell and the form closes. On failure both buttons are re-enabled
            // so the user can retry.
            install.Click += async (s, e) => { install.Enabled = false; later.Enabled = false; progress.Visible = true; status.Text = "Download e verifica dell’aggiornamento…"; try { Progress<int> updates = new Progress<int>(value => { if (!IsDisposed) progress.Value = value; }); string file = await Task.Run(() => UpdateClient.Download(info, updates, cancel.Token)); if (IsDisposed || cancel.IsCancellationRequested) return; ProcessStartInfo start = new ProcessStartInfo(file, "--update"); start.UseShellExecute = true; Process.Start(start); Close(); } catch(Exception error) { if (!IsDisposed) { status.Text = error is OperationCanceledException ? "Aggiornamento annullato." : "Aggiornamento non riuscito. La versione attuale resta aperta. Puoi riprovare."; install.Enabled = true; later.Enabled = true; } } };
            // Closing by any route cancels the token, which aborts an unfinished Download.
            Controls.AddRange(new Control[] { title, status, progress, install, later }); later.Click += delegate { Close(); }; FormClosed += delegate { cancel.Cancel(); };
        }
    }

    /// <summary>
    /// The Id is a fresh GUID as 32 hex digits without dashes.
    /// </summary>
    internal sealed class SyncRoot { public string Id = Guid.NewGuid().ToString("N"), Path = "", Name = ""; public bool Enabled = true; }
    /// <summary>
    /// Sync starts disabled, and each new config gets its own random DeviceId.
    /// </summary>
    internal sealed class SyncConfig { public bool Enabled = false, Blocked = false; public string DrivePath = "", DeviceId = Guid.NewGuid().ToString("N"), Token = "", RemoteName = ""; public List<SyncRoot> Roots = new List<SyncRoot>(); }
    internal sealed class SyncStamp { public long Length; public long Ticks; public string Fingerprint = ""; }
    /// <summary>
    /// Carries the HTTP status code so callers can branch on it.
    /// </summary>
    internal sealed class SyncHttpError : Exception { internal readonly int Status; internal SyncHttpError(int status) : base("Risposta server " + status) { Status = status; } }
    internal static class SyncStorage {
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes.
        /// </summary>
        internal static string Hash(string value) { using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant(); }
        internal static string Key(string origin, string user) { return Hash(origin.TrimEnd('/').ToLowerInvariant()+"|"+user.Trim().ToLowerInvariant()); }
        /// <summary>
        /// Characters other than letters, digits, space, dot, dash and underscore become '_', and
        /// outer spaces and dots are trimmed. "a/b." gives "a_b". An empty result becomes
        /// "Cartella", and names are cut to 70 characters.
        /// </summary>
        internal static string Label(string value) { string pulito = new string(value.Select(c => char.IsLetterOrDigit(c) || " .-_".Contains(c) ? c : '_').ToArray()).Trim(' ','.'); return pulito.Length==0?"Cartella":pulito.Substring(0,Math.Min(70,pulito.Length)); }
        internal static string RemoteLabel(SyncRoot root) { return Label(root.Name); }
        /// <summary>
        /// Appending a backslash before StartsWith stops "C:\Data2" from counting as inside
        /// "C:\Data". The comparison ignores case.
        /// </summary>
        internal static bool SameOrChild(string path, string parent) { string a=Path.GetFullPath(path).TrimEnd('\\'), b=Path.GetFullPath(parent).TrimEnd('\\'); return a.Equals(b,StringComparison.OrdinalIgnoreCase)||a.StartsWith(b+"\\",StringComparison.OrdinalIgnoreCase); }
        internal static JavaScriptSerializer LocalJson() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        /// <summary>
        /// Writes to a ".new" file and then swaps it in, so a failed write leaves the previous file
        /// intact. The JSON is written as UTF-8 without a BOM.
        /// </summary>
        internal static void Write(string path, object value) { Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp=path+".new"; File.WriteAllText(temp,LocalJson().Serialize(value),new UTF8Encoding(false)); if(File.Exists(path))File.Replace(temp,path,null); else File.Move(temp,path); }
        /// <summary>
        /// A missing file yields a default-constructed T rather than an error.
        /// </summary>
        internal static T Read<T>(string path) where T:new() { return File.Exists(path)?LocalJson().Deserialize<T>(File.ReadAllText(path)):new T(); }
        /// <summary>
        /// Depth-first walk using an explicit stack, yielding files lazily. Unreadable directories
        /// and files are skipped silently. Reparse-point directories, including the root itself,
        /// are not entered. System files, reparse-point files, desktop.ini and thumbs.db are left
        /// out.
        /// </summary>
        internal static IEnumerable<string> Files(string root) { Stack<string> directories=new Stack<string>(); directories.Push(root); while(directories.Count>0){ string current=directories.Pop(); FileAttributes directoryAttributes; try{directoryAttributes=File.GetAttributes(current);}catch{continue;} if((directoryAttributes&FileAttributes.ReparsePoint)!=0)continue; string[] files,children; try{files=Directory.GetFiles(current);children=Directory.GetDirectories(current);}catch{continue;} foreach(string file in files){FileAttributes attributes;try{attributes=File.GetAttributes(file);}catch{continue;} if((attributes&(FileAttributes.System|FileAttributes.ReparsePoint))!=0||new[]{"desktop.ini","thumbs.db"}.Contains(Path.GetFileName(file).ToLowerInvariant()))continue;yield return file;} foreach(string child in children)directories.Push(child);} }
    }
    /// <summary>
    /// Payload adds the in-flight offset, ignores negative offsets and caps at TotalBytes: Total
    /// 100, Done 80, offset 30 reports 100. Finish returns "complete" only when nothing was
    /// unavailable and both counters reached their totals.
    /// </summary>
    internal sealed class CopyProgress { internal long TotalBytes, DoneBytes, TotalFiles, DoneFiles, Unavailable; internal object Payload(long offset=0){ return new {run=Run,phase=Phase,file=File,total_bytes=TotalBytes,done_bytes=Math.Min(TotalBytes,DoneBytes+Math.Max(0,offset)),total_files=TotalFiles,done_files=DoneFiles,unavailable=Unavailable}; } internal void Confirm(long length){ DoneBytes+=length;DoneFiles++;File="";} internal string Finish(){return Unavailable==0&&DoneBytes==TotalBytes&&DoneFiles==TotalFiles?"complete":"error";} internal string Run=Guid.NewGuid().ToString("N"),Phase="scanning",File=""; }
    internal sealed class CopyCandidate { internal SyncRoot Root; internal string Path; internal long Length; }
}
