using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Interop.RDPCOMAPILib;

/// <summary>
/// Unmanaged buffer handed to the desktop sharing transport. The owner must call Dispose; the
/// finalizer is a fallback.
/// </summary>
[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
public sealed class NativeBuffer : RDPTransportStreamBuffer, IRDPSRAPITransportStreamBuffer, IDisposable
{

    public IntPtr Storage { get; private set; }
    public int StorageSize { get; private set; }
    public int PayloadSize { get; set; }
    public int PayloadOffset { get; set; }
    public int Flags { get; set; }
    public object Context { get; set; }
    public NativeBuffer(int size)
    {
        // Size must be 1 byte to 16 MiB.
        if (size < 1 || size > 16 * 1024 * 1024) throw new ArgumentOutOfRangeException("size");
        StorageSize = size;
        Storage = Marshal.AllocHGlobal(size);
    }
    /// <summary>
    /// Safe to call repeatedly. Storage is zeroed after freeing so the memory is never freed twice.
    /// </summary>
    public void Dispose()
    {
        if (Storage != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(Storage);
            Storage = IntPtr.Zero;
        }
        GC.SuppressFinalize(this);
    }
    ~NativeBuffer() { Dispose(); }
}
