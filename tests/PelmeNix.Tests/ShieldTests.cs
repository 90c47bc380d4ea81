/*
 * Runs the installed app and the setup executable as separate processes inside a sandbox and
 * checks how the shield check answers for an intact install and for each way of breaking it. Each
 * test owns its own Sandbox in a using block, so it is disposed even when an assertion throws. The
 * first test damages the install in a fixed order and never repairs earlier damage, so each
 * expected error code is tied to that order.
 */
using System.IO;
using Xunit;

namespace PelmeNix.Tests
{
    public class ShieldTests
    {
        [Fact]
        public void InstalledAppPassesTheShieldAndEveryBrokenSealIsRefused()
        {
            using (var box = new Sandbox())
            {
                box.Install();
                // Install must leave a seal file in the install folder before the shield can be
                // checked at all.
                Assert.True(File.Exists(Path.Combine(box.InstallDir, "install.seal")));
                var ok = box.Run(box.AppExe, "--verify-shield");
                Assert.Equal(0, ok.ExitCode);
                var json = box.Json(ok);
                Assert.Equal(true, json["valid"]);
                // The app reports the folder it resolved for itself, and it must equal the
                // sandbox's own install path.
                Assert.Equal(box.InstallDir, json["canonicalInstallDir"]);

                // A copy elsewhere is refused before its seal is even looked at.
                var copied = box.Run(box.CopyApp(), "--verify-shield");
                // A refusal is reported with exit code 77 and a JSON body whose "code" names the
                // check that failed.
                Assert.Equal(77, copied.ExitCode);
                Assert.Equal("PATH_MISMATCH", box.Json(copied)["code"]);

                // With the registry entry gone, the check fails on it; the seal is still present
                // at this point.
                File.Delete(box.SealRegistryFile);
                Assert.Equal("REGISTRY_MISMATCH", box.Json(box.Run(box.AppExe, "--verify-shield"))["code"]);

                File.AppendAllText(box.AppExe, "changed");
                Assert.Equal("SEAL_MISMATCH", box.Json(box.Run(box.AppExe, "--verify-shield"))["code"]);

                // File.Delete throws on a read-only file, so the attributes are reset before the
                // seal is removed.
                File.SetAttributes(Path.Combine(box.InstallDir, "install.seal"), FileAttributes.Normal);
                File.Delete(Path.Combine(box.InstallDir, "install.seal"));
                Assert.Equal("SEAL_MISSING", box.Json(box.Run(box.AppExe, "--verify-shield"))["code"]);

                // The same folder, reached through a symbolic link, is refused before any seal.
                string local = box.Env["MIDATIX_TEST_LOCALAPPDATA"];
                // The real folder is moved aside and a link is made under its old name, so the
                // install path text stays the same but now resolves through a symbolic link.
                Directory.Move(local, local + ".real");
                // The exit code of ln is checked so that a failed link is not mistaken for the
                // app's refusal.
                Assert.Equal(0, box.Run("ln", "-s \"" + local + ".real\" \"" + local + "\"").ExitCode);
                Assert.Equal("REPARSE_POINT", box.Json(box.Run(box.AppExe, "--verify-shield"))["code"]);
            }
        }

        [Fact]
        public void CopiedAppStartedByAUserShowsTheShieldErrorAndExits77()
        {
            using (var box = new Sandbox())
            {
                box.Install();
                using (var app = box.Start(box.CopyApp(), ""))
                {
                    // The "$" anchors the pattern to the end of the window title, so any prefix is
                    // allowed.
                    box.WaitForWindow("Folder Cloning Shield$");
                    box.Click(box.WaitForWindow("^OK$"));
                    // Closing the message box must end the process within 30 seconds, with the
                    // same code 77 as the command-line check.
                    Assert.True(app.WaitForExit(30000));
                    Assert.Equal(77, app.ExitCode);
                }
            }
        }

        [Fact]
        public void SilentInstallRefusesARootReachedThroughASymbolicLink()
        {
            using (var box = new Sandbox())
            {
                string real = Path.Combine(box.Root, "real");
                Directory.CreateDirectory(real);
                // The local application data path is turned into a link to the real folder before
                // setup runs.
                Assert.Equal(0, box.Run("ln", "-s \"" + real + "\" \"" + box.Env["MIDATIX_TEST_LOCALAPPDATA"] + "\"").ExitCode);

                var result = box.Run(Sandbox.SetupExe, "--silent --skip-webview2-check --no-shortcuts");
                Assert.Equal(1, result.ExitCode);
                Assert.StartsWith("SETUP_ERROR:", result.StdErr);
                // Setup must refuse before writing anything, so no Programs folder appears under
                // the link's target.
                Assert.False(Directory.Exists(Path.Combine(real, "Programs")));
            }
        }
    }
}
