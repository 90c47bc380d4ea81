using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The GUI tests find windows by their titles on one shared X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeNix.Tests
{
    /// <summary>
    /// A temporary HOME (Mono's registry lives there) and MIDATIX_TEST_LOCALAPPDATA, in which the
    /// built programs run as processes under Mono, as a user starts them.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public static readonly string RepoRoot = Path.GetFullPath(typeof(Sandbox).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value);
        public static readonly string SetupExe = Path.Combine(RepoRoot, "PelmeNixSetup", "bin",
            typeof(Sandbox).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration, "net48", "PelmeNixSetup.exe");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "pelmenix-test-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Sandbox()
        {
            Directory.CreateDirectory(Home);
            Env["HOME"] = Home;
            // Downloaded installers land in the sandbox too.
            Env["TMPDIR"] = Root;
            Env["MIDATIX_TEST_LOCALAPPDATA"] = Path.Combine(Root, "local");
            // Nothing reaches the real release API unless a test serves one.
            Env["MIDATIX_UPDATE_API_URL"] = "http://127.0.0.1:9/none";
        }

        public string Home => Path.Combine(Root, "home");
        public string InstallDir => Path.Combine(Env["MIDATIX_TEST_LOCALAPPDATA"], "Programs", "PelmeNix");
        public string AppExe => Path.Combine(InstallDir, "PelmeNix.exe");
        public string SealRegistryFile => Path.Combine(Home, ".mono/registry/CurrentUser/software/midatixpos/pelmenix/values.xml");

        public void Install()
        {
            var result = Run(SetupExe, "--silent --skip-webview2-check --no-shortcuts");
            Assert.True(result.ExitCode == 0, result.StdErr);
        }

        /// <summary>A copy of the installed app outside its folder, as a user might make one.</summary>
        public string CopyApp()
        {
            string copy = Path.Combine(Root, "copy", "PelmeNix.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(AppExe, copy);
            return copy;
        }

        /// <summary>Setup probes for the WebView2 runtime unless told to skip it.</summary>
        public void RegisterWebView2Runtime()
        {
            Assert.Equal(0, Run(Path.Combine(RepoRoot, "stubs", "register-webview2-runtime"), "").ExitCode);
        }

        /// <summary>Runs a .NET program under Mono, or another program as it is.</summary>
        public RunResult Run(string program, string args, int timeoutMs = 60000)
        {
            var managed = program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            using (var process = Start(program, args, managed))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(program + " " + args + " did not finish.");
                }
                return new RunResult { ExitCode = process.ExitCode, StdOut = stdout.Result, StdErr = stderr.Result };
            }
        }

        public Process Start(string program, string args, bool managed = true)
        {
            var psi = new ProcessStartInfo(managed ? "mono" : program, managed ? "\"" + program + "\" " + args : args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var pair in Env) psi.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(psi);
        }

        public Dictionary<string, object> Json(RunResult result)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result.StdOut);
        }

        /// <summary>Waits for a visible window whose title matches the pattern, and returns its id.</summary>
        public string WaitForWindow(string titlePattern)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; Thread.Sleep(300))
            {
                var found = Run("xdotool", "search --onlyvisible --name \"" + titlePattern + "\"").StdOut.Trim();
                if (found.Length > 0) return found.Split('\n')[0];
            }
            throw new TimeoutException("No window titled " + titlePattern);
        }

        public void Click(string window)
        {
            Run("xdotool", "mousemove --window " + window + " 5 5 click 1");
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(60); !condition(); Thread.Sleep(200))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException(what);
            }
        }

        /// <summary>Ends whatever still runs from this sandbox, such as an app the setup started.</summary>
        public void Dispose()
        {
            Run("pkill", "-f \"" + Root + "\"");
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    internal sealed class RunResult
    {
        public int ExitCode;
        public string StdOut;
        public string StdErr;
    }
}
