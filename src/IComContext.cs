/*
 * Declares an IUnknown-based COM interface bound by its GUID, exposing one ContextCallback method.
 */
using System;
using System.Runtime.InteropServices;

[ComImport]
[Guid("000001da-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IComContext
{
    void ContextCallback(IntPtr callback, IntPtr param, [In][MarshalAs(UnmanagedType.LPStruct)] Guid iid, int method, [MarshalAs(UnmanagedType.IUnknown)] object unknown);
}
