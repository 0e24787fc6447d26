using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class ServiceControl:IDisposable{internal const string PipeName="MilenexDesktopControl";readonly string owner;readonly Func<string,object> execute;NamedPipeServerStream current;readonly ManualResetEvent stop=new ManualResetEvent(false);
internal ServiceControl(string ownerSid,Func<string,object> handler){owner=new SecurityIdentifier(ownerSid).Value;execute=handler;new Thread(Loop){IsBackground=true,Name="Milenex local controls"}.Start();}
void Loop(){while(!stop.WaitOne(0)){try{
 // Inherited rules are dropped and network logons are denied explicitly, so only the rules added
 // here grant access.
 var sec=new PipeSecurity();sec.SetAccessRuleProtection(true,false);sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"),PipeAccessRights.FullControl,AccessControlType.Deny));
 foreach(string sid in new[]{"S-1-5-18","S-1-5-32-544",owner})sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid),PipeAccessRights.ReadWrite|PipeAccessRights.Synchronize,AccessControlType.Allow));
 using(var server=new NamedPipeServerStream(PipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,sec)){
  // Index 1 is the stop event, which ends the loop without handling a connection.
  current=server;var wait=server.BeginWaitForConnection(null,null);if(WaitHandle.WaitAny(new[]{wait.AsyncWaitHandle,stop})==1)return;server.EndWaitForConnection(wait);
  // Administrators may connect, but only the owner or LocalSystem get an answer; other callers are
  // dropped silently.
  string caller=((SecurityIdentifier)new NTAccount(server.GetImpersonationUserName()).Translate(typeof(SecurityIdentifier))).Value;if(caller!=owner&&caller!="S-1-5-18")continue;
  using(var reader=new StreamReader(server))using(var writer=new StreamWriter(server){AutoFlush=true}){
   // A client that sends no line within three seconds is dropped so it cannot hold the single pipe
   // instance.
   var readTask=Task.Run(new Func<string>(reader.ReadLine));if(!readTask.Wait(3000))continue;
   string op=readTask.Result;if(op!="status"&&op!="enable"&&op!="revoke"&&op!="stop")continue;
   writer.WriteLine(new JavaScriptSerializer().Serialize(execute(op)));
  }}}catch{ if(!stop.WaitOne(0))stop.WaitOne(500);}finally{current=null;}}}
/// <summary>
/// Disposing the waiting server unblocks the pending connection wait.
/// </summary>
public void Dispose(){stop.Set();try{var c=current;if(c!=null)c.Dispose();}catch{}}}

internal static class DesktopServiceControl{
    /// <summary>
    /// Identification level lets the server read the caller's identity without acting as the
    /// caller.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string,object>Call(string operation){using(var pipe=new NamedPipeClientStream(".","MilenexDesktopControl",PipeDirection.InOut,PipeOptions.None,TokenImpersonationLevel.Identification)){
        pipe.Connect(1500);using(var reader=new StreamReader(pipe))using(var writer=new StreamWriter(pipe){AutoFlush=true}){writer.WriteLine(operation);var readTask=Task.Run(new Func<string>(reader.ReadLine));if(!readTask.Wait(3000))throw new TimeoutException("Local service response");string result=readTask.Result;
        // Replies longer than 8192 characters, or a closed pipe, are rejected before being parsed.
        if(result==null||result.Length>8192)throw new IOException("Invalid local service response");
        return new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(result);}}}
}
