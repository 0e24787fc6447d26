using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Milenex;
using Xunit;

// The backup journal's rules, the engine start, the tunnel plan and the archive's Explorer target.
public class BackupRulesTests {
  static readonly string Item = new string('b', 32);
  static BackupInventory Inventory() {
    var inventory = new BackupInventory { Volume = @"C:\" };
    // Required marks what Windows needs, so a remote selection that drops this entry is refused.
    inventory.Entries.Add(new BackupItem { Id = new string('a', 32), Name = "Windows", Path = @"C:\Windows", Kind = "system", Required = true, Selected = true, Bytes = 10 });
    inventory.Entries.Add(new BackupItem { Id = Item, Name = "Utenti", Path = @"C:\Users", Kind = "folder", Selected = true, Bytes = 20 });
    return inventory;
  }
  static BackupJob Queued(string user) {
    string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    return BackupController.Queue(Portal.Url, user, new string('d', 32), Inventory(), new BackupDestinationOptions { Folder = folder, VolumeId = "v" });
  }
  /// <summary>
  /// Writes the phase straight into the journal, as the worker would, without running it.
  /// </summary>
  static void Rewrite(BackupJob job, string phase) { job.Phase = phase; SyncStorage.Write(BackupController.Journal(job.AccountKey), job); }

  [Fact]
  public void QueueKeepsOneUnfinishedJobAndMovesAFinishedOneToHistory() {
    string user = Guid.NewGuid().ToString("N");
    BackupJob first = Queued(user);
    Assert.Equal("queued", BackupController.Snapshot(first.AccountKey).Phase);
    // A second job for the same account is refused while the first is unfinished. "failed" still
    // counts as unfinished.
    Assert.Throws<InvalidOperationException>(() => Queued(user));
    // Message is cleared so the Remote call below meets a job that has no message.
    first.Message = null; Rewrite(first, "failed");
    Assert.Throws<InvalidOperationException>(() => Queued(user));
    // A web request on a job that has no message yet still reports its state.
    Assert.Equal("failed", BackupController.Remote(Portal.Url, user, first.Device, null, null, new Dictionary<string, object> { { "id", first.Id } }, CancellationToken.None, _ => { })["state"]);
    Rewrite(first, "complete");
    BackupJob second = Queued(user);
    Assert.NotEqual(first.Id, second.Id);
    // Completing a job lets the next one queue, and the old journal moves to
    // backup-history/<id>.json.
    Assert.True(File.Exists(Path.Combine(Program.Home, "backup-history", first.Id + ".json")));
  }

  [Fact]
  public void StopWritesTheStopFileOnlyForAnActiveJobAndResumeReactivatesAPausedOne() {
    BackupJob job = Queued(Guid.NewGuid().ToString("N"));
    job.StopSupported = true; Rewrite(job, "uploading");
    BackupController.RequestStop(job.AccountKey);
    // The stop file holds the job id it targets.
    Assert.Equal(job.Id, File.ReadAllText(BackupController.StopFile(job.AccountKey, job.Id)));
    // Resume is refused while the job is still active, and stop is refused once it is paused.
    Assert.Throws<InvalidOperationException>(() => BackupController.RequestResume(job));
    Rewrite(job, "paused");
    Assert.Throws<InvalidOperationException>(() => BackupController.RequestStop(job.AccountKey));
    // Resume removes the stop file and marks the journal with ResumeRequested.
    BackupController.RequestResume(job);
    Assert.False(File.Exists(BackupController.StopFile(job.AccountKey, job.Id)));
    Assert.True(BackupController.Snapshot(job.AccountKey).ResumeRequested);
    // The panel records the power-off choice on the resumed job right after.
    BackupPower.Set(job, true);
    Assert.True(BackupPower.Selected(job, job.AccountKey, WindowsIdentity.GetCurrent().User.Value));
  }

  [Fact]
  public void ACaptureOfAnotherJobFailsAndIsNotUploadedOnResume() {
    var job = new BackupJob { AccountKey = new string('e', 64), Device = new string('d', 32), Inventory = Inventory(), Destination = new BackupDestinationOptions() };
    var workflow = new BackupWorkflow(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "job.json"), job.AccountKey, j => new BackupLocalSpace { CanStart = true },
      (bytes, ct) => new Dictionary<string, object> { { "can_start", true } }, (j, ct) => new BackupArtifact { Id = new string('f', 32), StoredBytes = 1 }, (j, ct) => { throw new InvalidOperationException(); });
    // The capture returns an artifact with an id the job did not create. The tick fails the job,
    // and a failed job cannot be resumed.
    workflow.Create(job); workflow.Tick(CancellationToken.None);
    Assert.Equal("failed", workflow.Read().Phase);
    Assert.Throws<InvalidOperationException>(() => workflow.Resume());
  }

  [Fact]
  public void ARemoteSelectionMustMatchTheScanAndKeepWhatWindowsNeeds() {
    BackupInventory saved = Inventory();
    Func<string, string[], Dictionary<string, object>> remote = (revision, ids) => new Dictionary<string, object> { { "revision", revision }, { "selected", ids } };
    string windows = new string('a', 32);
    // The revision must match the scan, Windows must stay selected, and unknown or repeated ids
    // are refused.
    Assert.Throws<InvalidDataException>(() => BackupController.ApplyRemoteSelection(saved, remote(Guid.NewGuid().ToString("N"), new[] { windows })));
    Assert.Throws<InvalidDataException>(() => BackupController.ApplyRemoteSelection(saved, remote(saved.Revision, new[] { Item })));
    Assert.Throws<InvalidDataException>(() => BackupController.ApplyRemoteSelection(saved, remote(saved.Revision, new[] { windows, new string('c', 32) })));
    Assert.Throws<InvalidDataException>(() => BackupController.ApplyRemoteSelection(saved, remote(saved.Revision, new[] { windows, windows })));
    BackupInventory chosen = BackupController.ApplyRemoteSelection(saved, remote(saved.Revision, new[] { windows }));
    Assert.False(chosen.Entries.Single(x => x.Id == Item).Selected);
    // The result is a new inventory and the saved one keeps its selection.
    Assert.True(saved.Entries.Single(x => x.Id == Item).Selected);
  }

  [Fact]
  public void TheEngineStartsOnTheCurrentAccountsJob() {
    string user = Guid.NewGuid().ToString("N");
    Directory.CreateDirectory(Program.Home);
    File.WriteAllText(Path.Combine(Program.Home, "profile.json"), Program.Json.Serialize(new Profile { Url = Portal.Url, User = user }));
    // Start throws until a job is queued for the profile's user.
    Assert.Throws<InvalidOperationException>(() => BackupEngineInstaller.Start());
    BackupJob job = Queued(user);
    // The log is deleted so only this run's entries are searched.
    File.Delete(WindowsReadiness.LogPath);
    BackupEngineInstaller.Start();
    Assert.True(BackupEngineInstaller.Ready());
    Assert.Contains("\"engineReady\":true,\"needsEngine\":false", Program.Json.Serialize(Inventory().Payload()));
    // The worker checks its arguments against the job, then runs until Mono stops it at the
    // protected journal's ACLs: only that failure is logged, a refused argument is not.
    string log = "";
    // Polls up to 300 x 100 ms, which is about 30 s.
    for (int i = 0; i < 300 && !log.Contains("backup-worker-failed"); i++) { Thread.Sleep(100); if (File.Exists(WindowsReadiness.LogPath)) log = File.ReadAllText(WindowsReadiness.LogPath); }
    Assert.Contains("backup-worker-failed", log);
  }

  static Dictionary<string, object> Plan() {
    return new Dictionary<string, object> { { "version", 1 }, { "keepalive_seconds", 25 }, { "address", "10.203.77.9/32" }, { "server_public_key", Convert.ToBase64String(Enumerable.Range(1, 32).Select(b => (byte)b).ToArray()) },
      { "endpoint", "203.0.113.10:51823" }, { "https_origin", "https://10.203.77.1:9445/" }, { "public_origin", "https://203.0.113.10:9444/" }, { "certificate_sha256", TunnelPlan.CertificateHash }, { "allowed_ips", new object[] { "10.203.77.1/32" } } };
  }

  [Fact]
  public void ATunnelPlanReachesOnlyTheServerFromAPublicOrigin() {
    string key = Convert.ToBase64String(Enumerable.Range(40, 32).Select(b => (byte)b).ToArray());
    Assert.Contains("Endpoint = 203.0.113.10:51823", TunnelPlan.Parse(Plan()).Render(key));
    // Each tuple changes one field so that a single rule breaks, and every such plan must be
    // refused.
    foreach (var change in new[] { Tuple.Create("public_origin", (object)"https://192.168.1.2:9444/"), Tuple.Create("public_origin", (object)"https://203.0.113.10:443/"), Tuple.Create("address", (object)"10.203.77.1/32"), Tuple.Create("address", (object)"10.203.78.9/32"),
        Tuple.Create("allowed_ips", (object)new object[] { "0.0.0.0/0" }), Tuple.Create("certificate_sha256", (object)new string('0', 64)), Tuple.Create("server_public_key", (object)Convert.ToBase64String(new byte[32])), Tuple.Create("endpoint", (object)"198.51.100.1:51823") }) {
      var plan = Plan(); plan[change.Item1] = change.Item2;
      Assert.Throws<InvalidDataException>(() => TunnelPlan.Parse(plan));
    }
    // Render refuses a private key with trailing whitespace.
    Assert.Throws<InvalidDataException>(() => TunnelPlan.Parse(Plan()).Render(key + " "));
  }

  [Fact]
  public void TheDataOriginFollowsAFreshTunnelOfThisDeviceOnly() {
    string device = Guid.NewGuid().ToString("N");
    ProtectedTunnel.Save(new TunnelState { State = "connected", Connected = true, Origin = "https://10.203.77.1:9445/", Device = device });
    Assert.Equal("https://10.203.77.1:9445/", ProtectedTunnel.DataOrigin(Portal.Url, device));
    // For another device the portal URL is used, with its trailing slash restored even when passed
    // without one.
    Assert.Equal(Portal.Url, ProtectedTunnel.DataOrigin(Portal.Url.TrimEnd('/'), Guid.NewGuid().ToString("N")));
    ProtectedTunnel.Save(new TunnelState { State = "not_ready", Origin = "https://10.203.77.1:9445/", Device = device });
    Assert.Equal(Portal.Url, ProtectedTunnel.DataOrigin(Portal.Url, device));
    // An Updated stamp two hours old makes the state stale, so the portal is used.
    var stale = new TunnelState { State = "connected", Origin = "https://10.203.77.1:9445/", Device = device, Updated = DateTimeOffset.UtcNow.AddHours(-2).ToString("o") };
    SyncStorage.Write(ProtectedTunnel.StatePath, stale);
    Assert.Equal(Portal.Url, ProtectedTunnel.DataOrigin(Portal.Url, device));
    // Deleted so that later tests start with no tunnel state.
    File.Delete(ProtectedTunnel.StatePath);
  }
}
