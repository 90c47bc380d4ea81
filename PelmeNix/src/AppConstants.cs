/*
 * Compile-time values shared across the app: identity and version, workspace and release
 * endpoints, install folder and seal names, registry paths and the blocked-launch exit code.
 */
namespace PelmeNix
{
    internal static class AppConstants
    {
        public const string AppName = "PelmeNix";
        public const string PublisherName = "Midatix POS";
        /// <summary>
        /// Printed in the command-line modes' JSON output and passed to the update check as the
        /// current version.
        /// </summary>
        public const string AppVersion = "1.0.2";

        public const string ProductionWorkspaceUrl = "https://workspace.example";

        public const string DefaultUpdateApiUrl = "https://workspace.example/api/desktop/release";

        public const string InstallFolderName = "PelmeNix";

        public const string SealFileName = "install.seal";

        public const string RegistryKeyPath = @"Software\MidatixPOS\PelmeNix";

        public const string UninstallRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelmeNix";

        // Exit code when app is started outside canonical install directory
        public const int CloneBlockedExitCode = 77;
    }
}
