using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Interop.RDPCOMAPILib;

/// <summary>
/// Private virtual channel that carries input packets. The receiver side injects them through
/// SendInput; the other side only queues and sends.
/// </summary>
internal sealed class NativeInputChannel : IDisposable
{
    private const string Name = "GINP29";
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint type;
        public Union value;
    }
    [StructLayout(LayoutKind.Explicit)]
    private struct Union
    {
        [FieldOffset(0)]
        public Mouse mouse;
        [FieldOffset(0)]
        public Key key;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Mouse
    {
        public int x;
        public int y;
        public uint data;
        public uint flags;
        public uint time;
        public UIntPtr extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Key
    {
        public ushort vk;
        public ushort scan;
        public uint flags;
        public uint time;
        public UIntPtr extra;
    }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] events, int size);
    [DllImport("user32.dll")]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(IntPtr desktop, int kind, StringBuilder text, int count, out int needed);
    private readonly IRDPSRAPIVirtualChannel channel;
    private readonly bool receiver;
    private readonly Rectangle shared;
    private bool disposed;
    private bool blocked;
    private bool ready;
    private uint heldButtons;
    internal event Action BecameReady;
    /// <summary>
    /// True only when the current input desktop is named "Default". This prevents injection while
    /// another desktop, such as a secure desktop, has input.
    /// </summary>
    private static bool Normal()
    {
        IntPtr desktop = OpenInputDesktop(0, false, 1);
        if (desktop == IntPtr.Zero) return false;
        try
        {
            int needed;
            StringBuilder sb = new StringBuilder(128);
            return GetUserObjectInformation(desktop, 2, sb, 256, out needed) && sb.ToString() == "Default";
        }
        finally { CloseDesktop(desktop); }
    }
    internal bool Ready { get { return ready && !disposed; } }
    private readonly Queue<string> queue = new Queue<string>();
    private readonly Timer timer = new Timer { Interval = 10 };
    /// <summary>
    /// -2 means no attendee is known yet, and Flush sends nothing until Allow or Bound sets one.
    /// </summary>
    private int peer = -2;
    private readonly HashSet<int> keys = new HashSet<int>();
    internal NativeInputChannel(IRDPSRAPIVirtualChannelManager manager, bool receiver, Rectangle shared)
    {
        this.receiver = receiver;
        this.shared = shared;
        channel = manager.CreateVirtualChannel(Name, Interop.RDPCOMAPILib.CHANNEL_PRIORITY.CHANNEL_PRIORITY_HI, 1);
        timer.Tick += delegate { Flush(); };
        timer.Start();
    }
    private bool Own(object value) { try { return ((IRDPSRAPIVirtualChannel)value).Name == Name; } catch { return false; } }
    /// <summary>
    /// Every grant or bind queues the handshake again, so the peer becomes ready even if an earlier
    /// handshake was lost.
    /// </summary>
    internal void Allow(int attendee) { peer = attendee; if (attendee != 0) channel.SetAccess(attendee, Interop.RDPCOMAPILib.CHANNEL_ACCESS_ENUM.CHANNEL_ACCESS_ENUM_SENDRECEIVE); queue.Enqueue("H29"); }
    internal void Bound(object value, int attendee)
    {
        if (!Own(value) || disposed) return;
        peer = attendee;
        queue.Enqueue("H29");
    }
    internal void Sent(object value, int attendee, int bytes)
    {
        if (Own(value)) blocked = false;
    }
    internal void Send(string packet)
    {
        if (!Ready || receiver) throw new InvalidOperationException("Canale input RDP non pronto");
        // The queue is capped at 256 packets, and callers get an exception rather than unbounded
        // growth.
        if (queue.Count >= 256) throw new InvalidOperationException("Canale input RDP saturo");
        queue.Enqueue(packet);
        Flush();
    }
    private void Flush()
    {
        // Sends at most 16 packets per call. The 10 ms timer drains the rest and retries after a
        // block clears.
        if (disposed || peer == -2 || blocked) return;
        for (int attempt = 0; attempt < 16 && queue.Count > 0; attempt++)
        {
            try { channel.SendData(queue.Peek(), peer, 2); queue.Dequeue(); }
            catch (System.Runtime.InteropServices.COMException error)
            {
                // E_PENDING means the channel is busy. The packet stays queued until Sent clears
                // blocked. Any other error drops the queue and marks the channel not ready.
                if (error.ErrorCode == unchecked((int)0x8000000A)) { blocked = true; break; }
                ready = false;
                queue.Clear();
                break;
            }
        }
    }
    internal void Receive(object value, int attendee, string packet)
    {
        // Packets are accepted only on this channel, from the current peer, and up to 128
        // characters long.
        if (disposed || !Own(value) || attendee != peer || packet == null || packet.Length > 128) return;
        // The handshake is handled before the receiver check so both sides become ready.
        // BecameReady fires only on the first transition.
        if (packet == "H29") { bool wasReady = ready; ready = true; if (!wasReady && BecameReady != null) BecameReady(); return; }
        if (!receiver || !ready || !Normal()) return;
        try
        {
            string[] parts = packet.Split('|');
            int first, second, kind;
            // Format "k|vk|state": vk 8..254, state 0 is down, 1 is up. Held keys are tracked so
            // Release can lift them.
            if (parts.Length == 3 && parts[0] == "k" && int.TryParse(parts[1], out first) && first >= 8 && first <= 254 && int.TryParse(parts[2], out second) && (second == 0 || second == 1))
            {
                if (second == 0) keys.Add(first); else keys.Remove(first);
                Inject(new Input { type = 1, value = new Union { key = new Key { vk = (ushort)first, flags = (uint)(second == 1 ? 0x0002 : 0) } } });
            }
            else if (parts.Length == 5 && parts[0] == "m" && int.TryParse(parts[1], out first) && int.TryParse(parts[2], out second) && int.TryParse(parts[3], out kind))
            {
                int wheel;
                // The long cast keeps Math.Abs from overflowing on int.MinValue. A negative wheel
                // delta becomes its two's-complement uint.
                if (!int.TryParse(parts[4], out wheel) || Math.Abs((long)wheel) > 12000) return;
                Rectangle desktop = SystemInformation.VirtualScreen;
                // Coordinates are relative to the shared rectangle and are shifted into
                // virtual-screen space below.
                if (first < 0 || second < 0 || first >= shared.Width || second >= shared.Height) return;
                first += shared.Left - desktop.Left;
                second += shared.Top - desktop.Top;
                uint button = kind == 1 ? 0x0002U : kind == 2 ? 0x0004U : kind == 3 ? 0x0008U : kind == 4 ? 0x0010U : kind == 5 ? 0x0020U : kind == 6 ? 0x0040U : kind == 0 ? 0U : uint.MaxValue;
                if (button == uint.MaxValue) return;
                // Each down stores its matching MOUSEEVENTF up flag, so Release can send those
                // flags directly.
                if (kind == 1) heldButtons |= 0x0004; if (kind == 2) heldButtons &= ~0x0004U; if (kind == 3) heldButtons |= 0x0010; if (kind == 4) heldButtons &= ~0x0010U; if (kind == 5) heldButtons |= 0x0040; if (kind == 6) heldButtons &= ~0x0040U;
                // Absolute virtual-desk coordinates run 0..65535. For example, x 960 on a
                // 1920-wide desktop gives 960*65535/1919 = 32784.
                Inject(new Input { type = 0, value = new Union { mouse = new Mouse { x = (int)(first * 65535L / Math.Max(1, desktop.Width - 1)), y = (int)(second * 65535L / Math.Max(1, desktop.Height - 1)), data = (uint)wheel, flags = (uint)(0x0001 | 0x4000 | 0x8000) | button | (uint)(wheel != 0 ? 0x0800 : 0) } } });
            }
        }
        catch { ready = false; Release(); }
    }
    private static void Inject(Input value)
    {
        if (SendInput(1, new[] { value }, Marshal.SizeOf(typeof(Input))) != 1) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// Sends up events for every held key and button, skipping any that fail. The tracked state is
    /// always cleared, even when nothing can be injected.
    /// </summary>
    private void Release()
    {
        if (receiver && Normal())
        {
            foreach (int key in keys) try { Inject(new Input { type = 1, value = new Union { key = new Key { vk = (ushort)key, flags = 0x0002 } } }); } catch { }
            if (heldButtons != 0) try { Inject(new Input { type = 0, value = new Union { mouse = new Mouse { flags = heldButtons } } }); } catch { }
        }
        keys.Clear(); heldButtons = 0;
    }
    public void Dispose()
    {
        if (disposed) return;
        Release();
        disposed = true;
        ready = false;
        timer.Stop();
        timer.Dispose();
        queue.Clear();
    }
}
