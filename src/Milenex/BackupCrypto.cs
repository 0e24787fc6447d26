/*
 * Produces and reads encrypted backup archives. Each archive holds an 8-byte ASCII magic, the
 * plaintext length as an 8-byte integer, a 16-byte AES IV, the AES ciphertext, and a 32-byte
 * HMAC-SHA256 tag over everything before the tag. The 64-byte key is split into an encryption half
 * and a MAC half. On writing, BackupDigestStream hashes and MACs the bytes as they reach the file;
 * on reading, the same stream hashes the recovered plaintext. Both directions work in a randomly
 * named .partial file and move it into place only after every check; the file is deleted and the
 * key halves are zeroed on any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace Milenex {
 /// <summary>
 /// Result of an encrypt or decrypt pass. Sha256 is the lowercase hex digest of the whole archive
 /// file including its tag, and PlainSha256 is the digest of the plaintext; each has its own byte
 /// count.
 /// </summary>
 sealed class BackupWriteProof {
  public string Sha256; public string PlainSha256;
  public long StoredBytes; public long PlainBytes;
 }
 // Forwards written bytes to the target stream while feeding them to a digest and, optionally, a MAC.
 sealed class BackupDigestStream : Stream {
  /// <summary>
  /// digest sees every written byte, but auth sees them only while Authenticate is true, so the
  /// caller can stop MACing before writing the tag itself. auth may be null when Authenticate is
  /// set false before any write.
  /// </summary>
  readonly Stream target; readonly HashAlgorithm digest; readonly HashAlgorithm auth;
  internal bool Authenticate = true;
  internal BackupDigestStream(Stream output, HashAlgorithm sha, HashAlgorithm mac) { target = output; digest = sha; auth = mac; }
  public override bool CanRead { get { return false; } }
  public override bool CanSeek { get { return false; } }
  public override bool CanWrite { get { return true; } }
  public override long Length { get { return target.Length; } }
  /// <summary>
  /// Position mirrors the target but cannot be set, because the digests depend on strictly
  /// sequential writes.
  /// </summary>
  public override long Position { get { return target.Position; } set { throw new NotSupportedException(); } }
  public override void Write(byte[] buffer, int offset, int count) {
   target.Write(buffer, offset, count);
   digest.TransformBlock(buffer, offset, count, null, 0);
   if (Authenticate) auth.TransformBlock(buffer, offset, count, null, 0);
  }
  public override void Flush() { target.Flush(); }
  public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
  public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
  public override void SetLength(long v) { throw new NotSupportedException(); }
 }
 static class BackupCrypto {
  /// <summary>
  /// Its 8 bytes fill header offsets 0 to 7 and are compared byte by byte when decrypting.
  /// </summary>
  static readonly byte[] Magic = Encoding.ASCII.GetBytes("GBACKP01");
  // A freshly generated 512-bit key.
  internal static byte[] NewKey() { var k=new byte[64]; using (RandomNumberGenerator r=RandomNumberGenerator.Create()) r.GetBytes(k); return k; }
  /// <summary>
  /// Returns a 32-byte copy of one half of the key: start 0 gives the AES-256 key and start 32 the
  /// HMAC key. Null or any length other than 64 is rejected, so both halves always exist.
  /// </summary>
  static byte[] Part(byte[] key, int start) {
   if (key==null || key.Length!=64) throw new ArgumentException("Chiave backup non valida.");
   var p=new byte[32]; Buffer.BlockCopy(key,start,p,0,32); return p;
  }
  /// <summary>
  /// Differences are OR-ed into d with no early exit, and a length mismatch also makes d nonzero,
  /// so the running time does not reveal where the first differing byte is.
  /// </summary>
  static bool Equal(byte[] a,byte[] b) { int d=a.Length^b.Length; for(int i=0;i<Math.Min(a.Length,b.Length);i++) d|=a[i]^b[i]; return d==0; }
  /// <summary>
  /// Computes an HMAC-SHA256 over the first count bytes of a file in 1 MiB reads, reporting (done,
  /// total) after each. A file shorter than count raises EndOfStreamException.
  /// </summary>
  static byte[] Tag(string path,byte[] macKey,long count,Action<long,long> progress=null){
   long total=count;
   using (HMACSHA256 hmac=new HMACSHA256(macKey)) using (FileStream input=File.OpenRead(path)){ var b=new byte[1024*1024]; while(count>0){ int n=input.Read(b,0,(int)Math.Min(b.Length,count)); if(n==0) throw new EndOfStreamException(); hmac.TransformBlock(b,0,n,null,0); count-=n; if(progress!=null) progress(total-count,total); } hmac.TransformFinalBlock(new byte[0],0,0); return hmac.Hash; }
  }
  // Encrypt streams plaintext into a new archive and never overwrites it.
  internal static void Encrypt(string input,string output,byte[] key,Action<string,long,long> progress=null){ EncryptPacked(input,output,key,progress,System.Threading.CancellationToken.None); }
  // Writes header, AES ciphertext and an HMAC-SHA256 tag to a temporary file, then moves it into place.
  internal static BackupWriteProof EncryptPacked(string input,string output,byte[] key,Action<string,long,long> progress,System.Threading.CancellationToken ct){
   // File.Move also refuses an existing destination, so an output created after this check is
   // still not overwritten.
   if(File.Exists(output)) throw new IOException("Il backup esiste già: non viene sovrascritto.");
   // A fresh GUID keeps concurrent writers of the same output apart, and CreateNew refuses any
   // file already at that path.
   string partial=output+"."+Guid.NewGuid().ToString("N")+".partial";
   byte[] encryption=Part(key,0), authentication=Part(key,32);
   var proof=new BackupWriteProof();
   try {
    using (FileStream source=File.OpenRead(input), raw=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None))
    using (Aes aes=Aes.Create())
    using (SHA256 rawHash=SHA256.Create(), plainHash=SHA256.Create())
    using (HMACSHA256 hmac=new HMACSHA256(authentication))
    using (BackupDigestStream archive=new BackupDigestStream(raw,rawHash,hmac)) {
     ct.ThrowIfCancellationRequested();
     // GenerateIV gives every archive a new random IV, which is stored in clear in the header.
     aes.Key=encryption; aes.GenerateIV(); proof.PlainBytes=source.Length;
     archive.Write(Magic,0,Magic.Length);
     // BitConverter writes in machine byte order, and DecryptPacked reads the value back with
     // ToInt64 at offset 8. Magic (8) plus length (8) plus IV (16) make the 32-byte header.
     byte[] length=BitConverter.GetBytes(source.Length);
     archive.Write(length,0,length.Length);
     archive.Write(aes.IV,0,aes.IV.Length);
     // The final true leaves the archive stream open after the CryptoStream is disposed, so the tag can
     // still be written through it.
     using (CryptoStream encrypted=new CryptoStream(archive,aes.CreateEncryptor(),CryptoStreamMode.Write,true)) {
      byte[] buffer=new byte[1024*1024]; int read;
      // The plaintext hash is fed before encryption, so PlainSha256 covers the original bytes.
      // Cancellation is checked once per 1 MiB chunk.
      while((read=source.Read(buffer,0,buffer.Length))>0){ ct.ThrowIfCancellationRequested(); plainHash.TransformBlock(buffer,0,read,null,0); encrypted.Write(buffer,0,read); if (progress!=null) progress("Preparazione file unico",source.Position,source.Length); }
      // Writes the padded last block. With the default PKCS7 padding the ciphertext is rounded up
      // to the next 16-byte multiple and always grows by at least one byte, so 100 bytes become
      // 112 and 32 become 48.
      encrypted.FlushFinalBlock();
     }
     plainHash.TransformFinalBlock(new byte[0],0,0);
     // The MAC is closed over header and ciphertext, and MACing is then switched off, so the tag
     // written next enters the file digest but not its own MAC.
     hmac.TransformFinalBlock(new byte[0],0,0);
     archive.Authenticate=false;
     byte[] tag=hmac.Hash;
     archive.Write(tag,0,tag.Length);
     rawHash.TransformFinalBlock(new byte[0],0,0);
     // Flush(true) forces the data to disk before the size is taken. For example, 100 plaintext
     // bytes give 32 + 112 + 32 = 176 stored bytes.
     raw.Flush(true); proof.StoredBytes=raw.Length;
     proof.Sha256=BitConverter.ToString(rawHash.Hash).Replace("-","").ToLowerInvariant();
     proof.PlainSha256=BitConverter.ToString(plainHash.Hash).Replace("-","").ToLowerInvariant();
    }
    ct.ThrowIfCancellationRequested();
    // The move happens after the using block has closed every handle on the partial file.
    File.Move(partial,output);
    return proof;
   } finally {
    Array.Clear(encryption,0,encryption.Length); Array.Clear(authentication,0,authentication.Length);
    // After a successful move the partial path no longer exists, so this only removes leftovers
    // from a failure or cancellation.
    if(File.Exists(partial)) File.Delete(partial);
   }
  }
  // Decrypt writes plaintext to a new file. A wrong HMAC tag rejects the archive and the partial output is removed.
  internal static void Decrypt(string input,string output,byte[] key) {
   DecryptPacked(input,output,key,null,null,System.Threading.CancellationToken.None,null);
  }
  internal static BackupWriteProof DecryptPacked(string input,string output,byte[] key,string expectedArchive,string expectedPlain,System.Threading.CancellationToken ct,Action<long,long> progress=null) {
   if (File.Exists(output)) throw new IOException("Destinazione gia esistente.");
   // Expected digests, when given, must be exactly 64 lowercase hex characters, the same form
   // BackupWriteProof produces, so later checks are plain string equality.
   foreach(string expected in new[]{expectedArchive,expectedPlain})
     if(expected!=null && !System.Text.RegularExpressions.Regex.IsMatch(expected,"\\A[a-f0-9]{64}\\z"))
      throw new InvalidDataException("Impronta attesa non valida.");
   byte[] encryption=Part(key,0), authentication=Part(key,32);
   string partial=output+"."+Guid.NewGuid().ToString("N")+".partial"; var proof=new BackupWriteProof();
   try {
    using (FileStream archive=new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.Read))
    using (SHA256 rawHash=SHA256.Create(), plainHash=SHA256.Create())
    using (HMACSHA256 hmac=new HMACSHA256(authentication)) {
     ct.ThrowIfCancellationRequested();
     // The smallest valid archive is the 32-byte header plus one 16-byte block plus the 32-byte
     // tag, which is 80 bytes. The part between header and tag must be whole AES blocks: 176
     // passes, 170 does not.
     if(archive.Length<80 || (archive.Length-64)%16!=0) throw new InvalidDataException("Backup non valido.");
     proof.StoredBytes=archive.Length;
     byte[] header=new byte[32];
     if(archive.Read(header,0,header.Length)!=header.Length) throw new EndOfStreamException();
     for(int i=0;i<Magic.Length;i++) if(header[i]!=Magic[i]) throw new InvalidDataException("Formato non supportato.");
     long length=BitConverter.ToInt64(header,8);
     // This is only a bound; the exact plaintext size is compared with length after decryption.
     if(length<0 || length>archive.Length) throw new InvalidDataException("Dimensione non valida.");
     // The header goes into both the file digest and the MAC, exactly as the writer fed them.
     rawHash.TransformBlock(header,0,header.Length,null,0); hmac.TransformBlock(header,0,header.Length,null,0);
     byte[] iv=new byte[16]; Buffer.BlockCopy(header,16,iv,0,16);
     using (FileStream plain=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None))
     using (Aes aes=Aes.Create()) using (BackupDigestStream stream=new BackupDigestStream(plain,plainHash,null){Authenticate=false}) {
      aes.Key=encryption; aes.IV=iv;
      // Plaintext passes through a BackupDigestStream with MACing off, so plainHash sees exactly
      // what lands in the partial file. leaveOpen keeps plain usable afterwards for its Length.
      using (CryptoStream decrypted=new CryptoStream(stream,aes.CreateDecryptor(),CryptoStreamMode.Write,true)) {
       // remaining is the ciphertext length: the header is already consumed, and the last 32 bytes
       // are the tag, which is read after the loop.
       long remaining=archive.Length-64; byte[] buffer=new byte[1024*1024];
       while(remaining>0) {
        ct.ThrowIfCancellationRequested();
        int n=archive.Read(buffer,0,(int)Math.Min(remaining,buffer.Length)); if(n==0) throw new EndOfStreamException();
        rawHash.TransformBlock(buffer,0,n,null,0); hmac.TransformBlock(buffer,0,n,null,0);
        // Plaintext reaches the partial file before the tag is checked. Any later throw deletes
        // that file in finally, so the output path only ever receives authenticated data.
        decrypted.Write(buffer,0,n); remaining-=n; if(progress!=null) progress(archive.Position,archive.Length);
       }
       byte[] tag=new byte[32];
       if(archive.Read(tag,0,tag.Length)!=tag.Length) throw new EndOfStreamException();
       hmac.TransformFinalBlock(new byte[0],0,0);
       // The tag is checked before FlushFinalBlock, so the last block and its padding are
       // processed only for an authenticated archive. A wrong key and a modified file give the
       // same error.
       if(!Equal(hmac.Hash,tag)) throw new System.Security.Cryptography.CryptographicException("Backup alterato o chiave errata.");
       // The tag is added last so the digest matches the writer's whole-file Sha256.
       rawHash.TransformBlock(tag,0,tag.Length,null,0); rawHash.TransformFinalBlock(new byte[0],0,0);
       proof.Sha256=BitConverter.ToString(rawHash.Hash).Replace("-","").ToLowerInvariant();
       if(expectedArchive!=null && proof.Sha256!=expectedArchive) throw new InvalidDataException("Archivio diverso dal manifesto verificato.");
       decrypted.FlushFinalBlock();
      }
      plainHash.TransformFinalBlock(new byte[0],0,0); proof.PlainBytes=plain.Length; proof.PlainSha256=BitConverter.ToString(plainHash.Hash).Replace("-","").ToLowerInvariant();
      // Both the header's declared length and, if given, the expected plaintext digest must match
      // what was actually written.
      if(proof.PlainBytes!=length || (expectedPlain!=null && proof.PlainSha256!=expectedPlain)) throw new InvalidDataException("Immagine Windows diversa dal manifesto.");
      plain.Flush(true);
     }
    }
    ct.ThrowIfCancellationRequested(); File.Move(partial,output);
    if(progress!=null) progress(proof.StoredBytes,proof.StoredBytes);
    return proof;
   } finally { Array.Clear(encryption,0,encryption.Length); Array.Clear(authentication,0,authentication.Length); if(File.Exists(partial)) File.Delete(partial); }
  }
 }
}
