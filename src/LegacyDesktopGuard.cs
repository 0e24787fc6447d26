using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

internal static class LegacyDesktopGuard {
    private static DateTime checkedAt=DateTime.MinValue;
    /// <summary>
    /// previous is the last answer returned. uncertain marks an answer that was forced true because
    /// a live process could not be inspected.
    /// </summary>
    private static bool previous,uncertain;
    internal static bool Uncertain{get{return uncertain;}private set{uncertain=value;}}
    [DllImport("kernel32.dll",SetLastError=true)]static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder text,ref int size);
    [DllImport("kernel32.dll")]static extern bool GetExitCodeProcess(IntPtr process,out uint code);
    [DllImport("advapi32.dll",SetLastError=true)]static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
    [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr h);
    internal static bool Present(string ownerSid){
        // A call within three seconds of the last check reuses the cached answer, even if a
        // different ownerSid is passed.
        if(DateTime.UtcNow-checkedAt<TimeSpan.FromSeconds(3))return previous;checkedAt=DateTime.UtcNow;previous=false;Uncertain=false;
        foreach(Process p in Process.GetProcessesByName("Milenex-Desktop")){try{var h=IntPtr.Zero;var token=IntPtr.Zero;uint code;try{
            // Win32 error 87 (invalid parameter) means the process no longer exists, so it is
            // skipped rather than treated as a failure.
            h=OpenProcess(0x1000,false,p.Id);if(h==IntPtr.Zero){if(Marshal.GetLastWin32Error()==87)continue;throw new InvalidOperationException("Helper process metadata unavailable");}
            // Exit code 259 is STILL_ACTIVE; any other code means the process has exited.
            if(GetExitCodeProcess(h,out code)&&code!=259)continue;
            int size=4096;var path=new StringBuilder(size);if(!QueryFullProcessImageName(h,0,path,ref size))throw new InvalidOperationException("Helper path unavailable");
            var info=FileVersionInfo.GetVersionInfo(path.ToString());var installed=new Version(Math.Max(0,info.FileMajorPart),Math.Max(0,info.FileMinorPart),Math.Max(0,info.FileBuildPart),Math.Max(0,info.FilePrivatePart));
            if(installed>=new Version(1,5,27,0))continue;
            if(!OpenProcessToken(h,8,out token))throw new InvalidOperationException("Helper owner unavailable");
            using(var id=new WindowsIdentity(token)){if(id.User.Value==ownerSid){previous=true;Uncertain=false;return true;}}
        }catch{
            // A failure on a process that has since exited is ignored. Otherwise the result is
            // reported as present but uncertain.
            if(h!=IntPtr.Zero&&GetExitCodeProcess(h,out code)&&code!=259)continue;
            previous=true;Uncertain=true;return true;
        }finally{if(token!=IntPtr.Zero)CloseHandle(token);if(h!=IntPtr.Zero)CloseHandle(h);}}finally{p.Dispose();}}
        return false;
    }
}
