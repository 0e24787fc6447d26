using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;

/// <summary>
/// A channel running as SYSTEM sees no user clipboard: it asks the signed-in user's session for
/// it through that session's clipboard pipe, one request a connection. The reply is one JSON line,
/// {type:"formatted"|"files", data:base64}.
/// </summary>
internal static class UserClipboardBridge
{
    internal const string PipeName = "MilenexUserClipboard";
    internal static byte[] Read(out string type)
    {
        using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
        {
            pipe.Connect(1500);
            using (var reader = new StreamReader(pipe)) using (var writer = new StreamWriter(pipe) { AutoFlush = true })
            {
                writer.WriteLine("read");
                var read = Task.Run(new Func<string>(reader.ReadLine));
                if (!read.Wait(3000)) throw new TimeoutException("User clipboard");
                string line = read.Result; if (line == null || line.Length > 48 * 1024 * 1024) throw new IOException("Invalid user clipboard");
                var reply = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, string>>(line);
                type = reply["type"]; if (type != "formatted" && type != "files") throw new IOException("Invalid user clipboard");
                return Convert.FromBase64String(reply["data"]);
            }
        }
    }
}
