// Stand-in for XRemote Desktop (xremote.exe), which can't be had here: it opens one plain window titled "XRemote".
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main() => Application.Run(new Form { Text = "XRemote" });
}
