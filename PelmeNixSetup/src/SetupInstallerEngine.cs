/*
 * Installs the application from a zip embedded in the setup executable into the folder that
 * AntiCloneShield.GetCanonicalInstallDirectory returns. PerformInstall is the single entry point
 * for both the silent command line and the wizard, and it runs in a fixed order. It rejects a
 * linked target path, optionally ensures the WebView2 runtime, and stops running copies inside the
 * folder. It then extracts the payload with a containment check, confirms PelmeNix.exe exists, and
 * has AntiCloneShield scrub, lock, seal and verify the folder before registering the uninstall
 * entry and shortcuts. Progress goes to an optional callback as percentages from 10 to 100;
 * stopping processes and creating shortcuts swallow their own errors, while other failures throw
 * to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using Microsoft.Win32;

namespace PelmeNix
{
    internal static class SetupInstallerEngine
    {
        private const string WebView2ClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string WebView2BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        public static bool IsWebView2Installed()
        {
            string[] keyPaths = new string[]
            {
                $@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{WebView2ClientGuid}",
                $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{WebView2ClientGuid}"
            };

            foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    foreach (string path in keyPaths)
                    {
                        try
                        {
                            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                            using (RegistryKey subKey = baseKey.OpenSubKey(path))
                            {
                                // "as string" yields null when the value is missing or not a
                                // string, so such a key counts as not installed.
                                string pv = subKey?.GetValue("pv") as string;
                                if (!string.IsNullOrWhiteSpace(pv) && !pv.Equals("0.0.0.0", StringComparison.Ordinal))
                                {
                                    return true;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns at once if the runtime is detected. Otherwise it downloads the bootstrapper to a
        /// temp name made unique by a fresh GUID in "N" form (32 hex digits, no hyphens), runs it
        /// with silent install arguments and waits at most 180000 ms, which is 3 minutes. Download
        /// or start errors propagate to PerformInstall, and the finally block removes the temp file
        /// in every case.
        /// </summary>
        public static void EnsureWebView2Runtime(Action<string> onStatus)
        {
            if (IsWebView2Installed())
                return;

            onStatus?.Invoke("Installing Microsoft Edge WebView2 Runtime…");
            // The OR adds TLS 1.2 to the protocols already enabled for the process without
            // removing any of them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string tempPath = Path.Combine(Path.GetTempPath(), $"MicrosoftEdgeWebview2Setup-{Guid.NewGuid():N}.exe");
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(WebView2BootstrapperUrl, tempPath);
                }

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = tempPath,
                    Arguments = "/silent /install",
                    UseShellExecute = false
                };

                using (Process proc = Process.Start(psi))
                {
                    if (proc != null)
                    {
                        proc.WaitForExit(180000);
                    }
                }
            }
            finally
            {
                // Deletion errors are ignored so that they cannot replace an exception already
                // thrown from the try block.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// onProgress may be null, because every call goes through "?.". Setting skipWebView2Check
        /// to true drops the runtime step entirely.
        /// </summary>
        public static void PerformInstall(bool createDesktopShortcut, bool createStartMenuShortcut, bool skipWebView2Check, Action<int, string> onProgress)
        {
            string installDir = AntiCloneShield.GetCanonicalInstallDirectory();

            // This runs before anything is created or written, so a link anywhere in the folder's
            // ancestry stops the install before files could land elsewhere.
            if (AntiCloneShield.HasReparsePointInLineage(installDir))
            {
                throw new InvalidOperationException("Target installation path contains a symbolic link or directory junction, which is blocked for security.");
            }

            onProgress?.Invoke(10, "Checking system runtime…");
            if (!skipWebView2Check)
            {
                // Every status message from the runtime step is reported at a fixed 18%.
                EnsureWebView2Runtime(msg => onProgress?.Invoke(18, msg));
            }

            onProgress?.Invoke(30, "Closing running PelmeNix processes…");
            // Running copies are stopped before extraction because Windows refuses to overwrite an
            // executable that is still running.
            StopRunningAppInstances(installDir);

            onProgress?.Invoke(50, "Extracting verified application files…");
            Directory.CreateDirectory(installDir);

            // A seal from an earlier install is removed before extraction, and a new one is
            // written by WriteInstallSeal afterwards. Its attributes are reset first because
            // File.Delete fails on a read-only file.
            string oldSealPath = Path.Combine(installDir, AppConstants.SealFileName);
            if (File.Exists(oldSealPath))
            {
                File.SetAttributes(oldSealPath, FileAttributes.Normal);
                File.Delete(oldSealPath);
            }

            // The resource name must match exactly; GetManifestResourceStream returns null when no
            // resource by that name exists.
            using (Stream payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelmeNix.Payload.zip"))
            {
                if (payloadStream == null)
                {
                    throw new InvalidDataException("Embedded application payload is missing from Setup binary.");
                }

                using (ZipArchive archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // An entry with an empty Name is a directory entry whose FullName ends in
                        // a slash. Folders are created from the file paths below instead.
                        if (string.IsNullOrEmpty(entry.Name)) continue;

                        string destinationPath = Path.GetFullPath(Path.Combine(installDir, entry.FullName));
                        // The appended separator makes a sibling such as "PelmeNixX" fail the prefix
                        // test. It also rejects entries that resolve to installDir itself or climb
                        // out of it with "..".
                        if (!destinationPath.StartsWith(installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Blocked unsafe path in installer archive.");
                        }

                        string parentDir = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(parentDir))
                        {
                            Directory.CreateDirectory(parentDir);
                        }

                        // Clearing attributes lets ExtractToFile overwrite a read-only file left
                        // by an earlier install.
                        if (File.Exists(destinationPath))
                        {
                            File.SetAttributes(destinationPath, FileAttributes.Normal);
                        }

                        entry.ExtractToFile(destinationPath, true);
                    }
                }
            }

            // A payload without the main executable fails here, before any permissions or seal are
            // applied.
            string executablePath = Path.Combine(installDir, "PelmeNix.exe");
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException("PelmeNix.exe was not extracted cleanly.", executablePath);
            }

            onProgress?.Invoke(75, "Locking folder permissions & writing Anti-Clone Shield seal…");
            // The order matters: artifacts are scrubbed, the folder is locked, and the seal is
            // written last before it is verified. The return value of GetLockedUserDataDirectory
            // is not used here.
            AntiCloneShield.ScrubClonedFolderArtifacts(installDir);
            AntiCloneShield.LockDirectoryToCurrentUser(installDir, false);
            AntiCloneShield.GetLockedUserDataDirectory();
            AntiCloneShield.WriteInstallSeal(installDir, executablePath);

            // An invalid result stops the install before any registry entry or shortcut exists,
            // and the exception text carries the result's Code and Message.
            var verify = AntiCloneShield.VerifyCurrentProcess(executablePath);
            if (!verify.IsValid)
            {
                throw new InvalidOperationException("Post-install shield verification failed (" + verify.Code + "): " + verify.Message);
            }

            onProgress?.Invoke(90, "Registering Windows application & shortcuts…");
            // When this variable holds non-whitespace text, the uninstall entry and both shortcuts
            // are skipped. The extraction, lock and seal steps above have already run either way.
            string testRoot = Environment.GetEnvironmentVariable("MIDATIX_TEST_LOCALAPPDATA");
            if (string.IsNullOrWhiteSpace(testRoot))
            {
                RegisterWindowsUninstaller(installDir, executablePath);

                if (createStartMenuShortcut)
                {
                    string programsDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    CreateShortcut(Path.Combine(programsDir, "PelmeNix.lnk"), executablePath, installDir, "PelmeNix — Bulk Facebook Publishing Workspace");
                }

                if (createDesktopShortcut)
                {
                    string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    CreateShortcut(Path.Combine(desktopDir, "PelmeNix.lnk"), executablePath, installDir, "PelmeNix — Bulk Facebook Publishing Workspace");
                }
            }

            onProgress?.Invoke(100, "Installation complete!");
        }

        /// <summary>
        /// Finds processes named "PelmeNix" and stops those whose main module lies under
        /// installDir, along with those whose path reads back empty. It first asks each to close,
        /// and kills it if CloseMainWindow returns false or the process is still running after 3500
        /// ms, then waits up to 3000 ms more. If reading MainModule throws, the per-process catch
        /// skips that process, so it is left running.
        /// </summary>
        private static void StopRunningAppInstances(string installDir)
        {
            try
            {
                foreach (Process proc in Process.GetProcessesByName("PelmeNix"))
                {
                    try
                    {
                        string path = proc.MainModule?.FileName;
                        if (string.IsNullOrEmpty(path) || path.StartsWith(installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!proc.CloseMainWindow() || !proc.WaitForExit(3500))
                            {
                                proc.Kill();
                                proc.WaitForExit(3000);
                            }
                        }
                    }
                    catch { }
                }
                // Gives the ended processes 250 ms before extraction starts writing into the
                // folder.
                System.Threading.Thread.Sleep(250);
            }
            catch { }
        }

        /// <summary>
        /// Writes a per-user uninstall entry under HKCU. CreateSubKey opens the key if it already
        /// exists, so a reinstall overwrites the values in place. Both uninstall commands quote the
        /// executable path so that spaces survive, and errors here propagate to PerformInstall's
        /// caller.
        /// </summary>
        private static void RegisterWindowsUninstaller(string installDir, string installedExe)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConstants.UninstallRegistryKeyPath))
            {
                if (key == null) return;
                key.SetValue("DisplayName", AppConstants.AppName, RegistryValueKind.String);
                key.SetValue("DisplayVersion", AppConstants.AppVersion, RegistryValueKind.String);
                key.SetValue("Publisher", AppConstants.PublisherName, RegistryValueKind.String);
                key.SetValue("DisplayIcon", installedExe, RegistryValueKind.String);
                key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + installedExe + "\" --uninstall", RegistryValueKind.String);
                key.SetValue("QuietUninstallString", "\"" + installedExe + "\" --uninstall --silent", RegistryValueKind.String);
                key.SetValue("URLInfoAbout", "https://publisher-app.example", RegistryValueKind.String);
                // Setting both DWORDs to 1 leaves the entry offering only removal.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Creates the shortcut through the WScript.Shell COM object using late binding. It returns
        /// quietly if that ProgID is not registered, and any COM error is swallowed, so a missing
        /// shortcut never fails the install.
        /// </summary>
        private static void CreateShortcut(string lnkPath, string targetExe, string workingDir, string description)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;

                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(lnkPath);
                shortcut.TargetPath = targetExe;
                shortcut.WorkingDirectory = workingDir;
                // ",0" selects the first icon resource in the executable.
                shortcut.IconLocation = targetExe + ",0";
                shortcut.Description = description;
                shortcut.Save();
            }
            catch { }
        }
    }
}
