/*
 * Runs a local control channel over a named pipe: a background loop serves one connection at a
 * time, and a static client sends one operation and reads the reply. The server rebuilds the pipe
 * with its access rules on every pass. It accepts a connection, resolves the caller's identity,
 * and reads a single line within three seconds. If the line is one of four known operations, it
 * passes it to the handler and writes the result back as JSON. The client connects at the
 * identification level, so the server can read its identity but cannot act as it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Local named pipe accepting a single control operation per connection from
// the owner account or LocalSystem; the result is returned as one JSON line.
internal sealed class ServiceControl : IDisposable {
  /// <summary>
  /// Shared by the server and by DesktopServiceControl.Call, so both sides open the same pipe.
  /// </summary>
  internal const string PipeName = "MilenexDesktopControl";
  readonly string owner;
  readonly Func<string, object> execute;
  readonly ManualResetEvent stop = new ManualResetEvent(false);
  NamedPipeServerStream current;
  internal ServiceControl(string ownerSid, Func<string, object> handler) {
    // The SID is parsed and re-rendered so it is in the same string form as the caller SID it is
    // compared with.
    owner = new SecurityIdentifier(ownerSid).Value; execute = handler;
    // A background thread does not keep the process alive after the main thread ends.
    new Thread(Loop) { IsBackground = true, Name = "Milenex local controls" }.Start();
  }
  void Loop() {
    while (!stop.WaitOne(0)) {
      try {
        var allow = new PipeSecurity();
        // Drops inherited rules, so only the rules added below apply to the pipe.
        allow.SetAccessRuleProtection(true, false);
        // NETWORK (S-1-5-2) is denied, which keeps remote clients off the pipe.
        allow.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"), PipeAccessRights.FullControl, AccessControlType.Deny));
        // Administrators may open the pipe, but the caller check below serves only the owner and
        // LocalSystem.
        foreach (var sid in new[] { "S-1-5-18", "S-1-5-32-544", owner })
          allow.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
            PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions |
            PipeAccessRights.Synchronize, AccessControlType.Allow));
        // A maximum of one instance means a single client is served per pass of the loop.
        using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
          PipeOptions.Asynchronous, 4096, 4096, allow)) {
          current = pipe;
          var accept = pipe.BeginWaitForConnection(null, null);
          // Index 1 is the stop event, so Dispose ends the loop even while no client has
          // connected.
          if (WaitHandle.WaitAny(new WaitHandle[] { accept.AsyncWaitHandle, stop }) == 1) break;
          pipe.EndWaitForConnection(accept);
          // Reading the client's user name needs at least identification-level impersonation,
          // which the client grants.
          string caller = ((SecurityIdentifier)new NTAccount(pipe.GetImpersonationUserName()).Translate(typeof(SecurityIdentifier))).Value;
          // Skipping here disposes the pipe, so a rejected caller is disconnected without any
          // reply.
          if (caller != owner && caller != "S-1-5-18") continue;
          Func<string> readLine = null;
          using (var reader = new StreamReader(pipe))
          using (var writer = new StreamWriter(pipe) { AutoFlush = true }) {
            if (readLine == null) readLine = () => reader.ReadLine();
            var read = Task.Run(readLine);
            // A client that sends nothing within three seconds is dropped.
            if (!read.Wait(3000)) continue;
            string operation = read.Result;
            // An unknown operation gets no reply; the client then reads null and reports an
            // invalid response.
            if (operation != "status" && operation != "enable" && operation != "revoke" && operation != "stop") continue;
            writer.WriteLine(new JavaScriptSerializer().Serialize(execute(operation)));
          }
        }
      } catch { if (!stop.WaitOne(0)) stop.WaitOne(500); }
      finally { current = null; }
    }
  }
  /// <summary>
  /// Disposing the current pipe unblocks any pending connection wait or read in Loop. It is read
  /// once, since Loop clears it when a connection ends.
  /// </summary>
  public void Dispose() { stop.Set(); try { var pipe = current; if (pipe != null) pipe.Dispose(); } catch { } }
}

// Client side of the local control pipe, with short connect and read timeouts
// and a bounded JSON response.
internal static class DesktopServiceControl {
  /// <summary>
  /// Connect throws if no server is free within 1.5 seconds.
  /// </summary>
  internal static Dictionary<string, object> Call(string operation) {
    using (var pipe = new NamedPipeClientStream(".", ServiceControl.PipeName, PipeDirection.InOut, PipeOptions.None,
      TokenImpersonationLevel.Identification)) {
      pipe.Connect(1500);
      Func<string> readLine = null;
      using (var reader = new StreamReader(pipe))
      using (var writer = new StreamWriter(pipe) { AutoFlush = true }) {
        writer.WriteLine(operation);
        if (readLine == null) readLine = () => reader.ReadLine();
        var read = Task.Run(readLine);
        if (!read.Wait(3000)) throw new TimeoutException("Local service response");
        // A null reply means the server closed the pipe without answering. Replies over 8192
        // characters are refused before they are parsed.
        string response = read.Result; if (response == null || response.Length > 8192) throw new IOException("Invalid local service response");
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response);
      }
    }
  }
}
