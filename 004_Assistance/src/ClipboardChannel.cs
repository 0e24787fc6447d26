using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Interop.RDPCOMAPILib;

// Named virtual channel for bidirectional clipboard sync with the connected
// attendee. Data is plain text or PNG up to 8 MiB with SHA-256 integrity; it is
// only read or written while the Default input desktop is active. Clipboard
// changes are detected by polling the clipboard sequence number.
internal sealed class ClipboardChannel : IDisposable {
  private const string ChannelName = "GCLIP1";
  private const int Maximum = 8 << 20;
  private const int Chunk = 12 * 1024;
  private readonly IRDPSRAPIVirtualChannel channel;
  private readonly Timer timer = new Timer();
  private readonly Queue<string> outbound = new Queue<string>();
  /// <summary>
  /// -2 means no attendee is bound. Tick sends nothing until Allow or Bound sets it.
  /// </summary>
  private int peer = -2;
  private int ticks;
  private uint sequence;
  private bool disposed;
  private bool blocked;
  private bool ready;
  private string lastContent = "";
  private string incomingId;
  private string incomingKind;
  private string incomingHash;
  private int incomingLength;
  private MemoryStream incoming;
  private DateTime deadline;

  [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
  [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint access);
  [DllImport("user32.dll", SetLastError = true)][return: MarshalAs(UnmanagedType.Bool)] static extern bool CloseDesktop(IntPtr h);
  [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.Bool)]
  static extern bool GetUserObjectInformation(IntPtr h, int kind, System.Text.StringBuilder s, int bytes, out int needed);

  internal int SentTransfers { get; private set; }
  internal int ReceivedTransfers { get; private set; }
  internal string State { get; private set; }

  static bool NormalDesktop() {
    IntPtr h = OpenInputDesktop(0, false, 1);
    if (h == IntPtr.Zero) return false;
    try {
      int needed; var value = new System.Text.StringBuilder(128);
      return GetUserObjectInformation(h, 2, value, 256, out needed) && value.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
    } finally { CloseDesktop(h); }
  }

  internal ClipboardChannel(IRDPSRAPIVirtualChannelManager manager) {
    channel = manager.CreateVirtualChannel(ChannelName, CHANNEL_PRIORITY.CHANNEL_PRIORITY_LO, 1);
    State = "waiting";
    sequence = GetClipboardSequenceNumber();
    timer.Interval = 20; timer.Tick += (s, e) => Tick(); timer.Start();
  }

  internal void Allow(int attendee) {
    if (disposed) return; peer = attendee;
    if (attendee != 0) channel.SetAccess(attendee, CHANNEL_ACCESS_ENUM.CHANNEL_ACCESS_ENUM_SENDRECEIVE);
    ready = true; State = "ready"; sequence = GetClipboardSequenceNumber();
    // Announces this side with a hello packet. A received H marks the channel ready.
    outbound.Enqueue("H|1");
  }

  bool Own(object value) {
    try { return ((IRDPSRAPIVirtualChannel)value).Name == ChannelName; } catch { return false; }
  }
  internal void Bound(object value, int attendee) {
    if (disposed || !Own(value)) return;
    peer = attendee; ready = true; State = "ready"; sequence = GetClipboardSequenceNumber();
    outbound.Enqueue("H|1");
  }
  internal void Sent(object value, int attendee, int bytes) { if (!disposed && Own(value)) blocked = false; }

  static string Hash(byte[] bytes) {
    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }

  static string Pixels(Bitmap original) {
    using (var normalized = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb)) {
      using (var graphics = Graphics.FromImage(normalized)) graphics.DrawImageUnscaled(original, 0, 0);
      var data = normalized.LockBits(new Rectangle(0, 0, normalized.Width, normalized.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      // Copies the normalized pixels into a buffer with an 8-byte width/height prefix, so the hash
      // covers only the size and the pixel values, not the PNG encoding.
      try {
        var raw = new byte[normalized.Width * normalized.Height * 4 + 8];
        Buffer.BlockCopy(BitConverter.GetBytes(normalized.Width), 0, raw, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(normalized.Height), 0, raw, 4, 4);
        // Copies one row at a time because Stride can be larger than Width*4. The prefix shifts
        // each row's destination by 8 bytes.
        for (int y = 0; y < normalized.Height; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), raw, 8 + y * normalized.Width * 4, normalized.Width * 4);
        // Forces every alpha byte to 255, starting at byte 11 (prefix 8 plus offset 3 in the first
        // BGRA pixel). ClipboardBitmap.Read always writes opaque pixels, so this keeps the hash of
        // a received image equal to the hash taken later when that image is read back.
        for (int i = 11; i < raw.Length; i += 4) raw[i] = 255;
        return Hash(raw);
      } finally { normalized.UnlockBits(data); }
    }
  }

  void Tick() {
    if (disposed) return;
    try {
      // Drops a partial incoming transfer once its 30-second deadline has passed.
      if (incoming != null && DateTime.UtcNow > deadline) ClearIncoming();
      if (!ready || peer == -2 || !NormalDesktop()) return;
      // Only snapshot when there is nothing else pending, so a large
      // snapshot never jumps the outbound queue.
      if (++ticks % 12 == 0 && outbound.Count == 0) {
        uint current = GetClipboardSequenceNumber();
        if (current != sequence) { sequence = current; Snapshot(); }
      }
      // Sending stays paused after E_PENDING until the Sent callback clears blocked.
      if (blocked) return;
      // Sends at most 4 packets per tick. A packet is dequeued only after SendData succeeds, so a
      // pending one is retried.
      for (int i = 0; i < 4 && outbound.Count > 0; i++) {
        try { channel.SendData(outbound.Peek(), peer, (uint)CHANNEL_FLAGS.CHANNEL_FLAGS_UNCOMPRESSED); outbound.Dequeue(); }
        catch (COMException ex) { if (ex.ErrorCode == -2147483638 /*E_PENDING*/) { blocked = true; break; } throw; }
      }
    } catch (Exception ex) { State = ex.GetType().Name; outbound.Clear(); blocked = false; }
  }

  // Snapshot state exposed for diagnostics.
  internal string SnapshotState = "idle";

  void Snapshot() {
    byte[] bytes = null; string kind = null, content = "";
    try {
      if (ClipboardBitmap.Available) {
        using (Bitmap original = ClipboardBitmap.Read()) {
          // Setting sequence to 0 means the next poll sees a change and tries the snapshot again.
          if (original == null) { SnapshotState = "image-null"; sequence = 0; return; }
          SnapshotState = "image-" + original.Width + "x" + original.Height;
          // Images over these limits are skipped but keep their sequence number, so they are not
          // retried until the clipboard changes again.
          if (original.Width > 8192 || original.Height > 8192 || (long)original.Width * original.Height > 16000000L) return;
          using (var normalized = new Bitmap(original))
          using (var stream = new MemoryStream()) {
            // Hashes the pixels instead of the PNG bytes, so an image this side just received and
            // pasted is recognised through lastContent and is not sent back.
            content = "png:" + Pixels(normalized);
            normalized.Save(stream, ImageFormat.Png);
            if (stream.Length > Maximum) return; bytes = stream.ToArray(); kind = "png";
          }
        }
      } else if (Clipboard.ContainsText(TextDataFormat.UnicodeText)) {
        var text = Clipboard.GetText(TextDataFormat.UnicodeText);
        if (text.Length > 500000) return;
        bytes = System.Text.Encoding.UTF8.GetBytes(text); kind = "text"; content = "text:" + Hash(bytes);
      }
    }
    catch (ExternalException busy) { SnapshotState = "busy-" + busy.ErrorCode; sequence = 0; return; }
    // An unchanged content key suppresses resending, including content this channel has just
    // written itself.
    if (bytes == null || bytes.Length > Maximum || lastContent == content) return;
    lastContent = content;
    string id = Guid.NewGuid().ToString("N");
    // A transfer is B (id, kind, byte length, SHA-256), then D chunks of at most 12 KiB, then E.
    // At Base64 a 12288-byte chunk becomes 16384 characters, which stays under the 18000-character
    // packet limit in Receive.
    outbound.Enqueue("B|" + id + "|" + kind + "|" + bytes.Length + "|" + Hash(bytes));
    for (int offset = 0; offset < bytes.Length; offset += Chunk)
      outbound.Enqueue("D|" + id + "|" + offset + "|" + Convert.ToBase64String(bytes, offset, Math.Min(Chunk, bytes.Length - offset)));
    outbound.Enqueue("E|" + id);
    SentTransfers++;
  }

  internal void Receive(object value, int attendee, string packet) {
    // Packets from any attendee other than the bound peer are dropped. Nothing is accepted while a
    // secure or other desktop is the input desktop.
    if (disposed || !Own(value) || packet == null || packet.Length > 18000 || attendee != peer || !NormalDesktop()) return;
    try {
      var fields = packet.Split('|');
      if (fields.Length == 2 && fields[0] == "H") { ready = true; State = "ready"; return; }
      if (fields.Length == 5 && fields[0] == "B") {
        // A new B packet always discards any partial transfer, even when its own header is then
        // rejected.
        ClearIncoming(); int length;
        if (fields[1].Length != 32 || !int.TryParse(fields[3], out length) || length < 0 || length > Maximum ||
            (fields[2] != "text" && fields[2] != "png") || (fields[2] == "text" && length > 2000000) || fields[4].Length != 64) return;
        incomingId = fields[1]; incomingKind = fields[2]; incomingHash = fields[4]; incomingLength = length;
        incoming = new MemoryStream(length); deadline = DateTime.UtcNow.AddSeconds(30); return;
      }
      if (incoming == null || fields.Length < 2 || fields[1] != incomingId) return;
      if (fields.Length == 4 && fields[0] == "D") {
        // Chunks must arrive in order with no gaps. The offset has to equal the bytes already
        // buffered.
        int offset; if (!int.TryParse(fields[2], out offset) || offset != incoming.Length) throw new IOException("Clipboard sequence");
        var part = Convert.FromBase64String(fields[3]);
        if (part.Length > Chunk || incoming.Length + part.Length > incomingLength) throw new IOException("Clipboard limit");
        incoming.Write(part, 0, part.Length); return;
      }
      if (fields.Length == 2 && fields[0] == "E") {
        var bytes = incoming.ToArray();
        if (bytes.Length != incomingLength || Hash(bytes) != incomingHash) throw new IOException("Clipboard digest");
        if (incomingKind == "text") {
          lastContent = "text:" + Hash(bytes);
          // A strict UTF-8 decoder throws on invalid bytes, so bad text is never put on the
          // clipboard.
          Clipboard.SetText(new System.Text.UTF8Encoding(false, true).GetString(bytes), TextDataFormat.UnicodeText);
        } else {
          if (bytes.Length < 24 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4e || bytes[3] != 0x47) throw new IOException("PNG required");
          long width = 0, height = 0;
          // Reads the big-endian width and height from the IHDR chunk at bytes 16-23. They are
          // checked before the full decode, so oversized images are never decoded.
          for (int i = 16; i < 20; i++) width = (width << 8) | bytes[i];
          for (int i = 20; i < 24; i++) height = (height << 8) | bytes[i];
          if (width < 1 || height < 1 || width > 8192 || height > 8192 || width * height > 16000000) throw new IOException("PNG bounds");
          using (var source = new MemoryStream(bytes)) using (var original = Image.FromStream(source)) using (var decoded = new Bitmap(original)) { lastContent = "png:" + Pixels(decoded); Clipboard.SetImage(decoded); }
        }
        // Forces the next poll to re-read the clipboard. lastContent, set above, then stops the
        // echo.
        sequence = 0;
        ReceivedTransfers++; State = "ready"; ClearIncoming();
      }
    } catch (Exception ex) { State = ex.GetType().Name; ClearIncoming(); }
  }

  void ClearIncoming() {
    if (incoming != null) incoming.Dispose();
    incoming = null; incomingId = incomingKind = incomingHash = null;
  }

  public void Dispose() {
    if (disposed) return; disposed = true;
    timer.Stop(); timer.Dispose(); outbound.Clear(); ClearIncoming(); ready = false;
  }
}

internal static class ClipboardBitmap {
  const uint CF_DIB = 8;
  [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] static extern bool IsClipboardFormatAvailable(uint format);
  [DllImport("user32.dll", SetLastError = true)][return: MarshalAs(UnmanagedType.Bool)] static extern bool OpenClipboard(IntPtr owner);
  [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] static extern bool CloseClipboard();
  [DllImport("user32.dll", SetLastError = true)] static extern IntPtr GetClipboardData(uint format);
  [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr memory);
  [DllImport("kernel32.dll")][return: MarshalAs(UnmanagedType.Bool)] static extern bool GlobalUnlock(IntPtr memory);
  [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr memory);

  internal static bool Available { get { return IsClipboardFormatAvailable(CF_DIB); } }

  internal static Bitmap Read() {
    if (!OpenClipboard(IntPtr.Zero)) throw new ExternalException("Clipboard busy", Marshal.GetLastWin32Error());
    IntPtr handle = IntPtr.Zero, locked = IntPtr.Zero; Bitmap target = null;
    try {
      handle = GetClipboardData(CF_DIB); if (handle == IntPtr.Zero) return null;
      long available = (long)GlobalSize(handle).ToUInt64();
      // 40 bytes is the smallest header this accepts. The 128 MiB cap bounds the later reads.
      if (available < 40 || available > 128L << 20) throw new IOException("Clipboard DIB size");
      locked = GlobalLock(handle); if (locked == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
      int header = Marshal.ReadInt32(locked, 0), width = Marshal.ReadInt32(locked, 4), height = Marshal.ReadInt32(locked, 8);
      int compression = Marshal.ReadInt32(locked, 16), colors = Marshal.ReadInt32(locked, 32);
      int bits = Marshal.ReadInt16(locked, 14), planes = Marshal.ReadInt16(locked, 12);
      if (header < 40 || header > 124 || width < 1 || width > 8192 || height == int.MinValue || planes != 1 ||
          (bits != 24 && bits != 32) || (compression != 0 && compression != 3) || colors < 0 || colors > 256) throw new IOException("Unsupported clipboard DIB");
      int absHeight = Math.Abs(height); if (absHeight < 1 || absHeight > 8192 || (long)width * absHeight > 16000000L) throw new IOException("Clipboard DIB bounds");
      // A 40-byte header with BI_BITFIELDS (3) is followed by three 4-byte colour masks before the
      // palette and pixels.
      int pixelOffset = header + colors * 4 + (header == 40 && compression == 3 ? 12 : 0);
      // DIB rows are padded to 4 bytes. For example, width 3 at 24 bits gives (72+31)/32*4 = 12.
      int stride = (width * bits + 31) / 32 * 4;
      if (pixelOffset + (long)stride * absHeight > available) throw new IOException("Truncated clipboard DIB");
      // Only standard BGR masks are accepted, so the byte copy below reads the channels in the
      // right order.
      if (compression == 3 && (Marshal.ReadInt32(locked, 40) != 0x00ff0000 || Marshal.ReadInt32(locked, 44) != 0x0000ff00 || Marshal.ReadInt32(locked, 48) != 0x000000ff))
        throw new IOException("Unsupported clipboard masks");
      target = new Bitmap(width, absHeight, PixelFormat.Format32bppArgb);
      var data = target.LockBits(new Rectangle(0, 0, width, absHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      try {
        var row = new byte[stride]; var pixels = new byte[width * 4];
        for (int y = 0; y < absHeight; y++) {
          // A negative height means a top-down DIB. Otherwise rows are stored bottom-up.
          int source = height < 0 ? y : absHeight - 1 - y;
          Marshal.Copy(IntPtr.Add(locked, pixelOffset + stride * source), row, 0, row.Length);
          for (int x = 0; x < width; x++) {
            int input = x * (bits / 8), output = x * 4;
            pixels[output] = row[input]; pixels[output + 1] = row[input + 1]; pixels[output + 2] = row[input + 2]; pixels[output + 3] = 255;
          }
          Marshal.Copy(pixels, 0, IntPtr.Add(data.Scan0, y * data.Stride), pixels.Length);
        }
      } finally { target.UnlockBits(data); }
      // Clearing target hands ownership to the caller, so the finally block does not dispose the
      // returned bitmap.
      Bitmap result = target; target = null;
      return result;
    } finally { if (target != null) target.Dispose(); if (locked != IntPtr.Zero) GlobalUnlock(handle); CloseClipboard(); }
  }
}
