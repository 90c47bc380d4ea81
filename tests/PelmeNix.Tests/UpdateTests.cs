/*
 * Serves release JSON and installer bytes from a LocalWeb server and points the app at it through
 * MIDATIX_UPDATE_API_URL, then checks what the update commands report and do. One test walks
 * through version comparison, download verification, malformed data and an unreachable server in
 * sequence by replacing the /release page. The other uses the server's hit counts to prove that a
 * mandatory update ran the real installer and that the app was started again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace PelmeNix.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Builds the release JSON by plain concatenation with no escaping, so the arguments must
        /// not contain quotes or backslashes. For example, version "1.0.10" and mandatory false
        /// give
        /// {"version":"1.0.10","installerUrl":"&lt;BaseUrl&gt;setup.exe","installerSha256":"&lt;digest&gt;","mandatory":false}.
        /// </summary>
        private static string Release(LocalWeb web, string version, string sha256, bool mandatory)
        {
            return "{\"version\":\"" + version + "\",\"installerUrl\":\"" + web.BaseUrl + "setup.exe\",\"installerSha256\":\""
                + sha256 + "\",\"mandatory\":" + (mandatory ? "true" : "false") + "}";
        }

        /// <summary>
        /// BitConverter gives uppercase pairs such as "01-02-03"; removing the dashes leaves the
        /// 64-character uppercase hex form that the release JSON carries.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        [Fact]
        public void CheckUpdateJsonComparesVersionsAndVerifiesTheDownload()
        {
            using (var box = new Sandbox())
            using (var web = new LocalWeb())
            {
                box.Install();
                box.Env["MIDATIX_UPDATE_API_URL"] = web.BaseUrl + "release";
                byte[] installer = { 1, 2, 3, 4 };
                web.Pages["/setup.exe"] = () => installer;

                // 1.0.10 is newer than 1.0.2 as a version, though not as text.
                web.Put("/release", Release(web, "1.0.10", Sha256(installer), false));
                var newer = box.Run(box.AppExe, "--check-update-json");
                Assert.Equal(0, newer.ExitCode);
                var json = box.Json(newer);
                Assert.Equal(true, json["updateAvailable"]);
                Assert.Equal("1.0.10", json["remoteVersion"]);
                Assert.Equal(Sha256(installer), json["installerSha256"]);
                // Without --download the check only compares versions, so no installer path is
                // reported.
                Assert.Null(json["verifiedInstallerPath"]);

                var downloaded = box.Run(box.AppExe, "--check-update-json --download");
                Assert.Equal(0, downloaded.ExitCode);
                string path = (string)box.Json(downloaded)["verifiedInstallerPath"];
                Assert.NotNull(path);
                // The command reports where it stored the verified installer, and the test expects
                // that file to be gone once the command has exited.
                Assert.False(File.Exists(path));

                web.Put("/release", Release(web, "1.0.2", Sha256(installer), false));
                Assert.Equal(false, box.Json(box.Run(box.AppExe, "--check-update-json"))["updateAvailable"]);

                // The advertised digest belongs to different bytes, so the download must fail
                // verification: exit code 2 and "ok" false.
                web.Put("/release", Release(web, "2.0.0", Sha256(new byte[] { 9 }), false));
                var badDigest = box.Run(box.AppExe, "--check-update-json --download");
                Assert.Equal(2, badDigest.ExitCode);
                Assert.Equal(false, box.Json(badDigest)["ok"]);

                // A release that lacks version and installer fields is treated as an error, not as
                // "no update".
                web.Put("/release", "{\"mandatory\":true}");
                Assert.Equal(2, box.Run(box.AppExe, "--check-update-json").ExitCode);

                // The URL points at a port taken from LocalWeb.FreePort, not at the running
                // server, so the request fails and the command reports "ok" false.
                box.Env["MIDATIX_UPDATE_API_URL"] = "http://127.0.0.1:" + LocalWeb.FreePort() + "/release";
                var unreachable = box.Run(box.AppExe, "--check-update-json");
                Assert.Equal(2, unreachable.ExitCode);
                Assert.Equal(false, box.Json(unreachable)["ok"]);
            }
        }

        [Fact]
        public void MandatoryUpdateRunsTheVerifiedInstallerWhichRelaunchesTheApp()
        {
            using (var box = new Sandbox())
            using (var web = new LocalWeb())
            {
                box.Install();
                // The installer started by the update probes for the WebView2 runtime.
                box.RegisterWebView2Runtime();
                // The real setup executable is served, so running the update actually reinstalls
                // the app.
                byte[] installer = File.ReadAllBytes(Sandbox.SetupExe);
                web.Pages["/setup.exe"] = () => installer;
                // The relaunched app finds itself current, so it stays open.
                web.Pages["/release"] = () => System.Text.Encoding.UTF8.GetBytes(web.Hits["/release"] == 1
                    ? Release(web, "9.0.0", Sha256(installer), true)
                    : Release(web, "1.0.2", Sha256(installer), false));
                box.Env["MIDATIX_UPDATE_API_URL"] = web.BaseUrl + "release";

                using (var app = box.Start(box.AppExe, ""))
                {
                    // The app must exit with 0 within 60 seconds after handing control to the
                    // installer.
                    Assert.True(app.WaitForExit(60000));
                    Assert.Equal(0, app.ExitCode);
                }
                // The installer is downloaded exactly once.
                Assert.Equal(1, web.Hits["/setup.exe"]);
                // A second /release request can only come from the relaunched app checking again.
                Sandbox.WaitUntil(() => web.Hits["/release"] == 2, "the app was not relaunched");
            }
        }
    }
}
