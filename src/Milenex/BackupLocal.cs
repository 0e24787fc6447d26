/*
 * Captures a specially marked test folder into an image with an external imaging tool, verifies
 * the image, and turns it into an encrypted archive with a JSON record beside it. The executable
 * and its library are first pinned by SHA-256. Every tool call goes through Run, which logs both
 * output streams, honours cancellation and throws on a nonzero exit code. Hash supplies the
 * lowercase hex digests used for pinning and for the record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Xml;
namespace Milenex {
 /// <summary>
 /// Record serialized into the .json file next to an archive; CaptureFixture fills only part of its
 /// fields.
 /// </summary>
 sealed class BackupArtifact {
  public string Id,State,Archive,Sha256,Source,InventoryRevision; public long StoredBytes,PlainBytes,ExpandedBytes; public long ArchiveWriteTicks; public string PlainSha256; public string ImageFormat;
  public DateTime CreatedUtc; public bool SystemRestoreValidated;
 }
 static class LocalBackup {
  /// <summary>
  /// Lowercase hex SHA-256 digests that the executable and the library beside it must match in
  /// CheckTool.
  /// </summary>
  const string ExpectedTool="34c0c4165591ad1f592837ed99d08273c58d6ed3fe0ed6360cf34e7b0739b353";
  const string ExpectedLibrary="ba853ee1e3fc5f5798581f02e8e066ba07a0a2375f0bf444fe981431fd508495";
  internal static string Hash(string path,Action<long,long> progress=null) {
   using(SHA256 hash=SHA256.Create())
    using(FileStream input=File.OpenRead(path)) {
     // Without a progress callback the file is hashed in one ComputeHash call. Otherwise it is
     // hashed in 1 MiB chunks, reporting (position, length) after each.
     if(progress==null) return BitConverter.ToString(hash.ComputeHash(input)).Replace("-","").ToLowerInvariant();
     byte[] buffer=new byte[1024*1024]; int read;
     while((read=input.Read(buffer,0,buffer.Length))>0) {
      hash.TransformBlock(buffer,0,read,null,0); progress(input.Position,input.Length);
     }
     hash.TransformFinalBlock(new byte[0],0,0);
     return BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant();
    }
  }
  // Reads the expanded size of the single image from the /WIM/IMAGE TOTALBYTES element.
  internal static long ImageExpandedBytes(string executable,string image,string xml,System.Threading.CancellationToken ct) {
   // The tool writes the image metadata as XML to the xml path, and its output is appended to a
   // .log file beside it.
   Run(executable,"info "+Quote(image)+" --extract-xml "+Quote(xml),xml+".log",ct);
   // Prohibiting DTDs, using no resolver and capping the document at 4 Mi characters keep the
   // parse local to the file and bounded in size.
   var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4*1024*1024};
   var document=new XmlDocument{XmlResolver=null};
   using(XmlReader reader=XmlReader.Create(xml,settings)) document.Load(reader);
   XmlNodeList images=document.SelectNodes("/WIM/IMAGE");
   // Zero or several IMAGE elements are both refused, so the single image's size is unambiguous.
   if(images.Count!=1) throw new InvalidDataException("È richiesta una sola immagine Windows.");
   XmlNode total=images[0].SelectSingleNode("TOTALBYTES"); long bytes;
   if(total==null || !long.TryParse(total.InnerText,out bytes) || bytes<=0) throw new InvalidDataException("Dimensione Windows non disponibile.");
   return bytes;
  }
  /// <summary>
  /// Quotes, line breaks and NUL cannot be carried inside one quoted argument, so they are
  /// rejected. Trailing backslashes are trimmed because a backslash before the closing quote would
  /// escape it under Windows argument parsing: C:\data\ becomes "C:\data".
  /// </summary>
  static string Quote(string value){ if(value.IndexOfAny(new[]{'"','\r','\n','\0'})>=0) throw new ArgumentException("Argomento non valido."); return "\""+value.TrimEnd('\\')+"\""; }
  internal static void CheckTool(string executable) {
   if(Hash(executable)!=ExpectedTool || Hash(Path.Combine(Path.GetDirectoryName(executable),"libwim-15.dll"))!=ExpectedLibrary)
    throw new InvalidDataException("Motore immagine diverso dalla versione verificata.");
  }
  internal static void Run(string executable,string arguments,string log,System.Threading.CancellationToken ct,Action<string> progress=null,string input=null) {
   var start=new ProcessStartInfo(executable,arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=input!=null};
   using(var process=new Process{StartInfo=start}) {
    using(var writer=new StreamWriter(log,true)) {
     object gate=new object();
     // Both output streams share this handler, and the lock serializes writes arriving on
     // different threads. Each line is flushed at once, and exceptions from progress are swallowed
     // so a failing callback cannot stop the logging.
     DataReceivedEventHandler write=new DataReceivedEventHandler(delegate(object s,DataReceivedEventArgs e){ if(e.Data==null) return; lock(gate){ writer.WriteLine(e.Data); writer.Flush(); if(progress!=null) try{ progress(e.Data); }catch{} } });
     process.OutputDataReceived+=write; process.ErrorDataReceived+=write;
     process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
     // Input is sent as UTF-8 without a byte-order mark, and stdin is closed so the tool sees end
     // of input.
     if(input!=null){ byte[] b=new System.Text.UTF8Encoding(false).GetBytes(input); process.StandardInput.BaseStream.Write(b,0,b.Length); process.StandardInput.BaseStream.Flush(); process.StandardInput.Close(); }
     // Polling every 250 ms lets cancellation kill the tool, wait for it to end, and then throw
     // OperationCanceledException.
     while(!process.WaitForExit(250)) if(ct.IsCancellationRequested){ try{process.Kill();}catch{} process.WaitForExit(); ct.ThrowIfCancellationRequested(); }
     // The parameterless wait also lets the asynchronous readers finish, so the log is complete
     // before the exit code is checked.
     process.WaitForExit();
     if(process.ExitCode!=0) throw new IOException("Creazione o verifica immagine non riuscita, codice "+process.ExitCode+". Consulta il registro locale.");
    }
   }
  }
  // Captures an explicitly marked fixture volume, verifies the image and encrypts it.
  // The live system volume and whole-volume roots are refused; the destination must lie outside the source.
  internal static BackupArtifact CaptureFixture(BackupInventory inventory,string destination,string executable,byte[] key,System.Threading.CancellationToken ct) {
   BackupPlanner.Validate(inventory);
   string volume=BackupPlanner.Canonical(inventory.Volume), systemVolume=BackupPlanner.Canonical(Path.GetPathRoot(Environment.SystemDirectory));
   // Rejects the running Windows volume and any source that is itself a volume root, so only a
   // folder below a root can be captured.
   if(volume==systemVolume || volume==BackupPlanner.Canonical(Path.GetPathRoot(volume))) throw new InvalidOperationException("Backup sistema in attesa di collaudo completo del ripristino.");
   // The marker file must sit directly in the source folder.
   if(!File.Exists(Path.Combine(volume,".milenex-synthetic-fixture"))) throw new InvalidOperationException("Questa build puo acquisire solo fixture esplicite.");
   CheckTool(executable);
   destination=Path.GetFullPath(destination);
   // A destination inside the source would be captured into its own image.
   if(BackupPlanner.Contains(volume,destination)) throw new InvalidOperationException("La destinazione non puo trovarsi nella sorgente.");
   Directory.CreateDirectory(destination);
   string id=Guid.NewGuid().ToString("N"),work=Path.Combine(destination,id+".work");
   Directory.CreateDirectory(work);
   string wim=Path.Combine(work,"image.wim"),script=Path.Combine(work,"WimScript.ini"),archive=Path.Combine(destination,id+".gbackup"),marker=Path.Combine(destination,id+".json");
   // The exclusion list is written without a byte-order mark for the tool's config option.
   File.WriteAllText(script,BackupPlanner.Exclusions(inventory),new System.Text.UTF8Encoding(false));
   // The finally block removes only the unencrypted image; the work folder with its logs and
   // script stays behind.
   try {
    // Capture and verify each log into the work folder, and a nonzero exit throws before
    // encryption starts.
    Run(executable,"capture "+Quote(volume)+" "+Quote(wim)+" ElbeMex --compress=LZX --check --strict-acls --threads=2 --config="+Quote(script),Path.Combine(work,"capture.log"),ct);
    Run(executable,"verify "+Quote(wim),Path.Combine(work,"verify.log"),ct);
    ct.ThrowIfCancellationRequested();
    // Encrypt does not take the token, so cancellation is checked just before and after it.
    BackupCrypto.Encrypt(wim,archive,key);
    ct.ThrowIfCancellationRequested();
    // Sha256 is the digest of the whole encrypted file, obtained by reading it again.
    // SystemRestoreValidated stays false for fixtures.
    var artifact=new BackupArtifact{Id=id,State="fixture_verified",Archive=Path.GetFileName(archive),Sha256=Hash(archive,null),StoredBytes=new FileInfo(archive).Length,CreatedUtc=DateTime.UtcNow,Source=volume,InventoryRevision=inventory.Revision,SystemRestoreValidated=false};
    File.WriteAllText(marker,new JavaScriptSerializer().Serialize(artifact),new System.Text.UTF8Encoding(false));
    return artifact;
   } finally { if(File.Exists(wim)) File.Delete(wim); }
  }
 }
}
