/*
 * Checks a server-supplied tunnel description against fixed expected values and turns it into
 * interface-and-peer configuration text, keeping the tunnel's progress in a small JSON state file.
 * TunnelPlan.Parse builds a plan from deserialized JSON and validates it; Render validates again
 * before producing the text. ProtectedTunnel finds the server's transport origin from the portal,
 * posts enroll, status or revoke calls with a bearer token, and reads back the saved state. That
 * saved state then decides whether data and backup traffic go to the tunnel origin or stay on the
 * original address, but only while it is recent and belongs to the same device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace Milenex
{
    internal sealed class TunnelPlan
    {
        public int Version = 1;
        public int Keepalive = 25;
        public string Address = "";
        public string ServerKey = "";
        public string Endpoint = "";
        public string Origin = "";
        public string PublicOrigin = "";
        public string CertificateSha = "";
        public string[] Allowed = new string[0];
        internal const string CertificateHash = "287fb8bca6ae2498ff6ca150e7e40c98a0ab942d58ea36e49a7b0ebbc055c88a";
        /// <summary>
        /// Accepts only canonical Base64 of exactly 32 bytes that are not all zero. The round-trip
        /// comparison rejects text that decodes but would encode differently. Returns the input
        /// unchanged.
        /// </summary>
        internal static string Key(string value)
        {
            byte[] raw;
            try { raw = Convert.FromBase64String(value); } catch { throw new InvalidDataException("Chiave tunnel non valida."); }
            if (raw.Length != 32 || raw.All(b => b == 0) || Convert.ToBase64String(raw) != value) throw new InvalidDataException("Chiave tunnel non valida.");
            return value;
        }
        internal static string HttpsOrigin(string value)
        {
            Uri u;
            // The origin must be an absolute https URL on port 9444 with path "/" and no query,
            // fragment or user info. AbsoluteUri therefore always ends in "/", and Call depends on
            // that when it appends "api/...".
            if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != "https" || u.AbsolutePath != "/" || u.Port != 9444 || u.Query != "" || u.Fragment != "" || u.UserInfo != "") throw new InvalidDataException("Indirizzo HTTPS del tunnel non valido.");
            IPAddress a;
            if (!IPAddress.TryParse(u.Host, out a) || a.AddressFamily != AddressFamily.InterNetwork) throw new InvalidDataException("Indirizzo server non valido.");
            var o = a.GetAddressBytes();
            // Rejects IPv4 ranges that are not publicly routable: 0/8, 10/8, 127/8, 224 and above,
            // 169.254/16, 172.16–31, 192.168/16 and 100.64/10.
            if (o[0] == 0 || o[0] == 10 || o[0] == 127 || o[0] >= 224 || (o[0] == 169 && o[1] == 254) || (o[0] == 172 && (o[1] >= 16 && o[1] <= 31)) || (o[0] == 192 && o[1] == 168) || (o[0] == 100 && o[1] >= 64 && o[1] <= 127))
                throw new InvalidDataException("È richiesto l’indirizzo pubblico del server.");
            return u.AbsoluteUri;
        }
        internal static string DataOrigin(string value)
        {
            // The fixed in-tunnel server origin is allowed as it is. Any other value must pass the
            // public-origin checks.
            return value == "https://10.203.77.1:9445/" ? value : HttpsOrigin(value);
        }
        internal void Validate()
        {
            if (Version != 1 || Keepalive != 25) throw new InvalidDataException("Versione tunnel non supportata.");
            Key(ServerKey);
            PublicOrigin = HttpsOrigin(PublicOrigin);
            var publicHost = new Uri(PublicOrigin).Host;
            // Everything except the PC address and the keys is pinned. For example, a public
            // origin with host H is only accepted together with endpoint "H:51823".
            if (Origin != "https://10.203.77.1:9445/" || CertificateSha != CertificateHash || Endpoint != publicHost + ":51823" || Allowed == null || Allowed.Length != 1 || Allowed[0] != "10.203.77.1/32") throw new InvalidDataException("Il tunnel può raggiungere soltanto il server ElbeMex.");
            var parts = Address.Split('/'); IPAddress ip;
            // Address must be an IPv4 address followed by "/32", written exactly as IPAddress
            // prints it, so padded or otherwise non-canonical text fails.
            if (parts.Length != 2 || parts[1] != "32" || !IPAddress.TryParse(parts[0], out ip) || Address != ip + "/32") throw new InvalidDataException("Indirizzo PC non valido.");
            // The PC host byte must be 2–254. This keeps out .0, .1 (the server, the only allowed
            // peer address) and .255.
            var b = ip.GetAddressBytes(); if (b.Length != 4 || b[0] != 10 || b[1] != 203 || b[2] != 77 || b[3] < 2 || b[3] > 254) throw new InvalidDataException("Indirizzo PC non consentito.");
        }
        internal string Render(string privateKey)
        {
            // Validates again because plan fields are public and may have changed since Parse.
            Validate(); Key(privateKey);
            return "[Interface]\r\nPrivateKey = " + privateKey + "\r\nAddress = " + Address + "\r\n\r\n[Peer]\r\nPublicKey = " + ServerKey + "\r\nEndpoint = " + Endpoint + "\r\nAllowedIPs = " + Allowed[0] + "\r\nPersistentKeepalive = " + Keepalive + "\r\n";
        }
        internal static TunnelPlan Parse(Dictionary<string, object> data)
        {
            // The JSON array may come back as an ArrayList or as an object[], so both are tried.
            // If it is neither, the empty list fails Validate. A missing key makes the indexer
            // throw.
            var list = data["allowed_ips"] as ArrayList; var arr = data["allowed_ips"] as object[];
            var allowed = list == null ? arr == null ? new string[0] : arr.Select(Convert.ToString).ToArray() : list.Cast<object>().Select(Convert.ToString).ToArray();
            var p = new TunnelPlan { Version = Convert.ToInt32(data["version"]), Keepalive = Convert.ToInt32(data["keepalive_seconds"]), Address = Convert.ToString(data["address"]), ServerKey = Convert.ToString(data["server_public_key"]), Endpoint = Convert.ToString(data["endpoint"]), Origin = Convert.ToString(data["https_origin"]), PublicOrigin = Convert.ToString(data["public_origin"]), CertificateSha = Convert.ToString(data["certificate_sha256"]), Allowed = allowed };
            p.Validate(); return p;
        }
    }
    internal sealed class TunnelState
    {
        /// <summary>
        /// State, Origin, Device and Updated are read back by DataOrigin and BackupMatches to
        /// decide where traffic goes.
        /// </summary>
        public string State = "not_prepared";
        public string Message = "Collegamento protetto da preparare";
        public string Origin = "";
        public string Device = "";
        public string Updated = "";
        public bool Connected;
    }
    internal static class ProtectedTunnel
    {
        internal static string StatePath { get { return Path.Combine(Program.Home, "tunnel-state.json"); } }
        /// <summary>
        /// A missing or unreadable state file gives the default not_prepared state, so callers
        /// never see read errors.
        /// </summary>
        internal static TunnelState Read() { try { return File.Exists(StatePath) ? SyncStorage.Read<TunnelState>(StatePath) : new TunnelState(); } catch { return new TunnelState(); } }
        /// <summary>
        /// Updated is written in round-trip "o" format, which the freshness checks later parse.
        /// </summary>
        internal static void Save(TunnelState value) { value.Updated = DateTimeOffset.UtcNow.ToString("o"); SyncStorage.Write(StatePath, value); }
        internal static string ReadBounded(TextReader reader)
        {
            var text = new StringBuilder(); var buffer = new char[4096]; int count;
            // Caps the response at 65536 characters. The check runs before each append, so a read
            // that would cross the limit throws instead of being cut short.
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) { if (text.Length + count > 65536) throw new InvalidDataException("Risposta collegamento troppo grande."); text.Append(buffer, 0, count); }
            return text.ToString();
        }
        internal static string ResolveOrigin(string portal)
        {
            Program.Unc(portal);
            // Redirects are not followed and both timeouts are 8 seconds.
            var request = (HttpWebRequest)WebRequest.Create(portal.TrimEnd('/') + "/assets/desktop-release.json"); request.AllowAutoRedirect = false; request.Timeout = 8000; request.ReadWriteTimeout = 8000;
            using (var response = request.GetResponse()) using (var stream = response.GetResponseStream()) using (var reader = new StreamReader(stream))
            {
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ReadBounded(reader));
                // The server must set automatic_tunnel_enabled to true and supply
                // desktop_transport_origin. The origin is still checked by HttpsOrigin.
                object enabled, origin; if (!data.TryGetValue("automatic_tunnel_enabled", out enabled) || !Convert.ToBoolean(enabled) || !data.TryGetValue("desktop_transport_origin", out origin)) throw new IOException("Collegamento automatico non ancora abilitato sul server.");
                return TunnelPlan.HttpsOrigin(Convert.ToString(origin));
            }
        }
        internal static Dictionary<string, object> Call(string origin, string token, string action, object body)
        {
            // Normalizing first gives a trailing "/", so the request URL becomes origin +
            // "api/desktop/tunnel/" + action.
            origin = TunnelPlan.HttpsOrigin(origin);
            if (action != "enroll" && action != "status" && action != "revoke") throw new ArgumentException("Operazione non prevista.");
            // Carriage return and line feed are refused because the token goes straight into the
            // Authorization header.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 128 || token.IndexOfAny(new char[]{'\r','\n'})>=0) throw new InvalidOperationException("Accedi prima a MilenexWeb.");
            var request = (HttpWebRequest)WebRequest.Create(origin + "api/desktop/tunnel/" + action); request.Method = "POST"; request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.ContentType = "application/json";
            request.Headers["Authorization"] = "Bearer " + token;
            // ContentLength must be set before the request stream is opened and written.
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body)); request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ReadBounded(reader));
        }
        internal static string DataOrigin(string original, string device = null)
        {
            var state = Read();
            // The tunnel origin is used only for the same non-empty device, in the connected,
            // direct_https or preparing state, updated within the last hour. A bad or empty
            // timestamp throws, the catch swallows it, and the original address is used.
            try { if (!string.IsNullOrEmpty(device) && state.Device == device && (state.State == "connected" || state.State == "direct_https" || state.State == "preparing") && DateTimeOffset.Parse(state.Updated) > DateTimeOffset.UtcNow.AddHours(-1)) return TunnelPlan.DataOrigin(state.Origin); }
            catch { }
            return original.TrimEnd('/') + "/";
        }
        internal static string BackupOrigin(string portal, string bearer)
        {
            try {
                var profile = SyncStorage.Read<Profile>(Path.Combine(Program.Home, "profile.json"));
                // Portal and profile URLs are compared ignoring case and trailing slashes. A
                // different portal gets no backup origin.
                if (!string.Equals(profile.Url.TrimEnd('/'), portal.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return null;
                var config = SyncStorage.Read<SyncConfig>(Path.Combine(Program.Home, "sync-" + SyncStorage.Key(profile.Url, profile.User) + ".json"));
                var state = Read();
                // Any failure along the way, such as a missing file, a blocked config or a
                // mismatch, returns null instead of an origin.
                if (config.Blocked || string.IsNullOrEmpty(config.Token) || !BackupMatches(state, config.DeviceId, Program.Unprotect(config.Token), bearer)) return null;
                return TunnelPlan.DataOrigin(state.Origin) + "api/desktop/backup/";
            } catch { return null; }
        }
        internal static bool BackupMatches(TunnelState state, string device, string expectedToken, string bearer)
        {
            try
            {
                // Stricter than DataOrigin: the bearer must equal the stored token, Connected must
                // be true, the state must be exactly "connected", and the update must be under 10
                // minutes old.
                return !string.IsNullOrEmpty(device) && !string.IsNullOrEmpty(expectedToken) && expectedToken == bearer && state.Device == device && state.Connected && state.State == "connected" && DateTimeOffset.Parse(state.Updated) > DateTimeOffset.UtcNow.AddMinutes(-10);
            }
            catch { return false; }
        }
    }
}
