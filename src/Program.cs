/*
 * Entry point that allows one running instance through a named global mutex. It then prepares the
 * install, reads the --background switch, starts the local HTTP server and runs the main window
 * until the application exits.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace ObroVia
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            // The mutex is held in the using block for the whole message loop, so it stays owned
            // until Application.Run returns. A second launch sees createdNew as false, shows a
            // notice and exits.
            using (var mutex = new Mutex(true, "Global\\ObroViaSingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("ObroVia ya está instalado y corriendo activo en segundo plano (junto al reloj de Windows).",
                        "ObroVia — Activo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string installMsg;
                InstallerManager.EnsureInstalled(out installMsg);

                bool hiddenLaunch = false;
                if (args != null)
                {
                    // Any argument equal to --background, ignoring case, starts the window hidden
                    // in the tray.
                    foreach (string argStr in args)
                    {
                        if (string.Equals(argStr, "--background", StringComparison.OrdinalIgnoreCase))
                        {
                            hiddenLaunch = true;
                        }
                    }
                }

                var server = new LocalHttpPrintServer();
                server.Start(new int[] { 18080, 8080 });

                var mainHost = new MainForm(server, installMsg, hiddenLaunch);
                Application.Run(mainHost);
            }
        }
    }
}
