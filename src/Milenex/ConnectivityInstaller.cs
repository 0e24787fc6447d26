using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Milenex {
    /// <summary>
    /// Joins the PC to the NAS through the WireGuard tunnel program: the portal's release file names
    /// the tunnel origin, enrollment with the device token returns the plan, and the rendered
    /// configuration is handed to the tunnel program. The outcome lands in tunnel-state.json, which
    /// DriveForm waits for.
    /// </summary>
    internal static class ConnectivityInstaller {
        static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard"); } }
        internal static bool Ready() { return File.Exists(Path.Combine(Folder, "wireguard.exe")) && File.Exists(Path.Combine(Folder, "wg.exe")); }
        internal static void Start() {
            Profile profile = SyncStorage.Read<Profile>(Path.Combine(Program.Home, "profile.json"));
            SyncConfig config = SyncStorage.Read<SyncConfig>(Path.Combine(Program.Home, "sync-" + SyncStorage.Key(profile.Url, profile.User) + ".json"));
            ProtectedTunnel.Save(new TunnelState { State = "preparing", Message = "Preparo il collegamento protetto…", Device = config.DeviceId });
            Task.Run(delegate {
                try {
                    string origin = ProtectedTunnel.ResolveOrigin(profile.Url), privateKey = Tool("genkey", null).Trim(), publicKey = Tool("pubkey", privateKey).Trim();
                    TunnelPlan plan = TunnelPlan.Parse(ProtectedTunnel.Call(origin, Program.Unprotect(config.Token), "enroll", new { device_id = config.DeviceId, public_key = TunnelPlan.Key(publicKey) }));
                    // The tunnel service reads this file each time it starts, so it stays in the program's data folder.
                    string file = Path.Combine(Program.Home, "ElbeMex.conf");
                    File.WriteAllText(file, plan.Render(privateKey));
                    // A tunnel left by an earlier Connect is replaced; when none is installed the command fails, and that is fine.
                    Tunnel("/uninstalltunnelservice ElbeMex");
                    if (Tunnel("/installtunnelservice " + SystemBackup.Quote(file)) != 0) throw new IOException("Il programma del tunnel non ha accettato la configurazione.");
                    ProtectedTunnel.Save(new TunnelState { State = "connected", Message = "Collegamento protetto attivo", Origin = plan.Origin, Device = config.DeviceId, Connected = true });
                }
                catch (Exception e) { ProtectedTunnel.Save(new TunnelState { State = "not_ready", Message = e.Message, Device = config.DeviceId }); }
            });
        }
        // The tunnel program's exit code, or -1 when it has not ended within 30 seconds.
        static int Tunnel(string arguments) {
            using (Process run = Process.Start(new ProcessStartInfo(Path.Combine(Folder, "wireguard.exe"), arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                return run.WaitForExit(30000) ? run.ExitCode : -1;
        }
        static string Tool(string command, string input) {
            var start = new ProcessStartInfo(Path.Combine(Folder, "wg.exe"), command) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = input != null, RedirectStandardOutput = true };
            using (Process wg = Process.Start(start)) {
                if (input != null) { wg.StandardInput.WriteLine(input); wg.StandardInput.Close(); }
                string output = wg.StandardOutput.ReadToEnd(); wg.WaitForExit();
                if (wg.ExitCode != 0) throw new IOException("Chiavi del tunnel non disponibili.");
                return output;
            }
        }
    }
}
