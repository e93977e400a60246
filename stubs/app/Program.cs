/*
 * Stands in for the installed product: the MainExe that setup.ini names and payload.zip carries, so
 * that Install has a real program to unpack, link and start. It opens a small window with its own
 * name and nothing more.
 */
using System;
using System.Windows.Forms;

namespace SampleApp
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form { Text = "Sample App", Width = 360, Height = 200 });
        }
    }
}
