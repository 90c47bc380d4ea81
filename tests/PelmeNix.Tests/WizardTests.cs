/*
 * Drives the setup wizard through its window, expecting it to show the install folder and to
 * launch the app after "Install Now", and then checks that the installed app passes its own shield
 * check.
 */
using Xunit;

namespace PelmeNix.Tests
{
    public class WizardTests
    {
        [Fact]
        public void WizardShowsTheFixedFolderInstallsAndLaunchesTheApp()
        {
            using (var box = new Sandbox())
            {
                // The wizard always probes for the WebView2 runtime.
                box.RegisterWebView2Runtime();
                using (var setup = box.Start(Sandbox.SetupExe, ""))
                {
                    // The wizard shows the install path as a whole window title; the anchors
                    // reject partial matches.
                    box.WaitForWindow("^" + box.InstallDir + "$");
                    box.Click(box.WaitForWindow("^Install Now$"));
                    Assert.True(setup.WaitForExit(60000));
                }
                // After setup exits, the launched app's main window must appear.
                box.WaitForWindow("^PelmeNix$");
                Assert.Equal(true, box.Json(box.Run(box.AppExe, "--verify-shield"))["valid"]);
            }
        }
    }
}
