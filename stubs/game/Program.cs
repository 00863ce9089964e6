// Stand-in for the game client WoW.exe. The launcher starts it (Mono runs it off Windows); it
// shows a window titled like the game until the window is closed, then exits 0.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GameStandIn
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The window names the build and the arguments it was started with, so a tester can
            // see what the launcher passed.
            string version = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;
            using (Form window = new Form())
            {
                window.Text = "World of Warcraft";
                window.ClientSize = new Size(480, 160);
                window.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Text = "Game client stand-in " + version + Environment.NewLine
                        + "Arguments: " + (args.Length == 0 ? "(none)" : string.Join(" ", args))
                });
                Application.Run(window);
            }
            return 0;
        }
    }
}
