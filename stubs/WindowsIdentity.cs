// Stand-in for System.Security.Principal.WindowsIdentity and WindowsPrincipal under Mono, whose
// WindowsIdentity.User throws NotImplementedException. Compiled only into a non-Windows build; the
// global namespace makes C# find it before the `using System.Security.Principal` import.
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

internal sealed class WindowsIdentity : IDisposable {
  WindowsIdentity() { }
  // A token names a Windows logon; here the only account to be had is the current one.
  internal WindowsIdentity(IntPtr token) { }
  internal static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
  internal string Name { get { return Environment.UserDomainName + "\\" + Environment.UserName; } }
  // A stable per-user account SID: the machine part comes from the host name, the relative id from the user name.
  internal SecurityIdentifier User { get {
    using (var sha = SHA256.Create()) {
      byte[] machine = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToLowerInvariant())), user = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName));
      return new SecurityIdentifier("S-1-5-21-" + BitConverter.ToUInt32(machine, 0) + "-" + BitConverter.ToUInt32(machine, 4) + "-" + BitConverter.ToUInt32(machine, 8) + "-" + (1000 + BitConverter.ToUInt16(user, 0)));
    } } }
  internal bool IsSystem { get { return User.IsWellKnown(WellKnownSidType.LocalSystemSid); } }
  public void Dispose() { }
}

internal sealed class WindowsPrincipal {
  readonly WindowsIdentity identity;
  internal WindowsPrincipal(WindowsIdentity user) { identity = user; }
  // root is this system's administrator; no other group is known here.
  internal bool IsInRole(WindowsBuiltInRole role) { return role == WindowsBuiltInRole.Administrator ? identity.Name.EndsWith("\\root") : role == WindowsBuiltInRole.User; }
}
