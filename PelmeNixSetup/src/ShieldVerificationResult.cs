/*
 * Holds one AntiCloneShield verification outcome; PerformInstall reads IsValid, Code and Message
 * from it.
 */
namespace PelmeNix
{
    internal sealed class ShieldVerificationResult
    {
        public bool IsValid { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string CanonicalInstallDir { get; set; }
        public string ActualExeDir { get; set; }
    }
}
