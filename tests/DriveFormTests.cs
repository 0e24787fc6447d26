using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Milenex;
using Xunit;

// The panel's "Apri i miei file" and the assistance chooser's unpacking.
public class DriveFormTests {
  [Fact]
  public void OpenArchiveOpensTheMappedDrivePcFolderOnly() {
    string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    // The stubs folder goes first on PATH, so the Explorer that runs is the one found there, and
    // it logs the path it opened.
    Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "explorer-opened.log"), unc = Program.Unc("https://immich-server.example:8443/");
    File.Delete(Path.Combine(Program.Home, "profile.json")); File.Delete(log);
    using (var panel = new DriveForm()) {
      MethodInfo open = typeof(DriveForm).GetMethod("OpenArchive", BindingFlags.NonPublic | BindingFlags.Instance);
      Program.ExplorerEntry(unc + @"\MilenexDrive\PC\Drive PC");
      // A target outside ElbeMex\Windows PC makes OpenArchive throw IOException.
      Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => open.Invoke(panel, null)).InnerException);
      // From the tray menu of a connected panel, the same refusal shows in the panel's status line.
      typeof(DriveForm).GetField("connectedResource", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, unc);
      panel.OpenFromTray();
      Assert.Equal("Spazio PC non ancora collegato.", ((Label)typeof(DriveForm).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel)).Text);
      Program.ExplorerEntry(unc + @"\ElbeMex\Windows PC\Drive PC");
      open.Invoke(panel, null);
      // Waits up to 100 x 50 ms, about 5 s, for the log.
      for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(50);
      Assert.Contains(@"ElbeMex\Windows PC\Drive PC", File.ReadAllText(log));
      // Removes the entry so no navigation-pane item is left behind.
      Program.RemoveEntry();
    }
  }

  [Fact]
  public void AnUncheckedFolderStaysUncheckedWhenAnotherIsAdded() {
    using (var sync = new DesktopSync(Portal.Url, Portal.Account(1000), Portal.Password)) using (var form = new SyncSettingsForm(sync)) {
      MethodInfo add = typeof(SyncSettingsForm).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance);
      var roots = (ListView)typeof(SyncSettingsForm).GetField("roots", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
      foreach (string name in new[] { "Foto", "Musica" }) add.Invoke(form, new object[] { Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, name });
      roots.Items[0].Checked = false;
      // Adding a folder must keep the check state of the folders already listed.
      add.Invoke(form, new object[] { Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "Video" });
      Assert.Equal(new[] { false, true, true }, roots.Items.Cast<ListViewItem>().Select(item => item.Checked));
    }
  }

  [Fact]
  public void TheHelperIsUnpackedIntoAFolderKeyedByItsHashAndKeptInStep() {
    string exe = DesktopAssistance.Prepare(), folder = Path.GetDirectoryName(exe);
    // The folder is named by the first 16 characters of the helper's digest, so a new helper gets
    // a new folder.
    Assert.Equal(Path.Combine(Program.Home, "DesktopAssistance", DesktopAssistance.Digest(DesktopAssistance.Resource("Milenex-Desktop.exe")).Substring(0, 16)), folder);
    Assert.Equal(DesktopAssistance.Resource("Milenex-Desktop.exe"), File.ReadAllBytes(exe));
    string settings = Path.Combine(folder, "assistance.json"), certificate = Path.Combine(folder, "work-cert.sha256");
    DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    File.SetLastWriteTimeUtc(certificate, old); File.WriteAllText(settings, "{\"changed\":true}");
    DesktopAssistance.Prepare();
    // A second Prepare leaves work-cert.sha256 untouched but rewrites assistance.json from the
    // resource.
    Assert.Equal(old, File.GetLastWriteTimeUtc(certificate));
    Assert.Equal(DesktopAssistance.Resource("assistance.json"), File.ReadAllBytes(settings));
    // The remote helper unpacks into a folder of its own.
    Assert.NotEqual(folder, Path.GetDirectoryName(RemoteAssistance.Prepare()));
  }
}
