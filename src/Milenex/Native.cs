/*
 * Wraps Windows networking calls that connect, disconnect and look up drive-letter mappings to UNC
 * shares, plus a shell change notification. Mapped asks Windows which UNC a letter points to.
 * LegacyMappings scans every letter with Mapped and matches through SameResource. CleanLegacyIcon
 * deletes a letter's drive-icon registry key only when that key's icon points at
 * Program.Installed.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Principal;
using System.Management;

namespace Milenex
{
    internal static class Native
    {
        [DllImport("mpr.dll", CharSet=CharSet.Unicode)] internal static extern int WNetAddConnection2(Resource resource, string password, string username, int flags);
        [DllImport("mpr.dll", CharSet=CharSet.Unicode)] internal static extern int WNetCancelConnection2(string name, int flags, bool force);
        [DllImport("mpr.dll", CharSet=CharSet.Unicode)] internal static extern int WNetGetConnection(string local, StringBuilder remote, ref int length);
        [DllImport("shell32.dll")] internal static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Marshalled sequentially, so field order must follow the native resource structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        internal class Resource
        {
            public int Scope = 0, Type = 1, DisplayType = 0, Usage = 0;
            public string LocalName, RemoteName, Comment = null, Provider = null;
        }

        /// <summary>
        /// A null local name asks for a connection without a drive letter.
        /// </summary>
        internal static Resource ResourceFor(string unc) { return new Resource { LocalName = null, RemoteName = unc }; }
        internal static bool SameResource(string a, string b)
        { return a != null && b != null && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }

        internal static List<string> LegacyMappings(string unc)
        {
            var hits = new List<string>();
            // Unmapped letters give null from Mapped and are skipped.
            for (char c = 'A'; c <= 'Z'; c++) if (SameResource(Mapped(c + ""), unc)) hits.Add(c + "");
            return hits;
        }

        internal static void CleanLegacyIcon(string letter)
        {
            // Only our own ElbeMex icon; never the user's own letter icons
            string key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + letter;
            bool ours = false;
            using (var icon = Registry.CurrentUser.OpenSubKey(key + @"\DefaultIcon"))
                ours = icon != null && string.Equals(Convert.ToString(icon.GetValue("")), Program.Installed + ",0", StringComparison.OrdinalIgnoreCase);
            // Passing false means a missing key raises no exception.
            if (ours) Registry.CurrentUser.DeleteSubKeyTree(key, false);
        }

        // Returns the UNC a letter is mapped to, or null
        internal static string Mapped(string letter)
        {
            var sb = new StringBuilder(2048);
            int len = sb.Capacity;
            // Any nonzero result, including a buffer too small, returns null.
            return WNetGetConnection(letter + ":", sb, ref len) == 0 ? sb.ToString() : null;
        }
    }
}
