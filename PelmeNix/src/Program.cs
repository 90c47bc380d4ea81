/*
 * Main picks one mode from the command-line flags: it prints the install-folder check as JSON,
 * checks for and optionally downloads an update, uninstalls, runs a smoke test of the main window,
 * or falls through to a normal launch. The verify, smoke and normal paths call
 * AntiCloneShield.VerifyCurrentProcess first and exit with CloneBlockedExitCode when it fails. A
 * normal launch then takes a single-instance mutex named from a hash of the canonical install
 * folder before running MainForm. Exit codes are 0 for success, 77 for a blocked folder, 2 for
 * update failure and 3 for smoke failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelmeNix
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // A null array becomes empty so HasArg can always iterate it.
            var commandLineArgs = args ?? Array.Empty<string>();

            // Flags are tested in a fixed order and the first match wins, so "--uninstall
            // --verify-shield" only verifies.
            if (HasArg(commandLineArgs, "--verify-shield"))
            {
                var verifyResult = AntiCloneShield.VerifyCurrentProcess(Application.ExecutablePath);
                Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    ["valid"] = verifyResult.IsValid,
                    ["code"] = verifyResult.Code,
                    ["message"] = verifyResult.Message,
                    ["canonicalInstallDir"] = verifyResult.CanonicalInstallDir,
                    ["actualExeDir"] = verifyResult.ActualExeDir,
                    ["version"] = AppConstants.AppVersion
                }));
                // Lets scripts branch on the exit code alone: 0 when valid, 77 otherwise.
                return verifyResult.IsValid ? 0 : AppConstants.CloneBlockedExitCode;
            }

            if (HasArg(commandLineArgs, "--check-update-json"))
            {
                try
                {
                    // --download has no effect unless --check-update-json is also present.
                    var shouldDownload = HasArg(commandLineArgs, "--download");
                    // GetAwaiter().GetResult() blocks this thread and rethrows the original
                    // exception rather than an AggregateException, so the catch below reports its
                    // own message.
                    var manifest = AutoUpdater
                        .CheckForUpdateAsync(AppConstants.AppVersion)
                        .GetAwaiter()
                        .GetResult();

                    string installerPath = null;
                    // Without both conditions installerPath stays null and is serialized as null.
                    if (shouldDownload && manifest.UpdateAvailable)
                    {
                        installerPath = AutoUpdater
                            .DownloadAndVerifyInstallerAsync(manifest)
                            .GetAwaiter()
                            .GetResult();
                    }

                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["currentVersion"] = AppConstants.AppVersion,
                        ["remoteVersion"] = manifest.Version,
                        ["updateAvailable"] = manifest.UpdateAvailable,
                        ["mandatory"] = manifest.Mandatory,
                        ["installerSha256"] = manifest.InstallerSha256,
                        ["verifiedInstallerPath"] = installerPath
                    }));

                    // The verified installer is deleted right after reporting, so by the time a
                    // caller reads the JSON the path only shows that verification succeeded.
                    if (!string.IsNullOrEmpty(installerPath) && File.Exists(installerPath))
                    {
                        File.Delete(installerPath);
                    }
                    return 0;
                }
                catch (Exception updateEx)
                {
                    // Only the exception message is reported here, unlike the smoke path, which
                    // prints the full exception text.
                    Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = updateEx.Message
                    }));
                    return 2;
                }
            }

            if (HasArg(commandLineArgs, "--uninstall"))
            {
                // --silent skips both the confirmation and the completion dialogs.
                return RunUninstall(HasArg(commandLineArgs, "--silent"));
            }

            if (HasArg(commandLineArgs, "--smoke-ui"))
            {
                var serializer = new JavaScriptSerializer();
                try
                {
                    // The smoke test also refuses to run outside the canonical folder, with the
                    // same exit code as a normal launch.
                    var smokeVerifyResult = AntiCloneShield.VerifyCurrentProcess(Application.ExecutablePath);
                    if (!smokeVerifyResult.IsValid)
                    {
                        Console.WriteLine(serializer.Serialize(new Dictionary<string, object>
                        {
                            ["ok"] = false,
                            ["code"] = smokeVerifyResult.Code,
                            ["error"] = smokeVerifyResult.Message
                        }));
                        return AppConstants.CloneBlockedExitCode;
                    }

                    try
                    {
                        // DPI awareness has to be declared before any window is created; the empty
                        // catch keeps a failed call from stopping startup.
                        SetProcessDPIAware();
                    }
                    catch
                    {
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // The environment variable overrides the target page; an unset, empty or
                    // whitespace value falls back to the production workspace.
                    var url = Environment.GetEnvironmentVariable("MIDATIX_SMOKE_URL");
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        url = AppConstants.ProductionWorkspaceUrl;
                    }

                    using (var form = new MainForm(url))
                    {
                        // Application.Run blocks until the form closes, so the Smoke properties
                        // are read only after the window's run has finished.
                        Application.Run(form);
                        Console.WriteLine(serializer.Serialize(new Dictionary<string, object>
                        {
                            ["ok"] = form.SmokeSuccess,
                            ["version"] = AppConstants.AppVersion,
                            ["title"] = form.SmokeTitle,
                            ["finalUrl"] = form.SmokeFinalUrl,
                            ["error"] = form.SmokeError
                        }));
                        // Exit 3 covers both a reported smoke failure and any exception caught
                        // below.
                        return form.SmokeSuccess ? 0 : 3;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(serializer.Serialize(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = ex.ToString()
                    }));
                    return 3;
                }
            }

            try
            {
                // Same DPI and visual-style setup as the smoke path, done here before the shield
                // check so its error dialog is drawn with these settings.
                SetProcessDPIAware();
            }
            catch
            {
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Anti-cloning shield verification
            var verifyResultProd = AntiCloneShield.VerifyCurrentProcess(Application.ExecutablePath);
            if (!verifyResultProd.IsValid)
            {
                // The dialog shows the result code and the expected folder, so the user knows
                // where the app must run from.
                MessageBox.Show(
                    verifyResultProd.Message +
                    "\n\nCode: " + verifyResultProd.Code +
                    "\nExpected folder: " + verifyResultProd.CanonicalInstallDir,
                    "PelmeNix — Folder Cloning Shield",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return AppConstants.CloneBlockedExitCode;
            }

            // Single-Instance Mutex Lock
            string canonicalDir = verifyResultProd.CanonicalInstallDir;
            // Hashing the canonical folder gives each install location its own mutex, so copies
            // installed in different folders do not block one another.
            string hash = AntiCloneShield.ComputeStringSha256(canonicalDir);
            // The "Local\" prefix scopes the mutex to the current session, so users in other
            // sessions are not blocked.
            string mutexName = @"Local\PelmeNix_SingleInstance_" + hash.Substring(0, 12);

            // The first process creates and owns the mutex; leaving the using block when the form
            // closes disposes it, which frees the name for the next launch.
            using (var mutex = new Mutex(true, mutexName, out bool createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("PelmeNix is already running.", "PelmeNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // A second instance is not treated as an error and exits with 0.
                    return 0;
                }

                // Start Native Main Application Window
                Application.Run(new MainForm());
            }

            return 0;
        }

        /// <summary>
        /// Matches the whole argument, ignoring case; forms such as "--flag=value" do not match.
        /// </summary>
        private static bool HasArg(string[] args, string flag)
        {
            foreach (var arg in args)
            {
                if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the install seal, the uninstall registry key, the shortcuts and finally the
        /// install folder, returning 0 on every path, including a cancelled confirmation.
        /// </summary>
        private static int RunUninstall(bool silent)
        {
            if (!silent)
            {
                var result = MessageBox.Show(
                    "Uninstall PelmeNix from your Windows computer?",
                    "Uninstall PelmeNix",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                if (result != DialogResult.Yes) return 0;
            }

            // Cleanup targets the canonical folder, not the folder of the running executable.
            string dir = AntiCloneShield.GetCanonicalInstallDirectory();

            // Remove install seal registry entry
            AntiCloneShield.RemoveInstallSealRegistry(dir);

            // Remove Uninstall registry key from HKCU
            try
            {
                // Passing false means a missing key is not an error; the catch also ignores other
                // failures such as denied access.
                Registry.CurrentUser.DeleteSubKeyTree(AppConstants.UninstallRegistryKeyPath, false);
            }
            catch
            {
            }

            // Remove desktop and Start Menu shortcuts
            try
            {
                // Both deletions share one try, so if the desktop shortcut throws, the Start Menu
                // shortcut is left in place.
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PelmeNix.lnk");
                if (File.Exists(shortcutPath)) File.Delete(shortcutPath);

                string startMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PelmeNix.lnk");
                if (File.Exists(startMenuShortcut)) File.Delete(startMenuShortcut);
            }
            catch
            {
            }

            // Delete installation folder completely
            if (Directory.Exists(dir))
            {
                // The folder is removed by a separate cmd process because it holds this running
                // executable; ping with two echoes waits about a second, and attrib clears
                // read-only, hidden and system flags so rmdir can delete everything.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C ping 127.0.0.1 -n 2 > nul & attrib -r -h -s \"%MIDATIX_UNINSTALL_DIR%\\*.*\" /s > nul 2>&1 & rmdir /s /q \"%MIDATIX_UNINSTALL_DIR%\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The path reaches cmd through an environment variable that the quoted
                // %MIDATIX_UNINSTALL_DIR% expands, instead of being concatenated into Arguments.
                psi.EnvironmentVariables["MIDATIX_UNINSTALL_DIR"] = dir;
                // The child process is not awaited; this method returns while the deletion is
                // still pending.
                Process.Start(psi);
            }

            if (!silent)
            {
                MessageBox.Show(
                    "PelmeNix has been uninstalled.",
                    "PelmeNix",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            return 0;
        }
    }
}
