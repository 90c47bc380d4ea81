/*
 * Entry point that picks between a silent install and the wizard based on command-line flags.
 * Silent mode is triggered by --silent or /S and creates both shortcuts unless --no-shortcuts is
 * given; --relaunch starts the installed app afterwards. It returns 0 on success, or 1 after
 * writing a SETUP_ERROR line to stderr. Without those flags the wizard runs, and Main returns 0
 * when the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelmeNix
{
    internal static class SetupProgram
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            string[] safeArgs = args ?? Array.Empty<string>();
            bool isSilent = HasArg(safeArgs, "--silent") || HasArg(safeArgs, "/S");
            bool shouldRelaunch = HasArg(safeArgs, "--relaunch");
            bool noShortcuts = HasArg(safeArgs, "--no-shortcuts");
            bool skipWebView2Check = HasArg(safeArgs, "--skip-webview2-check");

            if (isSilent)
            {
                try
                {
                    // Progress is null because there is no UI in silent mode; the WebView2 check
                    // still runs unless --skip-webview2-check is given.
                    SetupInstallerEngine.PerformInstall(!noShortcuts, !noShortcuts, skipWebView2Check, null);
                    if (shouldRelaunch)
                    {
                        string installDir = AntiCloneShield.GetCanonicalInstallDirectory();
                        string exePath = Path.Combine(installDir, "PelmeNix.exe");
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = Path.GetDirectoryName(exePath),
                            UseShellExecute = false
                        };
                        Process.Start(psi);
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SETUP_ERROR: " + ex.Message);
                    return 1;
                }
            }

            try
            {
                // The process is marked DPI-aware before any window exists, and a failing call is
                // ignored.
                SetProcessDPIAware();
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupWizardForm());
            return 0;
        }

        /// <summary>
        /// Matches whole arguments without regard to case, so "--SILENT" matches while "--silent=1"
        /// does not.
        /// </summary>
        private static bool HasArg(string[] args, string flag)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
