/*
 * Tests the installed app end to end: each test makes its own Sandbox, installs the app silently
 * there, then runs it as a Mono process and checks its window, the JSON and exit code of its smoke
 * run, or what its silent uninstall removes.
 */
using System;
using System.IO;
using Xunit;

namespace PelmeNix.Tests
{
    public class AppTests
    {
        [Fact]
        public void InstalledAppOpensItsMainWindow()
        {
            using (var box = new Sandbox())
            {
                box.Install();
                using (var app = box.Start(box.AppExe, ""))
                {
                    // The regex anchors match only a window titled exactly PelmeNix.
                    box.WaitForWindow("^PelmeNix$");
                    Assert.False(app.HasExited);
                }
            }
        }

        [Fact]
        public void SmokeUiReportsTheLoadedPageAndEachKindOfFailure()
        {
            using (var box = new Sandbox())
            using (var web = new LocalWeb())
            {
                box.Install();
                // The page title holds "&amp;", so the expected "Smoke & Mirrors" shows the title
                // is HTML-decoded.
                web.Put("/", "<html><head><title>Smoke &amp; Mirrors</title></head><body>hi</body></html>");
                box.Env["MIDATIX_SMOKE_URL"] = web.BaseUrl;
                var ok = box.Run(box.AppExe, "--smoke-ui");
                Assert.Equal(0, ok.ExitCode);
                var json = box.Json(ok);
                Assert.Equal(true, json["ok"]);
                Assert.Equal("Smoke & Mirrors", json["title"]);
                Assert.Equal(web.BaseUrl, json["finalUrl"]);

                // FreePort releases the port it found, so nothing listens there and the connection
                // fails; the test expects exit code 3.
                box.Env["MIDATIX_SMOKE_URL"] = "http://127.0.0.1:" + LocalWeb.FreePort() + "/";
                var unreachable = box.Run(box.AppExe, "--smoke-ui");
                Assert.Equal(3, unreachable.ExitCode);
                Assert.Equal(false, box.Json(unreachable)["ok"]);

                // The copy sits outside the install folder, so the first shield check fails with
                // PATH_MISMATCH and the test expects exit code 77.
                var copied = box.Run(box.CopyApp(), "--smoke-ui");
                Assert.Equal(77, copied.ExitCode);
                Assert.Equal("PATH_MISMATCH", box.Json(copied)["code"]);
            }
        }

        [Fact]
        public void SilentUninstallRemovesTheSealAndThenTheFolder()
        {
            using (var box = new Sandbox())
            {
                box.Install();
                // The seal is kept both in the folder and in Mono's registry file, so the same
                // text must appear in each.
                string seal = File.ReadAllText(Path.Combine(box.InstallDir, "install.seal"));
                Assert.Contains(seal, File.ReadAllText(box.SealRegistryFile));

                // The colon separator and the stubs folder placed first make PATH search the stubs
                // before anything else during the uninstall run.
                box.Env["PATH"] = Path.Combine(Sandbox.RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
                Assert.Equal(0, box.Run(box.AppExe, "--uninstall --silent").ExitCode);
                Assert.DoesNotContain(seal, File.ReadAllText(box.SealRegistryFile));
                // The folder may be removed after the uninstall process exits, so this polls for
                // up to 60 seconds.
                Sandbox.WaitUntil(() => !Directory.Exists(box.InstallDir), "the install folder was not removed");
            }
        }
    }
}
