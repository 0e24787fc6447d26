/*
 * Moves backup archives between this machine and the server's desktop backup API. Uploads resume
 * from the server's received count in 8 MiB blocks, then poll a finish call until the server
 * reports verification. Downloads resume a .partial file, rehash it and rename it only after its
 * SHA-256 matches. All HTTP goes through Create and Request, which forbid redirects, attach a
 * bearer token read fresh for each call and turn HTTP error responses into SyncHttpError. Image
 * routes may use a separate transfer origin that ResolveTransport sets once, under a lock, before
 * the first image request; cancellation aborts the in-flight request and is rethrown instead of
 * the resulting WebException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Milenex {
 internal sealed class BackupTransfer {
  /// <summary>
  /// Base URL for every non-image route, and for image routes while imageOrigin is null.
  /// </summary>
  readonly string origin;
  readonly string portal;
  /// <summary>
  /// Invoked on every request, so a credential that changes takes effect on the next call.
  /// </summary>
  readonly Func<string> token;
  /// <summary>
  /// Nonzero only in laboratory mode: it is then sent as a header, transport discovery is skipped
  /// and every wait shrinks to 50 ms.
  /// </summary>
  readonly int laboratoryPid;
  internal BackupTransfer(string address,Func<string> authentication,bool laboratory=false,string testImageOrigin=null){
   Uri u=new Uri(address);
   if(u.Scheme!="https"&&(!laboratory||!u.IsLoopback))throw new InvalidOperationException("I backup richiedono HTTPS.");
   if(u.UserInfo.Length>0||u.Query.Length>0||u.Fragment.Length>0)throw new ArgumentException("Indirizzo non valido.");
   portal=u.AbsoluteUri.TrimEnd('/')+"/";origin=portal+"api/desktop/backup/";token=authentication;laboratoryPid=laboratory?System.Diagnostics.Process.GetCurrentProcess().Id:0;if(testImageOrigin!=null){Uri i=new Uri(testImageOrigin);if(!laboratory||!i.IsLoopback)throw new InvalidOperationException("Override consentito solo per fixture locali.");imageOrigin=i.AbsoluteUri;transportResolved=true;}
  }
  /// <summary>
  /// Matches "images" and "images/abc" but not "imagesx", because the prefix includes the slash.
  /// </summary>
  internal static bool ImageRoute(string path){return path=="images"||path.StartsWith("images/",StringComparison.Ordinal);}
  /// <summary>
  /// Null means image routes fall back to origin.
  /// </summary>
  string imageOrigin;
  bool transportResolved;
  readonly object transportGate=new object();
  /// <summary>
  /// Accepts only an absolute https URI whose path is exactly /api/desktop/backup/, with no user
  /// info, query or fragment. A non-string JSON value fails the same way.
  /// </summary>
  internal static string TransportOrigin(object value){
   Uri origin;
   if(!(value is string)||!Uri.TryCreate((string)value,UriKind.Absolute,out origin)||origin.Scheme!="https"||origin.UserInfo.Length>0||origin.Query.Length>0||origin.Fragment.Length>0||origin.AbsolutePath!="/api/desktop/backup/")throw new InvalidDataException("Endpoint di trasferimento non valido.");
   return origin.AbsoluteUri;
  }
  /// <summary>
  /// Runs at most one discovery at a time. transportResolved is set only at the end, so an
  /// exception thrown before that leaves it false and the next image request tries again.
  /// </summary>
  void ResolveTransport(CancellationToken ct){
   lock(transportGate){if(transportResolved)return;
    if(laboratoryPid!=0){transportResolved=true;return;}
    // Reads the published release configuration from the portal itself, without redirects,
    // credentials or caching.
    HttpWebRequest request=(HttpWebRequest)WebRequest.Create(portal+"assets/desktop-release.json");
    request.Timeout=5000;request.ReadWriteTimeout=5000;request.AllowAutoRedirect=false;
    request.Credentials=null;request.UseDefaultCredentials=false;
    request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
    try{using(CancellationTokenRegistration registration=ct.Register(delegate{request.Abort();}))
     using(WebResponse response=request.GetResponse())
     using(Stream stream=response.GetResponseStream())
     using(MemoryStream body=new MemoryStream()){
      byte[] buffer=new byte[4096];int count;
      while((count=stream.Read(buffer,0,buffer.Length))>0){
       // The size is checked before each write, so the body never exceeds 64 KiB.
       if(body.Length+count>65536)throw new InvalidDataException("Configurazione troppo grande.");
       body.Write(buffer,0,count);
      }
      Dictionary<string,object> release=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body.ToArray()));
      object endpoint;
      // A missing key leaves imageOrigin unchanged. A present but invalid value throws out of the
      // lock without marking transport resolved.
      if(release.TryGetValue("backup_transfer_origin",out endpoint))imageOrigin=TransportOrigin(endpoint);
     }
    }catch(WebException){ct.ThrowIfCancellationRequested();
    }
    // A non-null tunnel origin takes precedence over anything the release configuration supplied.
    string protectedOrigin=ProtectedTunnel.BackupOrigin(portal,token());
    if(protectedOrigin!=null)imageOrigin=protectedOrigin;
    transportResolved=true;
   }
  }
  /// <summary>
  /// The label depends only on imageOrigin: null gives the default text, and a prefix match against
  /// one fixed origin identifies the protected link.
  /// </summary>
  internal string RouteLabel{get{return imageOrigin==null?"Invio a MilenexWeb":(imageOrigin.StartsWith("https://10.203.77.1:9445/",StringComparison.Ordinal)?"Invio tramite collegamento protetto":"Invio diretto a MilenexWeb");}}
  /// <summary>
  /// Returns only the "backup" object of the reply; a 404 surfaces as SyncHttpError.
  /// </summary>
  internal Dictionary<string,object> ImageStatus(string id,CancellationToken ct){return (Dictionary<string,object>)Request("images/"+Id(id),"GET",null,null,0,ct)["backup"];}
  /// <summary>
  /// Forces resolution and fails when image routes would fall back to the main origin.
  /// </summary>
  internal void CheckDirect(CancellationToken ct){ResolveTransport(ct);if(imageOrigin==null)throw new IOException("Collegamento diretto non configurato.");}
  /// <summary>
  /// Requires exactly 32 lowercase hex characters. \A and \z also reject a trailing newline, which
  /// $ would allow.
  /// </summary>
  static string Id(string value){if(value==null||!Regex.IsMatch(value,@"\A[a-f0-9]{32}\z"))throw new InvalidDataException("Identificativo backup non valido.");return value;}
  /// <summary>
  /// Compares id, state, hash and size against the local manifest before a server reply is accepted
  /// as a finished upload.
  /// </summary>
  static void ValidateVerified(BackupArtifact artifact,Dictionary<string,object> result){if(Convert.ToString(result["id"])!=artifact.Id||Convert.ToString(result["state"])!="verified"||Convert.ToString(result["sha256"])!=artifact.Sha256||Convert.ToInt64(result["size"])!=artifact.StoredBytes)throw new InvalidDataException("Il server non ha verificato il backup previsto.");}
  HttpWebRequest Create(string path,string method){
   HttpWebRequest request=(HttpWebRequest)WebRequest.Create((ImageRoute(path)&&imageOrigin!=null?imageOrigin:origin)+path);
   // Disabling Expect: 100-continue sends the body at once instead of waiting for an interim
   // server reply.
   request.Method=method;request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=60000;request.ServicePoint.Expect100Continue=false;
   if(laboratoryPid!=0)request.Headers["X-Milenex-Lab-Pid"]=laboratoryPid.ToString();
   string value=token();
   // The token is rejected if it contains CR or LF, so it cannot split the Authorization header.
   if(string.IsNullOrWhiteSpace(value)||value.IndexOfAny(new[]{'\r','\n'})>=0)throw new InvalidOperationException("Collega prima questo PC a MilenexWeb.");
   request.Headers["Authorization"]="Bearer "+value;return request;
  }
  /// <summary>
  /// Raw bytes take precedence over body; otherwise body is serialized as JSON. With bytes, only
  /// the first count bytes are sent.
  /// </summary>
  Dictionary<string,object> Request(string path,string method,object body,byte[] bytes,int count,CancellationToken ct){
   ct.ThrowIfCancellationRequested();
   if(ImageRoute(path))ResolveTransport(ct);
   HttpWebRequest request=Create(path,method);
   byte[] data=bytes??(body==null?null:Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body)));
   // For raw bytes ContentLength is count rather than the array length, so the tail of a reused 8
   // MiB buffer is never sent.
   if(data!=null){request.ContentType=bytes==null?"application/json":"application/octet-stream";request.ContentLength=bytes==null?data.Length:count;}
   using(ct.Register(delegate{request.Abort();}))
   try{
    if(data!=null)using(Stream writer=request.GetRequestStream())writer.Write(data,0,(int)request.ContentLength);
    using(WebResponse response=request.GetResponse())
    using(Stream stream=response.GetResponseStream())
    using(StreamReader reader=new StreamReader(stream)){
     char[] buffer=new char[4096];StringBuilder text=new StringBuilder();int read;
     // Caps the reply at 4 Mi characters, matching the serializer's MaxJsonLength.
     while((read=reader.Read(buffer,0,buffer.Length))!=0){text.Append(buffer,0,read);if(text.Length>4194304)throw new InvalidDataException("Risposta backup troppo grande.");}
     return new JavaScriptSerializer{MaxJsonLength=4194304}.Deserialize<Dictionary<string,object>>(text.ToString());
    }
   }catch(WebException e){ct.ThrowIfCancellationRequested();HttpWebResponse r=e.Response as HttpWebResponse;if(r!=null){int status=(int)r.StatusCode;r.Dispose();throw new SyncHttpError(status);}throw;}
  }
  internal Dictionary<string,object> Call(string path,object body,CancellationToken ct){
   // Only poll, inventory, activity and jobs/<32 hex>/progress are allowed through this generic
   // POST.
   if(path!="poll"&&path!="inventory"&&path!="activity"&&!Regex.IsMatch(path,@"\Ajobs/[a-f0-9]{32}/progress\z"))throw new ArgumentException("Operazione non prevista.");
   return Request(path,"POST",body,null,0,ct);
  }
  internal Dictionary<string,object> Catalogue(CancellationToken ct){return Request("images","GET",null,null,0,ct);}
  /// <summary>
  /// 9007199254740991 is 2^53-1, the largest integer a JSON number holds exactly.
  /// </summary>
  internal Dictionary<string,object> Space(long required,CancellationToken ct){if(required<0||required>9007199254740991L)throw new ArgumentException("Dimensione non valida.");return Request("space?required="+required,"GET",null,null,0,ct);}
  /// <summary>
  /// Polls until the server reports can_start, passing each reply to status. Between polls it waits
  /// 30 s, or 50 ms in laboratory mode.
  /// </summary>
  void WaitForSpace(long required,CancellationToken ct,Action<Dictionary<string,object>> status){
   while(true){
    ct.ThrowIfCancellationRequested();
    Dictionary<string,object> value=Space(required,ct);
    if(status!=null)status(value);
    if(Convert.ToBoolean(value["can_start"]))return;
    // WaitOne returns true only when the token is signalled, so cancellation ends the wait early.
    if(ct.WaitHandle.WaitOne(laboratoryPid!=0?50:30000))ct.ThrowIfCancellationRequested();
   }
  }
  internal void Delete(string image,CancellationToken ct){image=Id(image);Request("images/"+image+"/delete","POST",new{id=image},null,0,ct);}
  /// <summary>
  /// Local deletion runs only after Upload returns; if Upload throws, the archive stays where it
  /// is.
  /// </summary>
  internal Dictionary<string,object> UploadManaged(BackupArtifact artifact,BackupDestinationOptions destination,string device,byte[] key,object metadata,CancellationToken ct,Action<long,long> progress=null,Action<Dictionary<string,object>> spaceStatus=null){
   string file=BackupLocalStorage.ArchivePath(destination,device,artifact.Id);
   Dictionary<string,object> result=Upload(artifact,file,key,metadata,ct,progress,spaceStatus);
   BackupLocalStorage.DeleteAfterVerifiedUpload(destination,device,artifact,result,false);
   return result;
  }
  internal Dictionary<string,object> Upload(BackupArtifact artifact,string file,byte[] key,object metadata,CancellationToken ct,Action<long,long> progress=null,Action<Dictionary<string,object>> spaceStatus=null){
   string id=Id(artifact.Id);
   // The key must be exactly 64 bytes; it is sent Base64-encoded in the create request.
   if(key==null||key.Length!=64)throw new ArgumentException("Chiave non valida.");
   // FileShare.Read lets other readers in but blocks writers while the file is being uploaded.
   using(FileStream stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)){
    // When a write time was recorded, comparing it replaces a full rehash; otherwise the file's
    // SHA-256 must match the manifest.
    if(stream.Length!=artifact.StoredBytes||(artifact.ArchiveWriteTicks>0?File.GetLastWriteTimeUtc(file).Ticks!=artifact.ArchiveWriteTicks:LocalBackup.Hash(file,null)!=artifact.Sha256))throw new InvalidDataException("Il backup locale non corrisponde al manifesto.");
    if(progress!=null)progress(0,stream.Length);
    Dictionary<string,object> status=null;
    // A 404 means the server has no record of the image, so the upload starts from zero.
    try{status=(Dictionary<string,object>)Request("images/"+id,"GET",null,null,0,ct)["backup"];}
    catch(SyncHttpError e){if(e.Status!=404)throw;}
    if(status!=null&&Convert.ToString(status["state"])=="verified"){ValidateVerified(artifact,status);if(progress!=null)progress(stream.Length,stream.Length);return status;}
    if(status!=null&&Convert.ToString(status["state"])=="verification_failed")throw new BackupVerificationError();
    // This offset only sizes the space request; the actual resume point comes from the create
    // reply.
    long offset=status==null?0L:Convert.ToInt64(status["received"]);
    if(offset<0||offset>stream.Length)throw new InvalidDataException("Ripresa non valida.");
    while(true){
     // A 507 reply waits 1 s and loops back through WaitForSpace before creating again.
     WaitForSpace(stream.Length-offset,ct,spaceStatus);
     try{Dictionary<string,object> created=DesktopSync.Retry(delegate{
     return Request("images","POST",new{id=id,size=artifact.StoredBytes,sha256=artifact.Sha256,key=Convert.ToBase64String(key),metadata=metadata},null,0,ct);},ct);
        status=(Dictionary<string,object>)created["backup"];break;}
     catch(SyncHttpError e){if(e.Status!=507)throw;if(ct.WaitHandle.WaitOne(laboratoryPid!=0?50:1000))ct.ThrowIfCancellationRequested();}
    }
    // The server's received count is the resume position; an already verified reply skips sending
    // entirely.
    long uploaded=Convert.ToInt64(status["received"]);
    if(uploaded<0||uploaded>stream.Length)throw new InvalidDataException("Ripresa backup non valida.");
    if(Convert.ToString(status["state"])=="verified"){ValidateVerified(artifact,status);if(progress!=null)progress(stream.Length,stream.Length);return status;}
    long position=uploaded;
    stream.Position=position;
    byte[] buffer=new byte[8*1024*1024];
    if(progress!=null)progress(position,stream.Length);
    while(position<stream.Length){
     // next is fixed before the retry loop, so each retry resends the same block at the same
     // offset. A 20 MiB file from zero sends 8 MiB at 0, 8 MiB at 8388608 and 4 MiB at 16777216.
     ct.ThrowIfCancellationRequested();int count=stream.Read(buffer,0,(int)Math.Min((long)buffer.Length,stream.Length-position));if(count<=0)throw new EndOfStreamException();long next=position;
     while(true){
      // A 507 waits 1 s, then waits for space for the remaining bytes and resends the same block.
      try{Dictionary<string,object> r=DesktopSync.Retry(delegate{return Request("images/"+id+"/content?offset="+next,"PUT",null,buffer,count,ct);},ct);status=(Dictionary<string,object>)r["backup"];break;}
      catch(SyncHttpError e){if(e.Status!=507)throw;if(ct.WaitHandle.WaitOne(laboratoryPid!=0?50:1000))ct.ThrowIfCancellationRequested();WaitForSpace(stream.Length-next,ct,spaceStatus);}
     }
     long received=Convert.ToInt64(status["received"]);
     // The acknowledgement must equal next+count exactly: a block of 8388608 bytes at 8388608 must
     // report 16777216.
     if(received!=next+count)throw new InvalidDataException("Conferma del blocco backup non valida.");
     position=received;if(progress!=null)progress(position,stream.Length);
    }
    // Finish is called repeatedly until the state becomes verified or leaves uploading/verifying.
    while(true){
     Dictionary<string,object> result;
     try{result=DesktopSync.Retry(delegate{return Request("images/"+id+"/finish","POST",new{},null,0,ct);},ct);}
     catch(SyncHttpError e){
      // A 409 checks the current state. verification_failed becomes BackupVerificationError;
      // otherwise the 409 is rethrown.
      if(e.Status==409){
       Dictionary<string,object> current=(Dictionary<string,object>)Request("images/"+id,"GET",null,null,0,ct)["backup"];
       if(Convert.ToString(current["state"])=="verification_failed")throw new BackupVerificationError();
      }
      throw;
     }
     status=(Dictionary<string,object>)result["backup"];
     string state=Convert.ToString(status["state"]);
     if(state=="verified"){
      // Checks the hash and size of the verified reply against the manifest before returning it.
      if(Convert.ToString(status["sha256"])!=artifact.Sha256||Convert.ToInt64(status["size"])!=artifact.StoredBytes)throw new InvalidDataException("Il server non ha verificato il backup previsto.");
      return status;
     }
     // Any state other than uploading or verifying counts as failed verification. Those two are
     // polled again after 3 s, or 50 ms in laboratory mode.
     if(state!="uploading"&&state!="verifying")throw new BackupVerificationError();
     if(ct.WaitHandle.WaitOne(laboratoryPid!=0?50:3000))ct.ThrowIfCancellationRequested();
    }
   }
  }
  /// <summary>
  /// Asks the server for recovery material; the returned object carries the lease that
  /// DownloadAcquired validates and releases on failure.
  /// </summary>
  internal Dictionary<string,object> Acquire(string image,CancellationToken ct){return (Dictionary<string,object>)Request("images/"+Id(image)+"/recovery","POST",new{},null,0,ct)["backup"];}
  internal Dictionary<string,object> Download(string image,string directory,CancellationToken ct,Action<long,long> progress=null){
   return DownloadAcquired(image,directory,Acquire(image,ct),ct,progress);
  }
  internal Dictionary<string,object> DownloadAcquired(string image,string directory,Dictionary<string,object> material,CancellationToken ct,Action<long,long> progress=null){
   // The lease is validated before the try block, so an invalid lease throws without attempting
   // Release.
   image=Id(image);string lease=Id(Convert.ToString(material["lease"]));
   try{
    // The material must name this image, be verified and carry a key that decodes to 64 bytes.
    if(Convert.ToString(material["id"])!=image||Convert.ToString(material["state"])!="verified"||Convert.FromBase64String(Convert.ToString(material["key"])).Length!=64)throw new InvalidDataException("Materiale di recupero non valido.");
    long total=Convert.ToInt64(material["size"]);string sha=Convert.ToString(material["sha256"]);
    // Sizes under 80 bytes and hashes that are not 64 lowercase hex characters are rejected.
    if(total<80||!Regex.IsMatch(sha,@"\A[a-f0-9]{64}\z"))throw new InvalidDataException("Manifesto remoto non valido.");
    Directory.CreateDirectory(directory);
    string temporary=Path.Combine(directory,image+".partial");
    string finalFile=Path.Combine(directory,image+".gbackup");
    // An existing final file is reused only when its size and hash match; any difference throws
    // rather than overwriting it.
    if(File.Exists(finalFile)){if(new FileInfo(finalFile).Length!=total||LocalBackup.Hash(finalFile,null)!=sha)throw new InvalidDataException("Destinazione esistente diversa dal backup richiesto.");material["local_file"]=finalFile;material["download_verified_sha256"]=sha;return material;}
    using(SHA256 hash=SHA256.Create())
    using(FileStream file=new FileStream(temporary,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
     // Resumes from the partial file's current length; a partial larger than the backup is
     // rejected.
     long offset=file.Length;if(offset>total)throw new InvalidDataException("File parziale piu grande del backup.");
     byte[] buffer=new byte[1024*1024];long left=offset;file.Position=0;
     // Rehashes the bytes already on disk so the final digest covers the whole file, not just the
     // newly downloaded part.
     while(left>0){ct.ThrowIfCancellationRequested();int count=file.Read(buffer,0,(int)Math.Min((long)buffer.Length,left));if(count==0)throw new EndOfStreamException();hash.TransformBlock(buffer,0,count,null,0);left-=count;}
     file.Position=offset;
     if(offset<total){
      HttpWebRequest request=Create("images/"+image+"/content","GET");
      // Resuming asks for a range starting at offset.
      if(offset>0)request.AddRange(offset);
      using(ct.Register(delegate{request.Abort();}))
      try{using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
      using(Stream stream=response.GetResponseStream()){
       // A resume requires 206 Partial Content and a Content-Range beginning "bytes <offset>-",
       // for example "bytes 1048576-" when 1 MiB is already present. A fresh download skips this
       // check.
       string range=response.Headers["Content-Range"];if(offset>0&&(response.StatusCode!=HttpStatusCode.PartialContent||range==null||!range.StartsWith("bytes "+offset+"-",StringComparison.Ordinal)))throw new InvalidDataException("Il server non ha confermato la ripresa.");
       // The body length must equal exactly the remaining bytes, total minus offset.
       if(response.ContentLength!=total-offset)throw new InvalidDataException("Dimensione trasferimento non valida.");
       int read;
       while((read=stream.Read(buffer,0,buffer.Length))>0){ct.ThrowIfCancellationRequested();if(offset+read>total)throw new InvalidDataException("Trasferimento troppo grande.");file.Write(buffer,0,read);hash.TransformBlock(buffer,0,read,null,0);offset+=read;if(progress!=null)progress(offset,total);}
       // Flush(true) forces the data to disk before the hash is finalized and the file renamed.
       if(offset!=total)throw new EndOfStreamException();file.Flush(true);
      }}catch(WebException){ct.ThrowIfCancellationRequested();throw;}
     }
     hash.TransformFinalBlock(new byte[0],0,0);
     // On a mismatch the .partial file stays and the final name is never created.
     if(BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant()!=sha)throw new InvalidDataException("Integrita del download non verificata: il ripristino resta bloccato.");
    }
    // The rename happens only after the hash matches, so a .gbackup file in the directory has
    // passed verification.
    ct.ThrowIfCancellationRequested();File.Move(temporary,finalFile);material["local_file"]=finalFile;material["download_verified_sha256"]=sha;return material;
   }catch{
    // Releases the lease with its own 5 s token, since ct may already be cancelled. Release errors
    // are swallowed so the original exception propagates.
    try{using(CancellationTokenSource cleanup=new CancellationTokenSource(5000))Release(lease,cleanup.Token);}catch{}
    throw;
   }
  }
  /// <summary>
  /// Ends the recovery lease on the server.
  /// </summary>
  internal void Release(string lease,CancellationToken ct){Request("recovery/"+Id(lease)+"/release","POST",new{},null,0,ct);}
 }
}
