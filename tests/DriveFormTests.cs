using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Milenex;
using Xunit;

// The panel's "Apri i miei file" and the assistance chooser's unpacking.
public class DriveFormTests {
  [Fact]
  public void OpenArchiveOpensTheMappedDrivePcFolderOnly() {
    string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "explorer-opened.log"), unc = Program.Unc("https://immich-server.example:8443/");
    File.Delete(Path.Combine(Program.Home, "profile.json")); File.Delete(log);
    using (var panel = new DriveForm()) {
      MethodInfo open = typeof(DriveForm).GetMethod("OpenArchive", BindingFlags.NonPublic | BindingFlags.Instance);
      Program.ExplorerEntry(unc + @"\MilenexDrive\PC\Drive PC");
      Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => open.Invoke(panel, null)).InnerException);
      Program.ExplorerEntry(unc + @"\ElbeMex\Windows PC\Drive PC");
      open.Invoke(panel, null);
      for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(50);
      Assert.Contains(@"ElbeMex\Windows PC\Drive PC", File.ReadAllText(log));
      Program.RemoveEntry();
    }
  }

  [Fact]
  public void TheHelperIsUnpackedIntoAFolderKeyedByItsHashAndKeptInStep() {
    string exe = DesktopAssistance.Prepare(), folder = Path.GetDirectoryName(exe);
    Assert.Equal(Path.Combine(Program.Home, "DesktopAssistance", DesktopAssistance.Digest(DesktopAssistance.Resource("Milenex-Desktop.exe")).Substring(0, 16)), folder);
    Assert.Equal(DesktopAssistance.Resource("Milenex-Desktop.exe"), File.ReadAllBytes(exe));
    string settings = Path.Combine(folder, "assistance.json"), certificate = Path.Combine(folder, "work-cert.sha256");
    DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    File.SetLastWriteTimeUtc(certificate, old); File.WriteAllText(settings, "{\"changed\":true}");
    DesktopAssistance.Prepare();
    Assert.Equal(old, File.GetLastWriteTimeUtc(certificate));
    Assert.Equal(DesktopAssistance.Resource("assistance.json"), File.ReadAllBytes(settings));
    Assert.NotEqual(folder, Path.GetDirectoryName(RemoteAssistance.Prepare()));
  }
}
