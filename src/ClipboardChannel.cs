/*
 * Keeps the local clipboard in step with one remote attendee's clipboard over a named RDP virtual
 * channel, carrying text and PNG images, plus file bundles and formatted data once the peer
 * announces extended support. A WinForms timer drives sending: every 12th tick it checks the
 * clipboard sequence number, Snapshot turns changed content into a begin packet plus a byte
 * buffer, and each tick sends up to four packets. Receive rebuilds incoming transfers, checks
 * their length and SHA-256, and writes them to the clipboard. Nothing is sent until Allow or Bound
 * has run, and ClipboardBitmap supplies the bitmap read used by Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using System.Windows.Forms;
using Interop.RDPCOMAPILib;
using System.Runtime.CompilerServices;

internal sealed class ClipboardChannel : IDisposable
{
    const string ChannelName = "GCLIP1";
    /// <summary>
    /// Maximum is 8388608 bytes (8 MiB). Chunk is 12288 raw bytes, which Base64 turns into 16384
    /// characters. With the D prefix, the 32-character id and the offset, a data packet stays under
    /// the 18000-character limit that Receive enforces.
    /// </summary>
    const int Maximum = 8388608, Chunk = 12 * 1024;
    readonly IRDPSRAPIVirtualChannel channel;
    readonly Queue<string> outbound = new Queue<string>();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
    /// <summary>
    /// -2 means no attendee has been bound yet. Tick does nothing while it holds this value. Allow
    /// and Bound overwrite it with the attendee id.
    /// </summary>
    int peer = -2;
    bool extendedPeer;
    /// <summary>
    /// These fields hold the buffer of the outgoing transfer and how much of it has been queued. A
    /// null buffer means no transfer is active, and the clipboard is only polled while it is null.
    /// </summary>
    byte[] sending;
    int sendingOffset;
    string sendingId;
    /// <summary>
    /// Holds the kind-prefixed hash of the content last sent or applied. Snapshot skips content
    /// whose hash matches, so a value just received is not echoed back to the sender.
    /// </summary>
    string lastContent = "";
    int ticks;
    uint sequence;
    /// <summary>
    /// blocked is set when SendData throws the one COM error code that Tick treats as backpressure.
    /// Sending stops until the Sent callback for this channel clears it.
    /// </summary>
    bool disposed, blocked, ready;
    /// <summary>
    /// These fields describe the transfer being received. They are set by a B packet and reset by
    /// ClearIncoming.
    /// </summary>
    string incomingId, incomingKind, incomingHash;
    int incomingLength;
    MemoryStream incoming;
    DateTime deadline;
    internal int SentTransfers { get; private set; }
    internal int ReceivedTransfers { get; private set; }
    internal string State { get; private set; }
    internal string SnapshotState = "idle";

    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr h);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool GetUserObjectInformation(IntPtr h,int kind,StringBuilder s,int bytes,out int needed);
    /// <summary>
    /// Returns true only when the input desktop can be opened and its queried object name equals
    /// "Default", compared case-insensitively. Tick and Receive do nothing otherwise, and the
    /// handle is always closed.
    /// </summary>
    static bool NormalDesktop()
    {
        IntPtr h = OpenInputDesktop(0,false,1);
        if (h == IntPtr.Zero) return false;
        try { int ignored; var name = new StringBuilder(128); return GetUserObjectInformation(h,2,name,256,out ignored) && name.ToString().Equals("Default",StringComparison.OrdinalIgnoreCase); }
        finally { CloseDesktop(h); }
    }
    internal ClipboardChannel(IRDPSRAPIVirtualChannelManager manager)
    {
        // The channel is created immediately, but the polling timer gates all traffic until the
        // ready flag and an attendee are set.
        channel = manager.CreateVirtualChannel(ChannelName, CHANNEL_PRIORITY.CHANNEL_PRIORITY_LO, 1u);
        State = "waiting"; sequence = GetClipboardSequenceNumber(); timer.Tick += (s,e)=>Tick(); timer.Start();
    }
    internal void Allow(int attendee)
    {
        if (disposed) return;
        // An attendee of 0 skips the SetAccess call but is still stored as the peer.
        peer = attendee; if (attendee != 0) channel.SetAccess(attendee, CHANNEL_ACCESS_ENUM.CHANNEL_ACCESS_ENUM_SENDRECEIVE);
        // Takes the current sequence number so that existing clipboard content is not sent at
        // once. It then queues the H|2 hello, which advertises extended support.
        ready = true; State = "ready"; sequence = GetClipboardSequenceNumber(); outbound.Enqueue("H|2");
    }
    /// <summary>
    /// Any failure to cast or read the name counts as "not ours", so callbacks for other channels
    /// are ignored.
    /// </summary>
    bool Own(object value) { try { return ((IRDPSRAPIVirtualChannel)value).Name == ChannelName; } catch { return false; } }
    internal void Bound(object value, int attendee)
    {
        if (disposed || !Own(value)) return;
        peer = attendee; ready = true; State = "ready"; sequence = GetClipboardSequenceNumber(); outbound.Enqueue("H|2");
    }
    internal void Sent(object value, int attendee, int bytes) { if (!disposed && Own(value)) blocked = false; }
    static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Hashes the image's pixels rather than its encoding. The image is redrawn into 32bpp ARGB,
    /// prefixed with width and height, and every alpha byte is forced to 255. Starting at offset 11
    /// hits the alpha byte of the first pixel (8 header bytes + 3). A local image and the same
    /// image received as PNG therefore hash alike.
    /// </summary>
    static string Pixels(Bitmap original)
    {
        using (var clone = new Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (var graphics = Graphics.FromImage(clone)) graphics.DrawImageUnscaled(original, 0, 0);
            var data = clone.LockBits(new Rectangle(0, 0, clone.Width, clone.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var raw = new byte[clone.Width * clone.Height * 4 + 8];
                Buffer.BlockCopy(BitConverter.GetBytes(clone.Width), 0, raw, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(clone.Height), 0, raw, 4, 4);
                // Rows are copied one at a time because Stride can exceed Width*4.
                for (var row = 0; row < clone.Height; row++) Marshal.Copy(IntPtr.Add(data.Scan0, row * data.Stride), raw, 8 + row * clone.Width * 4, clone.Width * 4);
                for (var offset = 11; offset < raw.Length; offset += 4) raw[offset] = 255;
                return Hash(raw);
            }
            finally { clone.UnlockBits(data); }
        }
    }

    void Tick()
    {
        if (disposed) return;
        try
        {
            // A partial receive with no data packet for 30 seconds is dropped.
            if (incoming != null && DateTime.UtcNow > deadline) ClearIncoming();
            if (!ready || peer == -2 || !NormalDesktop()) return;
            // At 20 ms per tick, the clipboard is checked every 240 ms. The check is skipped while
            // anything is still queued or chunking.
            if (((++ticks) % 12) == 0 && outbound.Count == 0 && sending == null)
            {
                var currentSequence = GetClipboardSequenceNumber();
                if (currentSequence != sequence) { sequence = currentSequence; LabTrace("seq file=" + FileBundle.Available + " ext=" + extendedPeer + " png=" + ClipboardBitmap.Available); Snapshot(); }
            }
            if (blocked) return;
            for (var sent = 0; sent < 4; sent++)
            {
                // Packets are chunked lazily, one at a time, only when the queue is empty. The
                // begin packet goes first, then D packets with increasing offsets, then E. For
                // example, 30000 bytes become chunks at offsets 0, 12288 and 24576, the last one
                // 5424 bytes long.
                if (outbound.Count == 0 && sending != null)
                {
                    if (sendingOffset < sending.Length)
                    {
                        var count = Math.Min(Chunk, sending.Length - sendingOffset);
                        outbound.Enqueue("D|" + sendingId + "|" + sendingOffset + "|" + Convert.ToBase64String(sending, sendingOffset, count));
                        sendingOffset += count;
                    }
                    else { outbound.Enqueue("E|" + sendingId); sending = null; }
                }
                if (outbound.Count == 0) break;
                // Peek before Dequeue keeps the packet queued if SendData throws, so it is retried
                // after unblocking.
                try { channel.SendData(outbound.Peek(), peer, 2u); outbound.Dequeue(); }
                catch (COMException comEx) { if (comEx.ErrorCode == unchecked((int)0x8000000A)) { blocked = true; break; } throw; }
            }
        }
        catch (Exception ex) { State = ex.GetType().Name + "-" + FileBundle.Stage + "-" + ex.HResult; outbound.Clear(); sending = null; blocked = false; }
    }
    static void LabTrace(string message) { }
    /// <summary>
    /// Picks one representation in priority order. First comes the user clipboard bridge, used only
    /// when running as SYSTEM with an extended peer and no bitmap. Then files, then a bitmap as
    /// PNG, then formatted data, then Unicode text. Oversized images and text over 500000
    /// characters are skipped without a send.
    /// </summary>
    void Snapshot()
    {
        byte[] binary = null; string type = null; var hash = ""; try {
            bool system;
            using (var identity = WindowsIdentity.GetCurrent()) system = identity.IsSystem;
            if (extendedPeer && system && !ClipboardBitmap.Available) { try { binary = UserClipboardBridge.Read(out type); } catch (TimeoutException) { } catch (IOException) { } }
            if (binary != null && type == "formatted") hash = "formatted:" + Hash(binary);
            else if (extendedPeer && (binary != null || FileBundle.Available))
            {
                // The first line of this branch packs files only when the bridge returned nothing.
                // The branch is also reached when the bridge returned a non-formatted type, and
                // that data is then labelled "files".
                if (binary == null) binary = FileBundle.PackClipboard(); type = "files"; hash = "files:" + Hash(binary);
                LabTrace("packed " + binary.Length + " duplicate=" + (lastContent == hash));
            }
            else if (ClipboardBitmap.Available) { using (var image = ClipboardBitmap.Read()) { if (image == null) { SnapshotState = "image-null"; sequence = 0; return; } SnapshotState = "image-" + image.Width + "x" + image.Height; if (image.Width > 8192 || image.Height > 8192 || (long)image.Width * image.Height > 16000000) return; using (var clone = new Bitmap(image)) using (var stream = new MemoryStream()) { hash = "png:" + Pixels(clone); clone.Save(stream, System.Drawing.Imaging.ImageFormat.Png); if (stream.Length > Maximum) return; binary = stream.ToArray(); type = "png"; } } }
            else if (extendedPeer && FormattedClipboard.Available) { binary = FormattedClipboard.Read(); type = "formatted"; hash = "formatted:" + Hash(binary); }
            else if (Clipboard.ContainsText(TextDataFormat.UnicodeText)) { var value = Clipboard.GetText(TextDataFormat.UnicodeText); if (value.Length > 500000) return; binary = Encoding.UTF8.GetBytes(value); type = "text"; hash = "text:" + Hash(binary); }
        }
        catch (ExternalException comEx) { SnapshotState = "busy-" + comEx.ErrorCode; sequence = 0; return; }
        // Files use FileBundle.Limit as their size cap, and every other kind uses Maximum.
        // Identical content is not resent.
        if (binary == null || binary.Length > (type == "files" ? FileBundle.Limit : Maximum) || lastContent == hash) return;
        lastContent = hash;
        // The begin packet carries the id, kind, byte length and SHA-256 hex. The receiver uses
        // these to check the reassembled data.
        var id = Guid.NewGuid().ToString("N"); outbound.Enqueue("B|" + id + "|" + type + "|" + binary.Length + "|" + Hash(binary));
        sending = binary; sendingId = id; sendingOffset = 0; SentTransfers++;
    }
    internal void Receive(object value, int attendee, string packet)
    {
        // Only packets from the bound peer on this channel are handled, and only within the length
        // limit while the Default desktop is active.
        if (disposed || !Own(value) || packet == null || packet.Length > 18000 || attendee != peer || !NormalDesktop()) return;
        try
        {
            var parts = packet.Split('|');
            // A hello of H|2 marks the peer as extended and answers with A|2. Any other hello
            // value clears extended mode.
            if (parts.Length == 2 && parts[0] == "H") { extendedPeer = parts[1] == "2"; if (extendedPeer) outbound.Enqueue("A|2"); ready = true; State = "ready"; return; }
            if (packet == "A|2") { extendedPeer = true; return; }
            if (parts.Length == 5 && parts[0] == "B")
            {
                if (!extendedPeer && (parts[2] == "files" || parts[2] == "formatted")) return;
                ClearIncoming(); int declared;
                // A begin packet is accepted only with a 32-character id, a 64-character hash, a
                // known kind and a length within its limit. Text has an extra 2000000-byte cap. An
                // invalid begin still discards any transfer already in progress.
                if (parts[1].Length != 32 || !int.TryParse(parts[3], out declared) || declared < 0 || declared > (parts[2] == "files" ? FileBundle.Limit : Maximum) || parts[4].Length != 64 || (parts[2] != "text" && parts[2] != "png" && parts[2] != "files" && parts[2] != "formatted") || (parts[2] == "text" && declared > 2000000)) return;
                incomingId = parts[1]; incomingKind = parts[2]; incomingHash = parts[4]; incomingLength = declared; incoming = new MemoryStream(Math.Min(declared, 64 * 1024)); deadline = DateTime.UtcNow.AddSeconds(30); return;
            }
            if (incoming == null || parts.Length < 2 || parts[1] != incomingId) return;
            if (parts.Length == 4 && parts[0] == "D")
            {
                // Data must arrive strictly in order: each offset must equal the bytes received so
                // far.
                int offset; if (!int.TryParse(parts[2], out offset) || offset != incoming.Length) throw new IOException("Clipboard sequence");
                var data = Convert.FromBase64String(parts[3]); if (data.Length > Chunk || incoming.Length + data.Length > incomingLength) throw new IOException("Clipboard limit");
                incoming.Write(data, 0, data.Length); deadline = DateTime.UtcNow.AddSeconds(30); return;
            }
            if (parts.Length == 2 && parts[0] == "E")
            {
                // An end packet is accepted only after the full declared length has arrived and
                // its SHA-256 matches the announced hash.
                var binary = incoming.ToArray(); if (binary.Length != incomingLength || Hash(binary) != incomingHash) throw new IOException("Clipboard digest");
                if (incomingKind == "formatted") { FormattedClipboard.Apply(binary); lastContent = "formatted:" + Hash(binary); }
                else if (incomingKind == "files") { var files = FileBundle.Unpack(binary); Clipboard.SetFileDropList(files); lastContent = "files:" + Hash(binary); }
                else if (incomingKind == "text") { lastContent = "text:" + Hash(binary); Clipboard.SetText(new UTF8Encoding(false, true).GetString(binary), TextDataFormat.UnicodeText); }
                else
                {
                    // These checks require the PNG signature. Width and height are then read
                    // big-endian from the IHDR fields at bytes 16 to 23, so the size limits apply
                    // before the image is decoded.
                    if (binary.Length < 24 || binary[0] != 0x89 || binary[1] != 0x50 || binary[2] != 0x4e || binary[3] != 0x47) throw new IOException("PNG required");
                    long width = 0, height = 0; for (var i = 16; i < 20; i++) width = (width << 8) | binary[i]; for (var i = 20; i < 24; i++) height = (height << 8) | binary[i];
                    if (width < 1 || height < 1 || width > 8192 || height > 8192 || width * height > 16000000) throw new IOException("PNG bounds");
                    using (var stream = new MemoryStream(binary)) using (var decoded = Image.FromStream(stream)) using (var copy = new Bitmap(decoded)) { lastContent = "png:" + Pixels(copy); Clipboard.SetImage(copy); }
                }
                // Re-reading the sequence number after writing keeps this tick's own clipboard
                // change from triggering a send. lastContent covers the case where the change is
                // seen anyway.
                sequence = GetClipboardSequenceNumber(); ReceivedTransfers++; State = "ready"; ClearIncoming();
            }
        }
        catch (Exception ex) { State = ex.GetType().Name; ClearIncoming(); }
    }
    void ClearIncoming()
    {
        if (incoming != null) incoming.Dispose(); incoming = null; incomingId = null; incomingKind = null; incomingHash = null;
    }
    public void Dispose()
    {
        if (disposed) return; disposed = true; timer.Stop(); timer.Dispose(); outbound.Clear(); sending = null; ClearIncoming(); ready = false;
    }
}

internal static class ClipboardBitmap
{
    [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError=true)] static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError=true)] static extern IntPtr GetClipboardData(uint format);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr memory);
    const uint DibV5 = 8;
    internal static bool Available { get { return IsClipboardFormatAvailable(DibV5); } }
    /// <summary>
    /// Reads the clipboard bitmap through raw DIB memory. It accepts only uncompressed or bitfield
    /// 24/32-bit data, with standard RGB masks, that fits the limits and the block size. The caller
    /// owns the returned bitmap, and null means no data.
    /// </summary>
    internal static Bitmap Read()
    {
        if (!OpenClipboard(IntPtr.Zero)) throw new ExternalException("Clipboard busy", Marshal.GetLastWin32Error());
        IntPtr memory = IntPtr.Zero, raw = IntPtr.Zero; Bitmap value = null;
        try
        {
            memory = GetClipboardData(DibV5); if (memory == IntPtr.Zero) return null;
            var size = checked((long)GlobalSize(memory).ToUInt64()); if (size < 40 || size > 128L*1024*1024) throw new IOException("Clipboard DIB size");
            raw = GlobalLock(memory); if (raw == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
            var header = Marshal.ReadInt32(raw); var width = Marshal.ReadInt32(raw,4); var height = Marshal.ReadInt32(raw,8);
            var compression = Marshal.ReadInt32(raw,16); var mapped = Marshal.ReadInt32(raw,32); var bits = Marshal.ReadInt16(raw,14); var planes = Marshal.ReadInt16(raw,12);
            // height is checked against int.MinValue because Math.Abs throws for that value.
            if (header < 40 || header > 124 || width < 1 || width > 8192 || height == int.MinValue || planes != 1 || (bits != 24 && bits != 32) || (compression != 0 && compression != 3) || mapped < 0 || mapped > 256) throw new IOException("Unsupported clipboard DIB");
            var abs = Math.Abs(height); if (abs < 1 || abs > 8192 || (long)width * abs > 16000000) throw new IOException("Clipboard DIB bounds");
            // Pixel data starts after the header and palette. A 40-byte header with bitfields is
            // followed by three 4-byte masks, hence the extra 12.
            var pixels = header + mapped*4 + (header == 40 && compression == 3 ? 12 : 0);
            // DIB rows are padded to 4 bytes. For example, a 3-pixel 24-bit row needs (72+31)/32*4
            // = 12 bytes.
            var stride = ((width * bits) + 31) / 32 * 4; if (pixels + (long)stride*abs > size) throw new IOException("Truncated clipboard DIB");
            if (compression == 3 && (Marshal.ReadInt32(raw,40) != 0xff0000 || Marshal.ReadInt32(raw,44) != 0xff00 || Marshal.ReadInt32(raw,48) != 0xff)) throw new IOException("Unsupported clipboard masks");
            value = new Bitmap(width, abs, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var destination = value.LockBits(new Rectangle(0,0,width,abs), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var source = new byte[stride]; var output = new byte[width*4];
                for (var y = 0; y < abs; y++)
                {
                    // A positive height means rows are stored bottom-up, so output row y reads
                    // stored row abs-1-y.
                    var logical = height < 0 ? y : abs - 1 - y; Marshal.Copy(IntPtr.Add(raw, pixels + stride*logical), source, 0, source.Length);
                    for (var x = 0; x < width; x++)
                    {
                        var src = x * (bits / 8); var dst = x * 4;
                        // Only the first three bytes of each pixel are copied, in B, G, R order.
                        // Alpha is always 255, so 32-bit input loses its fourth byte.
                        output[dst] = source[src]; output[dst+1] = source[src+1]; output[dst+2] = source[src+2]; output[dst+3] = 255;
                    }
                    Marshal.Copy(output, 0, IntPtr.Add(destination.Scan0, y * destination.Stride), output.Length);
                }
            }
            finally { value.UnlockBits(destination); }
            // Clearing value before returning stops the finally block from disposing the bitmap
            // handed to the caller. The clipboard is closed on every path, including the early
            // null return.
            var result = value; value = null; return result;
        }
        finally { if (value != null) value.Dispose(); if (raw != IntPtr.Zero) GlobalUnlock(memory); CloseClipboard(); }
    }
}
