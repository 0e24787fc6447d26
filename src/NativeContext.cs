using System;
using System.Runtime.InteropServices;

/// <summary>
/// Captures the COM object context of the constructing thread. Invoke runs actions inside that
/// context from any thread.
/// </summary>
internal sealed class NativeContext
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Callback(IntPtr param);
    [DllImport("ole32.dll", PreserveSig = false, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Interface)]
    private static extern object CoGetObjectContext([In, MarshalAs(UnmanagedType.LPStruct)] Guid iid);
    private readonly IComContext context = (IComContext)CoGetObjectContext(typeof(IComContext).GUID);
    public void Invoke(Action action)
    {
        Exception failure = null;
        Callback callback = delegate
        {
            try { action(); return 0; }
            catch (Exception error) { failure = error; return Marshal.GetHRForException(error); }
        };
        context.ContextCallback(Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero, new Guid("0a299774-3e4e-fc42-1d9d-72cee105ca57"), 5, null);
        // Keeps the delegate from being collected while native code still holds its function
        // pointer.
        GC.KeepAlive(callback);
        if (failure != null) throw failure;
    }
}
