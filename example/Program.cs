// Starts the host stand-in with the skin applied, as the host application does.
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        HostForm f = new HostForm();
        Skin.Theme.Apply(f);
        f.Resize += Fast.Layout.Run;
        Application.Run(f);
    }
}
