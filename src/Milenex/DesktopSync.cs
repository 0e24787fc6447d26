/*
 * Backs up files from the chosen local folders to a server over HTTP, one pass at a time, keeping
 * a settings file and a file of upload stamps on disk for each server and user. Run starts a
 * background pass that registers the device, asks the server which already-stamped files are still
 * unchanged, lists the files left to send, then hashes each one and uploads it in resumable 8 MB
 * blocks, storing a stamp once the server confirms it. One lock guards the settings, the busy flag
 * and the cancellation source. Pause and Dispose cancel the running pass, which also aborts its
 * current request. Failures end the pass with a status message, and a 401 or 403 turns automatic
 * copying off until the settings are saved again or the device is linked manually.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Milenex
{
    /// <summary>
    /// Only one pass, either Run or EnsureSpace, can hold the busy flag at a time, so server calls
    /// for this device never overlap.
    /// </summary>
    sealed class DesktopSync : IDisposable
    {
        /// <summary>
        /// Always ends in exactly one slash, so request paths are appended to it with their own
        /// leading slash removed.
        /// </summary>
        readonly string origin;
        readonly string user;
        readonly string secret;
        /// <summary>
        /// Both file names are built from the same key of origin and user, so each server account
        /// keeps its own settings and stamps.
        /// </summary>
        readonly string configPath;
        readonly string statePath;
        /// <summary>
        /// Guards config, busy, cancel and disposed. Stamps, progress and the throttle times are
        /// touched only by the running pass.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Replaced at the start of each run, so a Pause from an earlier run does not cancel a new
        /// one.
        /// </summary>
        CancellationTokenSource cancel = new CancellationTokenSource();
        bool disposed;
        bool busy;
        SyncConfig config;
        /// <summary>
        /// Maps the hashed root-and-path key to the length, write time and SHA-256 fingerprint
        /// recorded when the server last accepted that file.
        /// </summary>
        Dictionary<string, SyncStamp> stamps;
        /// <summary>
        /// Start value for the two-second throttle on stamp writes, so the first write is never
        /// delayed.
        /// </summary>
        DateTime lastStateWrite = DateTime.MinValue;
        /// <summary>
        /// Set at the start of each copy pass; until then, progress reports are skipped.
        /// </summary>
        CopyProgress progress;
        string progressToken;
        DateTime lastReport = DateTime.MinValue;

        /// <summary>
        /// Written without the lock and read by subscribers of Changed; SetStatus is the usual way
        /// to change it.
        /// </summary>
        internal string Status = "Copia automatica disattivata";

        internal DesktopSync(string address, string username, string password)
        {
            Program.Unc(address); origin = address.TrimEnd('/') + "/"; user = username; secret = password;
            string key = SyncStorage.Key(origin, user);
            configPath = Path.Combine(Program.Home, "sync-" + key + ".json");
            statePath = Path.Combine(Program.Home, "sync-state-" + key + ".json");
            config = SyncStorage.Read<SyncConfig>(configPath);
            stamps = SyncStorage.Read<Dictionary<string, SyncStamp>>(statePath);
            // Only the message changes here; no pass is started until Run is called.
            if (config.Enabled) Status = "In attesa della copia automatica";
        }

        /// <summary>
        /// Returns a deep copy made by a JSON round trip, so callers can read or change it outside
        /// the lock without touching the live settings.
        /// </summary>
        internal SyncConfig Snapshot()
        {
            lock (gate)
            {
                return new JavaScriptSerializer().Deserialize<SyncConfig>(new JavaScriptSerializer().Serialize(config));
            }
        }
        internal bool Busy { get { lock (gate) return busy; } }
        /// <summary>
        /// True from Pause until the running pass actually stops.
        /// </summary>
        internal bool Pausing { get { lock (gate) return busy && cancel.IsCancellationRequested; } }
        internal bool Enabled { get { lock (gate) return config.Enabled; } }
        internal event Action Changed;

        internal void SetStatus(string text)
        {
            Status = text;
            // Copies the handler to a local first, so a concurrent Dispose clearing Changed cannot
            // cause a null call.
            Action changed = Changed;
            if (changed != null) changed();
        }

        internal void Save(SyncConfig next)
        {
            lock (gate)
            {
                // Changing folders while a pass runs would change which roots and keys are being
                // copied, so the change is refused outright.
                if (busy) throw new InvalidOperationException("Metti in pausa e attendi la fine del blocco in corso prima di cambiare cartelle.");
                // Keeps the server-assigned token, remote name and drive path from the current
                // settings and clears the block left by a revoked token.
                next.Token = config.Token; next.RemoteName = config.RemoteName; next.DrivePath = config.DrivePath; next.Blocked = false;
                config = next;
                SyncStorage.Write(configPath, config);
            }
            SetStatus(config.Enabled ? "Copia automatica attiva" : "Copia in pausa");
        }

        internal void Pause()
        {
            // Cancelling the source makes the running pass throw OperationCanceledException, which
            // Run reports as paused. Files already sent stay on the server.
            lock (gate) { config.Enabled = false; cancel.Cancel(); SyncStorage.Write(configPath, config); }
            SetStatus("Pausa richiesta: i file sul NAS restano conservati");
        }

        /// <summary>
        /// Pass once as true to run a single pass even when automatic copying is off.
        /// </summary>
        internal Task Run(bool once = false)
        {
            lock (gate)
            {
                // Returns an already finished task instead of queuing work, so a timer can call
                // this every cycle without stacking passes.
                if (disposed || busy || (!config.Enabled && !once)) return Task.FromResult(0);
                busy = true; cancel.Dispose(); cancel = new CancellationTokenSource();
            }
            return Task.Run(delegate()
            {
                try
                {
                    Copy(cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    // EndProgress runs before SetStatus, so the server hears the final phase
                    // before subscribers see the message.
                    EndProgress("paused");
                    SetStatus("Copia in pausa");
                }
                catch (SyncHttpError ex)
                {
                    EndProgress("error");
                    // A rejected token clears the stored token and sets Blocked, so later
                    // automatic passes fail in EnsureDevice until a manual connection logs in
                    // again.
                    if (ex.Status == 401 || ex.Status == 403)
                    {
                        lock (gate) { config.Enabled = false; config.Blocked = true; config.Token = ""; SyncStorage.Write(configPath, config); }
                        SetStatus("Accesso revocato o scaduto. Riattiva la copia dalle impostazioni.");
                    }
                    else
                        SetStatus(ex.Status == 507 ? "Spazio insufficiente: controlla quota e spazio sul server." : ex.Message + ". Riprovo al prossimo ciclo.");
                }
                catch (Exception ex)
                {
                    EndProgress("error");
                    SetStatus(ex is IOException ? "File occupato o rete interrotta: riprovo al prossimo ciclo." : "Copia non completata: " + ex.GetType().Name + ". Riprovo al prossimo ciclo.");
                }
                finally { lock (gate) busy = false; Action changed = Changed; if (changed != null) changed(); }
            });
        }

        /// <summary>
        /// Sends one JSON body, one binary chunk (only the first count bytes), or no body, and
        /// parses the reply as a JSON object. A reply with an error status becomes SyncHttpError,
        /// and a cancelled call becomes OperationCanceledException.
        /// </summary>
        Dictionary<string, object> Request(string path, string method, object body, byte[] chunk, int count, string token, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The leading slash is trimmed because the origin already ends with one.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ProtectedTunnel.DataOrigin(origin, Snapshot().DeviceId) + path.TrimStart('/'));
            // Redirects are not followed, and the Expect: 100-continue handshake is turned off so
            // each 8 MB block goes out in a single round trip.
            request.Method = method; request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 60000; request.KeepAlive = true; request.ServicePoint.Expect100Continue = false;
            if (token != null) request.Headers["Authorization"] = "Bearer " + token;
            byte[] data = chunk ?? (body == null ? null : Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body)));
            if (data != null) { request.ContentType = chunk != null ? "application/octet-stream" : "application/json"; request.ContentLength = chunk != null ? count : data.Length; }
            // Cancelling aborts the request in flight, so Pause does not wait for the timeouts of
            // up to 60 seconds.
            using (ct.Register(delegate { request.Abort(); }))
            {
                try
                {
                    if (data != null) using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, (int)request.ContentLength);
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // Catches a cancel that came while the response was being read, before the
                        // result is used.
                        ct.ThrowIfCancellationRequested();
                        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    }
                }
                catch (WebException ex)
                {
                    // An abort caused by cancelling also surfaces as a WebException. Checking here
                    // turns it into OperationCanceledException rather than an error.
                    ct.ThrowIfCancellationRequested();
                    // Any reply with an error status becomes SyncHttpError carrying that status.
                    // The response is disposed first so the connection is released.
                    if (ex.Response != null) { int status = (int)((HttpWebResponse)ex.Response).StatusCode; ex.Response.Dispose(); throw new SyncHttpError(status); }
                    // With no response, as on a timeout or a dropped connection, the WebException
                    // passes through unchanged, and Retry treats it as worth retrying.
                    throw;
                }
            }
        }

        /// <summary>
        /// Makes at most three attempts. Network failures wait 500 ms and then 1000 ms. The
        /// statuses 408, 429, 500, 502, 503 and 504 wait 1000 ms and then 2000 ms. Any other status
        /// is thrown at once.
        /// </summary>
        internal static T Retry<T>(Func<T> work, CancellationToken ct)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return work(); }
                catch (WebException)
                {
                    if (attempt >= 2) throw;
                    // WaitOne returns true only when the token is cancelled during the wait, so a
                    // pause ends the back-off early with OperationCanceledException.
                    if (ct.WaitHandle.WaitOne(500 * (attempt + 1))) ct.ThrowIfCancellationRequested();
                }
                catch (SyncHttpError ex)
                {
                    if (attempt >= 2 || (ex.Status != 408 && ex.Status != 429 && ex.Status != 500 && ex.Status != 502 && ex.Status != 503 && ex.Status != 504)) throw;
                    if (ct.WaitHandle.WaitOne(1000 * (attempt + 1))) ct.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Links the device and returns the server's drive path. When a pass is already running, it
        /// returns the stored path without contacting the server.
        /// </summary>
        internal Task<string> EnsureSpace(bool manual)
        {
            lock (gate)
            {
                if (busy) return Task.FromResult(config.DrivePath);
                // The source is replaced only if it was cancelled, so a pause from earlier does
                // not fail this call straight away.
                if (cancel.IsCancellationRequested) { cancel.Dispose(); cancel = new CancellationTokenSource(); }
                busy = true;
            }
            return Task.Run<string>(delegate()
            {
                try { EnsureDevice(cancel.Token, manual); return Snapshot().DrivePath; }
                finally { lock (gate) busy = false; }
            });
        }

        string EnsureDevice(CancellationToken ct, bool manual)
        {
            SyncConfig current = Snapshot();
            // A blocked account only reconnects when the user asks, so automatic passes fail with
            // the same 401 handling that Run applies.
            if (current.Blocked && !manual) throw new SyncHttpError(401);
            // A manual call, or one with no stored token, always logs in again with the account's
            // user name and password.
            string token = manual || current.Token.Length == 0 ? null : Program.Unprotect(current.Token);
            if (token == null)
            {
                SetStatus("Associo questo PC a MilenexWeb…");
                Dictionary<string, object> login = Retry(delegate()
                {
                    return Request("api/device/login", "POST", new { username = user, password = secret, device_id = current.DeviceId,
                        device_name = "Windows " + Environment.MachineName }, null, 0, null, ct);
                }, ct);
                token = Convert.ToString(login["token"]);
                // The cancel check sits inside the lock, so a login finished after Pause does not
                // store a token or clear Blocked.
                lock (gate) { ct.ThrowIfCancellationRequested(); config.Token = Program.Protect(token); config.RemoteName = Convert.ToString(login["device_name"]); config.Blocked = false; SyncStorage.Write(configPath, config); }
            }
            // Tells the server the current roots and whether automatic copying is on, and gets
            // back the drive path for this device.
            var result = Request("api/desktop/sync", "POST", new { roots = current.Roots.Select(r => new { id = r.Id, label = SyncStorage.RemoteLabel(r), enabled = r.Enabled }).ToArray(), status = current.Enabled ? "idle" : "paused" }, null, 0, token, ct);
            string drive = Convert.ToString(result["drive_path"]);
            // Accepts only a path of exactly three segments of the form ElbeMex/<name>/Drive PC,
            // with no backslash and no dot segment. Any other server reply is rejected before it
            // is stored.
            if (!(drive.StartsWith("ElbeMex/", StringComparison.Ordinal) && drive.EndsWith("/Drive PC", StringComparison.Ordinal) && drive.Split('/').Length == 3 && !drive.Contains("\\") && !drive.Split('/').Any(p => p == ".." || p == "."))) throw new IOException("Spazio PC non valido");
            // The drive path is stored only after it passes the shape check above.
            lock (gate) { config.DrivePath = drive; SyncStorage.Write(configPath, config); }
            SetStatus(current.Enabled ? "Drive PC collegato · pronto per la copia" : "Drive PC collegato · copia automatica disattivata");
            return token;
        }

        /// <summary>
        /// Writes at most once every two seconds unless forced, so a stream of small files does not
        /// rewrite the stamp file each time.
        /// </summary>
        void SaveStamps(bool force = false)
        {
            if (!force && (DateTime.UtcNow - lastStateWrite).TotalSeconds < 2) return;
            SyncStorage.Write(statePath, stamps);
            lastStateWrite = DateTime.UtcNow;
        }

        void Report(CancellationToken ct, bool force = false, long offset = 0)
        {
            // Does nothing until Copy has set up progress and a token. Calls that are not forced
            // are limited to one every two seconds.
            if (progress == null || String.IsNullOrEmpty(progressToken) || (!force && (DateTime.UtcNow - lastReport).TotalSeconds < 2)) return;
            lastReport = DateTime.UtcNow;
            // HTTP and network errors are ignored so that progress reporting never stops a copy. A
            // cancel still throws from Request.
            try { Request("api/desktop/progress", "POST", progress.Payload(offset), null, 0, progressToken, ct); }
            catch (WebException) { } catch (SyncHttpError) { }
        }

        void EndProgress(string phase)
        {
            if (progress == null) return;
            progress.Phase = phase;
            // Uses its own five-second token because the pass token may already be cancelled. Any
            // error is dropped, since the pass is ending anyway.
            try { using (CancellationTokenSource timeout = new CancellationTokenSource(5000)) Report(timeout.Token, true); }
            catch { }
        }

        /// <summary>
        /// Works in three steps: ask the server to confirm stamped files in batches, list the files
        /// that still need sending, then upload each one. The first step sends nothing when no
        /// stamp matches.
        /// </summary>
        void Copy(CancellationToken ct)
        {
            SyncConfig current = Snapshot();
            List<SyncRoot> roots = current.Roots.Where(r => r.Enabled).ToList();
            if (roots.Count == 0) { SetStatus("Scegli almeno una cartella nelle impostazioni"); return; }
            // Runs on every pass, so the token is refreshed and the drive path checked again
            // before any upload.
            string token = EnsureDevice(ct, false);
            progress = new CopyProgress(); progressToken = token; lastReport = DateTime.MinValue; Report(ct, true);
            Request("api/desktop/sync", "POST", new { roots = current.Roots.Select(r => new { id = r.Id, label = SyncStorage.RemoteLabel(r), enabled = r.Enabled }).ToArray(), status = "copying" }, null, 0, token, ct);

            int copied = 0, skipped = 0, unavailable = 0;
            // Holds the keys the server reported as unchanged. Only these can be skipped without a
            // call to sync/start.
            HashSet<string> confirmed = new HashSet<string>();
            List<object> checks = new List<object>();
            // Sends the queued checks in one request and empties the queue. It is called every 200
            // entries and once after the scan.
            Action flush = delegate
            {
                if (checks.Count == 0) return;
                Dictionary<string, object> result = Retry(delegate() { return Request("api/sync/check", "POST", new { checks = checks.ToArray() }, null, 0, token, ct); }, ct);
                foreach (object key in (System.Collections.IEnumerable)result["unchanged"]) confirmed.Add(Convert.ToString(key));
                checks.Clear();
            };
            foreach (SyncRoot root in roots)
            {
                if (!Directory.Exists(root.Path)) continue;
                string source = Path.GetFullPath(root.Path).TrimEnd('\\');
                foreach (string path in SyncStorage.Files(source))
                {
                    ct.ThrowIfCancellationRequested(); Report(ct);
                    try
                    {
                        // For example, source C:\Docs and file C:\Docs\a\b.txt give relative path
                        // a/b.txt and key Hash("<root id>/a/b.txt").
                        string relative = path.Substring(source.Length).TrimStart('\\').Replace('\\', '/');
                        string key = SyncStorage.Hash(root.Id + "/" + relative);
                        FileInfo info = new FileInfo(path);
                        SyncStamp known;
                        // Only files whose saved length and write time still match are sent for
                        // confirmation. Changed or unknown files become candidates anyway.
                        if (!stamps.TryGetValue(key, out known) || known.Length != info.Length || known.Ticks != info.LastWriteTimeUtc.Ticks) continue;
                        checks.Add(new { key, value = known.Fingerprint, label = SyncStorage.RemoteLabel(root) + "/" + relative, type = "file", size = known.Length });
                        // A batch of 200 keeps each check request small in a large folder tree.
                        if (checks.Count == 200) flush();
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            flush();
            List<CopyCandidate> candidates = new List<CopyCandidate>();
            foreach (SyncRoot root in roots)
            {
                ct.ThrowIfCancellationRequested();
                // Missing roots are counted here and not in the first scan, so each one is counted
                // once.
                if (!Directory.Exists(root.Path)) { progress.Unavailable++; unavailable++; continue; }
                string source = Path.GetFullPath(root.Path).TrimEnd('\\');
                foreach (string path in SyncStorage.Files(source))
                {
                    ct.ThrowIfCancellationRequested(); Report(ct);
                    try
                    {
                        string relative = path.Substring(source.Length).TrimStart('\\').Replace('\\', '/');
                        string key = SyncStorage.Hash(root.Id + "/" + relative);
                        FileInfo info = new FileInfo(path);
                        SyncStamp known;
                        // A file is skipped only when its stamp matches locally and the server has
                        // confirmed it still holds that fingerprint.
                        if (stamps.TryGetValue(key, out known) && known.Length == info.Length && known.Ticks == info.LastWriteTimeUtc.Ticks && confirmed.Contains(key)) { skipped++; continue; }
                        candidates.Add(new CopyCandidate { Root = root, Path = path, Length = info.Length });
                        // The checked addition throws OverflowException rather than wrapping, and
                        // Run reports that as an unfinished copy.
                        progress.TotalBytes = checked(progress.TotalBytes + info.Length); progress.TotalFiles++;
                    }
                    catch (IOException) { progress.Unavailable++; unavailable++; }
                    catch (UnauthorizedAccessException) { progress.Unavailable++; unavailable++; }
                }
            }
            progress.Phase = "copying"; Report(ct, true);
            foreach (CopyCandidate candidate in candidates)
            {
                SyncRoot root = candidate.Root; string path = candidate.Path;
                string source = Path.GetFullPath(root.Path).TrimEnd('\\');
                ct.ThrowIfCancellationRequested();
                try
                {
                    string relative = path.Substring(source.Length).TrimStart('\\').Replace('\\', '/');
                    // Skipped without counting, so no label containing . or .. segments is ever
                    // sent.
                    if (relative.Split('/').Any(p => p == ".." || p == ".")) continue;
                    string key = SyncStorage.Hash(root.Id + "/" + relative);
                    FileInfo info = new FileInfo(path);
                    long length = info.Length, ticks = info.LastWriteTimeUtc.Ticks;
                    // The size changed after the scan, so the file is counted as unavailable and
                    // left for the next pass.
                    if (length != candidate.Length) { unavailable++; progress.Unavailable++; continue; }
                    progress.File = Path.GetFileName(path); Report(ct);
                    SyncStamp known;
                    stamps.TryGetValue(key, out known);
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
                    {
                        // Hashing happens only when the stamp is missing or stale. Otherwise the
                        // stored fingerprint is reused and the file is read only for upload.
                        if (known == null || known.Length != length || known.Ticks != ticks)
                        {
                            SetStatus("Verifico " + Path.GetFileName(path));
                            using (SHA256 hash = SHA256.Create())
                            {
                                byte[] buffer = new byte[1024 * 1024]; int read;
                                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { ct.ThrowIfCancellationRequested(); Report(ct); hash.TransformBlock(buffer, 0, read, null, 0); }
                                hash.TransformFinalBlock(new byte[0], 0, 0);
                                known = new SyncStamp { Length = length, Ticks = ticks, Fingerprint = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() };
                            }
                            // Rewinds after hashing so the upload reads from the start, or from
                            // the server's resume offset.
                            stream.Position = 0;
                        }
                        // modifiedTime is the UTC write time in seconds since the Unix epoch,
                        // fractions included.
                        var body = new { key = key, value = known.Fingerprint, label = SyncStorage.RemoteLabel(root) + "/" + relative, type = "file", size = length,
                            modifiedTime = (info.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds };
                        Dictionary<string, object> start = Retry(delegate() { return Request("api/sync/start", "POST", body, null, 0, token, ct); }, ct);
                        // The server already has this content, so the stamp is saved without
                        // sending any bytes.
                        if (start.ContainsKey("skip") && Convert.ToBoolean(start["skip"])) { skipped++; stamps[key] = known; progress.Confirm(length); Report(ct); SaveStamps(); continue; }
                        string id = Convert.ToString(start["id"]);
                        // The id is placed in the URL path, so only 32 lowercase hex characters
                        // are accepted.
                        if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new IOException("Identificativo non valido");
                        long offset = Convert.ToInt64(start["offset"]);
                        // The offset lets an interrupted upload resume. An offset equal to the
                        // length sends no blocks and goes straight to finish.
                        if (offset < 0 || offset > length) throw new IOException("Posizione non valida");
                        stream.Position = offset;
                        // One 8 MB buffer is reused for every block. For example, a 20 MB file
                        // resuming at 8 MB sends 8 MB and then 4 MB.
                        byte[] block = new byte[8 * 1024 * 1024];
                        while (offset < length)
                        {
                            ct.ThrowIfCancellationRequested();
                            int read = stream.Read(block, 0, (int)Math.Min(block.Length, length - offset));
                            if (read == 0) throw new IOException("File incompleto");
                            long position = offset; int size = read;
                            // position and size are copied into locals so the retried call always
                            // resends the same block at the same offset.
                            Dictionary<string, object> part = Retry(delegate() { return Request("api/uploads/" + id + "?offset=" + position, "PUT", null, block, size, token, ct); }, ct);
                            long next = Convert.ToInt64(part["offset"]);
                            // The server must confirm exactly the bytes sent. Any other offset
                            // stops this file and counts it as unavailable.
                            if (next != offset + read) throw new IOException("Conferma del blocco non valida");
                            offset = next; Report(ct, false, offset);
                            SetStatus("Copia " + Path.GetFileName(path) + " · " + (length == 0 ? 100 : (int)(offset * 100.0 / length)) + "%");
                        }
                        // A finish that timed out or returned 404 may still have completed on the
                        // server, so it is checked again below.
                        try { Retry(delegate() { return Request("api/uploads/" + id + "/finish", "POST", new { }, null, 0, token, ct); }, ct); }
                        catch (Exception ex)
                        {
                            // Only a network error or a 404 is reconciled. Every other error is
                            // rethrown as it is.
                            if (!(ex is WebException) && !(ex is SyncHttpError && ((SyncHttpError)ex).Status == 404)) throw;
                            Dictionary<string, object> reconciled = Retry(delegate() { return Request("api/sync/start", "POST", body, null, 0, token, ct); }, ct);
                            // If the server does not report the content as present, the original
                            // finish error is rethrown.
                            if (!reconciled.ContainsKey("skip") || !Convert.ToBoolean(reconciled["skip"])) throw;
                        }
                        // The stamp is recorded only after the server confirms the file, so a
                        // failed upload is retried on the next pass.
                        stamps[key] = known; copied++; progress.Confirm(length); Report(ct); SaveStamps();
                    }
                }
                catch (IOException) { unavailable++; progress.Unavailable++; }
                catch (UnauthorizedAccessException) { unavailable++; progress.Unavailable++; }
            }
            // Forced write, so stamps held back by the throttle are saved before the pass ends.
            SaveStamps(true);
            string summary = "Ultima copia " + DateTime.Now.ToString("HH:mm") + ": " + copied + " nuovi, " + skipped + " già presenti" + (unavailable > 0 ? ", " + unavailable + " non disponibili" : "");
            Request("api/desktop/sync", "POST", new { roots = current.Roots.Select(r => new { id = r.Id, label = SyncStorage.RemoteLabel(r), enabled = r.Enabled }).ToArray(), status = "idle" }, null, 0, token, ct);
            // Finish returns the final phase, which is reported at once whatever the throttle
            // says.
            progress.Phase = progress.Finish(); Report(ct, true);
            SetStatus(summary);
        }

        public void Dispose()
        {
            // Setting disposed makes later Run calls return at once, and cancelling stops a pass
            // already running.
            lock (gate) { disposed = true; cancel.Cancel(); }
            // Clearing subscribers means the stopping pass raises no more Changed events to its
            // owner.
            Changed = null;
        }
    }
}
