using System;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using Milenex;
using Xunit;

// Jobs that reach the Windows host: local backup space, the WebClient service, drive mappings.
public class WindowsHostTests {
  /// <summary>
  /// Service settings under HKLM. Changing them needs write access to the machine hive.
  /// </summary>
  const string WebClient = @"SYSTEM\CurrentControlSet\Services\WebClient";

  [Fact]
  public void LocalSpaceIsMeasuredOnTheChosenVolumeOnly() {
    string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
    BackupDestinationOptions destination = BackupLocalStorage.Choose(folder, true);
    Assert.Matches(@"^\\\\\?\\Volume\{[0-9a-f-]+\}\\$", destination.VolumeId);
    BackupLocalSpace space = BackupLocalStorage.Check(destination, 1024, 10);
    Assert.True(space.CanStart); Assert.True(space.AvailableBytes > 1024); Assert.Equal("Spazio locale disponibile", space.Message);
    Assert.False(BackupLocalStorage.Check(destination, long.MaxValue / 4, 10).CanStart);
    destination.VolumeId = @"\\?\Volume{00000000-0000-0000-0000-000000000000}\";
    Assert.Equal("Il disco selezionato è cambiato. Ricollega quello scelto per il backup.", BackupLocalStorage.Check(destination, 1024, 10).Message);
  }

  [Fact]
  public void WebClientIsReportedMissingDisabledOrStarted() {
    object start;
    // The original Start value is kept so the finally block can put it back. 3 is used when the
    // key was missing.
    using (var key = Registry.LocalMachine.OpenSubKey(WebClient)) start = key == null ? null : key.GetValue("Start");
    try {
      // false: no error if the key is already gone.
      Registry.LocalMachine.DeleteSubKeyTree(WebClient, false);
      Assert.False(WindowsReadiness.Read().Exists);
      Assert.Contains("non è disponibile", Assert.Throws<InvalidOperationException>(() => WindowsReadiness.Ensure(false)).Message);
      // Start 4 means disabled. The service is stopped so that the running state agrees.
      using (var key = Registry.LocalMachine.CreateSubKey(WebClient)) key.SetValue("Start", 4);
      new ServiceController("WebClient").Stop();
      Assert.True(WindowsReadiness.Read().Disabled);
      Assert.StartsWith("Il servizio WebClient è disabilitato.", Assert.Throws<InvalidOperationException>(() => WindowsReadiness.Ensure(false)).Message);
      // Start 3 is manual start, so Ensure can start the service itself.
      using (var key = Registry.LocalMachine.CreateSubKey(WebClient)) key.SetValue("Start", 3);
      WebClientState state = WindowsReadiness.Ensure(false);
      Assert.True(state.Running); Assert.Equal("WebClient attivo · limite file da configurare.", state.Summary());
      // The elevated helper sets the start mode through sc.exe and lifts the file-size limit.
      Assert.Equal(0, WindowsReadiness.PrepareElevated());
      // 2 is automatic start.
      using (var key = Registry.LocalMachine.OpenSubKey(WebClient)) Assert.Equal(2, key.GetValue("Start"));
      // The DWORD comes back as -1, i.e. 0xFFFFFFFF, the largest size limit.
      using (var key = Registry.LocalMachine.OpenSubKey(WebClient + @"\Parameters")) Assert.Equal(-1, key.GetValue("FileSizeLimitInBytes"));
      Assert.Equal("WebClient attivo · limite file configurato.", WindowsReadiness.Read().Summary());
    } finally {
      // Restores the saved start mode even when an assertion fails.
      using (var key = Registry.LocalMachine.CreateSubKey(WebClient)) key.SetValue("Start", start ?? 3);
      Registry.LocalMachine.DeleteSubKeyTree(WebClient + @"\Parameters", false);
    }
  }

  [Fact]
  public void LegacyMappingsFindEveryLetterOfTheShare() {
    const string unc = @"\\nas.example@SSL\dav";
    // Forced cancels clear leftovers from earlier runs. Their results are ignored because the
    // letters may not be mapped.
    foreach (string letter in new[] { "K:", "L:" }) Native.WNetCancelConnection2(letter, 0, true);
    Assert.Equal(0, Native.WNetAddConnection2(new Native.Resource { LocalName = "K:", RemoteName = unc }, null, null, 0));
    // A trailing backslash must still be found as the same share.
    Assert.Equal(0, Native.WNetAddConnection2(new Native.Resource { LocalName = "L:", RemoteName = unc + "\\" }, null, null, 0));
    Assert.Equal(new[] { "K", "L" }, Native.LegacyMappings(unc).ToArray());
    Assert.Equal(0, Native.WNetCancelConnection2("K:", 0, false));
    // Cancelling K: again gives 2250, the Win32 "not connected" error.
    Assert.Equal(2250, Native.WNetCancelConnection2("K:", 0, false));
    Assert.Equal(new[] { "L" }, Native.LegacyMappings(unc).ToArray());
    Native.WNetCancelConnection2("L:", 0, false);
  }
}
