using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

/// <summary>
/// The clipboard's file drop list as one zip archive, and back: received files are unpacked into a
/// fresh folder under the temp folder and their top-level paths go on the clipboard.
/// </summary>
internal static class FileBundle
{
    internal const long Limit = 32L * 1024 * 1024;
    // Where the last pack or unpack got to, for the channel's State when it fails.
    internal static string Stage = "idle";
    internal static bool Available { get { return Clipboard.ContainsFileDropList(); } }
    internal static byte[] PackClipboard()
    {
        Stage = "read"; StringCollection paths = Clipboard.GetFileDropList(); long total = 0;
        Stage = "pack";
        using (var memory = new MemoryStream())
        {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (string path in paths) Add(zip, path, Path.GetFileName(path.TrimEnd('\\', '/')), ref total);
            Stage = "idle"; return memory.ToArray();
        }
    }
    static void Add(ZipArchive zip, string path, string name, ref long total)
    {
        if (Directory.Exists(path))
        {
            zip.CreateEntry(name + "/");
            foreach (string child in Directory.GetFileSystemEntries(path)) Add(zip, child, name + "/" + Path.GetFileName(child), ref total);
            return;
        }
        // The packed files must fit the channel's 32 MiB limit, so packing stops as soon as they cannot.
        total += new FileInfo(path).Length; if (total > Limit) throw new IOException("Clipboard files too large");
        using (Stream input = File.OpenRead(path)) using (Stream output = zip.CreateEntry(name, CompressionLevel.Fastest).Open()) input.CopyTo(output);
    }
    internal static StringCollection Unpack(byte[] bundle)
    {
        Stage = "unpack";
        string folder = Path.Combine(Path.GetTempPath(), "MilenexClipboard", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        var top = new StringCollection(); long total = 0;
        using (var zip = new ZipArchive(new MemoryStream(bundle), ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // An entry may not climb out of the folder it is unpacked into.
                string target = Path.GetFullPath(Path.Combine(folder, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || target.Length == folder.Length) throw new IOException("Clipboard bundle path");
                string first = Path.Combine(folder, entry.FullName.Split('/')[0]); if (!top.Contains(first)) top.Add(first);
                if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                total += entry.Length; if (total > Limit) throw new IOException("Clipboard bundle too large");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream input = entry.Open()) using (Stream output = File.Create(target)) input.CopyTo(output);
            }
        Stage = "idle"; return top;
    }
}
