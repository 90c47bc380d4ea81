using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelmeNix
{
    /// <summary>
    /// Main window: one WebView2 showing the hosted workspace. Given a URL it is the smoke test
    /// instead: the first completed navigation is recorded and the window closes, so that
    /// Application.Run returns and Program can report it.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly WebView2 _webView;
        private readonly bool _smokeMode;
        private bool _smokeDone;

        public MainForm()
            : this(AppConstants.ProductionWorkspaceUrl, false)
        {
        }

        public MainForm(string url)
            : this(url, true)
        {
        }

        private MainForm(string url, bool smokeMode)
        {
            _smokeMode = smokeMode;
            Text = AppConstants.AppName;
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;

            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Sessions live in the locked per-user folder, never beside the executable, so a
            // copied install folder carries none.
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = AntiCloneShield.GetLockedUserDataDirectory()
                }
            };
            _webView.NavigationCompleted += OnNavigationCompleted;
            Controls.Add(_webView);

            // A malformed URL throws here, before any window is shown.
            _webView.Source = new Uri(url);

            if (!smokeMode)
            {
                Shown += async (s, e) => await CheckForUpdateAsync();
            }
        }

        public bool SmokeSuccess { get; private set; }
        public string SmokeTitle { get; private set; }
        public string SmokeFinalUrl { get; private set; }
        public string SmokeError { get; private set; }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!_smokeMode || _smokeDone) return;

            _smokeDone = true;
            SmokeSuccess = e.IsSuccess;
            SmokeTitle = _webView.CoreWebView2?.DocumentTitle;
            SmokeFinalUrl = _webView.Source?.ToString();
            SmokeError = e.IsSuccess ? null : e.WebErrorStatus.ToString();
            Close();
        }

        /// <summary>
        /// A mandatory update is installed without asking; any other needs the user's Yes. The
        /// installer replaces this copy and starts the new one, so the window closes. A failed
        /// check or download leaves the app running as it is.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            try
            {
                UpdateManifest manifest = await AutoUpdater.CheckForUpdateAsync(AppConstants.AppVersion);
                if (!manifest.UpdateAvailable) return;

                if (!manifest.Mandatory && MessageBox.Show(
                        this,
                        "PelmeNix " + manifest.Version + " is available. Install it now?",
                        "PelmeNix update",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                string installerPath = await AutoUpdater.DownloadAndVerifyInstallerAsync(manifest);
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "--silent --relaunch",
                    UseShellExecute = false
                });
                Close();
            }
            catch
            {
            }
        }
    }
}
