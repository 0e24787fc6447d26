using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Milenex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests {
  /// <summary>
  /// Main is non-public and static. Reflection passes the argument array as its single parameter.
  /// </summary>
  internal static int Main(params string[] args) { return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }

  [Fact]
  public void UncNamesTheWebDavShareAndRefusesOtherAddresses() {
    // A non-default port goes after @SSL. With https on its default port only @SSL remains. Plain
    // http and a bare host name throw.
    Assert.Equal(@"\\immich-server.example@SSL@8443\dav", Program.Unc("https://immich-server.example:8443/"));
    Assert.Equal(@"\\nas.example@SSL\dav", Program.Unc("https://nas.example/"));
    Assert.Throws<ArgumentException>(() => Program.Unc("http://nas.example/"));
    Assert.Throws<ArgumentException>(() => Program.Unc("nas.example"));
  }

  [Fact]
  public void ProtectedSecretsRoundTripAndForeignDataIsRefused() {
    string secret = Program.Protect("pàssword");
    Assert.DoesNotContain("pàssword", secret);
    Assert.Equal("pàssword", Program.Unprotect(secret));
    // Flipping one byte in the middle must make decryption fail instead of returning altered text.
    byte[] other = Convert.FromBase64String(secret); other[other.Length / 2] ^= 0x55;
    Assert.ThrowsAny<CryptographicException>(() => Program.Unprotect(Convert.ToBase64String(other)));
  }

  [Fact]
  public void StartupAndExplorerEntriesAreWrittenAndRemoved() {
    Program.ConfigureStartup(true);
    using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.Equal("\"" + Program.Installed + "\" --background", run.GetValue("MilenexDrive"));
    Program.ConfigureStartup(false);
    using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.Null(run.GetValue("MilenexDrive"));
    const string bag = @"Software\Classes\CLSID\{01DFA195-8892-4E3B-A6E6-670E633350D3}\Instance\InitPropertyBag";
    Program.ExplorerEntry(@"\\nas@SSL@8443\dav\ElbeMex\pc\Drive PC");
    using (var key = Registry.CurrentUser.OpenSubKey(bag)) Assert.Equal(@"\\nas@SSL@8443\dav\ElbeMex\pc\Drive PC", key.GetValue("TargetFolderPath"));
    Program.RemoveEntry();
    using (var key = Registry.CurrentUser.OpenSubKey(bag)) Assert.Null(key);
  }

  [Fact]
  public void MainDispatchesTheModes() {
    Assert.Equal(2, Main("--unknown"));
    // Each mode checks its own argument count and has its own exit code for bad arguments.
    Assert.Equal(20, Main("--backup-worker", "x"));
    Assert.Equal(32, Main("--restore-dialog", "x", "y", "z"));
    // A second launch only wakes the running instance.
    using (var running = new Mutex(true, Program.InstanceName))
    using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, Program.InstanceName + "-Show")) {
      // While the mutex is held, a second Main returns 0 and only signals the Show event.
      Assert.Equal(0, Main());
      Assert.True(show.WaitOne(0));
    }
  }
}
