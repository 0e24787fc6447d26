// Stand-in for System.ServiceProcess.ServiceController under Mono, which has no service manager.
// A service exists when its key exists under HKLM\SYSTEM\CurrentControlSet\Services in Mono's
// registry; Start fails on a disabled service (Start value 4) as Windows does; the status persists
// per machine in a small file under the temp folder. Compiled only into a non-Windows build.
using System;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

internal sealed class ServiceController : IDisposable {
  readonly string name;
  internal ServiceController(string service) { name = service; }
  string StatusFile { get { return Path.Combine(Path.GetTempPath(), "milenex-services", name + ".status"); } }
  RegistryKey Key() {
    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
    if (key == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
    return key;
  }
  internal ServiceControllerStatus Status { get {
    using (Key()) return File.Exists(StatusFile) ? (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim()) : ServiceControllerStatus.Stopped;
  } }
  void Set(ServiceControllerStatus status) { Directory.CreateDirectory(Path.GetDirectoryName(StatusFile)); File.WriteAllText(StatusFile, status.ToString()); }
  internal void Refresh() { }
  internal void Start() {
    using (RegistryKey key = Key()) if (Convert.ToInt32(key.GetValue("Start", 3)) == 4) throw new InvalidOperationException("Cannot start service " + name + " on computer '.'.", new System.ComponentModel.Win32Exception(1058));
    if (Status == ServiceControllerStatus.Running) throw new InvalidOperationException("An instance of the service is already running.");
    Set(ServiceControllerStatus.Running);
  }
  internal void Stop() { using (Key()) Set(ServiceControllerStatus.Stopped); }
  // Changes take effect at once, so a status not reached now is never reached.
  internal void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
    if (Status != desired) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
  }
  public void Dispose() { }
}
