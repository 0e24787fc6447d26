// Stand-in for the desktop and technical assistance helpers (Milenex-Desktop.exe and
// Milenex-Assistance.exe) and the desktop service (Milenex-Desktop-Service.exe), separate programs of
// the product that are not in this source. The main build embeds this one program under all three
// names; it opens a window naming itself, and nothing else.
using System.IO;
using System.Windows.Forms;

static class Program
{
    static void Main()
    {
        string name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
        Application.Run(new Form { Text = name + " · stand-in", Controls = { new Label { Text = name + " (stand-in)", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter } } });
    }
}
