using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Milenex;
using Xunit;

// The copy, pairing, update and backup jobs against the portal and update stand-in.
public class PortalJobTests {
  /// <summary>
  /// Each call makes a new, uniquely named folder under the temp path, so tests never share files.
  /// </summary>
  static string Folder() { string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }

  /// <summary>
  /// Pairs the account and returns the plain token. The saved snapshot holds the token only in
  /// protected form.
  /// </summary>
  internal static async Task<string> Paired(string user) {
    using (var sync = new DesktopSync(Portal.Url, user, Portal.Password)) { await sync.EnsureSpace(true); return Program.Unprotect(sync.Snapshot().Token); }
  }

  [Fact]
  public async Task PairingSavesTheDrivePathAndAProtectedToken() {
    string user = Portal.Account(10000000000);
    using (var sync = new DesktopSync(Portal.Url, user, Portal.Password)) {
      Assert.Equal("ElbeMex/Windows " + Environment.MachineName + "/Drive PC", await sync.EnsureSpace(true));
      string token = sync.Snapshot().Token;
      // The unprotected token must be 64 lowercase hex characters, and the stored form must not
      // contain it.
      Assert.Matches("^[a-f0-9]{64}$", Program.Unprotect(token));
      Assert.DoesNotContain(Program.Unprotect(token), token);
    }
  }

  [Fact]
  public async Task AWrongPasswordOrAnUnapprovedAccountIsRefused() {
    string user = Portal.Account(1000), pending = Portal.Account(1000, false);
    using (var sync = new DesktopSync(Portal.Url, user, "sbagliata")) Assert.Equal(401, (await Assert.ThrowsAsync<SyncHttpError>(() => sync.EnsureSpace(true))).Status);
    using (var sync = new DesktopSync(Portal.Url, pending, Portal.Password)) Assert.Equal(401, (await Assert.ThrowsAsync<SyncHttpError>(() => sync.EnsureSpace(true))).Status);
  }

  [Fact]
  public async Task CopiesFilesInChunksAndSendsUnchangedFilesOnlyOnce() {
    string user = Portal.Account(100000000), folder = Folder();
    File.WriteAllText(Path.Combine(folder, "nota.txt"), "ciao");
    // 9 MiB plus 17 bytes (9437201 bytes), so the last chunk is a partial one.
    var big = new byte[9 * 1024 * 1024 + 17]; new Random(7).NextBytes(big); File.WriteAllBytes(Path.Combine(folder, "video.bin"), big);
    using (var sync = new DesktopSync(Portal.Url, user, Portal.Password)) {
      await sync.EnsureSpace(true);
      SyncConfig config = sync.Snapshot(); config.Roots.Add(new SyncRoot { Path = folder, Name = "Foto" }); config.Enabled = true; sync.Save(config);
      await sync.Run(true);
      Assert.Contains("2 nuovi, 0 già presenti", sync.Status);
      // Used space is the sum of both files: 9437201 + 4 bytes of "ciao" = 9437205.
      Assert.Equal(big.Length + 4L, Convert.ToInt64(Portal.Used(user)["used"]));
      // A second run over unchanged files must send nothing and count both files as already
      // present.
      await sync.Run(true);
      Assert.Contains("0 nuovi, 2 già presenti", sync.Status);
    }
  }

  [Fact]
  public async Task ACopyPastTheQuotaStopsWithNoSpace() {
    string user = Portal.Account(100), folder = Folder();
    // 5000 bytes against an account quota of 100 bytes.
    File.WriteAllBytes(Path.Combine(folder, "grande.bin"), new byte[5000]);
    using (var sync = new DesktopSync(Portal.Url, user, Portal.Password)) {
      SyncConfig config = sync.Snapshot(); config.Roots.Add(new SyncRoot { Path = folder, Name = "Documenti" }); sync.Save(config);
      await sync.Run(true);
      Assert.Equal("Spazio insufficiente: controlla quota e spazio sul server.", sync.Status);
    }
  }

  [Fact]
  public void AnUpdateIsDownloadedAndVerifiedAndABadHashIsRefused() {
    string setup = Path.Combine(Folder(), "ElbeMex-Setup.exe"); var bytes = new byte[4096]; new Random(3).NextBytes(bytes); File.WriteAllBytes(setup, bytes);
    Portal.Control("release", new { setup, version = "9.8.7" });
    UpdateInfo info = UpdateClient.Latest();
    Assert.Equal(new Version(9, 8, 7, 0), info.Version);
    Assert.Equal(bytes, File.ReadAllBytes(UpdateClient.Download(info, null, CancellationToken.None)));
    // The announced hash does not match the random setup bytes, so the download has to be
    // rejected.
    Portal.Control("release", new { setup, version = "9.8.8", sha256 = new string('a', 64) });
    var refused = Assert.Throws<IOException>(() => UpdateClient.Download(UpdateClient.Latest(), null, CancellationToken.None));
    Assert.Contains("verifica del pacchetto", refused.Message);
  }

  [Fact]
  public async Task AnUploadedImageIsListedAndDeletedAndSpaceIsChecked() {
    string user = Portal.Account(50000000), token = await Paired(user), file = Path.Combine(Folder(), "image.gbackup");
    var content = new byte[300000]; new Random(5).NextBytes(content); File.WriteAllBytes(file, content);
    var artifact = new BackupArtifact { Id = Guid.NewGuid().ToString("N"), Sha256 = LocalBackup.Hash(file), StoredBytes = content.Length, ArchiveWriteTicks = File.GetLastWriteTimeUtc(file).Ticks };
    var transfer = new BackupTransfer(Portal.Url, () => token);
    var verified = transfer.Upload(artifact, file, new byte[64], new { Version = 2, ImageFormat = "wim-plain" }, CancellationToken.None);
    Assert.Equal("verified", verified["state"]);
    var entry = ((IEnumerable)transfer.Catalogue(CancellationToken.None)["entries"]).Cast<Dictionary<string, object>>().Single();
    Assert.Equal(artifact.Id, entry["id"]);
    // Asking for 100000000 bytes on a 50000000-byte account is refused for the account quota, not
    // for server space.
    var space = transfer.Space(100000000, CancellationToken.None);
    Assert.False((bool)space["can_start"]); Assert.Equal("account_quota", space["reason"]);
    transfer.Delete(artifact.Id, CancellationToken.None);
    Assert.Empty((IEnumerable)transfer.Catalogue(CancellationToken.None)["entries"]);
    // A token the portal never issued is answered with 401.
    Assert.Equal(401, Assert.Throws<SyncHttpError>(() => new BackupTransfer(Portal.Url, () => "scaduto").Catalogue(CancellationToken.None)).Status);
  }

  [Fact]
  public async Task TheAgentRunsAQueuedScanAndPublishesTheInventory() {
    string user = Portal.Account(1000000), token = await Paired(user);
    string job = (string)Portal.Control("jobs", new { user, action = "scan" })["id"];
    var transfer = new BackupTransfer(Portal.Url, () => token);
    var inventory = new BackupInventory { Volume = @"C:\" };
    inventory.Entries.Add(new BackupItem { Id = Guid.NewGuid().ToString("N"), Name = "Utenti", Path = @"C:\Users", Kind = "folder", Selected = true, Bytes = 1234 });
    BackupInventory saved = null;
    // The scan delegate returns the prepared inventory. The last delegate captures what the agent
    // publishes, so the revision can be checked.
    var agent = new BackupAgent((path, body) => transfer.Call(path, body, CancellationToken.None), ct => inventory, Path.Combine(Folder(), "requests.json"), value => saved = value) { Enabled = true };
    await agent.Poll(CancellationToken.None);
    Assert.Equal("Scansione inviata a MilenexWeb", agent.Status);
    // The portal's own job list shows whether the queued scan was marked complete.
    var queued = ((ArrayList)Portal.Control("state")["jobs"]).Cast<Dictionary<string, object>>().Single(j => (string)j["id"] == job);
    Assert.Equal("complete", queued["state"]);
    Assert.Matches("^[a-f0-9]{32}$", saved.Revision);
  }
}
