using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace PelmeNix
{
    /// <summary>
    /// Folder shield shared by the app and the installer. The app may run only from one fixed
    /// folder, and only while the seal written there at install time still matches this machine,
    /// this user and this executable, both in the folder and in the registry.
    /// </summary>
    internal static class AntiCloneShield
    {
        /// <summary>
        /// The only folder the app may run from, as a full path without a trailing separator.
        /// </summary>
        public static string GetCanonicalInstallDirectory()
        {
            string dir = Path.GetFullPath(Path.Combine(GetLocalAppDataRoot(), "Programs", AppConstants.InstallFolderName));
            return dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The test root replaces %LOCALAPPDATA% when it is set, so a test never touches the real
        /// install.
        /// </summary>
        private static string GetLocalAppDataRoot()
        {
            string testRoot = Environment.GetEnvironmentVariable("MIDATIX_TEST_LOCALAPPDATA");
            if (!string.IsNullOrWhiteSpace(testRoot))
            {
                return testRoot;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static string ComputeStringSha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        public static string ComputeFileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        private static string ToHex(byte[] digest)
        {
            var hex = new StringBuilder(digest.Length * 2);
            foreach (byte b in digest)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// A junction or symbolic link anywhere above the folder could send the install, or the
        /// check, to another place, so every existing ancestor is examined.
        /// </summary>
        public static bool HasReparsePointInLineage(string path)
        {
            for (var dir = new DirectoryInfo(Path.GetFullPath(path)); dir != null; dir = dir.Parent)
            {
                if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// WebView2 keeps its default profile beside the executable; a copied folder would carry
        /// another user's sessions in it.
        /// </summary>
        public static void ScrubClonedFolderArtifacts(string installDir)
        {
            string webViewData = Path.Combine(installDir, AppConstants.AppName + ".exe.WebView2");
            if (Directory.Exists(webViewData))
            {
                Directory.Delete(webViewData, true);
            }
        }

        /// <summary>
        /// Full control for the current user alone, inherited by everything inside, with the
        /// parent's rules cut off. Mono has no ACLs and throws here, so there the folder keeps its
        /// rights unless the caller asked for the failure.
        /// </summary>
        public static void LockDirectoryToCurrentUser(string path, bool throwOnFailure)
        {
            try
            {
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
            }
            catch
            {
                if (throwOnFailure) throw;
            }
        }

        /// <summary>
        /// Browser data lives outside the install folder, so a copy of that folder carries no
        /// sessions.
        /// </summary>
        public static string GetLockedUserDataDirectory()
        {
            string dir = Path.Combine(GetLocalAppDataRoot(), AppConstants.AppName, "UserData");
            Directory.CreateDirectory(dir);
            LockDirectoryToCurrentUser(dir, false);
            return dir;
        }

        /// <summary>
        /// The seal binds machine, user, folder and executable bytes. It is kept twice, in the
        /// folder and in the registry, so copying the folder alone is not enough.
        /// </summary>
        public static void WriteInstallSeal(string installDir, string executablePath)
        {
            string seal = ComputeSeal(installDir, executablePath);
            string sealPath = Path.Combine(installDir, AppConstants.SealFileName);
            File.WriteAllText(sealPath, seal);
            File.SetAttributes(sealPath, FileAttributes.ReadOnly | FileAttributes.Hidden);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConstants.RegistryKeyPath))
            {
                key.SetValue(GetSealValueName(installDir), seal, RegistryValueKind.String);
            }
        }

        public static void RemoveInstallSealRegistry(string installDir)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppConstants.RegistryKeyPath, true))
            {
                key?.DeleteValue(GetSealValueName(installDir), false);
            }
        }

        /// <summary>
        /// The first failing check decides the code; the two folders are filled in either way.
        /// </summary>
        public static ShieldVerificationResult VerifyCurrentProcess(string executablePath)
        {
            string canonicalDir = GetCanonicalInstallDirectory();
            var result = new ShieldVerificationResult
            {
                CanonicalInstallDir = canonicalDir,
                ActualExeDir = Path.GetDirectoryName(Path.GetFullPath(executablePath))
            };

            if (!string.Equals(result.ActualExeDir, canonicalDir, StringComparison.OrdinalIgnoreCase))
            {
                return Fail(result, "PATH_MISMATCH", "PelmeNix may run only from its installation folder.");
            }
            if (HasReparsePointInLineage(canonicalDir))
            {
                return Fail(result, "REPARSE_POINT", "The installation folder is reached through a symbolic link or directory junction.");
            }

            string sealPath = Path.Combine(canonicalDir, AppConstants.SealFileName);
            if (!File.Exists(sealPath))
            {
                return Fail(result, "SEAL_MISSING", "The installation seal is missing; reinstall PelmeNix.");
            }

            string expected = ComputeSeal(canonicalDir, executablePath);
            if (!string.Equals(File.ReadAllText(sealPath).Trim(), expected, StringComparison.Ordinal))
            {
                return Fail(result, "SEAL_MISMATCH", "The installation seal does not match this computer, user or executable.");
            }

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppConstants.RegistryKeyPath))
            {
                if (!string.Equals(key?.GetValue(GetSealValueName(canonicalDir)) as string, expected, StringComparison.Ordinal))
                {
                    return Fail(result, "REGISTRY_MISMATCH", "The registered installation seal is missing or does not match.");
                }
            }

            result.IsValid = true;
            result.Code = "OK";
            result.Message = "The installation folder and its seal are valid.";
            return result;
        }

        private static ShieldVerificationResult Fail(ShieldVerificationResult result, string code, string message)
        {
            result.IsValid = false;
            result.Code = code;
            result.Message = message;
            return result;
        }

        private static string ComputeSeal(string installDir, string executablePath)
        {
            return ComputeStringSha256(string.Join("|",
                Environment.MachineName,
                Environment.UserName,
                installDir,
                ComputeFileSha256(executablePath)));
        }

        /// <summary>
        /// One value per install folder, named by the folder's digest, ignoring case as the path
        /// check does.
        /// </summary>
        private static string GetSealValueName(string installDir)
        {
            return "Seal_" + ComputeStringSha256(installDir.ToUpperInvariant());
        }
    }
}
