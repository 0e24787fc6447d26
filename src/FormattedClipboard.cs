using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The clipboard's formatted text as UTF-8 JSON: the RTF and HTML forms that are present, with the
/// plain text beside them, and back.
/// </summary>
internal static class FormattedClipboard
{
    static readonly string[] Formats = { DataFormats.Rtf, DataFormats.Html, DataFormats.UnicodeText };
    internal static bool Available { get { return Clipboard.ContainsData(DataFormats.Rtf) || Clipboard.ContainsData(DataFormats.Html); } }
    internal static byte[] Read()
    {
        var value = new Dictionary<string, string>();
        foreach (string format in Formats)
            if (Clipboard.ContainsData(format)) value[format] = (string)Clipboard.GetData(format);
        return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
    }
    internal static void Apply(byte[] bundle)
    {
        var value = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(new UTF8Encoding(false, true).GetString(bundle));
        var data = new DataObject();
        foreach (string format in Formats)
            if (value.ContainsKey(format) && value[format] != null) data.SetData(format, value[format]);
        Clipboard.SetDataObject(data, true);
    }
}
