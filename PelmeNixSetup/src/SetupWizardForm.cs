/*
 * Single-window wizard that shows the fixed install folder read-only, three options and a progress
 * bar. Clicking Install runs PerformInstall on a thread-pool thread and marshals each progress
 * report back to the UI with BeginInvoke. The _installing flag keeps Cancel from closing the form
 * mid-install. On success it launches the app or shows a message and closes; on failure it
 * re-enables Install and Cancel for a retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelmeNix
{
    internal sealed class SetupWizardForm : Form
    {
        private readonly CheckBox _desktopCheck;
        private readonly CheckBox _startMenuCheck;
        private readonly CheckBox _launchCheck;
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly Button _installBtn;
        private readonly Button _cancelBtn;
        /// <summary>
        /// Set when installation starts and cleared only on failure; on success the form closes
        /// with it still set.
        /// </summary>
        private bool _installing;

        public SetupWizardForm()
        {
            Text = "PelmeNix — v1.0.2";
            Size = new Size(540, 415);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.25F);
            
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 92,
                BackColor = Color.FromArgb(241, 246, 254),
                Padding = new Padding(24, 18, 24, 16)
            };

            Label title = new Label
            {
                Text = "Install PelmeNix v1.0.2",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(24, 18)
            };

            Label subtitle = new Label
            {
                Text = "Automatic updates · Verified setup · Anti-folder-cloning shield",
                AutoSize = true,
                Font = new Font("Segoe UI", 9.0F),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(24, 50)
            };

            header.Controls.Add(title);
            header.Controls.Add(subtitle);

            // The user cannot change the folder. The box is read-only, and the install calls this
            // same method again rather than reading the text.
            string fixedDir = AntiCloneShield.GetCanonicalInstallDirectory();
            
            Label locLabel = new Label
            {
                Text = "Verified destination folder (hardware & path bound):",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 8.75F, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(24, 108)
            };

            TextBox locBox = new TextBox
            {
                Text = fixedDir,
                ReadOnly = true,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(24, 130),
                Width = 474
            };

            _desktopCheck = new CheckBox { Text = "Create a Desktop shortcut", Checked = true, AutoSize = true, Location = new Point(24, 170) };
            _startMenuCheck = new CheckBox { Text = "Create a Start Menu shortcut", Checked = true, AutoSize = true, Location = new Point(24, 198) };
            _launchCheck = new CheckBox { Text = "Launch PelmeNix immediately after installation", Checked = true, AutoSize = true, Location = new Point(24, 226) };

            _statusLabel = new Label
            {
                Text = "Ready to install.",
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(24, 264)
            };

            _progressBar = new ProgressBar
            {
                Location = new Point(24, 286),
                Size = new Size(474, 18),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            _installBtn = new Button
            {
                Text = "Install Now",
                Size = new Size(132, 36),
                Location = new Point(366, 322),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(15, 91, 214),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _installBtn.FlatAppearance.BorderSize = 0;
            // The async lambda awaits StartInstallAsync, which handles its own exceptions.
            _installBtn.Click += async (s, e) => await StartInstallAsync();

            _cancelBtn = new Button
            {
                Text = "Cancel",
                Size = new Size(96, 36),
                Location = new Point(260, 322),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(51, 65, 85),
                Cursor = Cursors.Hand
            };
            _cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            _cancelBtn.Click += (s, e) =>
            {
                // This check applies on top of the button being disabled during installation.
                if (!_installing) Close();
            };

            Controls.Add(header);
            Controls.Add(locLabel);
            Controls.Add(locBox);
            Controls.Add(_desktopCheck);
            Controls.Add(_startMenuCheck);
            Controls.Add(_launchCheck);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
            Controls.Add(_installBtn);
            Controls.Add(_cancelBtn);
        }

        /// <summary>
        /// Controls are disabled first so a second click cannot start a concurrent install. The
        /// checkbox states are read on the UI thread before Task.Run, because the worker thread
        /// must not touch controls. It passes false for skipWebView2Check, so the wizard always
        /// checks for the runtime.
        /// </summary>
        private async Task StartInstallAsync()
        {
            _installing = true;
            _installBtn.Enabled = false;
            _cancelBtn.Enabled = false;
            _desktopCheck.Enabled = false;
            _startMenuCheck.Enabled = false;
            _launchCheck.Enabled = false;

            bool desktop = _desktopCheck.Checked;
            bool startMenu = _startMenuCheck.Checked;
            bool launchAfter = _launchCheck.Checked;

            try
            {
                await Task.Run(() =>
                {
                    SetupInstallerEngine.PerformInstall(desktop, startMenu, false, (pct, msg) =>
                    {
                        // The callback runs on the worker thread. BeginInvoke posts the update to
                        // the UI thread without blocking the install, and the IsDisposed check
                        // avoids posting to a closed form.
                        if (!IsDisposed)
                        {
                            BeginInvoke((Action)(() =>
                            {
                                // The value is clamped because ProgressBar.Value throws for
                                // anything outside Minimum..Maximum (0..100 here).
                                _progressBar.Value = Math.Max(0, Math.Min(100, pct));
                                _statusLabel.Text = msg;
                            }));
                        }
                    });
                });

                // After the await, execution is back on the UI thread, so MessageBox and Close run
                // there.
                if (launchAfter)
                {
                    string installDir = AntiCloneShield.GetCanonicalInstallDirectory();
                    string exePath = Path.Combine(installDir, "PelmeNix.exe");
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = Path.GetDirectoryName(exePath),
                        UseShellExecute = false
                    };
                    // If starting the app throws, the catch below reports a failed setup even
                    // though the files are already installed.
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show(this, "PelmeNix v1.0.2 was installed and sealed successfully!", "PelmeNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                Close();
            }
            catch (Exception ex)
            {
                // Only Install and Cancel are re-enabled, so the checkboxes stay locked and a
                // retry uses the same options.
                _installing = false;
                _installBtn.Enabled = true;
                _cancelBtn.Enabled = true;
                _statusLabel.Text = "Installation failed.";
                MessageBox.Show(this, "Setup could not complete: " + ex.Message, "PelmeNix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
